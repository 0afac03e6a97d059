// Stand-in for Microsoft.Exchange.Data.Transport.Email.Body (Microsoft.Exchange.Data.Transport.dll):
// the message body, either a text/plain or text/html MIME part or the body of a TNEF message.
using System.IO;
using System.Text;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class Body
    {
        private readonly MimePart part;
        private readonly TnefContent tnef;

        internal Body(MimePart part)
        {
            this.part = part;
        }

        internal Body(TnefContent tnef)
        {
            this.tnef = tnef;
        }

        public BodyFormat BodyFormat
        {
            get
            {
                if (tnef != null)
                    return tnef.BodyFormat;
                return part.ContentType == "text/html" ? BodyFormat.Html : BodyFormat.Text;
            }
        }

        public string CharsetName
        {
            get
            {
                if (tnef != null)
                    return Encoding.GetEncoding(tnef.CodePage).WebName;
                ComplexHeader type = part.Headers.FindFirst(HeaderId.ContentType) as ComplexHeader;
                MimeParameter charset = type != null ? type["charset"] : null;
                return charset != null ? charset.Value : null;
            }
        }

        public MimePart MimePart
        {
            get { return part; }
        }

        public Stream GetContentReadStream()
        {
            if (tnef != null)
                return new MemoryStream(tnef.GetBody(), false);
            return part.GetContentReadStream();
        }

        public bool TryGetContentReadStream(out Stream stream)
        {
            // This stub always reports true, while Exchange's TryGetContentReadStream returns
            // false when it cannot give the body content.
            stream = GetContentReadStream();
            return true;
        }

        public Stream GetContentWriteStream()
        {
            if (tnef != null)
                return new CommitStream(tnef.SetBody);
            ContentTransferEncoding encoding = part.ContentTransferEncoding;
            if (encoding != ContentTransferEncoding.Base64)
                encoding = ContentTransferEncoding.QuotedPrintable;
            return part.GetContentWriteStream(encoding);
        }
    }
}
