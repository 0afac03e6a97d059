/*
 * Collects the results of processing one item and answers questions about them. Each result is
 * tagged with a type whose low four bits name a category (infection, suspicious or grayware); 0x70
 * marks a removed attachment. The map keeps results in insertion order and masks their types to
 * report yes/no flags per category, the number of stripped attachments, and the most recent virus
 * name.
 */
using System.Collections.Generic;
using JalviBex.AntiVirus.Utils;

namespace selsavio.ews
{
    internal static class ResultEntry
    {
        internal enum ResultEntryType : uint
        {
            ResultEntryTypeInfection = 1,
            ResultEntryTypeSuspicious = 2,
            ResultEntryTypeGrayware = 4,
            /// <summary>
            /// The mask selects the category bits 1, 2 and 4, so comparisons that mask a type
            /// ignore higher bits such as 0x70.
            /// </summary>
            ResultEntryTypeMask = 15,

            // attachment removed by attachment filtering, replaced by the replacement text file
            ResultEntryTypeQuarantineReplaceDelete = 0x70
        }

        // Type line of the replacement text file
        public static string ResultEntryTypeToString(ResultEntryType type)
        {
            // 0x70 & 15 = 0, so a stripped-attachment entry falls through to default and gives an
            // empty type line, while 0x71 would give "Virus".
            switch (type & ResultEntryType.ResultEntryTypeMask)
            {
                case ResultEntryType.ResultEntryTypeInfection:
                    return "Virus";
                case ResultEntryType.ResultEntryTypeGrayware:
                    return "Grayware";
                case ResultEntryType.ResultEntryTypeSuspicious:
                    return "Suspicious";
                default:
                    return "";
            }
        }
    }

    /// <summary>
    /// Result of processing one attachment or message body
    /// </summary>
    internal class CScanResult
    {
        public string AttachmentName;
        public string VirusName;
        public string Action;
        public string Quarantined;
        public ulong AttachmentSize;
        public string ServerName;
        public ResultEntry.ResultEntryType Type;

        public CScanResult(string attachmentName, string virusName, string action, string quarantined,
                           ulong attachmentSize, string serverName, ResultEntry.ResultEntryType type)
        {
            AttachmentName = attachmentName;
            VirusName = virusName;
            Action = action;
            Quarantined = quarantined;
            AttachmentSize = attachmentSize;
            ServerName = serverName;
            Type = type;
        }
    }

    /// <summary>
    /// Results of processing one item
    /// </summary>
    internal class CScanResultsMap
    {
        private List<CScanResult> m_items = new List<CScanResult>();

        /// <summary>
        /// Returns the backing list itself rather than a copy, so changes made through it show up
        /// in every count below.
        /// </summary>
        public List<CScanResult> Items { get { return m_items; } }

        public int Size()
        {
            return m_items.Count;
        }

        public void insert(CScanResult res)
        {
            m_items.Add(res);
        }

        // 1 when the item holds such a result, else 0
        public long Infected { get { return Count(ResultEntry.ResultEntryType.ResultEntryTypeInfection) > 0 ? 1 : 0; } }
        public long Grayware { get { return Count(ResultEntry.ResultEntryType.ResultEntryTypeGrayware) > 0 ? 1 : 0; } }
        public long Suspicious { get { return Count(ResultEntry.ResultEntryType.ResultEntryTypeSuspicious) > 0 ? 1 : 0; } }

        // number of stripped attachments
        public long Stripped { get { return Count(ResultEntry.ResultEntryType.ResultEntryTypeQuarantineReplaceDelete); } }

        public string LastInfection
        {
            get
            {
                // Walks from the end, so the most recently inserted infection wins; with no
                // infection the result is null.
                for (int i = m_items.Count - 1; i >= 0; i--)
                {
                    if ((m_items[i].Type & ResultEntry.ResultEntryType.ResultEntryTypeMask) == ResultEntry.ResultEntryType.ResultEntryTypeInfection)
                    {
                        return m_items[i].VirusName;
                    }
                }
                return null;
            }
        }

        private int Count(ResultEntry.ResultEntryType type)
        {
            int n = 0;
            foreach (CScanResult res in m_items)
            {
                // The exact test is what counts the 0x70 type, because its masked value is 0 and
                // never equals 0x70. The masked test counts a category even when other bits are
                // set: Count(Infection) matches an entry of type 0x71, since 0x71 & 15 = 1.
                if (res.Type == type || (res.Type & ResultEntry.ResultEntryType.ResultEntryTypeMask) == type)
                {
                    n++;
                }
            }
            return n;
        }
    }
}
