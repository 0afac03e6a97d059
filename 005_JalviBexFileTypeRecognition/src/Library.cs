/*
 * Recognizes what a stream holds by comparing its first bytes with the entries of a line-based
 * magic database, and the first matching entry, in file order, gives extension, content type,
 * encoding and description. The constructor counts live objects under a static lock and refuses
 * any that break the single-instance rule. LoadMagicDatabase parses the file through
 * ReadMagicDatabase, ParseEntry and ParseValue. Recognize reads HeaderSize bytes, asks each
 * MagicEntry to Match them and, for encoding '*', calls TextEncoding. After Dispose, the public
 * methods other than Dispose throw NotInitialized, and each error is logged by Error before its
 * FTRException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace JalviBex.FileTypeRecognition
{
    /// <summary>
    /// Recognizes the type of a content by the magic database (ftrmagic.def, its format is written at its top)
    /// </summary>
    public class Library : IDisposable
    {
        #region PRIVATE DATA MEMBERS

        const int SEVR_ERR = 0x01;
        const int SEVR_INFO = 0x04;

        /// <summary>
        /// Bytes at the beginning of a content that the 'text' test and the '*' encoding look at
        /// </summary>
        const int TEXT_WINDOW = 4096;

        /// <summary>
        /// Guards instances and singleInstanceAlive, which all Library objects in the process
        /// share.
        /// </summary>
        static readonly object sync = new object();
        static int instances = 0;
        /// <summary>
        /// True while an object made with singleInstance true lives; while it does, no new object
        /// of either kind may be created.
        /// </summary>
        static bool singleInstanceAlive = false;

        /// <summary>
        /// Seven whitespace-separated fields: offset or range, test, value, extension, content
        /// type, encode type, and a description that takes the rest of the line, spaces included.
        /// The value field has no spaces, so a space in a value must be written as \x20.
        /// </summary>
        static readonly Regex entryFormat = new Regex(@"^(\S+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S.*)$");

        private bool singleInstance;
        private LogHandler logHandler;
        private bool disposed = false;
        /// <summary>
        /// Null until LoadMagicDatabase succeeds and again after Dispose; Recognize copies it to a
        /// local once, so a load that replaces it mid-scan does not change the entries being tried.
        /// </summary>
        private MagicDatabase mdb = null;

        #endregion //PRIVATE DATA MEMBERS

        /// <summary>
        /// Creates the library object
        /// </summary>
        /// <param name="singleInstance">true: no other Library object may live beside this one</param>
        public Library(bool singleInstance)
            : this(singleInstance, null)
        {
        }

        /// <summary>
        /// Creates the library object
        /// </summary>
        /// <param name="singleInstance">true: no other Library object may live beside this one</param>
        /// <param name="logHandler">receives the library's messages; may be null</param>
        public Library(bool singleInstance, LogHandler logHandler)
        {
            // Set before the lock because the refusal below already logs through it.
            this.logHandler = logHandler;
            lock (sync)
            {
                // Refused when a single-instance object is alive, or when this one asks to be
                // alone and others exist: with one ordinary object alive, new Library(false)
                // succeeds and new Library(true) throws.
                if (singleInstanceAlive || (singleInstance && instances > 0))
                {
                    Log(SEVR_ERR, Helpers.GetEnumValueDesrc(ErrorCode.MultipleInstance).Value);
                    throw new FTRMultipleInstanceException();
                }
                instances++;
                // Reaching here means singleInstanceAlive was false, so plain assignment sets it
                // only for a single-instance object.
                singleInstanceAlive = singleInstance;
            }
            this.singleInstance = singleInstance;
        }

        /// <summary>
        /// Checks that the file is a magic database the library can load
        /// </summary>
        public void ValidateMagicDatabase(string path)
        {
            CheckInitialized();
            MagicDatabase db = ReadMagicDatabase(path);
            Log(SEVR_INFO, "Magic database '{0}' is valid: {1} entries", path, db.Entries.Count);
        }

        /// <summary>
        /// Loads the magic database; it replaces the one loaded before
        /// </summary>
        public void LoadMagicDatabase(string path)
        {
            CheckInitialized();
            MagicDatabase db = ReadMagicDatabase(path);
            // Replaced only after the whole file has parsed, so a failing file leaves the earlier
            // database in use.
            this.mdb = db;
            Log(SEVR_INFO, "Magic database '{0}' loaded: {1} entries", path, db.Entries.Count);
        }

        /// <summary>
        /// Recognizes the type of the stream's content from its beginning; the stream's position is kept when it can seek
        /// </summary>
        /// <returns>the first matching entry of the magic database</returns>
        public FileTypeInfo Recognize(Stream stm)
        {
            CheckInitialized();
            MagicDatabase db = this.mdb;
            if (db == null)
            {
                throw Error(ErrorCode.NoMDB, "Recognize()");
            }
            if (stm == null)
            {
                throw Error(ErrorCode.InvalidFileHandle, "null stream");
            }

            // HeaderSize reaches the last byte any entry may compare, so one read serves every
            // entry.
            byte[] buf = new byte[db.HeaderSize];
            int len = 0;
            try
            {
                // A seekable stream is read from its start and then put back where it was; a
                // stream that can't seek is read from its current position and left past the bytes
                // read.
                long pos = stm.CanSeek ? stm.Position : -1;
                if (pos >= 0)
                {
                    stm.Seek(0, SeekOrigin.Begin);
                }
                int n;
                // Read may return fewer bytes than asked, so the loop goes on until the buffer is
                // full or Read returns 0 at the end.
                while (len < buf.Length && (n = stm.Read(buf, len, buf.Length - len)) > 0)
                {
                    len += n;
                }
                if (pos >= 0)
                {
                    stm.Seek(pos, SeekOrigin.Begin);
                }
            }
            catch (Exception e)
            {
                throw Error(ErrorCode.FileRead, e.Message);
            }
            // Needed before the entries are tried: IsText accepts zero bytes, so an empty stream
            // would otherwise match a text entry.
            if (len == 0)
            {
                throw Error(ErrorCode.FileEmpty, "empty stream");
            }

            // The first match wins, so a specific entry has to come before a broad one such as a
            // text test.
            foreach (MagicEntry entry in db.Entries)
            {
                if (entry.Match(buf, len))
                {
                    FileTypeInfo info = new FileTypeInfo();
                    info.Extension = entry.Extension;
                    info.ContentType = entry.ContentType;
                    // A full buffer counts as possibly truncated: with HeaderSize 4096, a file of
                    // exactly 4096 bytes is handled like a longer one.
                    info.EncodeType = (entry.EncodeType == "*") ? TextEncoding(buf, len, len == buf.Length) : entry.EncodeType;
                    info.Description = entry.Description;
                    Log(SEVR_INFO, "Recognized: {0} ({1}, {2}), entry at line {3}", info.Extension, info.ContentType, info.EncodeType, entry.Line);
                    return info;
                }
            }
            throw Error(ErrorCode.MDBUnrecognized, "no entry matches");
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                instances--;
                if (singleInstance)
                {
                    singleInstanceAlive = false;
                }
            }
            this.mdb = null;
        }

        #region PRIVATE METHODS

        void CheckInitialized()
        {
            if (disposed)
            {
                throw Error(ErrorCode.NotInitialized, "the library object is disposed");
            }
        }

        void Log(int severity, string format, params object[] args)
        {
            if (logHandler != null)
            {
                logHandler(severity, string.Format(format, args));
            }
        }

        FTRException Error(ErrorCode code, string detail)
        {
            // The detail goes in as an argument, not as part of the format, so braces in a path or
            // an exception message can't break string.Format.
            Log(SEVR_ERR, "{0}: {1}", Helpers.GetEnumValueDesrc(code).Value, detail);
            return new FTRException(code);
        }

        /// <summary>
        /// Reads and checks the magic database file
        /// </summary>
        MagicDatabase ReadMagicDatabase(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw Error(ErrorCode.FileNoName, "magic database");
            }
            if (!File.Exists(path))
            {
                throw Error(ErrorCode.FileNotExist, path);
            }

            string[] lines;
            try
            {
                lines = File.ReadAllLines(path, Encoding.UTF8);
            }
            catch (UnauthorizedAccessException e)
            {
                throw Error(ErrorCode.FileOpen, e.Message);
            }
            catch (IOException e)
            {
                throw Error(ErrorCode.FileRead, e.Message);
            }
            if (lines.Length == 0)
            {
                throw Error(ErrorCode.FileEmpty, path);
            }

            MagicDatabase db = new MagicDatabase();
            // Starts at TEXT_WINDOW so that the text test and the encoding always see up to 4096
            // bytes, however short the entries are.
            db.HeaderSize = TEXT_WINDOW;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                MagicEntry entry = ParseEntry(line, i + 1);
                if (entry == null)
                {
                    throw Error(ErrorCode.MDBInvalid, string.Format("{0}({1}): '{2}'", path, i + 1, lines[i]));
                }
                db.Entries.Add(entry);
                // Grows to the end of the farthest compare: range 8-16 with a 4-byte value needs
                // 20 bytes and leaves 4096, while offset 8000 with 6 bytes makes it 8006.
                db.HeaderSize = Math.Max(db.HeaderSize, entry.LastOffset + entry.Value.Length);
            }
            if (db.Entries.Count == 0)
            {
                throw Error(ErrorCode.MDBInvalid, path + " has no entries");
            }
            return db;
        }

        /// <summary>
        /// Parses one line of the magic database
        /// </summary>
        /// <returns>the entry; null if the line has invalid format</returns>
        static MagicEntry ParseEntry(string line, int lineNo)
        {
            Match m = entryFormat.Match(line);
            if (!m.Success)
            {
                return null;
            }
            MagicEntry entry = new MagicEntry();
            entry.Line = lineNo;

            // 'N' gives one part, parsed as both Offset and LastOffset; 'N-M' gives the inclusive
            // range N to M. NumberStyles.None takes digits only, so a sign, a space, '3-' or '-3'
            // fails, as does '16-8'.
            string[] offsets = m.Groups[1].Value.Split('-');
            if (offsets.Length > 2
                || !int.TryParse(offsets[0], NumberStyles.None, CultureInfo.InvariantCulture, out entry.Offset)
                || !int.TryParse(offsets[offsets.Length - 1], NumberStyles.None, CultureInfo.InvariantCulture, out entry.LastOffset)
                || entry.LastOffset < entry.Offset)
            {
                return null;
            }

            entry.Test = m.Groups[2].Value;
            string value = m.Groups[3].Value;
            if (entry.Test == "text")
            {
                // A text test needs '-' as its value and offset 0, and it looks at the whole
                // window rather than at one position.
                if (value != "-" || entry.Offset != 0 || entry.LastOffset != 0)
                {
                    return null;
                }
                entry.Value = new byte[0];
            }
            else if (entry.Test == "string" || entry.Test == "istring")
            {
                entry.Value = ParseValue(value);
                if (entry.Value == null)
                {
                    return null;
                }
            }
            else
            {
                return null;
            }

            entry.Extension = m.Groups[4].Value;
            entry.ContentType = m.Groups[5].Value;
            entry.EncodeType = m.Groups[6].Value;
            entry.Description = m.Groups[7].Value.Trim();
            return entry;
        }

        /// <summary>
        /// Decodes a value: printable ASCII characters, \xHH and \\
        /// </summary>
        /// <returns>the bytes; null if the value is invalid</returns>
        static byte[] ParseValue(string value)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\')
                {
                    byte b;
                    // '\\' gives one backslash; '\xHH' needs both hex digits present (i + 3 inside
                    // the value) and gives that byte, so '\x01AB' becomes 0x01, 'A', 'B'. Any
                    // other backslash makes the whole value invalid.
                    if (i + 1 < value.Length && value[i + 1] == '\\')
                    {
                        bytes.Add((byte)'\\');
                        i++;
                    }
                    else if (i + 3 < value.Length && value[i + 1] == 'x'
                        && byte.TryParse(value.Substring(i + 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out b))
                    {
                        bytes.Add(b);
                        i += 3;
                    }
                    else
                    {
                        return null;
                    }
                }
                else if (c > ' ' && c < 0x7F)
                {
                    // Reached only for printable ASCII from '!' to '~'; a space, a control
                    // character or anything beyond ASCII falls to the null below.
                    bytes.Add((byte)c);
                }
                else
                {
                    return null;
                }
            }
            return (bytes.Count > 0) ? bytes.ToArray() : null;
        }

        /// <summary>
        /// true when the content's beginning has no control characters but TAB, LF, VT, FF, CR and ESC
        /// </summary>
        static bool IsText(byte[] buf, int len)
        {
            // Only the first 4096 bytes count, even when HeaderSize read more; zero bytes give
            // true.
            len = Math.Min(len, TEXT_WINDOW);
            for (int i = 0; i < len; i++)
            {
                byte b = buf[i];
                // Rejects bytes below 0x20 other than 0x09-0x0D and 0x1B, and rejects 0x7F; bytes
                // from 0x80 up pass, so UTF-8 and 8-bit text count as text.
                if ((b < 0x20 && (b < 0x09 || b > 0x0D) && b != 0x1B) || b == 0x7F)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Works out the encoding of a text content from its beginning: us-ascii, utf-8 or 8bit
        /// </summary>
        /// <param name="truncated">true when the content may go on after len bytes</param>
        static string TextEncoding(byte[] buf, int len, bool truncated)
        {
            // When an entry made HeaderSize larger than 4096, only the window is examined, and
            // because the buffer goes on past it, the window counts as truncated.
            if (len > TEXT_WINDOW)
            {
                len = TEXT_WINDOW;
                truncated = true;
            }
            bool ascii = true;
            for (int i = 0; i < len && ascii; i++)
            {
                ascii = buf[i] < 0x80;
            }
            if (ascii)
            {
                return "us-ascii";
            }
            if (truncated)
            {
                // leave out a character cut at the end
                int cut = len;
                // Steps back over at most three continuation bytes (10xxxxxx) and then drops the
                // lead byte before them, if any, so a window ending E2 82 loses both bytes; a
                // complete sequence at the end is dropped the same way, and the rest is still
                // checked.
                while (cut > 0 && len - cut < 3 && (buf[cut - 1] & 0xC0) == 0x80)
                {
                    cut--;
                }
                if (cut > 0 && buf[cut - 1] >= 0xC0)
                {
                    cut--;
                }
                len = cut;
            }
            try
            {
                // The decoder throws on invalid bytes, so any bad sequence gives 8bit; for content
                // read whole, a cut sequence at the end is not trimmed and also gives 8bit.
                new UTF8Encoding(false, true).GetCharCount(buf, 0, len);
                return "utf-8";
            }
            catch (DecoderFallbackException)
            {
                return "8bit";
            }
        }

        #endregion //PRIVATE METHODS

        #region PRIVATE CLASSES

        /// <summary>
        /// The loaded magic database
        /// </summary>
        class MagicDatabase
        {
            public List<MagicEntry> Entries = new List<MagicEntry>();
            /// <summary>
            /// Bytes read from a content: as many as the entries look at
            /// </summary>
            public int HeaderSize;
        }

        /// <summary>
        /// One entry of the magic database
        /// </summary>
        class MagicEntry
        {
            public int Line;
            /// <summary>
            /// Offset and LastOffset bound, inclusive, the start positions at which Value is looked
            /// for.
            /// </summary>
            public int Offset;
            public int LastOffset;
            public string Test;
            public byte[] Value;
            public string Extension;
            public string ContentType;
            public string EncodeType;
            public string Description;

            public bool Match(byte[] buf, int len)
            {
                if (Test == "text")
                {
                    return IsText(buf, len);
                }
                // Tries each start while Value still fits in the bytes read: with range 8-16, a
                // 4-byte value and 12 bytes read, only position 8 is tried, and content shorter
                // than Offset plus the value length never matches.
                for (int pos = Offset; pos <= LastOffset && pos + Value.Length <= len; pos++)
                {
                    int i = 0;
                    while (i < Value.Length && Same(buf[pos + i], Value[i]))
                    {
                        i++;
                    }
                    if (i == Value.Length)
                    {
                        return true;
                    }
                }
                return false;
            }

            bool Same(byte b, byte v)
            {
                if (b == v)
                {
                    return true;
                }
                // istring matches ASCII letters in either case; bytes of 0x80 or more, and every
                // byte in a string test, must be equal.
                return Test == "istring" && b < 0x80 && v < 0x80 && char.ToLowerInvariant((char)b) == char.ToLowerInvariant((char)v);
            }
        }

        #endregion //PRIVATE CLASSES
    }
}
