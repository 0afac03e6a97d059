using System;

namespace JalviBex.Management
{
    /// <summary>
    /// NrbTaskInfo class
    /// </summary>
    public class NrbTaskInfo
    {
        /// <summary>
        /// Task ID
        /// </summary>
        public UInt32 ulTaskID;
        /// <summary>
        /// Task status
        /// </summary>
        public UInt32 tsStatus;
        /// <summary>
        /// Task event
        /// </summary>
        public UInt32 teEvent;
        /// <summary>
        /// Package name
        /// </summary>
        public String szPackageName;
        /// <summary>
        /// Transferred bytes
        /// </summary>
        public UInt32 ulTransBytes;

        /// <summary>
        /// NrbTaskInfo class constructor
        /// </summary>
        /// <param name="_ulTaskID">Task ID</param>
        /// <param name="_tsStatus">Task status</param>
        /// <param name="_teEvent">Task event</param>
        /// <param name="_szPackageName">Package name</param>
        /// <param name="_ulTransBytes">Transfered bytes</param>
        public NrbTaskInfo(UInt32 _ulTaskID, UInt32 _tsStatus, UInt32 _teEvent, String _szPackageName, UInt32 _ulTransBytes)
        {
            ulTaskID = _ulTaskID; tsStatus = _tsStatus; teEvent = _teEvent; szPackageName = _szPackageName; ulTransBytes = _ulTransBytes;
        }

        /// <summary>
        /// NrbTaskInfo class constructor
        /// </summary>
        public NrbTaskInfo()
        {
        }
    }
}
