// Stand-in for Microsoft.Exchange.Data.Transport.Routing.RoutingAgentFactory (Microsoft.Exchange.Data.Transport.dll):
// the class a routing agent's factory derives from; the host creates the factory, calls CreateAgent per server and Close at the end.
namespace Microsoft.Exchange.Data.Transport.Routing
{
    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);

        public virtual void Close()
        {
        }
    }
}
