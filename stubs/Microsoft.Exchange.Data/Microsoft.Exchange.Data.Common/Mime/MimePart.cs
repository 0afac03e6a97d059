// Stand-in for Microsoft.Exchange.Data.Mime.MimePart (Microsoft.Exchange.Data.Common.dll):
// one part of a MIME message: its headers, its child parts (multipart, message/rfc822) or its content,
// kept encoded as in the message and decoded / encoded with MimeKit's filters.
using System;
using System.IO;
using System.Text;
using MimeKit;
using MimeKit.IO;
using MimeKit.IO.Filters;

namespace Microsoft.Exchange.Data.Mime
{
    public class MimePart : MimeNode, IDisposable
    {
        private readonly HeaderList headers = new HeaderList();
        private byte[] content = new byte[0];
        private string preamble;
        private string epilogue;

        internal MimePart()
        {
        }

        public MimePart(string contentType)
        {
            ComplexHeader header = (ComplexHeader)Header.Create(HeaderId.ContentType);
            header.Value = contentType;
            headers.AppendChild(header);
        }

        public MimePart(string contentType, ContentTransferEncoding transferEncoding, Stream contentStream, CachingMode cachingMode)
            : this(contentType)
        {
            SetContentStream(transferEncoding, contentStream, cachingMode);
        }

        public HeaderList Headers
        {
            get { return headers; }
        }

        public string ContentType
        {
            get
            {
                Header header = headers.FindFirst(HeaderId.ContentType);
                return (header != null && !string.IsNullOrEmpty(header.Value)) ? header.Value.ToLowerInvariant() : "text/plain";
            }
        }

        public ContentTransferEncoding ContentTransferEncoding
        {
            get
            {
                Header header = headers.FindFirst(HeaderId.ContentTransferEncoding);
                if (header == null || string.IsNullOrEmpty(header.Value))
                    return ContentTransferEncoding.SevenBit;
                switch (header.Value.Trim().ToLowerInvariant())
                {
                    case "7bit": return ContentTransferEncoding.SevenBit;
                    case "8bit": return ContentTransferEncoding.EightBit;
                    case "binary": return ContentTransferEncoding.Binary;
                    case "quoted-printable": return ContentTransferEncoding.QuotedPrintable;
                    case "base64": return ContentTransferEncoding.Base64;
                    case "x-uuencode":
                    case "uuencode": return ContentTransferEncoding.UUEncode;
                    case "binhex": return ContentTransferEncoding.BinHex;
                    default: return ContentTransferEncoding.Unknown;
                }
            }
        }

        public bool IsMultipart
        {
            get { return ContentType.StartsWith("multipart/", StringComparison.Ordinal); }
        }

        public bool IsEmbeddedMessage
        {
            get { return ContentType == "message/rfc822"; }
        }

        public Stream GetContentReadStream()
        {
            if (HasChildren)
            {
                MemoryStream body = new MemoryStream();
                WriteBody(body);
                body.Position = 0;
                return body;
            }
            return new MemoryStream(Transform(content, Decoder(ContentTransferEncoding)), false);
        }

        public bool TryGetContentReadStream(out Stream result)
        {
            result = GetContentReadStream();
            return true;
        }

        public Stream GetContentWriteStream(ContentTransferEncoding transferEncoding)
        {
            return new CommitStream(delegate(byte[] data) { SetContent(transferEncoding, data); });
        }

        /// <summary>
        /// cachingMode is ignored in this stub, which copies the whole stream into memory at once;
        /// in Exchange the mode sets how that stream is cached.
        /// </summary>
        public void SetContentStream(ContentTransferEncoding transferEncoding, Stream contentStream, CachingMode cachingMode)
        {
            MemoryStream data = new MemoryStream();
            contentStream.CopyTo(data);
            SetContent(transferEncoding, data.ToArray());
        }

        public override MimeNode AppendChild(MimeNode newChild)
        {
            if (!(newChild is MimePart))
                throw new ArgumentException("A part holds parts only.", "newChild");
            return base.AppendChild(newChild);
        }

        public override MimeNode Clone()
        {
            MimePart part = new MimePart();
            foreach (Header header in headers)
                part.headers.AppendChild(header.Clone());
            foreach (MimeNode child in children)
                part.AppendChild(child.Clone());
            part.content = content;
            part.preamble = preamble;
            part.epilogue = epilogue;
            return part;
        }

        public void WriteTo(Stream stream)
        {
            if (IsMultipart && HasChildren)
                GetBoundary();
            foreach (Header header in headers)
                Write(stream, header.Name + ": " + header.GetRawValue() + "\r\n");
            Write(stream, "\r\n");
            WriteBody(stream);
        }

