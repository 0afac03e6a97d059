using System;
using System.IO;
using System.Text;
using System.Threading;

namespace selsavio.ews
{
    /// <summary>
    /// Represents a temporary file.
    /// </summary>
    internal class AgentTemporaryFile : IDisposable
    {
        private string m_Name;
        private FileStream m_stream;
        private static int m_Count = 0;

        /// <summary>
        /// Path to the file.
        /// </summary>
        public string Name { get { return m_Name; } }

        /// <summary>
        /// Stream to read or write the file.
        /// </summary>
        public FileStream Stream
        {
            get
            {
                if (m_stream == null)
                    stream(FileMode.Open);
                return m_stream;
            }
        }

        /// <summary>
        /// Creates a temporary file.
        /// </summary>
        public AgentTemporaryFile()
        {
            StringBuilder sb = new StringBuilder(260);
            sb.Append(AgentSupport.GetCurrentDirectory());
            sb.Append("temp" + Path.DirectorySeparatorChar + "ODS");
            sb.Append(Thread.CurrentThread.ManagedThreadId.ToString());
            sb.Append(".");
            sb.Append(Environment.TickCount.ToString());
            sb.Append(".");
            sb.Append(Interlocked.Increment(ref m_Count).ToString());
            m_Name = sb.ToString();
            stream(FileMode.Create);
        }

        /// <summary>
        /// Writes buffered data to the file.
        /// </summary>
        public void Flush()
        {
            if (m_stream != null)
            {
                try
                {
                    m_stream.Flush();
                }
                catch (Exception) {}
            }
        }

        /// <summary>
        /// Cloes the file.
        /// </summary>
        public void Close()
        {
            if (m_stream != null)
            {
                Flush();
                try
                {
                    m_stream.Close();
                }
                catch (Exception) {}
                finally
                {
                    m_stream = null;
                }
            }
        }

        /// <summary>
        /// Size of the file.
        /// </summary>
        public long Size
        {
            get
            {
                if (m_stream == null)
                    stream(FileMode.Open);
                if (m_stream == null)
                    return 0;
                return m_stream.Seek(0, SeekOrigin.End);
            }
        }

        void stream(FileMode mode)
        {
            if (m_stream == null)
            {
                m_stream = new FileStream(
                            m_Name,
                            mode,
                            FileAccess.ReadWrite, // read and write
                            FileShare.ReadWrite, // read and write
                            0x8000, // buffer size = 32K
                            FileOptions.None);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Closes the file and removes it.
        /// </summary>
        public void Dispose()
        {
            Close();
            if (File.Exists(m_Name))
                File.Delete(m_Name);
        }

        #endregion
    }
}
