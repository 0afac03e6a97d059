using JalviBex.AntiVirus.Utils;

namespace selsavio.ews
{
    /// <summary>
    /// Represents a properties of the email message.
    /// </summary>
    internal class FSMsgProperties
    {
        private string m_Sender;
        private string m_Recipient;
        private string m_Subject;
        private string m_MessageId;
        private string m_Server;
        private string m_MailboxName;
        private string m_FolderPath;

        /// <summary>
        /// Email address of the sender.
        /// </summary>
        public string Sender
        {
            get
            {
                return m_Sender;
            }
            set
            {
                m_Sender = value;
            }
        }

        /// <summary>
        /// Email address of the recipient.
        /// </summary>
        public string Recipient
        {
            get
            {
                return m_Recipient;
            }
            set
            {
                m_Recipient = value;
            }
        }

        /// <summary>
        /// Subject of the email message.
        /// </summary>
        public string Subject
        {
            get
            {
                return m_Subject;
            }
            set
            {
                m_Subject = value;
            }
        }

        /// <summary>
        /// Microsoft Exchange message identifier.
        /// </summary>
        public string MessageId
        {
            get
            {
                return m_MessageId;
            }
            set
            {
                m_MessageId = value;
            }
        }

        /// <summary>
        /// Name of the Microsoft Exchange server.
        /// </summary>
        public string Server
        {
             get
            {
                return m_Server;
            }
            set
            {
                m_Server = value;
            }
        }

        /// <summary>
        /// Name of the mailbox where message is stored.
        /// </summary>
        public string MailboxName
        {
            get
            {
                return m_MailboxName;
            }
            set
            {
                m_MailboxName = value;
            }
        }

        /// <summary>
        /// Path to the folder where message is stored.
        /// </summary>
        public string FolderPath
        {
            get
            {
                return m_FolderPath;
            }
            set
            {
                m_FolderPath = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the FSMsgProperties class.
        /// </summary>
        public  FSMsgProperties()
        {
            m_Sender = Localization.szUnknownSender;
            m_Recipient = Localization.szUnknownRecipient;
            m_Subject = Localization.szNone;
            m_Server = Localization.szUnknown;
            m_MailboxName = "";
            m_FolderPath = "";
        }

        /// <summary>
        /// Initializes a new instance of the FSMsgProperties class.
        /// </summary>
        /// <param name="sender">Email address of the sender.</param>
        /// <param name="recipient">Email address of the recipient.</param>
        /// <param name="subject">Subject of the email message.</param>
        /// <param name="messageId">Microsoft Exchange message identifier.</param>
        /// <param name="mailboxName">Name of the mailbox where message is stored.</param>
        /// <param name="folderPath">Path to the folder where message is stored.</param>
        public FSMsgProperties(string sender,
                               string recipient,
                               string subject,
                               string messageId,
                               string mailboxName,
                               string folderPath)
        {
			m_Sender = sender;
			if (string.IsNullOrEmpty(m_Sender))
				m_Sender = Localization.szUnknownSender;
            m_Recipient = recipient;
            if (string.IsNullOrEmpty(m_Recipient))
                m_Recipient = Localization.szUnknownRecipient;
            m_Subject = subject;
            if (string.IsNullOrEmpty(m_Subject))
                m_Subject = Localization.szNone;
            m_MessageId = messageId;
            if (string.IsNullOrEmpty(m_MessageId))
                m_MessageId = Localization.szNone;
            m_MailboxName = mailboxName;
            if (string.IsNullOrEmpty(m_MailboxName))
                m_MailboxName = "";
            m_FolderPath = folderPath;
            if (string.IsNullOrEmpty(m_FolderPath))
                m_FolderPath = "";
            m_Server = Localization.szUnknown;
        }
    }
}