        public void Dispose()
        {
        }

        // a part read from a message by MimeKit
        internal static MimePart FromEntity(MimeEntity entity)
        {
            MimePart part = new MimePart();
            foreach (MimeKit.Header header in entity.Headers)
                part.headers.AppendChild(Header.Parse(header.Field, header.RawValue, header.Value));

            Multipart multipart = entity as Multipart;
            MessagePart message = entity as MessagePart;
            MimeKit.MimePart leaf = entity as MimeKit.MimePart;
            if (multipart != null)
            {
                part.preamble = multipart.Preamble;
                part.epilogue = multipart.Epilogue;
                foreach (MimeEntity child in multipart)
                    part.AppendChild(FromEntity(child));
            }
            else if (message != null && message.Message != null)
            {
                MemoryStream inner = new MemoryStream();
                message.Message.WriteTo(inner);
                inner.Position = 0;
                part.AppendChild(FromEntity(MimeEntity.Load(inner)));
            }
            else if (leaf != null && leaf.Content != null)
            {
                MemoryStream data = new MemoryStream();
                leaf.Content.Stream.Position = 0;
                leaf.Content.Stream.CopyTo(data);
                part.content = data.ToArray();
            }
            return part;
        }

        private void SetContent(ContentTransferEncoding transferEncoding, byte[] data)
        {
            children.Clear();
            Header header = headers.FindFirst(HeaderId.ContentTransferEncoding);
            if (header == null)
                header = (Header)headers.AppendChild(Header.Create(HeaderId.ContentTransferEncoding));
            header.Value = EncodingName(transferEncoding);
            content = Transform(data, Encoder(transferEncoding));
        }

        private void WriteBody(Stream stream)
        {
            if (IsMultipart && HasChildren)
            {
                string boundary = GetBoundary();
                if (!string.IsNullOrEmpty(preamble))
                    Write(stream, preamble);
                foreach (MimeNode child in children)
                {
                    Write(stream, "--" + boundary + "\r\n");
                    ((MimePart)child).WriteTo(stream);
                    Write(stream, "\r\n");
                }
                Write(stream, "--" + boundary + "--\r\n");
                if (!string.IsNullOrEmpty(epilogue))
                    Write(stream, epilogue);
            }
            else if (HasChildren)
            {
                ((MimePart)children[0]).WriteTo(stream);
            }
            else
            {
                stream.Write(content, 0, content.Length);
            }
        }

        private string GetBoundary()
        {
            ComplexHeader type = (ComplexHeader)headers.FindFirst(HeaderId.ContentType);
            if (type["boundary"] == null)
                type.AppendChild(new MimeParameter("boundary", "----=_Part_" + Guid.NewGuid().ToString("N")));
            return type["boundary"].Value;
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string EncodingName(ContentTransferEncoding transferEncoding)
        {
            switch (transferEncoding)
            {
                case ContentTransferEncoding.EightBit: return "8bit";
                case ContentTransferEncoding.Binary: return "binary";
                case ContentTransferEncoding.QuotedPrintable: return "quoted-printable";
                case ContentTransferEncoding.Base64: return "base64";
                case ContentTransferEncoding.UUEncode: return "x-uuencode";
                default: return "7bit";
            }
        }

        private static ContentEncoding MimeKitEncoding(ContentTransferEncoding transferEncoding)
        {
            switch (transferEncoding)
            {
                case ContentTransferEncoding.QuotedPrintable: return ContentEncoding.QuotedPrintable;
                case ContentTransferEncoding.Base64: return ContentEncoding.Base64;
                case ContentTransferEncoding.UUEncode: return ContentEncoding.UUEncode;
                default: return ContentEncoding.Default;
            }
        }

        private static IMimeFilter Decoder(ContentTransferEncoding transferEncoding)
        {
            ContentEncoding encoding = MimeKitEncoding(transferEncoding);
            return encoding == ContentEncoding.Default ? null : DecoderFilter.Create(encoding);
        }

        private static IMimeFilter Encoder(ContentTransferEncoding transferEncoding)
        {
            ContentEncoding encoding = MimeKitEncoding(transferEncoding);
            return encoding == ContentEncoding.Default ? null : EncoderFilter.Create(encoding);
        }

        private static byte[] Transform(byte[] data, IMimeFilter filter)
        {
            if (filter == null)
                return data;
            MemoryStream result = new MemoryStream();
            using (FilteredStream filtered = new FilteredStream(result))
            {
                filtered.Add(filter);
                if (filter is EncoderFilter)
                    filtered.Add(new Unix2DosFilter());
                filtered.Write(data, 0, data.Length);
                filtered.Flush();
            }
            return result.ToArray();
        }
    }
}
