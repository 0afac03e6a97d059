// Stand-in for Microsoft.Exchange.Data.Transport.Routing.QueuedMessageEventArgs (Microsoft.Exchange.Data.Transport.dll):
// the message an event is raised for.
namespace Microsoft.Exchange.Data.Transport.Routing
{
    public class QueuedMessageEventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; private set; }
    }
}
