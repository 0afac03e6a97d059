using System;
using System.Text;


namespace JalviBex.AntiVirus.Exchange.Transport
{
	/// <summary>
	/// Convenience methods for string conversions
	/// </summary>
	internal static class StringsSupport
	{
		#region Public methods
		public static string RemoveEndingNewlineCharacters(string row)
		{
			if (String.IsNullOrEmpty(row) == true)
			{
				return row;
			}

			char c;

			//this is the string length:
			UInt32 upper = (UInt32)row.Length;

			// strings are not null terminated, so we have to
			// check boundaries manually
			UInt32 lower = upper;
			while (lower > 0)
			{
				c = row[(int)lower - 1];
				if (c != '\r' && c != '\n')
				{
					break;
				}
				lower--;
			}
			if (lower == upper)
			{
				return row;
			}
			else
			{
				return row.Substring(0, (int)lower);
			}
		}

		/// <summary>
		/// switch all EOL characters to proper format in a string
		/// </summary>
		public static string UpdateTextEndOfLine(String text)
		{
			return UpdateEndOfLineCharacters(text, "\r\n");
		}

		public static string UpdateHtmlEndOfLine(String text)
		{
			return UpdateEndOfLineCharacters(text, "<br>\r\n");
		}

		public static string UpdateEndOfLineCharacters(String text, String newline)
		{
			if (String.IsNullOrEmpty(text) == true) { return ""; }

			int pos;
			int end;
			//this is the string length:
			int lower = text.Length;
			StringBuilder sb = new StringBuilder();

			// strings are not null terminated, so we have to
			// check boundaries manually
			pos = 0;
			while (pos < lower)
			{
				end = text.IndexOf('\n', pos);
				if (end < 0)
				{
					sb.Append(text.Substring(pos));
					break;
				}

				sb.Append(RemoveEndingNewlineCharacters(text.Substring(pos, end - pos)));

				sb.Append(newline);

				pos = end + 1;
			}
			return sb.ToString();
		}

		#endregion Public methods
	}
}
