// Stand-in for Microsoft.Exchange.Data.Transport.Email.AttachmentCollection (Microsoft.Exchange.Data.Transport.dll):
// the attachments of a message; Remove takes one out of the message (MIME part or TNEF attachment).
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Exchange.Data.Transport.Email
{
    /// <summary>
    /// Unlike the Exchange class, this stub has no Add method, so attachments can only be read,
    /// counted or removed here.
    /// </summary>
    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly List<Attachment> attachments;

        internal AttachmentCollection(List<Attachment> attachments)
        {
            this.attachments = attachments;
        }

        public int Count
        {
            get { return attachments.Count; }
        }

        public Attachment this[int index]
        {
            get { return attachments[index]; }
        }

        public bool Remove(Attachment attachment)
        {
            if (!attachments.Remove(attachment))
                return false;
            if (attachment.tnef != null)
                attachment.tnef.Remove(attachment.item);
            else
                attachment.MimePart.RemoveFromParent();
            return true;
        }

        public IEnumerator<Attachment> GetEnumerator()
        {
            return attachments.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
