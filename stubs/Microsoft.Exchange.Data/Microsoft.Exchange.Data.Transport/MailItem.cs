// Stand-in for Microsoft.Exchange.Data.Transport.MailItem (Microsoft.Exchange.Data.Transport.dll):
// a message in transport: its MIME content (read from a stream, e.g. an .eml file), the envelope
// (sender, recipients, delivery data) and the agents' properties. Message is the parsed view of the content;
// what is changed through it or written with GetMimeWriteStream is what GetMimeReadStream gives back.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    /// <summary>
    /// Exchange's MailItem is abstract and is handed to agents by the transport, while this stub is
    /// a concrete class built from a MIME stream.
    /// </summary>
    public class MailItem
    {
        private byte[] mime;
        private EmailMessage message;
        private readonly EnvelopeRecipientCollection recipients = new EnvelopeRecipientCollection();
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        // the envelope is taken from the message headers (From; To, Cc, Bcc); the host may change it
        public MailItem(Stream mimeStream)
        {
            MemoryStream data = new MemoryStream();
            mimeStream.CopyTo(data);
            mime = data.ToArray();
            InboundDeliveryMethod = DeliveryMethod.Smtp;
            DeliveryPriority = DeliveryPriority.Normal;
            DateTimeReceived = DateTime.UtcNow;

            HeaderList headers = Message.RootPart.Headers;
            Header from = headers.FindFirst(HeaderId.From);
            if (from != null && from.FirstChild != null)
                FromAddress = new RoutingAddress(((MimeRecipient)from.FirstChild).Email);
            foreach (HeaderId id in new HeaderId[] { HeaderId.To, HeaderId.Cc, HeaderId.Bcc })
            {
                foreach (Header header in headers)
                {
                    if (header.HeaderId != id)
                        continue;
                    for (MimeNode node = header.FirstChild; node != null; node = node.NextSibling)
                        recipients.Add(new RoutingAddress(((MimeRecipient)node).Email));
                }
            }
        }

        private MailItem(MailItem original)
        {
            mime = original.CurrentMime();
            FromAddress = original.FromAddress;
            InboundDeliveryMethod = original.InboundDeliveryMethod;
            DeliveryPriority = original.DeliveryPriority;
            DateTimeReceived = original.DateTimeReceived;
            DsnFormatRequested = original.DsnFormatRequested;
            EnvelopeId = original.EnvelopeId;
            OriginalAuthenticator = original.OriginalAuthenticator;
            OriginatingDomain = original.OriginatingDomain;
            foreach (KeyValuePair<string, object> property in original.properties)
                properties.Add(property.Key, property.Value);
        }

        public EmailMessage Message
        {
            get
            {
                if (message == null)
                {
                    MimeDocument document = new MimeDocument();
                    document.Load(new MemoryStream(mime, false), CachingMode.Copy);
                    message = new EmailMessage(document.RootPart);
                }
                return message;
            }
        }

        public EnvelopeRecipientCollection Recipients
        {
            get { return recipients; }
        }

        public RoutingAddress FromAddress { get; set; }

        public IDictionary<string, object> Properties
        {
            get { return properties; }
        }

        public DeliveryMethod InboundDeliveryMethod { get; set; }

        public DeliveryPriority DeliveryPriority { get; set; }

        public DateTime DateTimeReceived { get; private set; }

        public DsnFormatRequested DsnFormatRequested { get; private set; }

        public string EnvelopeId { get; private set; }

        public string OriginalAuthenticator { get; set; }

        public string OriginatingDomain { get; private set; }

        public long MimeStreamLength
        {
            get { return CurrentMime().Length; }
        }

        public Stream GetMimeReadStream()
        {
            return new MemoryStream(CurrentMime(), false);
        }

        public Stream GetMimeWriteStream()
        {
            return new CommitStream(delegate(byte[] data)
            {
                mime = data;
                message = null;
            });
        }

        // the copy Fork makes: the same content, envelope and properties, with the recipients that leave this item
        internal MailItem Fork(IList<EnvelopeRecipient> stay)
        {
            MailItem copy = new MailItem(this);
            foreach (EnvelopeRecipient recipient in new List<EnvelopeRecipient>(recipients))
            {
                if (stay.Contains(recipient))
                    continue;
                recipients.Remove(recipient);
                copy.recipients.Add(recipient);
            }
            return copy;
        }

        private byte[] CurrentMime()
        {
            if (message != null)
            {
                MemoryStream data = new MemoryStream();
                message.RootPart.WriteTo(data);
                mime = data.ToArray();
            }
            return mime;
        }
    }
}
