// Stand-in for Microsoft.Exchange.Data.Transport.Routing.RoutingAgent (Microsoft.Exchange.Data.Transport.dll):
// the class a routing agent derives from; the agent subscribes to OnSubmittedMessage, the host raises it per message.
namespace Microsoft.Exchange.Data.Transport.Routing
{
    public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);

    public abstract class RoutingAgent
    {
        protected event SubmittedMessageEventHandler OnSubmittedMessage;

        // what the transport service does when a message is submitted: raises the agent's OnSubmittedMessage
        public void RaiseSubmittedMessage(SubmittedMessageEventSource source, QueuedMessageEventArgs e)
        {
            SubmittedMessageEventHandler handler = OnSubmittedMessage;
            if (handler != null)
                handler(source, e);
        }
    }
}
