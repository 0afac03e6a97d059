/*
 * Collects the results of scanning the parts of one message and renders them into warning text.
 * Each FScanResult holds one scanned object's name, threat, action, quarantine id, server and
 * size, with fallback values for empty input. FScanResults keeps the results in insertion order
 * and counts infections and grayware as they are added. MakeWarningMessage walks a template,
 * copying plain text and replacing recognised $-tags either with message data from
 * FScanResultsDelegateParams or with a list built by running a static add*ToWarn formatter over
 * all results through ForEach. A $REPORT-BEGIN…$REPORT-END block is instead rendered once per
 * result by makeReportField.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;

namespace JalviBex.AntiVirus.Exchange.Transport
{
    /// <summary>
    /// Findings for one scanned object; because the constructor swaps empty or null input for
    /// display defaults, every property except a later-assigned Qid is non-null.
    /// </summary>
    internal class FScanResult
    {
        private string m_Name;
        private string m_Threat;
        private string m_Action;
        private string m_Qid;
        private string m_Server;
        private string m_ObjSize;

        /// <summary>
        /// Name, threat and action default to "Unknown", qid to "", server to the local machine
        /// name and objsize to "N/A"; the quarantine formatters below read Qid.Length and so expect
        /// a non-null string.
        /// </summary>
        public FScanResult(string name, string threat, string action, string qid, string server, string objsize)
        {
            m_Name = string.IsNullOrEmpty(name) ? "Unknown" : name;
            m_Threat = string.IsNullOrEmpty(threat) ? "Unknown" : threat;
            m_Action = string.IsNullOrEmpty(action) ? "Unknown" : action;
            m_Qid = string.IsNullOrEmpty(qid) ? "" : qid;
            m_Server = string.IsNullOrEmpty(server) ? System.Environment.MachineName : server;
            m_ObjSize = string.IsNullOrEmpty(objsize) ? "N/A" : objsize;
        }

        public string Name
        {
            get { return m_Name; }
        }

        public string Threat
        {
            get { return m_Threat; }
        }

        public string Action
        {
            get { return m_Action; }
        }

        /// <summary>
        /// The only writable field, so a quarantine id can be attached after the object was
        /// recorded; the formatters read Qid.Length and expect a non-null value here.
        /// </summary>
        public string Qid
        {
            get { return m_Qid; }
            set { m_Qid = value; }
        }

        public string Server
        {
            get { return m_Server; }
        }

        public string ObjSize
        {
            get { return m_ObjSize; }
        }
    }

    /// <summary>
    /// Message-level values shared by every substitution in one rendering: direction text, sender,
    /// recipient, subject, server and message quarantine id, each with a fallback for empty input.
    /// </summary>
    internal class FScanResultsDelegateParams
    {
        private string m_Type;
        private string m_Sender;
        private string m_Recipient;
        private string m_Subject;
        private string m_Server;
        private string m_Qid;

        public FScanResultsDelegateParams(int type, string sender, string recipient, string subject, string server, string qid)
        {
            // Masking with 0x03 always yields an index from 0 to 3, so any int is accepted: 1
            // gives "inbound", 5 (binary 101) also gives "inbound", and 3 or -1 give the empty
            // string.
            m_Type      = m_MessageTypes[type & 0x03];
            m_Sender    = string.IsNullOrEmpty(sender) ? "Unknown Sender" : sender;
            m_Recipient = string.IsNullOrEmpty(recipient) ? "Unknown Recipient" : recipient;
            m_Subject   = string.IsNullOrEmpty(subject) ? "" : subject;
            m_Server    = string.IsNullOrEmpty(server) ? System.Environment.MachineName : server;
            m_Qid       = string.IsNullOrEmpty(qid) ? "" : qid;
        }

        public string Type { get { return m_Type; } }
        public string Sender { get { return m_Sender; } }
        public string Recipient { get { return m_Recipient; } }
        public string Subject { get { return m_Subject; } }
        public string Server { get { return m_Server; } }
        public string Qid { get { return m_Qid; } }

        private static string[] m_MessageTypes = new string[] {"internal", "inbound", "outbound", ""};
    }

    /// <summary>
    /// Ordered list of FScanResult entries for one message, plus running infection and grayware
    /// counts, the latest threat of each kind, and the message-level server, quarantine id and size
    /// used when rendering.
    /// </summary>
    internal class FScanResults
    {
        private Collection<FScanResult>  m_map;
        private UInt32                   m_infected;
        private UInt32                   m_grayware;
        private string                   m_Server;
        private string                   m_LastInfection;
        private string                   m_LastGrayware;
        private string                   m_MessageQid;
        private UInt32                   m_MessageSize;

        /// <summary>
        /// Counts every stored result regardless of kind, and reads 0 once destroy has released the
        /// list.
        /// </summary>
        public UInt32 Size  { get { return (m_map != null) ? (UInt32) m_map.Count : 0; } }
        public UInt32 Infected  { get { return m_infected; } }
        public UInt32 Grayware  { get { return m_grayware; } }
        public string Server  { get { return m_Server; } set { m_Server = value; } }
        public string LastInfection  { get { return m_LastInfection; } set { m_LastInfection = value; } }
        public string LastGrayware  { get { return m_LastGrayware; } set { m_LastGrayware = value; } }
        
        public string MessageQid  { get { return m_MessageQid; } set { m_MessageQid = value; } }
        /// <summary>
        /// A message counts as quarantined as soon as a non-empty MessageQid has been set.
        /// </summary>
        public bool IsMessageQuarantined()  { return !string.IsNullOrEmpty(m_MessageQid); }
        
        public UInt32 MessageSize  { get { return (UInt32) m_MessageSize; } 
                                     set { m_MessageSize = value; } 
                                   }

        public FScanResults()
        {
            m_map       = new Collection<FScanResult>();
            m_infected  = 0;
            m_grayware  = 0;
            m_MessageSize = 0;
        }

        /// <summary>
        /// The finalizer only clears and drops the managed list through destroy.
        /// </summary>
        ~FScanResults()
        {
            this.destroy();
        }

        /// <summary>
        /// Empties and releases the list, after which Size is 0; Add and the ForEach overloads work
        /// on the list, so they are meant to be used before this call.
        /// </summary>
        public void destroy()
        {
            if (m_map != null)
                m_map.Clear();
            m_map = null;
        }

        /// <summary>
        /// Maps true to Infection and false to Grayware, then forwards to the typed overload.
        /// </summary>
        public void Add(bool bInfection, FScanResult result)
        {
            this.Add((bInfection) ? FScanResultType.Infection : FScanResultType.Grayware, result);
        }

        /// <summary>
        /// Counts the result and records its threat as the latest of its kind, so LastInfection or
        /// LastGrayware always reflects the most recent Add of that kind. A type matching neither
        /// case is still stored but counted in neither, and duplicates are kept.
        /// </summary>
        public void Add(FScanResultType type, FScanResult result)
        {   
            switch (type)
            {
                case FScanResultType.Infection:
                    m_infected++;
                    m_LastInfection = result.Threat;
                    break;

                case FScanResultType.Grayware:
                    m_grayware++;
                    m_LastGrayware = result.Threat;
                    break;
            }
            
            m_map.Add(result);
        }

        /// <summary>
        /// Calls the delegate once per stored result in insertion order; the overloads below also
        /// pass the shared output builder and message parameters, so list formatters can append
        /// into one buffer.
        /// </summary>
        public void ForEach(WarnMessageDelegate0 callDelegate)
        {
            foreach(FScanResult res in m_map)
            {
                callDelegate(res);
            }
        }


        public void ForEach(WarnMessageDelegate1 callDelegate, StringBuilder res, FScanResultsDelegateParams parms)
        {
            foreach(FScanResult scan_res in m_map)
            {
                callDelegate(scan_res, res, parms);
            }
        }
        
        public void ForEach(WarnMessageDelegate2 callDelegate, StringBuilder res, FScanResultsDelegateParams parms, string report_template)
        {
            foreach(FScanResult scan_res in m_map)
            {
                callDelegate(scan_res, res, parms, report_template);
            }
        }
        
        /// <summary>
        /// Renders the template warning, which must not be null. Plain text is copied unchanged,
        /// and at each '$' the known tags are tried in array order with a case-insensitive
        /// comparison. For example, with Sender "a@x" the template "From $name-of-sender." gives
        /// "From a@x.".
        /// </summary>
        public string MakeWarningMessage(
            string    warning,
            int       mtype,
            string    Sender,
            string    Recipient,
            string    Subject)
        {
            StringBuilder   res = new StringBuilder(8192);
            StringBuilder   tmp = new StringBuilder(2048);
            int             pos = 0,
                            tmpPos = 0;
            int             SymIdx = 0;

            // Bundles the message data once; m_Server and m_MessageQid are read here, so Server
            // and MessageQid must be set before this call for them to appear in the output.
            FScanResultsDelegateParams del_params = 
                new FScanResultsDelegateParams(mtype, Sender, Recipient, Subject, m_Server, m_MessageQid);

            while (pos < warning.Length)
            {
                // When no '$' is left, the rest of the template is copied and rendering ends.
                if ((tmpPos = warning.IndexOf('$', pos)) < 0)
                {
                    res.Append(warning.Substring(pos));
                    break;
                }
                
                res.Append(warning.Substring(pos, tmpPos - pos));
                pos = tmpPos;

                int SubstLen = -1, symbolLen = 0;

                // The first tag whose full text matches at pos wins; a tag that would run past the
                // end of the template does not match.
                for (SymIdx = 0; SymIdx < arrSubstSymbols.Length; SymIdx++)
                {
                    String sTmp = arrSubstSymbols[SymIdx];
                    if (String.Compare(warning, pos, sTmp, 0, sTmp.Length, true) == 0)
                    {
                        SubstLen = SymIdx;
                        symbolLen = sTmp.Length;
                        break;
                    }
                }

                // An unrecognised '$' is kept literally and scanning resumes after it, so "costs
                // $5" stays "costs $5".
                if (SubstLen < 0)
                {
                    res.Append('$');
                    pos += 1;
                }
                else
                {
                    String  substBuf = null;

                    // The list formatters add a separator only when the buffer already holds text,
                    // so it must be emptied before each tag; otherwise the new list would follow
                    // the previous one after a ", ".
                    if (tmp.Length > 0)
                        tmp.Remove(0, tmp.Length);
                    
                    switch ((int) SubstLen)
                    {
                        case (int) idxSubstSymbols.SI_SENDER_NAME:
                            substBuf = del_params.Sender;
                            break;

                        case (int) idxSubstSymbols.SI_RECIPIENT_NAME:
                            substBuf = del_params.Recipient;
                            break;

                        case (int) idxSubstSymbols.SI_SUBJECT:
                            substBuf = del_params.Subject;
                            break;

                        // $ANTI-VIRUS-SERVER always gives the local machine name, whereas
                        // $CSS-NAME gives m_Server, which falls back to the machine name only when
                        // it is empty.
                        case (int) idxSubstSymbols.SI_SERVER:
                            substBuf = System.Environment.MachineName;
                            break;

                        case (int) idxSubstSymbols.SI_CSS_NAME:
                            substBuf = del_params.Server;
                            break;
                        
                        case (int) idxSubstSymbols.SI_DIRECTION:
                            substBuf = del_params.Type;
                            break;

                        // Outside a report block, the single-file tag and the list tag both
                        // produce one joined list over all results, for example "a.exe, b.doc".
                        case (int) idxSubstSymbols.SI_FILES_LIST:
                        case (int) idxSubstSymbols.SI_FILENAME:
                            ForEach(new WarnMessageDelegate1(addAttachNameToWarn), tmp, del_params);
                            substBuf = tmp.ToString();
                            break;

                        // Threat names in this list are de-duplicated by addVirusNameToWarn.
                        case (int) idxSubstSymbols.SI_VIRUSES_LIST:
                        case (int) idxSubstSymbols.SI_THREAT:
                            ForEach(new WarnMessageDelegate1(addVirusNameToWarn), tmp, del_params);
                            substBuf = tmp.ToString();
                            break;

                        case (int) idxSubstSymbols.SI_ACTIONS_LIST:
                        case (int) idxSubstSymbols.SI_ACTION:
                            ForEach(new WarnMessageDelegate1(addActionToWarn), tmp, del_params);
                            substBuf = tmp.ToString();
                            break;

                        case (int) idxSubstSymbols.SI_QUARANTINED_AS:
                        case (int) idxSubstSymbols.SI_QUARANTINE_ID:
                            ForEach(new WarnMessageDelegate1(addQuarantToWarn), tmp, del_params);
                            substBuf = tmp.ToString();
                            break;

                        case (int) idxSubstSymbols.SI_FILESIZE:
                            ForEach(new WarnMessageDelegate1(addSizeToWarn), tmp, del_params);
                            substBuf = tmp.ToString();
                            break;

                        // Everything between this tag and the next $REPORT-END becomes a
                        // sub-template; if there is no end tag, the rest of the template is used
                        // and symbolLen 0 keeps pos at the end.
                        case (int) idxSubstSymbols.SI_REPORT_BEGIN:
                            pos += symbolLen;
                            // Locate pattern end tag...
                            String szSubst = arrSubstSymbols[(int) idxSubstSymbols.SI_REPORT_END];
                            symbolLen = szSubst.Length;
                            if ((tmpPos = warning.IndexOf(szSubst, pos)) < 0)
                            {
                                tmpPos = warning.Length;
                                symbolLen = 0;
                            }
                            String reportTmp = warning.Substring(pos, tmpPos - pos);
                            // pos is left on the end tag so that the shared pos += symbolLen below
                            // steps over it.
                            pos = tmpPos;

                            // The sub-template is rendered once per result and the copies are
                            // concatenated: for "$REPORT-BEGIN$THREAT; $REPORT-END" with threats W
                            // and X, the output is "W; X; ".
                            ForEach(new WarnMessageDelegate2(makeReportField), tmp, del_params, reportTmp);
                            substBuf = tmp.ToString();
                            break;
                    }

                    // Empty values add nothing, and a bare $REPORT-END, which has no case of its
                    // own, is simply dropped.
                    if (!string.IsNullOrEmpty(substBuf))
                    {
                        res.Append(substBuf);
                    }

                    pos += symbolLen;
                }
            }
            
            return res.ToString();
        }

        /// <summary>
        /// Each member's value is the index of its tag in arrSubstSymbols, so both must list the
        /// tags in the same order; a new tag has to be added at the same position in both.
        /// </summary>
        private enum idxSubstSymbols
        {
            SI_SENDER_NAME,
            SI_RECIPIENT_NAME,
            SI_SUBJECT,
            SI_SERVER,
            SI_CSS_NAME,
            SI_FILES_LIST,
            SI_VIRUSES_LIST,
            SI_ACTIONS_LIST,
            SI_DIRECTION,
            SI_REPORT_BEGIN,
            SI_REPORT_END,
            SI_FILENAME,
            SI_FILESIZE,
            SI_THREAT,
            SI_ACTION,
            SI_QUARANTINED_AS,
            SI_QUARANTINE_ID,
        };

        /// <summary>
        /// Matching tries these in order and takes the first full match, so a tag that is a prefix
        /// of a later one would hide it; no tag here is a prefix of another.
        /// </summary>
        private static string[] arrSubstSymbols = new string[] {
            "$NAME-OF-SENDER",
            "$NAME-OF-RECIPIENT",
            "$SUBJECT",
            "$ANTI-VIRUS-SERVER",
            "$CSS-NAME",
            "$NAMES-OF-INFECTED-FILES",
            "$NAMES-OF-VIRUSES",
            "$ACTION-TAKEN-TO-REMOVE-VIRUS",
            "$DIRECTION",
            "$REPORT-BEGIN",
            "$REPORT-END",
            "$AFFECTED-FILENAME",
            "$AFFECTED-FILESIZE",
            "$THREAT",
            "$TAKEN-ACTION",
            "$QUARANTINE-FILENAME",
            "$QUARANTINE-ID",
        };

        /// <summary>
        /// Entries in a list are joined by c_szSeparator, and a name is joined to its action or
        /// quarantine id by c_szDash.
        /// </summary>
        private static string    c_szSeparator = ", ";
        private static string    c_szDash = " - ";
    
        /// <summary>
        /// Appends the object's name, preceded by ", " when the list is not empty.
        /// </summary>
        private static void addAttachNameToWarn(FScanResult item, StringBuilder res, FScanResultsDelegateParams parms)
        {
            string name = item.Name;
            
            if (res.Length > 0)
                res.Append(c_szSeparator);
            
            res.Append(name);
        }

        /// <summary>
        /// Appends the threat name unless it already appears as a whole entry, so a threat found in
        /// several files is listed once.
        /// </summary>
        private static void addVirusNameToWarn(FScanResult item, StringBuilder res, FScanResultsDelegateParams parms)
        {
            string threat = item.Threat;
            
            if (res.Length > 0)
            {
                // Wrapping the list in separators makes the test match only complete entries. For
                // list "A, B", threat "B" is found in ", A, B, " and skipped, while threat "A"
                // against list "AB" is not found in ", AB, " and is added. The comparison is
                // case-sensitive.
                if ((c_szSeparator + res.ToString() + c_szSeparator).Contains(c_szSeparator + threat + c_szSeparator))
                {
                    return;
                }
                res.Append(c_szSeparator);
            }

            res.Append(threat);
        }

        /// <summary>
        /// Appends "name - action" for each result, for example "a.exe - Deleted".
        /// </summary>
        private static void addActionToWarn(FScanResult item, StringBuilder res, FScanResultsDelegateParams parms)
        {
            string name = item.Name;
            string action = item.Action;
            
            if (res.Length > 0)
                res.Append(c_szSeparator);
            
            res.Append(name);
            res.Append(c_szDash);
            res.Append(action);
        }

        /// <summary>
        /// Appends "name - qid", using the object's own quarantine id or, when it has none, the
        /// message's.
        /// </summary>
        private static void addQuarantToWarn(FScanResult item, StringBuilder res, FScanResultsDelegateParams parms)
        {
            string name = item.Name;
            string quarant_qid = item.Qid;

            if (quarant_qid.Length <= 0)
                quarant_qid = parms.Qid;
            
            if (res.Length > 0)
                res.Append(c_szSeparator);
            
            res.Append(name);
            res.Append(c_szDash);
            res.Append(quarant_qid);
            
            // When both ids exist and differ ignoring case, the message id is added: object "Q1"
            // with message "Q9" gives "a.exe - Q1 (Message:Q9)". An object without an id under
            // message "Q9" gives "a.exe - Q9", and with neither id the result is "a.exe - ".
            if ((quarant_qid.Length > 0) &&
                (parms.Qid.Length > 0) &&
                (string.Compare(quarant_qid, parms.Qid, true) != 0))
            {
                res.Append(" (Message:");
                res.Append(parms.Qid);
                res.Append(')');
            }
        }

        /// <summary>
        /// Appends "name:size", where size is the stored text or "N/A".
        /// </summary>
        private static void addSizeToWarn(FScanResult item, StringBuilder res, FScanResultsDelegateParams parms)
        {
            string name = item.Name;

            if (res.Length > 0)
                res.Append(c_szSeparator);
            
            res.Append(name);
            res.Append(":");
            res.Append(item.ObjSize);
        }

        /// <summary>
        /// Renders one copy of a report sub-template for a single result and appends it to res.
        /// Tags are scanned as in MakeWarningMessage, but file, threat, action, quarantine and size
        /// tags take this result's own value instead of a list, while message tags use parms.
        /// </summary>
        private static void makeReportField(FScanResult item, StringBuilder res, FScanResultsDelegateParams parms, string warning)
        {
            StringBuilder   tmp = new StringBuilder(2048);
            int             pos = 0,
                            tmpPos = 0;
            int             SymIdx = 0;
                        
            while (pos < warning.Length)
            {
                if ((tmpPos = warning.IndexOf('$', pos)) < 0)
                {
                    tmp.Append(warning.Substring(pos));
                    break;
                }
                
                tmp.Append(warning.Substring(pos, tmpPos - pos));
                pos = tmpPos;

                int SubstLen = -1,
                    symbolLen = 0;
                
                for (SymIdx = 0; SymIdx < arrSubstSymbols.Length; SymIdx++)
                {
                    String sTmp = arrSubstSymbols[SymIdx];
                    if (String.Compare(warning, pos, sTmp, 0, sTmp.Length, true) == 0)
                    {
                        SubstLen = SymIdx;
                        symbolLen = sTmp.Length;
                        break;
                    }
                }

                if (SubstLen < 0)
                {
                    tmp.Append('$');
                    pos += 1;
                }
                else
                {
                    String  substBuf = null;

                    switch ((int) SubstLen)
                    {
                        case (int) idxSubstSymbols.SI_SENDER_NAME:
                            substBuf = parms.Sender;
                            break;

                        case (int) idxSubstSymbols.SI_RECIPIENT_NAME:
                            substBuf = parms.Recipient;
                            break;

                        case (int) idxSubstSymbols.SI_SUBJECT:
                            substBuf = parms.Subject;
                            break;

                        case (int) idxSubstSymbols.SI_SERVER:
                            substBuf = System.Environment.MachineName;
                            break;

                        case (int) idxSubstSymbols.SI_CSS_NAME:
                            substBuf = parms.Server;
                            break;
                        
                        case (int) idxSubstSymbols.SI_DIRECTION:
                            substBuf = parms.Type;
                            break;

                        // Inside a block, both the single and the list form yield only this item's
                        // value.
                        case (int) idxSubstSymbols.SI_FILES_LIST:
                        case (int) idxSubstSymbols.SI_FILENAME:
                            substBuf = item.Name;
                            break;

                        case (int) idxSubstSymbols.SI_VIRUSES_LIST:
                        case (int) idxSubstSymbols.SI_THREAT:
                            substBuf = item.Threat;
                            break;

                        case (int) idxSubstSymbols.SI_ACTIONS_LIST:
                        case (int) idxSubstSymbols.SI_ACTION:
                            substBuf = item.Action;
                            break;

                        // Follows the same quarantine rule as addQuarantToWarn but without the
                        // name: "Q1" with message "Q9" gives "Q1 (Message:Q9)".
                        case (int) idxSubstSymbols.SI_QUARANTINED_AS:
                        case (int) idxSubstSymbols.SI_QUARANTINE_ID:
                            substBuf = item.Qid;
                            if (substBuf.Length <= 0)
                                substBuf = parms.Qid;
                            
                            if ((substBuf.Length > 0) &&
                                (parms.Qid.Length > 0) &&
                                (string.Compare(substBuf, parms.Qid, true) != 0))
                            {
                                substBuf += " (Message:";
                                substBuf += parms.Qid;
                                substBuf += ")";
                            }
                            break;

                        // Size is appended directly and substBuf stays null, so the value is not
                        // added twice.
                        case (int) idxSubstSymbols.SI_FILESIZE:
                            tmp.Append(item.ObjSize);
                            break;
                    }

                    // Tags with no case here, such as $REPORT-BEGIN and $REPORT-END, add nothing
                    // and are skipped.
                    if (!string.IsNullOrEmpty(substBuf))
                    {
                        tmp.Append(substBuf);
                    }

                    pos += symbolLen;
                }
            }
            // The copy is built separately and appended whole, so successive calls lay the
            // per-result copies end to end in res.
            res.Append(tmp.ToString());
        }
    }
}
