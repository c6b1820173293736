using System.Collections;
using System.Collections.Generic;
using DravaZo.Cmdlet;
using DravaZo.Log;
using Newtonsoft.Json;

namespace ZalnoNix.Log
{
    /// <summary>
    /// Holds the journal items from the last ExecuteQuery; each query replaces the list.
    /// </summary>
    public class QueueItemCollection : IEnumerable<JournalItem>
    {
        private ServerConnection _connection;
        private List<JournalItem> _list = new List<JournalItem>();

        /// <summary>
        /// Initializes new queue item collection with specified connection
        /// </summary>
        /// <param name="connection">Initialized connection</param>
        public QueueItemCollection(ServerConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Queries DravaZo for queue journal items
        /// </summary>
        /// <param name="filter">Queue filter</param>
        public void ExecuteQuery(QueueFilter filter)
        {
            Fetch(filter);
        }

        /// <summary>
        /// Gets queue item count for SMTP server
        /// </summary>
        /// <param name="filter">Queue filter</param>
        /// <returns>Number of items found on server</returns>
        public int GetCount(QueueFilter filter)
        {
            string[] parameters = new string[] { JsonConvert.SerializeObject(filter) };
            CommandRequest request = new CommandRequest() { Command = CommandType.GetQueueItemCount, Parameters = parameters };
            // Send keeps the connection locked until ReadResponse runs, so every Send must be
            // followed by ReadResponse on the same thread.
            _connection.Send(request);

            // The body must be a plain integer; otherwise int.Parse throws FormatException.
            return int.Parse(_connection.ReadResponse().ResponseBody);
        }

        private void Fetch(QueueFilter filter)
        {
            // Cleared first, so a zero count or a failed request leaves the collection empty
            // rather than holding the previous results.
            _list.Clear();
            // A filter Count of zero or less returns an empty list without contacting the server.
            if (filter.Count <= 0)
                return;

            string[] parameters = new string[] { JsonConvert.SerializeObject(filter) };
            CommandRequest request = new CommandRequest() { Command = CommandType.GetQueueItemList, Parameters = parameters };
            _connection.Send(request);

            // ReadResponse throws when the server reports failure, using the response body as the
            // message.
            JournalItem[] items = JsonConvert.DeserializeObject<JournalItem[]>(_connection.ReadResponse().ResponseBody);

            for (int i = 0; i < items.Length; i++)
                _list.Add(items[i]);
        }

        /// <summary>
        /// Aborts delivery of specified messages
        /// </summary>
        /// <param name="recipientIds">Recipient identifiers</param>
        public void AbortMessage(long[] recipientIds)
        {
            List<string> ids = new List<string>();
            foreach (long id in recipientIds)
                ids.Add(id.ToString());

            // An empty id array sends nothing. Ids are joined with ';', so {5, 12} becomes "5;12".
            if (ids.Count == 0)
                return;
            
            string[] parameters = new string[] { string.Join(";", ids.ToArray()) };
            CommandRequest request = new CommandRequest() { Command = CommandType.AbortMessage, Parameters = parameters };
            _connection.Send(request);

            // The reply is read even though it is unused, which releases the connection lock and
            // surfaces a server failure as an exception.
            _connection.ReadResponse();
        }

        /// <summary>
        /// Clears queue on the server
        /// </summary>
        /// <param name="addressSpace">AddressSpace to be cleared</param>
        public void ClearQueue(string addressSpace)
        {
            // A null or empty address space is sent as "*".
            string[] parameters = new string[] { string.IsNullOrEmpty(addressSpace) ? "*" : addressSpace };
            CommandRequest request = new CommandRequest() { Command = CommandType.ClearQueue, Parameters = parameters };
            _connection.Send(request);
            _connection.ReadResponse();
        }

        #region Implementation of IEnumerable
        /// <summary>
        /// Enumerates the internal list directly; running ExecuteQuery during enumeration makes
        /// List throw InvalidOperationException.
        /// </summary>
        public IEnumerator<JournalItem> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        /// <summary>
        /// Gets total number of items
        /// </summary>
        public int Count
        {
            get { return _list.Count; }
        }

        /// <summary>
        /// Gets item at specified index
        /// </summary>
        public JournalItem this[int index]
        {
            get { return _list[index]; }
        }
        #endregion
    }
}
