// Stands in for the policy storage of the JalviBex Management Agent: the policies (scalars and tables)
// kept in a plain text file that a person can read and edit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ManagementAgent
{
    /// <summary>A policy as the agent keeps it: type names and values as text, null for no value.</summary>
    public class StoredPolicy
    {
        public string Oid;
        public string Type;
        public string Value;
        public List<string> Columns = new List<string>();
        public List<string[]> Rows = new List<string[]>();
    }

    /// <summary>
    /// The policy file: one line "oid type value" per scalar; a table is a line "oid Table columntype..."
    /// (an index column's type ends with '*') followed by one indented line per row, "value, value, ...".
    /// A value is a bare word or "quoted text" (escapes \" \\ \n \r \t); the bare word null is no value.
    /// </summary>
    public static class PolicyFile
    {
        public const string Header =
            "# JalviBex Management Agent policies.\n" +
            "# A scalar is one line:  <oid> <type> <value>\n" +
            "# A table is a line  <oid> Table <column type>...  (an index column's type ends with *),\n" +
            "# followed by its rows, one indented line each:  <value>, <value>, ...\n" +
            "# Types: Null Oid OctetString DisplayString Address Opaque Number Counter Gauge Ticks Table.\n" +
            "# A value is a bare word or \"quoted text\" (escapes \\\" \\\\ \\n \\r \\t); the bare word null is no value;\n" +
            "# OctetString, Address and Opaque values are hex digits.\n";

        public static List<StoredPolicy> Load(string path)
        {
            List<StoredPolicy> policies = new List<StoredPolicy>();
            if (!File.Exists(path))
                return policies;
            StoredPolicy table = null;
            int number = 0;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                number++;
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#"))
                    continue;
                try
                {
                    if (char.IsWhiteSpace(line[0]))
                    {
                        if (table == null)
                            throw new FormatException("a row without its table");
                        List<string> cells = Values(text, ',');
                        if (cells.Count != table.Columns.Count)
                            throw new FormatException(string.Format("{0} values for {1} columns", cells.Count, table.Columns.Count));
                        table.Rows.Add(cells.ToArray());
                        continue;
                    }
                    List<string> words = Values(text, ' ');
                    if (words.Count < 2)
                        throw new FormatException("no type");
                    StoredPolicy p = new StoredPolicy { Oid = words[0], Type = words[1] };
                    if (string.Equals(p.Type, "Table", StringComparison.OrdinalIgnoreCase))
                        p.Columns.AddRange(words.GetRange(2, words.Count - 2));
                    else if (words.Count == 3)
                        p.Value = words[2];
                    else if (words.Count > 3)
                        throw new FormatException("more than one value");
                    table = (p.Columns.Count > 0) ? p : null;
                    policies.RemoveAll(o => o.Oid == p.Oid);
                    policies.Add(p);
                }
                catch (FormatException e)
                {
                    throw new FormatException(string.Format("{0}({1}): {2}", path, number, e.Message));
                }
            }
            return policies;
        }

        public static void Save(string path, List<StoredPolicy> policies)
        {
            StringBuilder sb = new StringBuilder(Header);
            foreach (StoredPolicy p in policies)
                sb.Append(Format(p));
            string temp = path + ".new";
            File.WriteAllText(temp, sb.ToString().Replace("\n", Environment.NewLine), new UTF8Encoding(false));
            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);
        }

        /// <summary>The lines of one policy, as the file holds them.</summary>
        public static string Format(StoredPolicy p)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(p.Oid).Append(' ').Append(p.Type);
            if (string.Equals(p.Type, "Table", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string c in p.Columns)
                    sb.Append(' ').Append(c);
                sb.Append('\n');
                foreach (string[] row in p.Rows)
                {
                    sb.Append("    ");
                    for (int i = 0; i < row.Length; i++)
                        sb.Append(i > 0 ? ", " : "").Append(Quote(row[i]));
                    sb.Append('\n');
                }
                return sb.ToString();
            }
            if (!string.Equals(p.Type, "Null", StringComparison.OrdinalIgnoreCase))
                sb.Append(' ').Append(Quote(p.Value));
            return sb.Append('\n').ToString();
        }

        private static string Quote(string value)
        {
            if (value == null)
                return "null";
            bool bare = value.Length > 0 && value != "null";
            foreach (char c in value)
                bare &= char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' || c == ':' || c == '@' || c == '/';
            if (bare)
                return value;
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.Append('"').ToString();
        }

        // splits a line into its values: bare words or quoted texts, parted by the separator (and blanks)
        private static List<string> Values(string text, char separator)
        {
            List<string> values = new List<string>();
            int i = 0;
            while (i < text.Length)
            {
                while (i < text.Length && char.IsWhiteSpace(text[i]))
                    i++;
                if (i >= text.Length)
                    break;
                if (text[i] == '"')
                {
                    StringBuilder sb = new StringBuilder();
                    for (i++; i < text.Length && text[i] != '"'; i++)
                    {
                        char c = text[i];
                        if (c == '\\' && i + 1 < text.Length)
                        {
                            c = text[++i];
                            c = (c == 'n') ? '\n' : (c == 'r') ? '\r' : (c == 't') ? '\t' : c;
                        }
                        sb.Append(c);
                    }
                    if (i >= text.Length)
                        throw new FormatException("unterminated quoted text");
                    i++;
                    values.Add(sb.ToString());
                }
                else
                {
                    int start = i;
                    while (i < text.Length && text[i] != separator && !char.IsWhiteSpace(text[i]))
                        i++;
                    string word = text.Substring(start, i - start);
                    values.Add(word == "null" ? null : word);
                }
                while (i < text.Length && char.IsWhiteSpace(text[i]))
                    i++;
                if (i < text.Length && separator != ' ')
                {
                    if (text[i] != separator)
                        throw new FormatException("'" + separator + "' expected at column " + (i + 1));
                    i++;
                }
            }
            return values;
        }
    }
}
