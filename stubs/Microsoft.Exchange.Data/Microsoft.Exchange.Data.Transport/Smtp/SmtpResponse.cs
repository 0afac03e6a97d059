// Stand-in for Microsoft.Exchange.Data.Transport.Smtp.SmtpResponse (Microsoft.Exchange.Data.Transport.dll):
// an SMTP status (code, enhanced code, text).
namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public struct SmtpResponse
    {
        public static readonly SmtpResponse SubmitDenied = new SmtpResponse("550", "5.7.1", "Submit denied");

        private readonly string statusCode;
        private readonly string enhancedStatusCode;
        private readonly string statusText;

        /// <summary>
        /// Private in this stub, so SubmitDenied is the only response there is; Exchange's
        /// SmtpResponse has public constructors.
        /// </summary>
        private SmtpResponse(string statusCode, string enhancedStatusCode, string statusText)
        {
            this.statusCode = statusCode;
            this.enhancedStatusCode = enhancedStatusCode;
            this.statusText = statusText;
        }

        public override string ToString()
        {
            return statusCode + " " + enhancedStatusCode + " " + statusText;
        }
    }
}
