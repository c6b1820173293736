using System;

namespace DravaZo.Mime
{
    /// <summary>SMTP envelope address in bare form (a@b); NullReversePath is "&lt;&gt;", Empty (default) means none.</summary>
    public struct RoutingAddress : IEquatable<RoutingAddress>
    {
        public static readonly RoutingAddress Empty = default(RoutingAddress);

        public static readonly RoutingAddress NullReversePath = new RoutingAddress("<>");

        private readonly string address;

        public RoutingAddress(string address)
        {
            this.address = address;
        }

        public string LocalPart
        {
            get { int at = ToString().LastIndexOf('@'); return at < 0 ? string.Empty : address.Substring(0, at); }
        }

        public string DomainPart
        {
            get { int at = ToString().LastIndexOf('@'); return at < 0 ? string.Empty : address.Substring(at + 1); }
        }

        public static bool IsValidAddress(string address)
        {
            return AddressListParser.TryReadAddressSpec(Unbracket(address), true, out _);
        }

        public static RoutingAddress Parse(string address)
        {
            return new RoutingAddress(Unbracket(address));
        }

        private static string Unbracket(string address)
        {
            return address != null && address.Length > 2 && address[0] == '<' && address[address.Length - 1] == '>' ? address.Substring(1, address.Length - 2) : address;
        }

        public bool Equals(RoutingAddress other)
        {
            return string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is RoutingAddress other && Equals(other);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(ToString());
        }

        public static bool operator ==(RoutingAddress left, RoutingAddress right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(RoutingAddress left, RoutingAddress right)
        {
            return !left.Equals(right);
        }

        public override string ToString()
        {
            return address ?? string.Empty;
        }
    }
}
