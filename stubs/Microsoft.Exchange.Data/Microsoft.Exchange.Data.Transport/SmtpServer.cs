// Stand-in for Microsoft.Exchange.Data.Transport.SmtpServer (Microsoft.Exchange.Data.Transport.dll):
// the server an agent is created on, with its accepted domains and address book, both set up by the host.
namespace Microsoft.Exchange.Data.Transport
{
    public class SmtpServer
    {
        public SmtpServer()
        {
            AcceptedDomains = new AcceptedDomainCollection();
            AddressBook = new AddressBook();
        }

        public AcceptedDomainCollection AcceptedDomains { get; set; }

        public AddressBook AddressBook { get; set; }
    }
}
