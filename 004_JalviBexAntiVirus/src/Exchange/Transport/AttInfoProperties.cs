/*
 * Holds seven strings describing one attachment and what was found in it: name, size, threat type,
 * threat, server, qid and creator. All are fixed at construction and exposed read-only through
 * matching properties.
 */
namespace JalviBex.AntiVirus.Exchange.Transport
{
    internal class AttInfoProperties
    {
        private string m_Name;
        private string m_Size;
        private string m_ThreatType;
        private string m_Threat;
        private string m_Server;
        private string m_Qid;
        private string m_Creator;

        public string Name
        {
            get { return m_Name; }
        }

        public string Size
        {
            get { return m_Size; }
        }

        public string ThreatType
        {
            get { return m_ThreatType; }
        }

        public string Threat
        {
            get { return m_Threat; }
        }

        public string Server
        {
            get { return m_Server; }
        }

        public string Qid
        {
            get { return m_Qid; }
        }

        public string Creator
        {
            get { return m_Creator; }
        }

        /// <summary>
        /// Stores each argument exactly as given, with no defaulting or checks, so a null argument
        /// comes back as null from its property; unlike FScanResult, nothing here replaces empty
        /// values.
        /// </summary>
        public AttInfoProperties(
            string name, 
            string size, 
            string threat_type, 
            string threat, 
            string server, 
            string qid, 
            string creator)
        {
            m_Name = name;
            m_Size = size;
            m_ThreatType = threat_type;
            m_Threat = threat;
            m_Server = server;
            m_Qid = qid;
            m_Creator = creator;
        }
    }
        
}
