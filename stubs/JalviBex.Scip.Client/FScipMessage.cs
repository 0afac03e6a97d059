// Stand-in for the vendor's scanning-engine client library (JalviBex.Scip.Client):
// one message of the scanning protocol spoken with the content-scanner server (the stand-in in stubs/ScannerServer).
// A message is a start line, "Name: value" fields (values URI-escaped) and a blank line, then Content-Length bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace JalviBex.Scip.Client
{
    public sealed class FScipMessage
    {
        private Dictionary<string, string> m_fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string StartLine = "";
        public byte[] Content = new byte[0];

        public FScipMessage(string startLine)
        {
            StartLine = startLine;
        }

        public string this[string name]
        {
            get
            {
                string value;
                return m_fields.TryGetValue(name, out value) ? value : null;
            }
            set
            {
                m_fields[name] = value;
            }
        }

        public void Write(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(StartLine).Append("\r\n");
            foreach (KeyValuePair<string, string> field in m_fields)
            {
                if (field.Value != null && !field.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    sb.Append(field.Key).Append(": ").Append(Uri.EscapeDataString(field.Value)).Append("\r\n");
            }
            sb.Append("Content-Length: ").Append(Content.Length).Append("\r\n\r\n");
            byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
            stream.Write(Content, 0, Content.Length);
            stream.Flush();
        }

        // Returns null when the other side closed the connection before a message began.
        public static FScipMessage Read(Stream stream)
        {
            string line = ReadLine(stream);
            if (line == null)
                return null;
            FScipMessage msg = new FScipMessage(line);
            while ((line = ReadLine(stream)) != null && line.Length > 0)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    throw new InvalidDataException("malformed field: " + line);
                msg.m_fields[line.Substring(0, colon).Trim()] = Uri.UnescapeDataString(line.Substring(colon + 1).Trim());
            }
            if (line == null)
                throw new EndOfStreamException("connection closed inside a message");

            int length = int.Parse(msg["Content-Length"] ?? "0");
            msg.Content = new byte[length];
            int done = 0;
            while (done < length)
            {
                int n = stream.Read(msg.Content, done, length - done);
                if (n <= 0)
                    throw new EndOfStreamException("connection closed inside the content");
                done += n;
            }
            return msg;
        }

        private static string ReadLine(Stream stream)
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                    return line.Length == 0 ? null : Encoding.UTF8.GetString(line.ToArray());
                if (b != '\r')
                    line.WriteByte((byte)b);
            }
            return Encoding.UTF8.GetString(line.ToArray());
        }
    }
}
