// Stand-in for Microsoft.Exchange.Data.Transport.Routing.RecipientExpansionInfo (Microsoft.Exchange.Data.Transport.dll):
// a recipient to be replaced by other addresses, with the response recorded for the replaced recipient.
using Microsoft.Exchange.Data.Transport.Smtp;

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public class RecipientExpansionInfo
    {
        public RecipientExpansionInfo(EnvelopeRecipient recipient, RoutingAddress[] addresses, SmtpResponse smtpResponse)
        {
            Recipient = recipient;
            Addresses = addresses;
            SmtpResponse = smtpResponse;
        }

        public EnvelopeRecipient Recipient { get; private set; }

        public RoutingAddress[] Addresses { get; private set; }

        public SmtpResponse SmtpResponse { get; private set; }
    }
}
