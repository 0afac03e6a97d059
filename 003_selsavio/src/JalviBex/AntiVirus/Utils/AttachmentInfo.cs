/*
 * Recognizes and produces the text file that stands in for an attachment removed during scanning.
 * AttInfoProperties carries the raw field values of such a file. CreateVirusInfoFile renders a
 * template through UpdateVirusInfoText, appends key=value lines, prefixes three fixed bytes and
 * ends with a CheckSum= line holding a CRC of everything before it. IsItVirusInfoFile reverses
 * this: it matches the attachment name, finds the checksum near the end of the data, verifies the
 * CRC, parses the fields and classifies the quarantine type. init must run after Localization is
 * loaded and before IsItVirusInfoFile, because it fills the static encoding, checksum bytes and
 * localized prefixes they share.
 */
using System;
using System.Text;
using System.Collections.Generic;
using JalviBex.Management;

namespace JalviBex.AntiVirus.Utils
{
    /// <summary>
    /// Holds the field values parsed from or written to a replacement file; each value stays as the
    /// text found after its tag, so sizes and quarantine IDs are strings and may be empty, as in
    /// the samples below.
    /// </summary>
    internal class AttInfoProperties
    {
        //
        //INFECTED
        //
        //OriginalFileName=23    
        //OriginalFileSize=13    
        //Type=Virus
        //Message=EICAR-Test-File (not a virus) 68
        //Server=
        //QuarantineID=2 
        //Creator=Email
        //
        //SCANERROR
        //
        //OriginalFileName=Attachment_Information.tmp
        //OriginalFileSize=179
        //Type=
        //Message=Scanning error
        //Server=
        //QuarantineID=
        //Creator=Email
        //
        //UNALLOWED
        //
        //OriginalFileName=encrypted.zip
        //OriginalFileSize=1309
        //Type=
        //Message=Unallowed (unsupported attachment type)
        //Server=
        //QuarantineID=
        //Creator=Email
        //


        //strings from Attachment_Information.txt
        string name;
        string size;
        string type;
        string threat;
        string server;
        string qid;
        string creator;

