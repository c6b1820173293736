using System.Linq;

namespace DravaZo.Mime
{
    /// <summary>First mailbox of an address header value (e.g. From), parsed with AddressListParser.</summary>
    internal class MimeAddress
    {
        public string DisplayName { get; private set; }

        public string Address { get; private set; }

        public static MimeAddress Parse(string value)
        {
            AddressSegment source = default(AddressSegment);
            source.Append(new TextFragment(value ?? string.Empty));
            AddressListParser parser = new AddressListParser();
            parser.Load(source, false, false);
            AddressSegment displayName = default(AddressSegment);
            AddressSegment address = default(AddressSegment);
            ChoiceKind kind;
            do
            {
                displayName.Clear();
                address.Clear();
                kind = parser.ParseAddressList(ref displayName, ref address);
            }
            while (kind != ChoiceKind.Option3 && address.Length == 0);
            return new MimeAddress { DisplayName = displayName.ToString(~TextFragment.QuoteMask).Trim(), Address = address.ToString().Trim() };
        }

        public override string ToString()
        {
            if (DisplayName.Length == 0)
            {
                return Address;
            }
            bool plain = DisplayName.All(c => c == ' ' || c >= '\u0080' || AddressTokenizer.IsAtomChar((byte)c));
            return string.Format(plain ? "{0} <{1}>" : "\"{0}\" <{1}>", DisplayName, Address);
        }
    }
}
