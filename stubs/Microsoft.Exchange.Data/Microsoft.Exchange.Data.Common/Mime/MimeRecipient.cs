// Stand-in for Microsoft.Exchange.Data.Mime.MimeRecipient (Microsoft.Exchange.Data.Common.dll):
// one address of an address header.
namespace Microsoft.Exchange.Data.Mime
{
    public class MimeRecipient : MimeNode
    {
        public string DisplayName { get; set; }

        public string Email { get; set; }

        public override MimeNode Clone()
        {
            return new MimeRecipient { DisplayName = DisplayName, Email = Email };
        }
    }
}
