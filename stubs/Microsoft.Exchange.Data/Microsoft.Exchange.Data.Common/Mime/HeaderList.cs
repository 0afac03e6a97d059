// Stand-in for Microsoft.Exchange.Data.Mime.HeaderList (Microsoft.Exchange.Data.Common.dll):
// the header fields of a MIME part, in message order.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Exchange.Data.Mime
{
    public class HeaderList : MimeNode, IEnumerable<Header>
    {
        public Header FindFirst(string name)
        {
            foreach (Header header in this)
            {
                if (string.Equals(header.Name, name, StringComparison.OrdinalIgnoreCase))
                    return header;
            }
            return null;
        }

        public Header FindFirst(HeaderId headerId)
        {
            foreach (Header header in this)
            {
                if (header.HeaderId == headerId)
                    return header;
            }
            return null;
        }

        public Header[] FindAll(string name)
        {
            List<Header> found = new List<Header>();
            foreach (Header header in this)
            {
                if (string.Equals(header.Name, name, StringComparison.OrdinalIgnoreCase))
                    found.Add(header);
            }
            return found.ToArray();
        }

        public override MimeNode AppendChild(MimeNode newChild)
        {
            Header header = newChild as Header;
            if (header == null)
                throw new ArgumentException("A header list holds headers only.", "newChild");
            // a part has one content type and one transfer encoding: a new one takes the old one's place
            if (header.HeaderId == HeaderId.ContentType || header.HeaderId == HeaderId.ContentTransferEncoding)
            {
                Header old = FindFirst(header.HeaderId);
                if (old != null && old != header)
                    RemoveChild(old);
            }
            return base.AppendChild(newChild);
        }

        public override MimeNode Clone()
        {
            HeaderList list = new HeaderList();
            foreach (Header header in this)
                list.AppendChild(header.Clone());
            return list;
        }

        public IEnumerator<Header> GetEnumerator()
        {
            foreach (MimeNode child in children.ToArray())
                yield return (Header)child;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
