// Stand-in for Microsoft.Exchange.Data.TextConverters.RtfToText (Microsoft.Exchange.Data.Common.dll):
// extracts the text of an RTF body (a small RTF reader: groups, control words, \'hh and \u escapes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Exchange.Data.TextConverters
{
    public class RtfToText
    {
        private static readonly string[] skipped = { "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "themedata", "colorschememapping", "latentstyles", "datastore", "xmlnstbl", "listtable", "listoverridetable", "rsidtbl", "generator", "header", "footer" };

        /// <summary>
        /// The mode is ignored in this stub, as in HtmlToText here. The Exchange class selects its
        /// kind of conversion by it.
        /// </summary>
        public RtfToText(TextExtractionMode mode)
        {
        }

        public Encoding OutputEncoding { get; set; }

        public void Convert(Stream sourceStream, TextWriter destinationWriter)
        {
            string rtf;
            using (StreamReader reader = new StreamReader(sourceStream, Encoding.GetEncoding(28591), false, 4096, true))
                rtf = reader.ReadToEnd();

            StringBuilder text = new StringBuilder();
            Encoding codepage = Encoding.GetEncoding(1252);
            Stack<bool> skipStack = new Stack<bool>();
            Stack<int> ucStack = new Stack<int>();
            bool skip = false;
            int uc = 1, pendingSkip = 0;
            List<byte> bytes = new List<byte>();
            int i = 0;
            while (i < rtf.Length)
            {
                char c = rtf[i];
                if (c != '\\' || i + 1 >= rtf.Length || rtf[i + 1] != '\'')
                    FlushBytes(bytes, codepage, text);
                if (c == '{')
                {
                    skipStack.Push(skip);
                    ucStack.Push(uc);
                    i++;
                }
                else if (c == '}')
                {
                    skip = skipStack.Count > 0 ? skipStack.Pop() : false;
                    uc = ucStack.Count > 0 ? ucStack.Pop() : 1;
                    i++;
                }
                else if (c == '\\')
                {
                    i++;
                    if (i >= rtf.Length)
                        break;
                    char n = rtf[i];
                    if (n == '\'')
                    {
                        int value = System.Convert.ToInt32(rtf.Substring(i + 1, Math.Min(2, rtf.Length - i - 1)), 16);
                        i += 3;
                        if (pendingSkip > 0) { pendingSkip--; continue; }
                        if (!skip)
                            bytes.Add((byte)value);
                    }
                    else if (n == '*')
                    {
                        skip = true;
                        i++;
                    }
                    else if (!char.IsLetter(n))
                    {
                        if (!skip && (n == '\\' || n == '{' || n == '}'))
                            text.Append(n);
                        else if (!skip && n == '~')
                            text.Append(' ');
                        i++;
                    }
                    else
                    {
                        int start = i;
                        while (i < rtf.Length && char.IsLetter(rtf[i])) i++;
                        string word = rtf.Substring(start, i - start);
                        int numStart = i;
                        if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i]))) i++;
                        while (i < rtf.Length && char.IsDigit(rtf[i])) i++;
                        string num = rtf.Substring(numStart, i - numStart);
                        int arg = num.Length > 0 && num != "-" ? int.Parse(num) : 0;
                        if (i < rtf.Length && rtf[i] == ' ') i++;

                        if (Array.IndexOf(skipped, word) >= 0)
                            skip = true;
                        else if (word == "ansicpg")
                        {
                            try { codepage = Encoding.GetEncoding(arg); } catch (Exception) { }
                        }
                        else if (word == "uc")
                            uc = arg;
                        else if (skip)
                            continue;
                        else if (word == "par" || word == "line" || word == "row")
                            text.Append("\r\n");
                        else if (word == "tab" || word == "cell")
                            text.Append('\t');
                        else if (word == "u")
                        {
                            text.Append((char)(arg < 0 ? arg + 65536 : arg));
                            pendingSkip = uc;
                        }
                    }
                }
                else if (c == '\r' || c == '\n')
                {
                    i++;
                }
                else
                {
                    i++;
                    if (pendingSkip > 0) { pendingSkip--; continue; }
                    if (!skip)
                        text.Append(c);
                }
            }
            FlushBytes(bytes, codepage, text);
            destinationWriter.Write(text.ToString().Trim());
            destinationWriter.Flush();
        }

        private static void FlushBytes(List<byte> bytes, Encoding codepage, StringBuilder text)
        {
            if (bytes.Count == 0)
                return;
            text.Append(codepage.GetString(bytes.ToArray()));
            bytes.Clear();
        }
    }
}
