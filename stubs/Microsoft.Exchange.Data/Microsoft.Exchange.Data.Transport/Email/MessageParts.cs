// Part of the stand-in for Microsoft.Exchange.Data.Transport.Email (Microsoft.Exchange.Data.Transport.dll):
// how EmailMessage finds the body part, the attachment parts and their file names in a MIME tree.
using System;
using System.Collections.Generic;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
    internal static class MessageParts
    {
        internal static string GetFileName(MimePart part)
        {
            ComplexHeader disposition = part.Headers.FindFirst(HeaderId.ContentDisposition) as ComplexHeader;
            MimeParameter name = disposition != null ? disposition["filename"] : null;
            if (name == null)
            {
                ComplexHeader type = part.Headers.FindFirst(HeaderId.ContentType) as ComplexHeader;
                name = type != null ? type["name"] : null;
            }
            return name != null ? name.Value : null;
        }

        // the body: the first text part that is no attachment; of alternatives the HTML one
        internal static MimePart FindBody(MimePart part)
        {
            if (part.IsMultipart)
            {
                MimePart found = null;
                for (MimeNode child = part.FirstChild; child != null; child = child.NextSibling)
                {
                    MimePart body = FindBody((MimePart)child);
                    if (body == null)
                        continue;
                    if (part.ContentType != "multipart/alternative")
                        return body;
                    if (found == null || body.ContentType == "text/html")
                        found = body;
                }
                return found;
            }
            if ((part.ContentType == "text/plain" || part.ContentType == "text/html") && !IsAttachment(part))
                return part;
            return null;
        }

        internal static void CollectAttachments(MimePart part, MimePart body, List<Attachment> list)
        {
            if (part.IsMultipart)
            {
                for (MimeNode child = part.FirstChild; child != null; child = child.NextSibling)
                    CollectAttachments((MimePart)child, body, list);
            }
            else if (part != body && part.Parent != null &&
                (IsAttachment(part) || !(part.ContentType.StartsWith("text/", StringComparison.Ordinal) && ((MimePart)part.Parent).ContentType == "multipart/alternative")))
            {
                list.Add(new Attachment(part));
            }
        }

        private static bool IsAttachment(MimePart part)
        {
            Header disposition = part.Headers.FindFirst(HeaderId.ContentDisposition);
            return GetFileName(part) != null || (disposition != null && string.Equals(disposition.Value, "attachment", StringComparison.OrdinalIgnoreCase));
        }
    }
}
