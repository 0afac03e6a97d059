// Stand-in for Microsoft.Exchange.Data.Transport.AcceptedDomain and AcceptedDomainCollection
// (Microsoft.Exchange.Data.Transport.dll): the domains the organisation accepts mail for; IsInCorporation marks
// the organisation's own (authoritative / internal relay) domains. A name "*.example.com" also takes sub-domains.
using System;
using System.Collections.Generic;

namespace Microsoft.Exchange.Data.Transport
{
    public class AcceptedDomain
    {
        public AcceptedDomain(string name, bool isInCorporation)
        {
            Name = name;
            IsInCorporation = isInCorporation;
        }

        internal string Name { get; private set; }

        public bool IsInCorporation { get; private set; }
    }

    public class AcceptedDomainCollection
    {
        private readonly List<AcceptedDomain> domains = new List<AcceptedDomain>();

        public void Add(AcceptedDomain domain)
        {
            domains.Add(domain);
        }

        public AcceptedDomain Find(string domainName)
        {
            if (string.IsNullOrEmpty(domainName))
                return null;
            AcceptedDomain wildcard = null;
            foreach (AcceptedDomain domain in domains)
            {
                if (string.Equals(domain.Name, domainName, StringComparison.OrdinalIgnoreCase))
                    return domain;
                if (wildcard == null && domain.Name.StartsWith("*.", StringComparison.Ordinal) &&
                    domainName.EndsWith(domain.Name.Substring(1), StringComparison.OrdinalIgnoreCase))
                    wildcard = domain;
            }
            return wildcard;
        }
    }
}
