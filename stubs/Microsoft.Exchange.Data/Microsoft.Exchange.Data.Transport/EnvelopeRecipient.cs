// Stand-in for Microsoft.Exchange.Data.Transport.EnvelopeRecipient (Microsoft.Exchange.Data.Transport.dll):
// one recipient of the message envelope.
namespace Microsoft.Exchange.Data.Transport
{
    public class EnvelopeRecipient
    {
        private readonly RoutingAddress address;

        internal EnvelopeRecipient(RoutingAddress address)
        {
            this.address = address;
        }

        public RoutingAddress Address
        {
            get { return address; }
        }

        public DsnTypeRequested RequestedReports { get; set; }
    }
}
