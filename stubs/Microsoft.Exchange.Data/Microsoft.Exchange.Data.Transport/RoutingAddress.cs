// Stand-in for Microsoft.Exchange.Data.Transport.RoutingAddress (Microsoft.Exchange.Data.Transport.dll):
// an SMTP address (local-part@domain) of the message envelope.
using System;

namespace Microsoft.Exchange.Data.Transport
{
    public struct RoutingAddress : IEquatable<RoutingAddress>
    {
        private readonly string address;

        public RoutingAddress(string address)
        {
            this.address = address;
        }

        public bool IsValid
        {
            get { return IsValidAddress(address); }
        }

        /// <summary>
        /// This stub exposes only DomainPart; the Exchange struct also has a LocalPart property for
        /// the part before the '@'.
        /// </summary>
        public string DomainPart
        {
            get { return IsValid ? address.Substring(address.LastIndexOf('@') + 1) : null; }
        }

        public static bool IsValidAddress(string address)
        {
            if (string.IsNullOrEmpty(address))
                return false;
            int at = address.LastIndexOf('@');
            if (at <= 0 || at == address.Length - 1)
                return false;
            foreach (char c in address)
            {
                if (char.IsWhiteSpace(c) || c == '<' || c == '>' || c == ',' || c == ';' || c > 127)
                    return false;
            }
            return true;
        }

        public bool Equals(RoutingAddress other)
        {
            return string.Equals(address ?? "", other.address ?? "", StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is RoutingAddress && Equals((RoutingAddress)obj);
        }

        public override int GetHashCode()
        {
            return (address ?? "").ToLowerInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return address ?? "";
        }
    }
}
