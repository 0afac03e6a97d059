/*
 * Edits and inspects message bodies for Exchange transport mail. FindMimeBody walks the MIME tree
 * to the first inline text/plain and text/html parts. The MimePart overload of AddTextToBody
 * decodes such a part with its declared charset and hands the text to the string overload, which
 * places the addition by body format. It then writes the result back as UTF-8 and updates the
 * charset parameter. OkToAddDisclaimer rejects signed or encrypted messages before any change.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;

using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;

using JalviBex.AntiVirus.Exchange.Transport;

namespace JalviBex.AntiVirus.Utils
{
	/// <summary>
	/// Message body and MIME part helpers
	/// </summary>
	internal static class MessageSupport
	{
		public const String c_UTF8 = "utf-8";

		//-------------------------------------------------------------------------
		// signed or encrypted content must not be changed
		public static Boolean OkToAddDisclaimer(EmailMessage msg)
		{
			// A missing message, root part or content type means no disclaimer.
			String ct = (msg != null && msg.RootPart != null) ? msg.RootPart.ContentType : null;
			if(ct == null)
				return false;

			ct = ct.ToLowerInvariant();
			// The suffix test catches both application/pkcs7-mime and application/x-pkcs7-mime.
			if(ct == "multipart/signed" || ct == "multipart/encrypted" || ct.EndsWith("pkcs7-mime"))
			{
				FSTrace.Trace(FSTrace.SEVR_INFO, "Disclaimer can't be added to '{0}' message", ct);
				return false;
			}
			return true;
		}

		//-------------------------------------------------------------------------
		public static Boolean TryGetEncoding(String charset, out Encoding cs)
		{
			cs = null;
			if(String.IsNullOrEmpty(charset))
				return false;

			try
			{
				// Unknown charset names make GetEncoding throw; that is caught and reported as
				// false.
				cs = Encoding.GetEncoding(charset);
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "Failed to get Encoding('{0}'), Error : {1}", charset, e.Message);
				cs = null;
			}
			return cs != null;
		}

		//-------------------------------------------------------------------------
		public static String GetDecodedString(Stream stream, Encoding cs)
		{
			// Disposing the reader also closes the passed stream.
			using(StreamReader sr = new StreamReader(stream, cs))
				return sr.ReadToEnd();
		}

		//-------------------------------------------------------------------------
		// returns the body with the text added, or null if the format is not supported
		public static String AddTextToBody(BodyFormat bodyFormat, String body, String text, Boolean bInsertToBeginning)
		{
			if(body == null)
				body = "";

			switch(bodyFormat)
			{
			case BodyFormat.Text:
				{
					String txt = StringsSupport.UpdateTextEndOfLine(text);
					// The text and the body are joined by one CRLF, with no blank line between
					// them.
					return bInsertToBeginning ? (txt + "\r\n" + body) : (body + "\r\n" + txt);
				}
			case BodyFormat.Html:
				{
					// The text is HTML-encoded and its line ends converted, after a leading <br>.
					String html = "<br>\r\n" + StringsSupport.UpdateHtmlEndOfLine(WebUtility.HtmlEncode(text));
					int idx;
					if(bInsertToBeginning)
					{
						idx = body.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
						// Inserts just after the '>' that closes the <body ...> tag, or at the
						// start when there is no body tag. For '<html><body>Hi' the index is 12,
						// just before 'Hi'.
						idx = (idx >= 0) ? body.IndexOf('>', idx) + 1 : 0;
					}
					else
					{
						// Appending goes before the last </body>, or at the very end when there is
						// none.
						idx = body.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
						if(idx < 0)
							idx = body.Length;
					}
					return body.Insert(idx, html);
				}
			case BodyFormat.Rtf:
				{
					String rtf;
					// RTF is handled by RtfSupport; when that fails, the caller gets null.
					return RtfSupport.AddTextToRtf(body, text, bInsertToBeginning, out rtf) ? rtf : null;
				}
			}
			return null;
		}

		//-------------------------------------------------------------------------
		// adds the text to a text/plain or text/html part, the part is rewritten in UTF-8
		public static Boolean AddTextToBody(MimePart part, String text, Boolean bInsertToBeginning, String charset)
		{
			try
			{
				String ct = part.ContentType;
				// Any content type other than text/html is treated as plain text.
				BodyFormat bodyFormat = (String.Compare(ct, "text/html", true) == 0) ? BodyFormat.Html : BodyFormat.Text;

				String partCharset = GetParameter(part, HeaderId.ContentType, "charset");
				Encoding cs;
				// The part's own charset wins over the caller's; if neither yields an encoding,
				// ASCII is used to decode.
				if(!TryGetEncoding(!String.IsNullOrEmpty(partCharset) ? partCharset : charset, out cs))
					cs = Encoding.ASCII;

				String body = "";
				Stream stream;
				if(part.TryGetContentReadStream(out stream))
				{
					using(stream)
						body = GetDecodedString(stream, cs);
				}

				body = AddTextToBody(bodyFormat, body, text, bInsertToBeginning);
				if(body == null)
					return false;

				ContentTransferEncoding cte = part.ContentTransferEncoding;
				// Base64 is kept; any other transfer encoding becomes quoted-printable, which can
				// carry the UTF-8 bytes written below.
				if(cte != ContentTransferEncoding.Base64)
					cte = ContentTransferEncoding.QuotedPrintable;

				Byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
				using(Stream s = part.GetContentWriteStream(cte))
				{
					s.Write(bodyBytes, 0, bodyBytes.Length);
					s.Flush();
				}
				// The charset parameter must follow the rewrite, or readers would decode the UTF-8
				// bytes with the old charset.
				SetMimePartCharset(part, c_UTF8);
				return true;
			}
			catch(Exception e)
			{
				FSTrace.Trace(FSTrace.SEVR_ERR, "AddTextToBody() failed, Error : {0}", e.Message);
			}
			return false;
		}

		//-------------------------------------------------------------------------
		// finds the first inline text/html and text/plain parts of the message body (embedded messages excluded)
		public static Boolean FindMimeBody(EmailMessage msg, out MimePart firstAlternativeMimePart, out MimePart firstTextMimePart)
		{
			firstAlternativeMimePart = null;
			firstTextMimePart = null;

			// Depth-first walk: children are pushed last to first so they pop in document order.
			Stack<MimePart> parts = new Stack<MimePart>();
			if(msg.RootPart != null)
				parts.Push(msg.RootPart);

			while(parts.Count > 0)
			{
				MimePart part = parts.Pop();
				// Skipping an embedded message also skips all its children.
				if(part.IsEmbeddedMessage)
					continue;

				if(part.HasChildren)
				{
					for(MimeNode child = part.LastChild; child != null; child = child.PreviousSibling)
					{
						MimePart mp = child as MimePart;
						if(mp != null)
							parts.Push(mp);
					}
					continue;
				}

				// A part with a file name or an attachment disposition is treated as an
				// attachment, not as body.
				if(!String.IsNullOrEmpty(GetPartFilename(part)))
					continue;

				String disposition = GetHeaderValue(part, HeaderId.ContentDisposition);
				if(disposition != null && String.Compare(disposition, "attachment", true) == 0)
					continue;

				String ct = part.ContentType;
				// Only the first match of each type is kept; a later text/plain never replaces an
				// earlier one.
				if(firstTextMimePart == null && String.Compare(ct, "text/plain", true) == 0)
					firstTextMimePart = part;
				else if(firstAlternativeMimePart == null && String.Compare(ct, "text/html", true) == 0)
					firstAlternativeMimePart = part;
			}

			FSTrace.Trace(FSTrace.SEVR_INFO, "FindMimeBody() html:{0}, text:{1}", firstAlternativeMimePart != null, firstTextMimePart != null);
			return firstAlternativeMimePart != null || firstTextMimePart != null;
		}

		//-------------------------------------------------------------------------
		public static void SetMimePartCharset(MimePart part, String charset)
		{
			// Without a structured Content-Type header, the charset is left unchanged.
			ComplexHeader ct = part.Headers.FindFirst(HeaderId.ContentType) as ComplexHeader;
			if(ct == null)
				return;

			MimeParameter p = ct["charset"];
			if(p != null)
				p.Value = charset;
			else
				ct.AppendChild(new MimeParameter("charset", charset));
		}

		//-------------------------------------------------------------------------
		public static String GetPartFilename(MimePart part)
		{
			// The Content-Disposition filename is preferred, then the Content-Type name.
			String name = GetParameter(part, HeaderId.ContentDisposition, "filename");
			if(String.IsNullOrEmpty(name))
				name = GetParameter(part, HeaderId.ContentType, "name");
			return name;
		}

		//-------------------------------------------------------------------------
		private static String GetParameter(MimePart part, HeaderId hid, String name)
		{
			ComplexHeader header = part.Headers.FindFirst(hid) as ComplexHeader;
			if(header == null)
				return null;

			MimeParameter p = header[name];
			return (p != null) ? p.Value : null;
		}

		//-------------------------------------------------------------------------
		private static String GetHeaderValue(MimePart part, HeaderId hid)
		{
			Header header = part.Headers.FindFirst(hid);
			return (header != null) ? header.Value : null;
		}
	}
}
