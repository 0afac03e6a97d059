// Stand-in for Microsoft.Exchange.Data.Mime.Header (Microsoft.Exchange.Data.Common.dll):
// one header field of a MIME part; Create makes the kind of header its id needs.
using System;
using System.Collections.Generic;

namespace Microsoft.Exchange.Data.Mime
{
    public abstract class Header : MimeNode
    {
        private static readonly Dictionary<HeaderId, string> names = new Dictionary<HeaderId, string>
        {
            { HeaderId.Received, "Received" }, { HeaderId.Date, "Date" }, { HeaderId.From, "From" },
            { HeaderId.Subject, "Subject" }, { HeaderId.To, "To" }, { HeaderId.Cc, "Cc" }, { HeaderId.Bcc, "Bcc" },
            { HeaderId.MessageId, "Message-ID" }, { HeaderId.Keywords, "Keywords" },
            { HeaderId.DispositionNotificationTo, "Disposition-Notification-To" },
            { HeaderId.ContentDescription, "Content-Description" }, { HeaderId.ContentDisposition, "Content-Disposition" },
            { HeaderId.ContentId, "Content-ID" }, { HeaderId.ContentLocation, "Content-Location" },
            { HeaderId.ContentTransferEncoding, "Content-Transfer-Encoding" }, { HeaderId.ContentType, "Content-Type" },
            { HeaderId.Importance, "Importance" }, { HeaderId.ContentDuration, "Content-Duration" },
            { HeaderId.ContentFeatures, "Content-Features" }, { HeaderId.Priority, "Priority" },
            { HeaderId.ThreadTopic, "Thread-Topic" }, { HeaderId.ApparentlyTo, "Apparently-To" },
        };

        private readonly string name;
        private readonly HeaderId headerId;

        protected Header(string name, HeaderId headerId)
        {
            this.name = name;
            this.headerId = headerId;
        }

        public string Name
        {
            get { return name; }
        }

        public HeaderId HeaderId
        {
            get { return headerId; }
        }

        public abstract string Value { get; set; }

        public static Header Create(HeaderId headerId)
        {
            string name;
            // Ids missing from this table, Unknown among them, throw here, although Exchange knows
            // many more header ids than the table lists.
            if (!names.TryGetValue(headerId, out name))
                throw new ArgumentException("Unknown header id.", "headerId");
            return Create(name, headerId);
        }

        internal static Header Create(string name, HeaderId headerId)
        {
            switch (headerId)
            {
                case HeaderId.From:
                case HeaderId.To:
                case HeaderId.Cc:
                case HeaderId.Bcc:
                case HeaderId.DispositionNotificationTo:
                    return new AddressHeader(name, headerId);
                case HeaderId.ContentType:
                case HeaderId.ContentDisposition:
                    return new ComplexHeader(name, headerId);
                // Every other id becomes a TextHeader here, Date and Received included, whereas
                // Exchange gives those the DateHeader and ReceivedHeader classes.
                default:
                    return new TextHeader(name, headerId);
            }
        }

        internal static HeaderId GetHeaderId(string name)
        {
            foreach (KeyValuePair<HeaderId, string> pair in names)
            {
                if (string.Equals(pair.Value, name, StringComparison.OrdinalIgnoreCase))
                    return pair.Key;
            }
            return HeaderId.Unknown;
        }

        // the header read from a message: raw is the value as it stands in the message, decoded is MimeKit's reading of it
        internal static Header Parse(string name, byte[] raw, string decoded)
        {
            Header header = Create(name, GetHeaderId(name));
            header.Load(raw, decoded);
            return header;
        }

        internal abstract void Load(byte[] raw, string decoded);

        // the value as it is written into a message (encoded, unfolded)
        internal abstract string GetRawValue();
    }
}
