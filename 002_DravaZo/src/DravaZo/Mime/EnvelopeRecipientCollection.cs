using System.Collections.Generic;
using System.Linq;

namespace DravaZo.Mime
{
    /// <summary>The envelope recipients of a mail item.</summary>
    class EnvelopeRecipientCollection : List<EnvelopeRecipient>
    {
        public EnvelopeRecipientCollection() { }

        public EnvelopeRecipientCollection(IEnumerable<EnvelopeRecipient> recipients) : base(recipients) { }

        public void Add(RoutingAddress address)
        {
            Add(new EnvelopeRecipient { Address = address });
        }

        /// <summary>Splits the recipients into batches of at most batchSize.</summary>
        public IEnumerable<EnvelopeRecipientCollection> SplitIntoBatches(int batchSize)
        {
            return this.Chunk(batchSize).Select(batch => new EnvelopeRecipientCollection(batch));
        }
    }
}
