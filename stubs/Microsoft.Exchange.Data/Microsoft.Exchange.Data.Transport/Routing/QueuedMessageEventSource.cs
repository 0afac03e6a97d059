// Stand-in for Microsoft.Exchange.Data.Transport.Routing.QueuedMessageEventSource (Microsoft.Exchange.Data.Transport.dll):
// what an agent may ask the transport service to do with the message it handles.
using System;
using System.Collections.Generic;

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public abstract class QueuedMessageEventSource
    {
        public abstract void Defer(TimeSpan waitTime);

        public abstract void Delete();

        public abstract void Fork(IList<EnvelopeRecipient> recipients);

        public abstract void ExpandRecipients(IList<RecipientExpansionInfo> recipients);
    }
}
