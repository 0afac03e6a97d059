// Stand-in for Microsoft.Exchange.Data.TextConverters.HtmlToText (Microsoft.Exchange.Data.Common.dll):
// extracts the text of an HTML body, parsed with the NuGet package HtmlAgilityPack.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Microsoft.Exchange.Data.TextConverters
{
    public class HtmlToText
    {
        private static readonly string[] blocks = { "p", "div", "br", "tr", "li", "h1", "h2", "h3", "h4", "h5", "h6", "table", "blockquote", "pre", "hr", "title" };

        /// <summary>
        /// The mode is ignored in this stub, so every call does the same plain text extraction. The
        /// Exchange class selects its kind of conversion by the mode.
        /// </summary>
        public HtmlToText(TextExtractionMode mode)
        {
        }

        public bool DetectEncodingFromMetaTag { get; set; }

        public Encoding InputEncoding { get; set; }

        public Encoding OutputEncoding { get; set; }

        public void Convert(Stream sourceStream, TextWriter destinationWriter)
        {
            MemoryStream data = new MemoryStream();
            sourceStream.CopyTo(data);
            byte[] bytes = data.ToArray();
            Encoding encoding = InputEncoding ?? Encoding.UTF8;
            string html = encoding.GetString(bytes);
            if (DetectEncodingFromMetaTag)
            {
                Match meta = Regex.Match(html, @"<meta[^>]+charset\s*=\s*[""']?([\w\-]+)", RegexOptions.IgnoreCase);
                if (meta.Success)
                {
                    try
                    {
                        html = Encoding.GetEncoding(meta.Groups[1].Value).GetString(bytes);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }

            HtmlDocument document = new HtmlDocument();
            document.LoadHtml(html);
            StringBuilder text = new StringBuilder();
            Extract(document.DocumentNode, text);
            destinationWriter.Write(Regex.Replace(text.ToString(), @"(\r\n){3,}", "\r\n\r\n").Trim());
            destinationWriter.Flush();
        }

        private static void Extract(HtmlNode node, StringBuilder text)
        {
            foreach (HtmlNode child in node.ChildNodes)
            {
                switch (child.NodeType)
                {
                    case HtmlNodeType.Text:
                        string s = Regex.Replace(HtmlEntity.DeEntitize(child.InnerText), @"\s+", " ");
                        if (text.Length == 0 || text[text.Length - 1] == '\n')
                            s = s.TrimStart();
                        text.Append(s);
                        break;
                    case HtmlNodeType.Element:
                        string name = child.Name.ToLowerInvariant();
                        if (name == "script" || name == "style" || name == "head")
                            break;
                        bool block = Array.IndexOf(blocks, name) >= 0;
                        if (block && text.Length > 0 && text[text.Length - 1] != '\n')
                            text.Append("\r\n");
                        Extract(child, text);
                        if (block && text.Length > 0 && text[text.Length - 1] != '\n')
                            text.Append("\r\n");
                        break;
                }
            }
        }
    }
}
