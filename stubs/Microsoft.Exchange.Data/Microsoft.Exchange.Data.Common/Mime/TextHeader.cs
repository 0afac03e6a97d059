// Stand-in for Microsoft.Exchange.Data.Mime.TextHeader (Microsoft.Exchange.Data.Common.dll):
// a header holding unstructured text, RFC 2047 encoded when written (MimeKit).
using System.Text;
using MimeKit.Utils;

namespace Microsoft.Exchange.Data.Mime
{
    public class TextHeader : Header
    {
        private string value;

        public TextHeader(string name, string value)
            : base(name, GetHeaderId(name))
        {
            this.value = value;
        }

        internal TextHeader(string name, HeaderId headerId)
            : base(name, headerId)
        {
        }

        public override string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        public override MimeNode Clone()
        {
            return new TextHeader(Name, HeaderId) { value = value };
        }

        internal override void Load(byte[] raw, string decoded)
        {
            value = decoded;
        }

        internal override string GetRawValue()
        {
            string v = value ?? "";
            foreach (char c in v)
            {
                if (c > 127)
                    return Encoding.ASCII.GetString(Rfc2047.EncodeText(Encoding.UTF8, v));
            }
            return v;
        }
    }
}
