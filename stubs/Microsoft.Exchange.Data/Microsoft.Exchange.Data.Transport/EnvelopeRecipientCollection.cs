// Stand-in for Microsoft.Exchange.Data.Transport.EnvelopeRecipientCollection (Microsoft.Exchange.Data.Transport.dll):
// the recipients of the message envelope.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Exchange.Data.Transport
{
    public class EnvelopeRecipientCollection : IEnumerable<EnvelopeRecipient>
    {
        private readonly List<EnvelopeRecipient> recipients = new List<EnvelopeRecipient>();

        internal EnvelopeRecipientCollection()
        {
        }

        public int Count
        {
            get { return recipients.Count; }
        }

        public EnvelopeRecipient this[int index]
        {
            get { return recipients[index]; }
        }

        public bool CanAdd
        {
            // This stub always reports true, whereas Exchange's collection reports whether the
            // current agent event allows adding recipients.
            get { return true; }
        }

        public void Add(RoutingAddress address)
        {
            recipients.Add(new EnvelopeRecipient(address));
        }

        public bool Remove(EnvelopeRecipient recipient)
        {
            return recipients.Remove(recipient);
        }

        internal void Add(EnvelopeRecipient recipient)
        {
            recipients.Add(recipient);
        }

        public IEnumerator<EnvelopeRecipient> GetEnumerator()
        {
            return recipients.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
