// Stand-in for the content-scanner server's scanning engine: scans the bytes of one object with the options the
// client sends (-virus-check, -greyware-check, -scan-archive and the -archive-*/-max-nested-archive/-suspect-* family,
// -vod, -spam-check, -report-spam-tests, -ct-refid). Signatures: the EICAR test string is the virus
// "EICAR-Test-File", the riskware test string below is grayware, the GTUBE test string is spam; zip archives are
// opened (nested ones too) when archive scanning is on, and disinfection drops the infected entries.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using JalviBex.Scip.Client;

namespace ScannerServer
{
    internal sealed class ContentScanner
    {
        public const string DatabaseVersion = "2026-12-01_01";

        // kept in two parts so that this source file itself is not taken for the test file
        private static readonly string EicarSignature = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        private static readonly string RiskwareSignature = "X5O!RISKWARE-" + "STANDARD-TEST-FILE!$R+R*";
        private static readonly string GtubeSignature = "XJS*C4JDBQADN1.NSBN3*2IDNEN*" + "GTUBE-STANDARD-ANTI-UBE-TEST-EMAIL*C.34X";
        private static readonly Regex AttachmentName = new Regex("(?:file)?name\\*?=\\s*\"?([^\";\\r\\n]+)", RegexOptions.IgnoreCase);
        private static readonly string[] ExecutableExtensions = { ".exe", ".scr", ".pif", ".com", ".bat", ".cmd", ".vbs", ".js" };

        private const int SCL_MAX = 9;

        internal sealed class Verdict
        {
            public FScipScanResultCode Result = FScipScanResultCode.eNotInfected;
            public string Info = "";
            public byte[] NewContent;
        }

        private readonly Dictionary<string, string> m_opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly FScipScanType m_scanType;

        public ContentScanner(string options, FScipScanType scanType)
        {
            m_scanType = scanType;
            // -name=value or -name="value with spaces"
            foreach (Match m in Regex.Matches(options ?? "", "-([A-Za-z0-9-]+)=(\"[^\"]*\"|\\S*)"))
            {
                string value = m.Groups[2].Value;
                m_opt[m.Groups[1].Value] = value.StartsWith("\"") ? value.Trim('"') : value;
            }
        }

        private int Int(string name, int def)
        {
            string value;
            if (!m_opt.TryGetValue(name, out value))
                return def;
            int n;
            if (!int.TryParse(value, out n))
                throw new FormatException("option -" + name + " is not a number: '" + value + "'");
            return n;
        }

        private bool On(string name, bool def)
        {
            return Int(name, def ? 1 : 0) != 0;
        }

        public Verdict Scan(string name, byte[] content)
        {
            Verdict v = new Verdict();
            string text = Encoding.GetEncoding(28591).GetString(content);
            List<string> info = new List<string>();

            if (On("virus-check", true))
            {
                v = ScanObject(name, content, text, 0);
                if (v.Result != FScipScanResultCode.eNotInfected)
                    return v;
            }

            if (On("vod", false))
            {
                // proactive detection: an executable attachment is a medium risk, one hiding behind a second extension a high one
                foreach (Match m in AttachmentName.Matches(text))
                {
                    string file = m.Groups[1].Value.Trim().ToLowerInvariant();
                    string ext = Path.GetExtension(file);
                    if (Array.IndexOf(ExecutableExtensions, ext) < 0)
                        continue;
                    bool hidden = Path.GetExtension(Path.GetFileNameWithoutExtension(file)).Length > 0;
                    if (v.Result != FScipScanResultCode.SRC_SUSPICIOUS || hidden)
                    {
                        v.Result = FScipScanResultCode.SRC_SUSPICIOUS;
                        info.RemoveAll(delegate(string s) { return s.StartsWith("vod="); });
                        info.Add("vod=" + (hidden ? 2 : 1));
                    }
                }
            }

            if (On("spam-check", false) && v.Result == FScipScanResultCode.eNotInfected)
            {
                int score = 0;
                if (text.Contains(GtubeSignature))
                    score = SCL_MAX;
                info.Add("spam-check=" + score);
                info.Add("database-version=[" + DatabaseVersion + "]");
            }

            if (On("ct-refid", false))
            {
                using (SHA1 sha = SHA1.Create())
                    info.Add("ct-refid=[str=" + BitConverter.ToString(sha.ComputeHash(content), 0, 8).Replace("-", "") + "]");
            }

            if (On("spam-check", false) && On("report-spam-tests", false) && v.Result == FScipScanResultCode.eNotInfected)
                info.Add("spam-tests=" + (text.Contains(GtubeSignature) ? "GTUBE" : ""));

            v.Info = string.Join(", ", info.ToArray());
            return v;
        }

        // Scans one object (text: its bytes as Latin-1): a plain file, or a zip archive (depth = how many archives enclose it).
        private Verdict ScanObject(string name, byte[] content, string text, int depth)
        {
            Verdict v = new Verdict();
            if (text.Contains(EicarSignature))
            {
                v.Result = FScipScanResultCode.DETECTION_VIRUS;
                v.Info = "EICAR-Test-File";
                return v;
            }
            if (IsZip(content) && On("scan-archive", false) && (depth > 0 || ArchiveIsScanned(name)))
                return ScanArchive(content, depth + 1);
            if (On("greyware-check", false) && text.Contains(RiskwareSignature))
            {
                v.Result = FScipScanResultCode.SRC_GRAYWARE;
                v.Info = "Riskware.TestFile \"" + name + "\"";
            }
            return v;
        }

