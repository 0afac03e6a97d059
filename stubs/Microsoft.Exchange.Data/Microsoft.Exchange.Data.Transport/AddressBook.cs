// Stand-in for Microsoft.Exchange.Data.Transport.AddressBook and AddressBookEntry (Microsoft.Exchange.Data.Transport.dll):
// the recipients known to the organisation, each with its safe senders list (set up by the host).
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Exchange.Data.Transport
{
    public class AddressBook
    {
        private readonly List<AddressBookEntry> entries = new List<AddressBookEntry>();

        public void Add(AddressBookEntry entry)
        {
            entries.Add(entry);
        }

        // one entry per recipient, null where the recipient is not in the address book
        public ReadOnlyCollection<AddressBookEntry> Find(EnvelopeRecipientCollection recipients)
        {
            List<AddressBookEntry> found = new List<AddressBookEntry>();
            foreach (EnvelopeRecipient recipient in recipients)
                found.Add(entries.Find(delegate(AddressBookEntry entry) { return entry.PrimaryAddress.Equals(recipient.Address); }));
            return found.AsReadOnly();
        }
    }

    public class AddressBookEntry
    {
        private readonly List<RoutingAddress> safeSenders;

        public AddressBookEntry(RoutingAddress primaryAddress, params RoutingAddress[] safeSenders)
        {
            PrimaryAddress = primaryAddress;
            this.safeSenders = new List<RoutingAddress>(safeSenders);
        }

        internal RoutingAddress PrimaryAddress { get; private set; }

        public bool IsSafeSender(RoutingAddress senderAddress)
        {
            return safeSenders.Contains(senderAddress);
        }
    }
}
