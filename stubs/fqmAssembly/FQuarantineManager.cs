// Stand-in for the Quarantine Manager interop assembly (fqmAssembly.dll) that the transport agent (004,
// FqmMailInterop) loads by reflection from the folder named by the registry value
// HKLM\Software\Wow6432Node\Data Fellows\JalviBex\Quarantine Manager\InstallationDirectory.
// Each quarantined item gets the next id and a folder <that folder>/Quarantine/<id>/ holding a copy of the stored
// file it is given and info.txt: its info, then one line per reason update and per completed processing.
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace FqmAssembly
{
    public struct FQM_QUARANTINE_MAIL_INFO
    {
        public string objectId;
        public string serverAddress;
        public string senderHostName;
        public string senderHostIp;
        public string sender;
        public string recipients;
        public string subject;
        public int reason;
        public int messageSize;
        public string reasonDetails;
        public string storagePath;
        public string metaData;
    }

    public struct FQM_QUARANTINE_ATTACHMENT_INFO
    {
        public string objectId;
        public int reason;
        public string reasonDetails;
        public int attachmentSize;
        public string storagePath;
        public string sender;
        public string recipients;
        public string subject;
        public string mailBoxName;
        public string parentFolder;
        public string metaData;
    }

    public class FQuarantineManagerClass
    {
        private readonly string m_root;

        public FQuarantineManagerClass()
        {
            m_root = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Quarantine");
            Directory.CreateDirectory(m_root);
        }

        public void QuarantineMail(FQM_QUARANTINE_MAIL_INFO info, out long quarantineId)
        {
            quarantineId = Store("mail", info.storagePath, info);
        }

        public void QuarantineAttachment(FQM_QUARANTINE_ATTACHMENT_INFO info, out long quarantineId)
        {
            quarantineId = Store("attachment", info.storagePath, info);
        }

        public void UpdateQuarantinedItemReason(long quarantineId, uint processStatus, string reasonDetails)
        {
            Append(quarantineId, string.Format("reason updated: status=0x{0:X8} details={1}", processStatus, reasonDetails));
        }

        public void ProcessQuarantinedItemCompleted(long quarantineId, uint processStatus, string reasonDetails)
        {
            Append(quarantineId, string.Format("processing completed: status=0x{0:X8} details={1}", processStatus, reasonDetails));
        }

        private long Store(string kind, string storagePath, object info)
        {
            long id = NextId();
            string dir = Path.Combine(m_root, id.ToString());
            Directory.CreateDirectory(dir);
            if (!string.IsNullOrEmpty(storagePath))
                File.Copy(storagePath, Path.Combine(dir, Path.GetFileName(storagePath)));

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("id: {0}\r\nkind: {1}\r\nquarantined: {2:yyyy-MM-dd HH:mm:ss}\r\n", id, kind, DateTime.Now);
            foreach (FieldInfo f in info.GetType().GetFields())
                sb.AppendFormat("{0}: {1}\r\n", f.Name, f.GetValue(info));
            File.WriteAllText(Path.Combine(dir, "info.txt"), sb.ToString());
            return id;
        }

        private void Append(long quarantineId, string line)
        {
            string info = Path.Combine(Path.Combine(m_root, quarantineId.ToString()), "info.txt");
            if (!File.Exists(info))
                throw new ArgumentException("no quarantined item with id " + quarantineId);
            File.AppendAllText(info, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}\r\n", DateTime.Now, line));
        }

        // The ids increase over all users of the folder: the counter file is held exclusively while it is bumped.
        private long NextId()
        {
            string counter = Path.Combine(m_root, "lastid.txt");
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (FileStream fs = new FileStream(counter, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        byte[] buf = new byte[32];
                        int n = fs.Read(buf, 0, buf.Length);
                        long id = (n > 0 ? long.Parse(Encoding.ASCII.GetString(buf, 0, n).Trim()) : 0) + 1;
                        byte[] text = Encoding.ASCII.GetBytes(id.ToString());
                        fs.SetLength(0);
                        fs.Write(text, 0, text.Length);
                        return id;
                    }
                }
                catch (IOException)
                {
                    if (attempt >= 50)
                        throw;
                    System.Threading.Thread.Sleep(20);
                }
            }
        }
    }
}
