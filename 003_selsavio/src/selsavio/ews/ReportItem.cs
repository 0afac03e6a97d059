/*
 * Carries the fields of one report entry and formats them for tracing. Both constructors leave
 * every string field non-null. The parameterless one marks the entry as a mailbox, with size 0 and
 * no infection flag.
 */
using System.ServiceProcess;
using JalviBex.DataManager;


using System.Text;
using System.Security.Permissions;


using fsss = JalviBex.Security.SortedStreams;

namespace selsavio.ews {
  /// <summary>
  /// This class holds an report line
  /// </summary>
  internal class ReportItem {
    public bool m_IsMailbox;
    public string m_Url;
    public string m_Attachment;
    public string m_Threat;
    public string m_Action;
    public string m_Quarantined;
    public ulong m_Size;
    public bool m_reportAsInfection;

    public ReportItem() {
      string emptyStr = "";
      m_IsMailbox = true;
      m_Url = emptyStr;
      m_Attachment = emptyStr;
      m_Threat = emptyStr;	
      m_Action = emptyStr;
      m_Quarantined = emptyStr;	
      m_Size = 0;
      m_reportAsInfection = false;
    }

    /// <summary>
    /// Null or empty arguments are stored as "". The fields are public, so callers can still assign
    /// null afterwards.
    /// </summary>
    public ReportItem(bool isMailbox, string url, string attachment, string threat, string action, string quarantinedAs, ulong size, bool reportAsInfection) {
      string emptyStr = "";
      m_IsMailbox = isMailbox;
      m_Url = (!string.IsNullOrEmpty(url)) ? url : emptyStr;
      m_Attachment = (!string.IsNullOrEmpty(attachment)) ? attachment : emptyStr;
      m_Threat = (!string.IsNullOrEmpty(threat)) ? threat : emptyStr;	
      m_Action = (!string.IsNullOrEmpty(action)) ? action : emptyStr;
      m_Quarantined = (!string.IsNullOrEmpty(quarantinedAs)) ? quarantinedAs : emptyStr;
      m_Size = size;
      m_reportAsInfection = reportAsInfection;
    }

    /// <summary>
    /// Emits one CRLF-ended line per field, each with a leading space, such as " m_Size: 0\r\n" for
    /// a default instance. Bools print as True or False.
    /// </summary>
    public override string ToString() {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat(" m_IsMailbox: {0}\r\n",   m_IsMailbox);
      sb.AppendFormat(" m_Url: {0}\r\n",         m_Url);
      sb.AppendFormat(" m_Attachment: {0}\r\n",  m_Attachment);
      sb.AppendFormat(" m_Threat: {0}\r\n",      m_Threat);
      sb.AppendFormat(" m_Action: {0}\r\n",      m_Action);
      sb.AppendFormat(" m_Quarantined: {0}\r\n", m_Quarantined);
      sb.AppendFormat(" m_Size: {0}\r\n",        m_Size);
      sb.AppendFormat(" m_reportAsInfection: {0}\r\n", m_reportAsInfection);
      return sb.ToString();
    }
  }
}
