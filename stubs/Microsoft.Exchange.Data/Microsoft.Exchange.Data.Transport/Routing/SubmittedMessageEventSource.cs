// Stand-in for Microsoft.Exchange.Data.Transport.Routing.SubmittedMessageEventSource (Microsoft.Exchange.Data.Transport.dll):
// the event source of OnSubmittedMessage for one message. It records what the agent asked for, for the host to
// carry out after the event: Deleted, DeferredFor, and the Forks (copies of the message, each with the recipients
// the fork took away, to be submitted again). Fork and ExpandRecipients change the message's recipients at once,
// as the transport service does.
using System;
using System.Collections.Generic;

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public class SubmittedMessageEventSource : QueuedMessageEventSource
    {
        private readonly MailItem mailItem;
        private readonly List<MailItem> forks = new List<MailItem>();
        private readonly List<RecipientExpansionInfo> expansions = new List<RecipientExpansionInfo>();

        public SubmittedMessageEventSource(MailItem mailItem)
        {
            this.mailItem = mailItem;
        }

        public bool Deleted { get; private set; }

        public TimeSpan? DeferredFor { get; private set; }

        public IList<MailItem> Forks
        {
            get { return forks; }
        }

        public IList<RecipientExpansionInfo> Expansions
        {
            get { return expansions; }
        }

        public override void Defer(TimeSpan waitTime)
        {
            DeferredFor = waitTime;
        }

        public override void Delete()
        {
            Deleted = true;
        }

        // the given recipients stay with this message; the others move to a copy
        public override void Fork(IList<EnvelopeRecipient> recipients)
        {
            if (recipients.Count == mailItem.Recipients.Count)
                return;
            forks.Add(mailItem.Fork(recipients));
        }

        public override void ExpandRecipients(IList<RecipientExpansionInfo> recipients)
        {
            foreach (RecipientExpansionInfo info in recipients)
            {
                if (!mailItem.Recipients.Remove(info.Recipient))
                    continue;
                foreach (RoutingAddress address in info.Addresses)
                    mailItem.Recipients.Add(address);
                expansions.Add(info);
            }
        }
    }
}