        /// <summary>
        /// Stores the arguments as given; no value is checked or defaulted here.
        /// </summary>
        internal AttInfoProperties(string name, string size, string type,
                                                string threat, string server,
                                                string qid, string creator)
        {
            this.name = name;
            this.size = size;
            this.type = type;
            this.threat = threat;
            this.server = server;
            this.qid = qid;
            this.creator = creator;
        }
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }
        public string Size
        {
            get
            {
                return size;
            }
            set
            {
                size = value;
            }
        }
        /// <summary>
        /// Value of the Type= line; IsItVirusInfoFile stores an empty string when that line is
        /// absent.
        /// </summary>
        public string ThreatType
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }
        /// <summary>
        /// Value of the Message= line, or of the older VirusInfo= line when Message= is absent; its
        /// prefix decides the quarantine type.
        /// </summary>
        public string Threat
        {
            get
            {
                return threat;
            }
            set
            {
                threat = value;
            }
        }
        public string Server
        {
            get
            {
                return server;
            }
            set
            {
                server = value;
            }
        }
        /// <summary>
        /// Value of the QuarantineID= line, or of the older Quarantined= line.
        /// </summary>
        public string Qid
        {
            get
            {
                return qid;
            }
            set
            {
                qid = value;
            }
        }
        public string Creator
        {
            get
            {
                return creator;
            }
            set
            {
                creator = value;
            }
        }
    }


    internal static partial class FSAttInfoSupport
    {
        /// <summary>
        /// These five fields are filled by init and stay null until it runs; IsItVirusInfoFile
        /// dereferences bCheckSum, so calling it first throws inside its try block and yields
        /// false.
        /// </summary>
        static string sScanError;
        static string sUnallowed;
        static string sSuspicious;
        static Encoding utf8;
        /// <summary>
        /// UTF-8 bytes of "CheckSum=", searched for in the raw attachment bytes.
        /// </summary>
        static byte[] bCheckSum;

        /// <summary>
        /// This method initilizes internal data
        /// </summary>
        internal static void init()
        {
            // sCheckSum is set by a static field initializer, so it already holds its text when
            // this runs.
            utf8 = System.Text.Encoding.UTF8;
            bCheckSum = utf8.GetBytes(sCheckSum);
            sScanError = Localization.szScanningError;
            sUnallowed = Localization.szUnallowedContent;
            sSuspicious = Localization.szSuspicious;
            // The three localized strings serve as prefixes in IsItVirusInfoFile; an empty one
            // would match every Message value, so init throws instead.
            if (String.IsNullOrEmpty(sScanError) ||
                String.IsNullOrEmpty(sUnallowed) ||
                String.IsNullOrEmpty(sSuspicious))
            {
                throw new System.InvalidOperationException("Localization should be initialized first");
            }
        }


        /// <summary>
        /// Holds no resources to release; the static fields keep their values after this call.
        /// </summary>
        internal static void cleanup() {}


        // Defaut name for replacement file
        static string defReplacementFile = "Attachment_Information.txt";

        // Max size of replacement file ("Attachment_Information.txt")
        static int MAX_VINFO_TXT_SIZE = 8192;

        /// <summary>
        /// Tags that open each field line; getStringLine returns the text between a tag and the
        /// next carriage return. The _old variants are fallbacks accepted when the current tag is
        /// absent.
        /// </summary>
        static string sCheckSum = "CheckSum=";
        static string sFileName = "OriginalFileName=";
        static string sFileSize = "OriginalFileSize=";
        static string sThreat_old = "VirusInfo=";
        static string sThreat = "Message=";
        static string sServer = "Server=";
        static string sQid_old = "Quarantined=";
        static string sQid = "QuarantineID=";
        static string sCreator = "Creator=";
        static string sThreatType = "Type=";
        //support for old version (9.62) infectious grayware 
        static string sGraywareType1 = "grayware";
        static string sGraywareType2 = "greyware";

        /// <summary>
        /// This function detects if the file is replacement for infected attachment
        /// <param name="fileName">File path</param>
        /// <param name="replacementFiles">List of replacement file names. If NULL the default 
        /// replacement name "Attachment_Information.txt" is used.</param>
        /// </summary>
        internal static bool IsItVirusInfoFile(String fileName, 
                                               List<string> replacementFiles,
                                               System.IO.Stream attData, 
                                               ref AttInfoProperties res, ref QTYPE qtype)
        {
            // Any exception, such as a null attData or a failed read, lands in the catch below,
            // which resets both outputs and returns false.
            try
            {
                res = null;
                qtype = QTYPE.QUARANTINE_UNKNOWN;
                if (String.IsNullOrEmpty(fileName))
                    return false;
                FSTrace.Trace(FSTrace.SEVR_INFO, 
                                                 "IsItVirusInfoFile('{0}')", fileName);
                // The comparison ignores case and covers the whole name, so
                // "attachment_information.TXT" matches but "Attachment_Information.txt.bak" does
                // not; the list is consulted only when the default name fails.
                bool bIsReplacementFile = (String.Compare(fileName, defReplacementFile, true) == 0); 
                string detectedReplFile = defReplacementFile;
                if (!bIsReplacementFile && (replacementFiles != null))
                {
                    foreach (string file in replacementFiles)
                    {
                        if (String.Compare(fileName, file, true) == 0)
                        {
                            detectedReplFile = file;
                            bIsReplacementFile = true;
                            break;
                        }
                    }
                }
                if (!bIsReplacementFile)
                    return false;
                
                // A single Read call fills this buffer, so at most 8701 bytes (8192 + 512 - 3)
                // from the start are examined and the checksum must lie within them; bytes past
                // count stay zero, which ends the digit loop below.
                byte[] attInfoBytes = new byte[MAX_VINFO_TXT_SIZE + 512];
                
                int count = attInfoBytes.Length - 3;
                // Rewinds seekable streams because the CRC covers the data from its very first
                // byte; a non-seekable stream is read from its current position.
                if (attData.CanSeek)
                    attData.Seek(0, System.IO.SeekOrigin.Begin);
                count = attData.Read(attInfoBytes, 0, count);
                if (count <= 0)
                {
                    return false;
                }

                // size is where the search for "CheckSum=" starts, not a length: with count = 200
                // it is 200 - 9 - 23 = 168, so the tag must start within the final 32 bytes read,
                // where CreateVirusInfoFile places it. Fewer than 32 bytes are rejected.
                int end, offs, size = count - bCheckSum.Length - 23; // 23 -- CRC+NUL+CRLF

                if (size < 0)
                {
                    return false;
                }

                // offs becomes the index just after "CheckSum=", the first checksum digit.
                if ((offs = FSAttInfoSupport.memFindAndSkip(attInfoBytes, size, bCheckSum)) < 0)
                {
                    return false;
                }

                // Parses decimal digits up to the first non-digit; the uint cast below keeps only
                // the low 32 bits of the parsed number.
                ulong crcFile = 0;
                byte b;
                for (end = offs; end < attInfoBytes.Length; end++)
                {
                    b = attInfoBytes[end];
                    if (b < '0' || b > '9')
                        break;
                    crcFile = crcFile * 10 + (ulong)(b - '0'); 
                }

                uint crcFromFile = (uint)crcFile;
                // Hashes bytes 0 up to the start of "CheckSum=", the same range
                // CreateVirusInfoFile hashes, prefix bytes included; a tag with no digits parses
                // as 0 and passes only if this CRC is also 0.
                uint crcAttInfo = FCRC32.GetCRC32(attInfoBytes, 0, offs - bCheckSum.Length, 0);

                if (crcFromFile != crcAttInfo)
                {
                    return false;
                }

                // Walks back from the checksum until ten carriage returns are counted or index 0
                // is reached; the decrement runs once more after the tenth, so the slice starts
                // one byte before it. Field lookups then search only this tail, where the seven
                // field lines sit, not the whole template text.
                end = offs;
                for (int lines = 10; lines != 0 && offs > 0; offs--)
                {
                    if (attInfoBytes[offs] == '\r')
                    {
                        lines--;
                    }
                }

                // finfo runs from that point up to and including "CheckSum=", without the digits.
                string finfo = utf8.GetString(attInfoBytes, offs, end - offs);
                if (string.IsNullOrEmpty(finfo))
                    return false;
                string item;

                // Every tag but Type= is required; getStringLine takes the first occurrence, and
                // an empty value such as "Server=" gives "" rather than null, so empty fields
                // pass.
                item = getStringLine(finfo, sFileName);
                if (item == null)
                    return false;
                string name = item;
                
                item = getStringLine(finfo, sFileSize);
                if (item == null)
                    return false;
                string size1 = item;

                item = getStringLine(finfo, sThreat);
                if (item == null)
                {
                    item = getStringLine(finfo, sThreat_old);
                    if (item == null)
                        return false;
                }
                string threat = item;
                
                item = getStringLine(finfo, sServer);
                if (item == null)
                    return false;
                string server = item;

                item = getStringLine(finfo, sQid);
                if (item == null)
                {
                    item = getStringLine(finfo, sQid_old);
                    if (item == null)
                        return false;
                }
                string qid = item;
                
                item = getStringLine(finfo, sCreator);
                if (item == null)
                    return false;
                string creator = item;
                
                item = getStringLine(finfo, sThreatType);
                string type = (item == null) ? "" : item;

                // Starts as infected, then tests Message case-insensitively for the localized
                // scan-error, unallowed and suspicious prefixes in that order; only if none
                // matches does a Type starting with grayware or greyware select grayware. Example:
                // Type "Greyware/Adware" with an unmatched Message gives QUARANTINE_GRAYWARE.
                qtype = QTYPE.QUARANTINE_INFECTED;
                if (String.Compare(threat, 0, sScanError, 0, sScanError.Length, true) == 0)
                    qtype = QTYPE.QUARANTINE_SCANFAILURE;
                else
                if (String.Compare(threat, 0, sUnallowed, 0, sUnallowed.Length, true) == 0)
                    qtype = QTYPE.QUARANTINE_DISALLOWED;
                else
                if (String.Compare(threat, 0, sSuspicious, 0, sSuspicious.Length, true) == 0)
                    qtype = QTYPE.QUARANTINE_SUSPICIOUS;
                else
                if (!String.IsNullOrEmpty(type))
                {
                    if ((String.Compare(type, 0, sGraywareType1, 0, sGraywareType1.Length, true) == 0) || 
                        (String.Compare(type, 0, sGraywareType2, 0, sGraywareType2.Length, true) == 0))
                      qtype = QTYPE.QUARANTINE_GRAYWARE;
                }
                
                // Reached only after every check passed; each earlier return leaves res null and
                // qtype QUARANTINE_UNKNOWN as set at the start.
                res = new AttInfoProperties(name, size1, type, threat, server, qid, creator);
                FSTrace.Trace(FSTrace.SEVR_INFO,
                                                 "Detected:'{0}'", detectedReplFile);
                FSTrace.Trace(FSTrace.SEVR_INFO,
                                                 "FileName:'{0}'", res.Name);
                FSTrace.Trace(FSTrace.SEVR_INFO, 
                                                 "FileSize:'{0}'", res.Size);
                FSTrace.Trace(FSTrace.SEVR_INFO,
                                                 "Type    :'{0}'", res.ThreatType);
                FSTrace.Trace(FSTrace.SEVR_INFO, 
                                                 "Threat  :'{0}'", res.Threat);
                FSTrace.Trace(FSTrace.SEVR_INFO, 
                                                 "Server  :'{0}'", res.Server);
                FSTrace.Trace(FSTrace.SEVR_INFO,
                                                 "Qid     :'{0}'", res.Qid);
                FSTrace.Trace(FSTrace.SEVR_INFO,
                                                 "Creator :'{0}'", res.Creator);
                FSTrace.Trace(FSTrace.SEVR_INFO,
                                                 "QTYPE   :'{0}'", qtype);
                return true;
            }
            catch (Exception ex)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, 
                                    "IsItVirInfoFile() Failed : '{0}'", ex.Message);
                res = null;
                qtype = QTYPE.QUARANTINE_UNKNOWN;
            }
            return false;
        }

        /// <summary>
        /// This function creates replacement file
        /// <param name="res">AttInfoProperties of infected attachment.</param>
        /// <param name="text">Text which should be included into replacement file after fields.</param>
        /// </summary>
        internal static byte[] CreateVirusInfoFile(AttInfoProperties res, string text)
        {
            StringBuilder sb = new StringBuilder();

            // The rendered template comes first and the field lines follow it, so the fields sit
            // nearest the checksum, inside the ten-line window IsItVirusInfoFile parses. An empty
            // template contributes a single newline.
            sb.Append(UpdateVirusInfoText(res, text));
            sb.Append(Environment.NewLine); 
            sb.Append("OriginalFileName="); sb.Append(res.Name); 
            sb.Append(Environment.NewLine);
            sb.Append("OriginalFileSize="); sb.Append(res.Size); 
            sb.Append(Environment.NewLine);
            sb.Append("Type="); sb.Append(res.ThreatType); 
            sb.Append(Environment.NewLine);
            sb.Append("Message="); sb.Append(res.Threat); 
            sb.Append(Environment.NewLine);
            sb.Append("Server="); sb.Append(res.Server); 
            sb.Append(Environment.NewLine);
            sb.Append("QuarantineID="); sb.Append(res.Qid); 
            sb.Append(Environment.NewLine);
            sb.Append("Creator="); sb.Append(res.Creator); 
            sb.Append(Environment.NewLine);
            // the replacement file has CRLF line ends on every platform
            sb.Replace("\r\n", "\n").Replace("\n", "\r\n");

            // GetBytes emits no preamble, so the three bytes below are added explicitly; they are
            // part of the hashed data.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
            byte[] bytesTemp = new byte[bytes.Length + 3];
            bytesTemp[0] = 0xEF;
            bytesTemp[1] = 0xBB;
            bytesTemp[2] = 0xBF;
            bytes.CopyTo(bytesTemp, 3);
            bytes = bytesTemp;

            // The CRC covers the prefix bytes and all text; the CheckSum= line follows in decimal
            // with no line break after it, and IsItVirusInfoFile hashes exactly the bytes before
            // that tag.
            ulong crcTest = FCRC32.GetCRC32(bytes, 0, bytes.Length, 0);
            sb.Remove(0, sb.Length);
            sb.Append("CheckSum="); sb.Append(crcTest); 

            byte[] bytesCRC = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
            byte[] bytesFile = new byte[bytes.Length + bytesCRC.Length];
            bytes.CopyTo(bytesFile, 0);
            bytesCRC.CopyTo(bytesFile, bytes.Length);
            return bytesFile;
        }

        /// <summary>
        /// This function creates text for replacement file
        /// <param name="res">AttInfoProperties of infected attachment.</param>
        /// <param name="text">Text which should be used to create replacement file content</param>
        /// </summary>
        static string UpdateVirusInfoText(AttInfoProperties res, string text)
        {
            // Null or empty text yields a bare newline and skips placeholder processing.
            if (String.IsNullOrEmpty(text))
            {
                return Environment.NewLine;
            }
            // Normalizes to CRLF so getStringLine, which splits on '\r', sees each line end.
            text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            string item;

            /* $ANTI-VIRUS-SERVER */
            item = "$ANTI-VIRUS-SERVER";
            // Each placeholder is replaced at its first occurrence only; a second "$THREAT" stays
            // as written. Example: "Found $THREAT in $AFFECTED-FILENAME" with Threat "EICAR" and
            // Name "a.zip" becomes "Found EICAR in a.zip".
            int offs = text.IndexOf(item);
            if (offs >= 0)
            {
                text = text.Remove(offs, item.Length);
                // An empty Server falls back to the registry host name; the other placeholders
                // fall back to localized unknown or none texts.
                text = text.Insert(offs, (!String.IsNullOrEmpty(res.Server)) ? res.Server : GetHostName());
            }

            /* $AFFECTED-FILENAME */
            item = "$AFFECTED-FILENAME";
            offs = text.IndexOf(item);
            if (offs >= 0)
            {
                text = text.Remove(offs, item.Length);
                text = text.Insert(offs, 
                        (!String.IsNullOrEmpty(res.Name)) ? res.Name : Localization.szUnknown);
            }

            /* $AFFECTED-FILESIZE */
            item = "$AFFECTED-FILESIZE";
            offs = text.IndexOf(item);
            if (offs >= 0)
            {
                text = text.Remove(offs, item.Length);
                text = text.Insert(offs, (!String.IsNullOrEmpty(res.Size)) ? res.Size : Localization.szUnknown);
            }

            /* $THREAT */
            item = "$THREAT";
            offs = text.IndexOf(item);
            if (offs >= 0)
            {
                text = text.Remove(offs, item.Length);
                text = text.Insert(offs, (!String.IsNullOrEmpty(res.Threat)) ? res.Threat : Localization.szUnknown);
            }

            /* $TAKEN-ACTION */
            item = "$TAKEN-ACTION";
            offs = text.IndexOf(item);
            if (offs >= 0)
            {
                text = text.Remove(offs, item.Length);
                // Always inserts the localized removed-action text, whatever res holds.
                text = text.Insert(offs, Localization.szActionRemoved);
            }

            /* $QUARANTINE-ID */
            item = "$QUARANTINE-ID";
            offs = text.IndexOf(item);
            if (offs >= 0)
            {
                text = text.Remove(offs, item.Length);
                text = text.Insert(offs, (!String.IsNullOrEmpty(res.Qid)) ? res.Qid : Localization.szNone);
            }
            return text;
        }

        /// <summary>
        /// This function retrives host name from registry
        /// </summary>
        public static string GetHostName()
        {
            // Reads the Hostname value under the TCP/IP parameters key; used for
            // $ANTI-VIRUS-SERVER when no server was recorded.
            string key = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
            return JalviBex.Management.RegistrySupport.RegGetStringValue(key, "Hostname", null);
        }

        /// <summary>
        /// This function retrives the value of tag propName from MESSAGE_INFO text
        /// </summary>
        /// <param name="inputText">A text which contains information data.</param>
        /// <param name="propName">Tag for which a value should be retrived.</param>
        private static string getStringLine(string inputText, string propName)
        {
            // Returns null only for an empty argument or an absent tag; a found tag yields the
            // text up to the next '\r', or to the end when there is none. Example: in
            // "Server=\r\nQuarantineID=2", "Server=" gives "" and "QuarantineID=" gives "2".
            if (String.IsNullOrEmpty(inputText) || String.IsNullOrEmpty(propName))
            {
                return null;
            }
            int offset = inputText.IndexOf(propName);
            if (offset < 0)
            {
                return null;
            }
            offset += propName.Length;
            int offsetEnd = inputText.IndexOf('\r', offset);
            if (offsetEnd < offset)
            {
                return inputText.Substring(offset);
            }
            return inputText.Substring(offset, offsetEnd - offset);
        }

        /// <summary>
        /// This function finds an item into the buffer and returns the index
        /// </summary>
        /// <param name="buffer">A buffer in which the item should be find.</param>
        /// <param name="offset">The index in the buffer from which the item should be find.</param>
        /// <param name="item">An item which should be find.</param>
        private static int memFind(byte[] buffer, int offset, byte[] item)
        {
            // Byte-by-byte search from offset; returns the index where item begins, or -1 when
            // offset is negative or leaves no room for item.
            int size1 = buffer.Length;
            int size2 = item.Length;
            if (offset < 0)
            {
                return -1;
            }
            if (offset + size2 > size1)
            {
                return -1;
            }
            int i, j;

            int end = size1 - size2 + 1;
            // After a partial match fails, i moves back by j so scanning resumes one byte after
            // where that match began. Example: buffer "aab", item "ab": index 0 matches 'a', 'b'
            // fails at 1, i returns to 0, the loop advances to 1, then "ab" matches and 1 is
            // returned.
            for (i = offset, j = 0; i < end; i++)
            {
                if (buffer[i] == item[j])
                {
                    if (++j == size2)
                    {
                        return i + 1 - j;
                    }
                    continue;
                }
                i -= j;
                j = 0;
            }
            return -1;
        }

        /// <summary>
        /// This function finds an item into the buffer and 
        /// returns the index of the end of item in the buffer.
        /// Item should be found immediately from the offset.
        /// </summary>
        /// <param name="buffer">A buffer in which the item should be find.</param>
        /// <param name="offset">The index in the buffer from which the item should be find.</param>
        /// <param name="item">An item which should be find.</param>
        private static int memFindAndSkip(byte[] buffer, int offset, byte[] item)
        {
            // Returns the index just past item, or the negative result unchanged.
            offset = memFind(buffer, offset, item);
            if (offset >= 0)
            {
                offset += item.Length;
            }
            return offset;
        }
    }
}