        private Verdict ScanArchive(byte[] content, int level)
        {
            Verdict found = new Verdict();
            Dictionary<string, bool> encrypted = EncryptedEntries(content);
            List<KeyValuePair<string, byte[]>> kept = new List<KeyValuePair<string, byte[]>>();
            bool changed = false;
            List<string> disallowed = Patterns("archive-disallowed");

            using (ZipArchive zip = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    Verdict v = new Verdict();
                    byte[] data = null;
                    if (encrypted.ContainsKey(entry.FullName) && encrypted[entry.FullName])
                    {
                        if (On("suspect-pwd-archive", false))
                        {
                            v.Result = FScipScanResultCode.SRC_ARCHIVE;
                            v.Info = "Password protected archive";
                        }
                    }
                    else if (entry.Name.Length > 0)
                    {
                        using (Stream s = entry.Open())
                        using (MemoryStream ms = new MemoryStream())
                        {
                            s.CopyTo(ms);
                            data = ms.ToArray();
                        }
                        if (Matches(disallowed, entry.Name))
                        {
                            v.Result = FScipScanResultCode.SRC_ARCHIVE;
                            v.Info = "Disallowed file '" + entry.Name + "' found inside archive";
                        }
                        else if (IsZip(data) && level >= Int("max-nested-archive", 255))
                        {
                            if (On("suspect-nested-archive", false))
                            {
                                v.Result = FScipScanResultCode.SRC_ARCHIVE;
                                v.Info = "Exceeded maximum nesting level";
                            }
                        }
                        else
                            v = ScanObject(entry.Name, data, Encoding.GetEncoding(28591).GetString(data), level);
                    }

                    if (v.Result == FScipScanResultCode.DETECTION_VIRUS || v.Result == FScipScanResultCode.DETECTION_DISINFECTED)
                    {
                        if (found.Result != FScipScanResultCode.DETECTION_VIRUS)
                        {
                            found.Result = v.Result;
                            found.Info = v.Info;
                        }
                        if (m_scanType == FScipScanType.ScanAndDisinfect)
                        {
                            changed = true;
                            if (v.NewContent == null)
                                continue;               // the infected entry is dropped
                            data = v.NewContent;        // a nested archive that was cleaned
                        }
                    }
                    else if (v.Result != FScipScanResultCode.eNotInfected && found.Result == FScipScanResultCode.eNotInfected)
                    {
                        found.Result = v.Result;
                        found.Info = v.Info;
                    }
                    kept.Add(new KeyValuePair<string, byte[]>(entry.FullName, data));
                }
            }

            if (changed)
            {
                found.Result = FScipScanResultCode.DETECTION_DISINFECTED;
                found.NewContent = BuildZip(kept);
            }
            return found;
        }

        private static byte[] BuildZip(List<KeyValuePair<string, byte[]>> entries)
        {
            MemoryStream ms = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (KeyValuePair<string, byte[]> e in entries)
                {
                    using (Stream s = zip.CreateEntry(e.Key).Open())
                    {
                        if (e.Value != null)
                            s.Write(e.Value, 0, e.Value.Length);
                    }
                }
            }
            return ms.ToArray();
        }

        // The central directory of a zip: which entries are encrypted (general purpose flag bit 0).
        private static Dictionary<string, bool> EncryptedEntries(byte[] zip)
        {
            Dictionary<string, bool> result = new Dictionary<string, bool>();
            int eocd = -1;
            for (int i = zip.Length - 22; i >= 0; i--)
            {
                if (zip[i] == 'P' && zip[i + 1] == 'K' && zip[i + 2] == 5 && zip[i + 3] == 6)
                {
                    eocd = i;
                    break;
                }
            }
            if (eocd < 0)
                throw new InvalidDataException("zip archive without central directory");
            int count = BitConverter.ToUInt16(zip, eocd + 10);
            int pos = (int)BitConverter.ToUInt32(zip, eocd + 16);
            for (int n = 0; n < count; n++)
            {
                if (pos + 46 > zip.Length || BitConverter.ToUInt32(zip, pos) != 0x02014b50)
                    throw new InvalidDataException("broken zip central directory");
                int flags = BitConverter.ToUInt16(zip, pos + 8);
                int nameLen = BitConverter.ToUInt16(zip, pos + 28);
                int extraLen = BitConverter.ToUInt16(zip, pos + 30);
                int commentLen = BitConverter.ToUInt16(zip, pos + 32);
                string entryName = ((flags & 0x800) != 0 ? Encoding.UTF8 : Encoding.GetEncoding(28591)).GetString(zip, pos + 46, nameLen);
                result[entryName] = (flags & 1) != 0;
                pos += 46 + nameLen + extraLen + commentLen;
            }
            return result;
        }

        private static bool IsZip(byte[] data)
        {
            return data.Length >= 4 && data[0] == 'P' && data[1] == 'K' && ((data[2] == 3 && data[3] == 4) || (data[2] == 5 && data[3] == 6));
        }

        // -archive-included / -archive-excluded name the archives (by the scanned object's name) opened or left closed.
        private bool ArchiveIsScanned(string name)
        {
            List<string> included = Patterns("archive-included");
            if (Matches(Patterns("archive-excluded"), name))
                return false;
            return included.Count == 0 || Matches(included, name);
        }

        private List<string> Patterns(string option)
        {
            List<string> list = new List<string>();
            string value;
            if (m_opt.TryGetValue(option, out value))
            {
                foreach (string p in value.Split(new char[] { '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (p.Trim().Length > 0)
                        list.Add(p.Trim());
                }
            }
            return list;
        }

        private static bool Matches(List<string> patterns, string name)
        {
            foreach (string p in patterns)
            {
                string re = "^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                if (Regex.IsMatch(name ?? "", re, RegexOptions.IgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
