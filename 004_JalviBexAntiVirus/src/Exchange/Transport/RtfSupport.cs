using System;
using System.Text;

using Microsoft.Exchange.Data.Transport.Email;
using JalviBex.FSAVCIPC;
using JalviBex.AntiVirus.Utils;

namespace JalviBex.AntiVirus.Exchange.Transport
{
	/// <summary>
	/// Handles rtf structure in email body
	/// </summary>
	/// 
	internal static class RtfSupport
	{
		#region Public methods

		public static bool AddTextToRtf(string rtf, string addText, bool bInsertToBeginning, out string result)
		{
			bool bResult = false;
			result = null;

			//extract original body format from RTF header:
			BodyFormat currentBodyFormat = BodyFormat.Rtf;
			if (rtf.IndexOf(@"\fromhtml") >= 0)
			{
				currentBodyFormat = BodyFormat.Html;
			}
			else if (rtf.IndexOf(@"\fromtext") >= 0)
			{
				currentBodyFormat = BodyFormat.Text;
			}

			FSTrace.Trace(FSTrace.SEVR_INFO, "TNEF body type: {0}\n", currentBodyFormat);

			String rtfInner;
			if ( prepare_rtf_to_be_added(currentBodyFormat, addText,
					out rtfInner) == false)
			{
				return bResult;
			}
			if (rtfInner.Length <= 0)
			{
				return bResult;
			}

			if (bInsertToBeginning)
			{
				int nFontPos = rtf.IndexOf(@"}}");
				if (nFontPos >= 0)
				{
					result = rtf.Insert(nFontPos + 2, rtfInner);
					bResult = true;
				}
			}
			else
			{
				int nLast = rtf.LastIndexOf('}');
				if (nLast >= 0)
				{
					StringBuilder sbTemp = new StringBuilder();
					sbTemp.Append(rtf.Remove(nLast));
					sbTemp.Append(rtfInner);
					sbTemp.Append("}\r\n");
					result = sbTemp.ToString();
					bResult = true;
				}
			}
			return bResult;
		}

		#endregion Public methods

		#region Private methods
		/// <summary>
		/// convert the "non-RTF" given parameter to the RTF formatted string
		/// </summary>
		private static bool prepare_rtf_to_be_added(BodyFormat bodyFormat, string addText,
			out string result)
		{
			bool bResult = false;
			result = null;
			FSTrace.Trace(FSTrace.SEVR_INFO, "prepare_rtf_to_be_added()\n");

			//check that strings are given
			if (String.IsNullOrEmpty(addText) == true)
			{
				return bResult;
			}

			try
			{
				StringBuilder sbRtf = new StringBuilder();
				bool isHtmlBody = bodyFormat == BodyFormat.Html;

				// start of added text
				sbRtf.Append("\r\n\\uc0\\pard\\plain\\f0\\fs20 \\par \r\n");

				if (isHtmlBody == true)
				{
					sbRtf.Append(@"<HTML><HEAD>");
					sbRtf.Append(@"<meta http-equiv=""Content-Type"" content=""text/html"">");
					sbRtf.Append(@"</HEAD><BODY><FONT FACE=""arial"" COLOR=""#000000"" SIZE=""3"">");
				}

				int i;
				int iLen = addText.Length;
				StringBuilder sbRow = new StringBuilder();
				bool foundNewline = true;
				for (i = 0; i < iLen; )
				{
					// Search for the next EOL and convert all newlines
					// and EOLs to RTF format.
					int eol = addText.IndexOf('\n', i);
					foundNewline = eol >= 0;
					if (eol < 0) { eol = iLen; }

					//remove the EOLs from a single line
					string row = StringsSupport.RemoveEndingNewlineCharacters(
									 addText.Substring(i, eol - i));

					// write line contents, use \u for each character
					short uniValue;
					foreach (char c in row)
					{
						uniValue = (short)c;
						sbRow.Append(String.Format(@"\u{0}", uniValue));
					}

					if (foundNewline == true)
						sbRow.Append((isHtmlBody ? "\r\n<br>" : "\\par\r\n"));
					i = eol + 1;
				}
				sbRtf.Append(sbRow);

				if (isHtmlBody == true)
				{
					sbRtf.Append(@"</FONT></BODY></HTML>");
				}

				result = sbRtf.ToString();
				bResult = true;
			}
			catch (Exception)
			{
				result = null;
				bResult = false;
			}
			return bResult;
		}
		#endregion
	}
}
