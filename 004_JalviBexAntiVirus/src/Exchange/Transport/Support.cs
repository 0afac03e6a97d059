/*
 * Gathers the static helpers used by the transport code. It holds a shared file-type recognition
 * library, which ftrInit loads and ftrCleanup releases. It reads and writes mail item properties,
 * prefixing each short name into one common namespace. It pulls the sender IP out of the first
 * Received header, and it generates unique paths for temporary files and for messages dropped into
 * the Exchange pickup folder. All state is static: the library instance, the cached pickup folder
 * and two name counters; FTR is null until ftrInit succeeds.
 */
using Microsoft.Exchange.Data.Transport;
using System;
using System.Collections.Generic;
using System.Text;
using JalviBex.FileTypeRecognition;
using JalviBex.AntiVirus.Utils;


namespace JalviBex.AntiVirus.Exchange.Transport
{
    /// <summary>
    /// Miscellaneous utilities
    /// </summary>
    internal sealed class Support
    {
        #region FileType Recognition

        /// <summary>
        /// Shared recognition library; stays null until ftrInit succeeds and is set back to null by
        /// ftrCleanup or by a failed ftrInit.
        /// </summary>
        private static Library ftr = null;

        public static Library FTR { get { return ftr; } }

        /// <summary>
        /// Replaces any existing library with a fresh one and loads the magic database from the
        /// directory SYNETRADaemon reports; returns true only when the library is still set
        /// afterwards, so a load failure leaves FTR null and returns false.
        /// </summary>
        public static bool ftrInit()
        {
            try
            {
                // Releases a previous instance first, so a repeated ftrInit does not leave the old
                // library undisposed.
                ftrCleanup();
                ftr = new Library(true, (LogHandler)null);
                ftr.LoadMagicDatabase(SYNETRADaemon.GetCurrentDirectory()+"ftrmagic.def");
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "ftrInit() Failed : {0}", e.Message);
                // The constructor may have succeeded before the database load threw, so that
                // partly set-up instance is disposed here.
                if (ftr != null)
                {
                    ftr.Dispose();
                    ftr = null;
                }
            }
            return (ftr != null);
        }

