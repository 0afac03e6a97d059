/*
 * Holds the scan outcome for one part of a mail message, such as an attachment or the body,
 * together with the message's properties. The constructor sets empty threat, reason and action
 * texts, a localized not-available size and the Attachment type, while m_Infected starts false
 * because nothing sets it there. The two static helpers sort scanner result codes: the modified
 * test covers the replaced and cleaned codes, and the infected test adds the found-bad code to
 * those two.
 */
using JalviBex.AntiVirus.Utils;
using JalviBex.Scip.Client;

namespace selsavio.ews
{
    /// <summary>
    /// Represents a message item stored at the Microsoft Exchange server.
    /// </summary>
    internal class FSMessageItem
    {
        /// <summary>
        /// Kind of message part the item describes; the constructor assumes Attachment until a
        /// caller changes it.
        /// </summary>
        internal enum Types
        {
            Attachment,
            MessageBody,
            OleObject
        }

        private string m_Name;
        private FSMsgProperties m_Props;
        private string m_Threat;
        private string m_Reason;
        private string m_Action;
        /// <summary>
        /// Kept as text; holds Localization.szNotAvailable until a caller stores a real size.
        /// </summary>
        private string m_Size;
        private bool m_Infected;
        private Types m_Type;

        /// <summary>
        /// Item name.
        /// </summary>
        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }

        /// <summary>
        /// Message properties.
        /// </summary>
        public FSMsgProperties Props
        {
            get
            {
                return m_Props;
            }
            set
            {
                m_Props = value;
            }
        }

        public string Threat
        {
            get
            {
                return m_Threat;
            }
            set
            {
                m_Threat = value;
            }
        }

        public string Reason
        {
            get
            {
                return m_Reason;
            }
            set
            {
                 m_Reason = value;
            }
        }

        public string Action
        {
            get
            {
                return m_Action;
            }
            set
            {
                 m_Action = value;
            }
        }

        public string Size
        {
            get
            {
                return m_Size;
            }
            set
            {
                 m_Size = value;
            }
        }

        public bool Infected
        {
            get
            {
                return m_Infected;
            }
            set
            {
                 m_Infected = value;
            }
        }

        public Types Type
        {
            get
            {
                return m_Type;
            }
            set
            {
                 m_Type = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the FSMessageItem class.
        /// </summary>
        public FSMessageItem(string name, FSMsgProperties props)
        {
            m_Name = name;
            m_Props = props;
            m_Threat = "";
            m_Reason = "";
            m_Action = "";
            m_Size = Localization.szNotAvailable;
            m_Type = Types.Attachment;
        }

        /// <summary>
        /// True only for ReturnedReplaced and ReturnedCleaned; every other code, ReturnedFoundBad
        /// included, gives false.
        /// </summary>
        static internal bool SRC_IS_MODIFIED(FScipScanResultCode rc)
        {
            if (rc != FScipScanResultCode.ReturnedReplaced &&
                rc != FScipScanResultCode.ReturnedCleaned)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Superset of SRC_IS_MODIFIED: any code that counts as modified also counts as infected,
        /// while ReturnedFoundBad counts only here.
        /// </summary>
        static internal bool SRC_IS_INFECTED(FScipScanResultCode rc)
        {
            if (rc != FScipScanResultCode.ReturnedFoundBad &&
                rc != FScipScanResultCode.ReturnedReplaced &&
                rc != FScipScanResultCode.ReturnedCleaned)
            {
                return false;
            }
            return true;
        }
    }
}
