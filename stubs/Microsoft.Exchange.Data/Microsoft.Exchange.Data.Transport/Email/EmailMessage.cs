// Stand-in for Microsoft.Exchange.Data.Transport.Email.EmailMessage (Microsoft.Exchange.Data.Transport.dll):
// the parsed view of a message: its MIME tree (RootPart), the TNEF part of a TNEF message, subject, message id,
// body and attachments (taken from the TNEF content when the message is a TNEF message).
using System.Collections.Generic;
using System.IO;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailMessage
    {
        private readonly MimePart rootPart;
        private TnefContent tnef;
        private AttachmentCollection attachments;

        internal EmailMessage(MimePart rootPart)
        {
            this.rootPart = rootPart;
        }

        internal EmailMessage(TnefContent tnef)
        {
            this.tnef = tnef;
        }

        public MimePart RootPart
        {
            get { return rootPart; }
        }

        public MimePart TnefPart
        {
            get
            {
                if (rootPart == null)
                    return null;
                if (rootPart.ContentType == "application/ms-tnef")
                    return rootPart;
                if (rootPart.IsMultipart)
                {
                    for (MimeNode child = rootPart.FirstChild; child != null; child = child.NextSibling)
                    {
                        if (((MimePart)child).ContentType == "application/ms-tnef")
                            return (MimePart)child;
                    }
                }
                return null;
            }
        }

        public string Subject
        {
            get
            {
                if (rootPart == null)
                    return tnef.Subject;
                Header header = rootPart.Headers.FindFirst(HeaderId.Subject);
                return header != null ? header.Value : null;
            }
            set
            {
                // A message built only from TNEF content has no root part, and this stub then
                // drops the new subject without error, whereas Exchange's EmailMessage sets it.
                if (rootPart == null)
                    return;
                Header header = rootPart.Headers.FindFirst(HeaderId.Subject);
                if (header == null)
                    header = (Header)rootPart.Headers.AppendChild(Header.Create(HeaderId.Subject));
                header.Value = value;
            }
        }

        public string MessageId
        {
            get
            {
                if (rootPart == null)
                    return tnef.MessageId;
                Header header = rootPart.Headers.FindFirst(HeaderId.MessageId);
                return header != null ? header.Value : null;
            }
        }

        public Body Body
        {
            get
            {
                TnefContent content = Tnef;
                if (content != null && content.BodyFormat != BodyFormat.None)
                    return new Body(content);
                MimePart part = rootPart != null ? MessageParts.FindBody(rootPart) : null;
                return part != null ? new Body(part) : null;
            }
        }

        public AttachmentCollection Attachments
        {
            get
            {
                if (attachments == null)
                {
                    List<Attachment> list = new List<Attachment>();
                    TnefContent content = Tnef;
                    if (content != null)
                    {
                        foreach (TnefContent.Item item in content.Items)
                            list.Add(new Attachment(content, item));
                    }
                    else
                    {
                        MessageParts.CollectAttachments(rootPart, MessageParts.FindBody(rootPart), list);
                    }
                    attachments = new AttachmentCollection(list);
                }
                return attachments;
            }
        }

        private TnefContent Tnef
        {
            get
            {
                MimePart part = TnefPart;
                if (tnef == null && part != null)
                {
                    using (Stream stream = part.GetContentReadStream())
                    {
                        tnef = new TnefContent(TnefContent.ReadAll(stream), delegate(byte[] data)
                        {
                            part.SetContentStream(ContentTransferEncoding.Base64, new MemoryStream(data), CachingMode.Copy);
                        });
                    }
                }
                return tnef;
            }
        }
    }
}
