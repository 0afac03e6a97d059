// Stand-in for Microsoft.Exchange.Data.Transport.Email.Attachment (Microsoft.Exchange.Data.Transport.dll):
// an attachment of the message, either a MIME part or an attachment inside a TNEF message.
using System.IO;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class Attachment
    {
        private readonly MimePart part;
        internal readonly TnefContent tnef;
        internal readonly TnefContent.Item item;

        internal Attachment(MimePart part)
        {
            this.part = part;
        }

        internal Attachment(TnefContent tnef, TnefContent.Item item)
        {
            this.tnef = tnef;
            this.item = item;
        }

        internal MimePart MimePart
        {
            get { return part; }
        }

        public string FileName
        {
            get { return tnef != null ? item.Name : MessageParts.GetFileName(part); }
        }

        public bool IsOleAttachment
        {
            get { return tnef != null && item.Method == TnefContent.AttachMethodOle; }
        }

        public AttachmentType AttachmentType
        {
            get
            {
                if (EmbeddedMessageData)
                    return AttachmentType.EmbeddedMessage;
                return IsOleAttachment ? AttachmentType.OleObject : AttachmentType.Regular;
            }
        }

        public EmailMessage EmbeddedMessage
        {
            get
            {
                if (!EmbeddedMessageData)
                    return null;
                if (tnef != null)
                    return new EmailMessage(new TnefContent(item.Data, delegate(byte[] data) { tnef.SetData(item, data); }));
                return part.HasChildren ? new EmailMessage((MimePart)part.FirstChild) : null;
            }
        }

        public bool TryGetContentReadStream(out Stream stream)
        {
            if (tnef != null)
            {
                stream = item.Data != null ? new MemoryStream(item.Data, false) : null;
                return stream != null;
            }
            return part.TryGetContentReadStream(out stream);
        }

        public Stream GetContentWriteStream()
        {
            if (tnef != null)
                return new CommitStream(delegate(byte[] data) { tnef.SetData(item, data); });
            return part.GetContentWriteStream(ContentTransferEncoding.Base64);
        }

        private bool EmbeddedMessageData
        {
            get { return tnef != null ? item.Method == TnefContent.AttachMethodEmbedded : part.IsEmbeddedMessage; }
        }
    }
}
