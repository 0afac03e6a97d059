using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JalviBex.AntiVirus.Utils;

namespace selsavio.ews
{
    /// <summary>
    /// A protected mailbox: its name and primary SMTP address
    /// </summary>
    internal class FSProtectedMailbox
    {
        public string Name;
        public string EMail;
    }

    /// <summary>
    /// A protected public folder: its path, '/' separated, from the public folders root
    /// </summary>
    internal class FSProtectedPubFolder
    {
        public string Path;
    }

    /// <summary>
    /// The protected mailboxes, kept in ProtectedMailboxes.txt in the installation directory:
    /// one mailbox a line, its name and its e-mail address separated by a tab
    /// </summary>
    internal class FSMailboxStorage : IDisposable
    {
        internal const string FileName = "ProtectedMailboxes.txt";

        public List<FSProtectedMailbox> getProtectedMailboxes()
        {
            List<FSProtectedMailbox> result = new List<FSProtectedMailbox>();
            foreach (string line in FSStorageFile.ReadLines(FileName))
            {
                string[] fields = line.Split('\t');
                FSProtectedMailbox mailbox = new FSProtectedMailbox();
                mailbox.Name = fields[0].Trim();
                mailbox.EMail = (fields.Length > 1) ? fields[1].Trim() : mailbox.Name;
                result.Add(mailbox);
            }
            FSTrace.Trace(FSTrace.SEVR_INFO, "Protected mailboxes: {0}", result.Count);
            return result;
        }

        public void Dispose() {}
    }

    /// <summary>
    /// The protected public folders, kept in ProtectedPubFolders.txt in the installation directory:
    /// one folder path a line
    /// </summary>
    internal class FSPubFolderStorage : IDisposable
    {
        internal const string FileName = "ProtectedPubFolders.txt";

        public List<FSProtectedPubFolder> getProtectedPubFolders()
        {
            List<FSProtectedPubFolder> result = new List<FSProtectedPubFolder>();
            foreach (string line in FSStorageFile.ReadLines(FileName))
            {
                FSProtectedPubFolder folder = new FSProtectedPubFolder();
                folder.Path = line.Trim();
                result.Add(folder);
            }
            FSTrace.Trace(FSTrace.SEVR_INFO, "Protected pub.folders: {0}", result.Count);
            return result;
        }

        public void Dispose() {}
    }

    internal static class FSStorageFile
    {
        // non-empty lines of a storage file, none when the file is missing
        internal static List<string> ReadLines(string fileName)
        {
            List<string> lines = new List<string>();
            string path = AgentSupport.GetCurrentDirectory() + fileName;
            try
            {
                if (File.Exists(path))
                {
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        if (line.Trim().Length > 0)
                        {
                            lines.Add(line);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "Failed to read {0} : {1}", path, ex.Message);
            }
            return lines;
        }
    }
}