        public static void ftrCleanup()
        {
            try
            {
                if (ftr != null)
                {
                    ftr.Dispose();
                }
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "ftrCleanup() Failed : {0}", e.Message);
            }
            finally
            {
                // Runs even if Dispose throws, so the field is null after every cleanup.
                ftr = null;
            }
        }

        #endregion

        #region ExchangeTransport MailItemProperties

        /// <summary>
        /// Index order matches getMessageType for 0 and 1 (internal, inbound); the switch maps
        /// every other value, including 2 and 3, to outbound.
        /// </summary>
        public static String[] m_MessageTypes = new String[] { "internal", "inbound", "outbound", "" };

        private static String m_propertiesBase = "JalviBex.AntiVirus.Exchange.Transport.";
        /// <summary>
        /// Short property names; the get and set helpers below prefix each one with
        /// m_propertiesBase before touching the mail item's property bag.
        /// </summary>
        public static String m_MessageTypeProp = "MessageType";
        public static String m_MessageReceivedFrom = "ReceivedFrom";
        public static String m_MessagePassThrough = "PassThrough";
        public static String m_MessageAddWarning = "AddMessageWarning";
        public static String m_MessageWarnText = "MessageWarningText";
        public static String m_MessageWarnSubj = "MessageWarningSubj";
        public static String m_MessageQuarantineId = "QuarantineId";


        public static FSMessageType getMessageType(int iMessageType)
        {
            switch (iMessageType)
            {
                case 0:
                    return FSMessageType.internalMessage;
                case 1:
                    return FSMessageType.inboundMessage;
                default:
                    return FSMessageType.outboundMessage;
            }
        }

        public static String getReceivedFromIP(MailItem m)
        {
            String ip = "";
            try
            {
                String s;
                int o, close;
                // Upper-casing makes the ' BY ' search case-insensitive; any exception while
                // reading the header falls to the outer catch, leaving the result empty.
                String received = m.Message.RootPart.Headers.FindFirst(Microsoft.Exchange.Data.Mime.HeaderId.Received).Value.ToUpper();
                // 1. cut the string at " BY " if such is present => in that case the rest of the header is added by Exchange server
                if ( (o=received.IndexOf(" BY "))>=0 )
                {
                    received = received.Remove(o);
                }
                // 2.1 iterate over all '(' chars
                o = 0;
                while ( (o=received.IndexOf('(',o)) >= 0)
                {
                    // o now points just past '(', so the substring excludes it and the search for
                    // ')' starts there.
                    o++;
                    // 2.2 find a closing ')'
                    if ( (close=received.IndexOf(')',o)) < 0) break;
                    // 2.3 extract the substring in between 
                    // 2.3.1 lets be extra paranoid - catch any internal exceptions and continue
                    try
                    {
                        s = received.Substring(o, close-o).Trim();
                        // 2.3.2 remove meta brackets if present  (Received: from 10.211.55.165 ([10.211.55.165])
                        if (!String.IsNullOrEmpty(s) &&
                            s.StartsWith("[") && s.EndsWith("]")
                           )
                        {
                            s = s.Remove(0, 1);
                            s = s.Remove(s.Length-1, 1);
                        }
                        // 2.3.3 Convert to System.Net.IPAddress and return if success
                        System.Net.IPAddress ipAddr;
                        // Parenthesised text that is not an address, such as a host name, fails
                        // TryParse, and the loop moves on to the next pair.
                        if (!String.IsNullOrEmpty(s) &&
                            System.Net.IPAddress.TryParse(s, out ipAddr)
                           )
                        {
                            ip = s;
                            break; // Done !
                        }
                    }
                    catch (Exception)
                    {
                        //do nothing. just continue searching.
                    }
 
                    // 2.4 continue to next '(' char
                    o = close;
                    // Resuming after ')' keeps the next IndexOf from finding the same '(' again.
                    o++;
                }
            }
            catch (Exception)
            {
            }
            return ip;
        }

        /// <summary>
        /// Example: 'MessageType' becomes 'JalviBex.AntiVirus.Exchange.Transport.MessageType'.
        /// </summary>
        public static String getFullPropertyName(String shortName)
        {
            // Prepend the global prefix - "JalviBex.AntiVirus.Exchange.Transport."
            StringBuilder fullPropName = new StringBuilder(m_propertiesBase.Length+shortName.Length+1);
            fullPropName.Append(m_propertiesBase);
            fullPropName.Append(shortName);
            return fullPropName.ToString();
        }

        public static void setIntProperty(MailItem m, String propName, int value)
        {
            String fullPropName = getFullPropertyName(propName);
            // Dictionary Add throws on an existing key, so the old value is removed first; this
            // turns each call into an overwrite.
            m.Properties.Remove(fullPropName);
            m.Properties.Add(fullPropName, value);
        }

        public static void setStrProperty(MailItem m, String propName, String value)
        {
            String fullPropName = getFullPropertyName(propName);
            // Same remove-then-add overwrite as setIntProperty.
            m.Properties.Remove(fullPropName);
            m.Properties.Add(fullPropName, value);
        }

        /// <summary>
        /// Returns -1 when the property is absent or holds something other than a boxed int,
        /// because the cast then throws and is caught; a stored -1 cannot be told apart from a
        /// missing one.
        /// </summary>
        public static int getIntProperty(MailItem m, String propName)
        {
            int value = -1;
            try
            {
                String fullPropName = getFullPropertyName(propName);
                if (m.Properties.ContainsKey(fullPropName))
                {
                    value = (int)m.Properties[fullPropName];
                }
            }
            catch (Exception)
            {
                value = -1;
            }
            return value;
        }
    
        /// <summary>
        /// Returns null when the property is absent or is not a string, because the failed cast is
        /// caught.
        /// </summary>
        public static String getStrProperty(MailItem m, String propName)
        {
            String value = null;
            try
            {
                String fullPropName = getFullPropertyName(propName);
                if (m.Properties.ContainsKey(fullPropName))
                {
                    value = (String)m.Properties[fullPropName];
                }
            }
            catch (Exception)
            {
                value = null;
            }
            return value;
        }

        #endregion

        #region Temporary file handling

        /// <summary>
        /// Shared counter; Interlocked.Increment gives each caller a distinct value even across
        /// threads, so the first name uses 2.
        /// </summary>
        private static int _TempNameIncrem = 1;

        /// <summary>
        /// Builds a path in folder, adding a separator if one is missing, or returns null for a
        /// null or empty folder. The name joins thread id, counter and DateTime.ToBinary in hex
        /// with no separators; for example, thread 0x1A with counter 2 gives 'SYNETRA1A2', then the
        /// time bits and '.TMP'. The file itself is not created.
        /// </summary>
        public static String newTemporaryFilename(String folder)
        {
            if( String.IsNullOrEmpty(folder) )
            {
                return null;
            }

            // 260 is only the initial capacity; StringBuilder grows past it for longer paths.
            StringBuilder fileName = new StringBuilder(260);

            fileName.Append(folder);
            if(!folder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                fileName.Append(System.IO.Path.DirectorySeparatorChar);
            }
            fileName.AppendFormat("SYNETRA{0:X}{1:X}{2:X}.TMP",
                (uint) System.Threading.Thread.CurrentThread.ManagedThreadId,
                (uint) System.Threading.Interlocked.Increment(ref _TempNameIncrem),
                (ulong) DateTime.Now.ToBinary());

            return fileName.ToString();
        }

        #endregion

        #region PickUp folder handling

        private static String _PickUpFolder = null;
        /// <summary>
        /// Separate counter for pickup names, incremented atomically like _TempNameIncrem.
        /// </summary>
        private static int _PickUpIncrem = 1;

        /// <summary>
        /// Reads the Path value under the HKLM Exchange PickUp key once and caches it. A missing
        /// key or value caches an empty string, so later calls also return empty without reading
        /// the registry again.
        /// </summary>
        public static String getPickUpFolder()
        {
            if ( _PickUpFolder == null )
            {
                Microsoft.Win32.RegistryKey _key = null;
                String keyName = "SOFTWARE\\Microsoft\\Exchange\\PickUp";
                String ret = "";
                if ( (_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName, false)) != null)
                {
                    Object o = null;
                    if ((o=_key.GetValue("Path",""))!= null)
                    {
                        ret = (String)o;
                    }
                    _key.Close();
                }

                if( String.IsNullOrEmpty(ret) )
                {
                    ret = "";
                }
                _PickUpFolder = ret;
            }

            return _PickUpFolder;
        }

        /// <summary>
        /// Returns a unique .EML path in the pickup folder, or null when no folder is configured.
        /// The name is 'FS' followed by the counter and DateTime.ToBinary in hex, with no thread
        /// id.
        /// </summary>
        public static String newPickupMessageName()
        {
            String folder = getPickUpFolder();
            if( String.IsNullOrEmpty(folder) )
            {
                return null;
            }

            StringBuilder fileName = new StringBuilder(260); 

            fileName.Append(folder);
            if(!folder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                fileName.Append(System.IO.Path.DirectorySeparatorChar);
            }
            fileName.AppendFormat("FS{0:X}{1:X}.EML",
                (uint) System.Threading.Interlocked.Increment(ref _PickUpIncrem),
                (ulong) DateTime.Now.ToBinary());

            return fileName.ToString();
        }

        #endregion
    }
}
