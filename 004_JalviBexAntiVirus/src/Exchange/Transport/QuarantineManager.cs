/*
 * Exposes the quarantine operations as static methods over one shared FqmMailInterop instance and
 * adds a single recovery attempt when a remote call fails. InitQuarantineManager must run first to
 * create that instance; until it does, every operation fails on a null reference. Each operation
 * tries its call at most twice. If the first attempt fails with a COM error whose code lies in a
 * fixed range, the instance is rebuilt, which reloads the assembly and creates a new manager, and
 * the call is repeated. Any other failure, or a failure on the second attempt, is rethrown to the
 * caller.
 */
using System;

using System.Runtime.InteropServices;

using JalviBex.AntiVirus.Utils;

namespace JalviBex.AntiVirus.Exchange.Transport
{
    class QuarantineManager
    {
        /// <summary>
        /// Shared by all callers and by all four operations. InitQuarantineManager creates it once,
        /// and a retry replaces it whenever the instance is rebuilt.
        /// </summary>
        static FqmMailInterop m_quarantineManager;

        /// <summary>
        /// Being private, the constructor leaves the class usable only through its static members.
        /// </summary>
        QuarantineManager()
        {}

        public static void InitQuarantineManager()
        {
            try
            {
                // Creating the instance only while the field is null makes repeated calls
                // harmless; a later call never replaces an existing instance.
                if (m_quarantineManager == null)
                    m_quarantineManager = new FqmMailInterop(); ;
            }
            catch (Exception e)
            {
                // Construction failures, such as a missing registry value or a missing assembly
                // file, are traced and then passed on to the caller.
                FSTrace.Trace(FSTrace.SEVR_ERR, "Catch exception in QuarantineManager(). Error: " + e.Message);
                throw e;
            }
        }

        public static long QuarantineMail(string strObjectId, 
                                      string strServerAddress, 
                                      string strSenderHostName, 
                                      string strSenderHostIp, 
                                      string strSender, 
                                      string strRecipients, 
                                      string strSubject, 
                                      int iReason, 
                                      int iMessageSize, 
                                      string strReasonDetails, 
                                      string strStoragePath, 
                                      string strMetaData)
        {
            long iQuarantineId = 0;

            // Every field of the struct is assigned below, which C# requires before the local can
            // be passed by reference.
            FqmMailInterop.FQM_QUARANTINE_MAIL_INFO objMailInfo;

            objMailInfo.objectId = strObjectId;
            objMailInfo.serverAddress = strServerAddress;
            objMailInfo.senderHostName = strSenderHostName;
            objMailInfo.senderHostIp = strSenderHostIp;
            objMailInfo.sender = strSender;
            objMailInfo.recipients = strRecipients;
            objMailInfo.subject = strSubject;
            objMailInfo.reason = iReason;
            objMailInfo.messageSize = iMessageSize;
            objMailInfo.reasonDetails = strReasonDetails;
            objMailInfo.storagePath = strStoragePath;
            objMailInfo.metaData = strMetaData;

            // Allows at most two attempts. A successful call reaches break. A recoverable failure
            // on the first pass rebuilds the interop and continues. Every other outcome throws, so
            // the loop always ends in either success or an exception.
            for (int nCount = 0; nCount < 2; nCount++)
            {
                try
                {
                    m_quarantineManager.QuarantineMail(ref objMailInfo, out iQuarantineId);
                }
                catch (Exception e)
                {
                    // InvokeMember wraps an exception raised inside the invoked method in a
                    // TargetInvocationException, so the innermost exception is the one checked for
                    // COMException.
                    Exception baseException = e.GetBaseException();
                                        
                    if (baseException is COMException)
                    {
                        COMException comException = (COMException)baseException;
                        // ErrorCode is a signed HRESULT, and failure codes are negative as int.
                        // Casting to UInt32 lets them be compared with the unsigned hex bounds;
                        // for example, -1 becomes 0xFFFFFFFF, which lies outside the range.
                        UInt32 err = (UInt32)comException.ErrorCode;

                        // Recovery happens only when nCount is 0; a code in the range on the
                        // second pass is rethrown. If rebuilding itself throws, that exception
                        // leaves the method and the old instance stays in place.
                        if (err >= 0x800706A4 && err <= 0x800706F7 && nCount == 0)
                            m_quarantineManager = new FqmMailInterop();
                        else
                            throw e;
                    }
                    else
                    {
                        // Non-COM failures, including the NullReferenceException raised when
                        // InitQuarantineManager has not run, are traced before being rethrown. COM
                        // failures outside the range are rethrown without a trace.
                        FSTrace.Trace(FSTrace.SEVR_ERR, "Catch Exception in time of calling QuarantineMail method. Error: " + e.Message + " ; " + e.InnerException);
                        throw e;
                    }
                    
                    continue;
                }
                
                break;
            }

            // Reached only after a call that returned normally, so iQuarantineId holds the id
            // written back by the interop.
            FSTrace.Trace(FSTrace.SEVR_INFO, "Mail is successfully quarantined with QId = '" + iQuarantineId + "'");

            return iQuarantineId;
        }

        public static long QuarantineAttachment(int iObjectId, 
                                        string strSender, 
                                        string strRecipients, 
                                        string strSubject, 
                                        int iReason, 
                                        string strReasonDetails, 
                                        int iAttachmentSize,
                                        string strStoragePath,
                                        string strParentFolder,
                                        string strMailBox,
                                        string strMetaData)
        {
            FqmMailInterop.FQM_QUARANTINE_ATTACHMENT_INFO objAttachmentInfo;

            long iQuarantineId = 0;

            // The numeric object id is stored in its decimal string form, because the struct field
            // is a string; for example, 42 becomes "42".
            objAttachmentInfo.objectId = iObjectId.ToString();
            objAttachmentInfo.sender = strSender;
            objAttachmentInfo.recipients = strRecipients;
            objAttachmentInfo.subject = strSubject;
            objAttachmentInfo.reason = iReason;
            objAttachmentInfo.reasonDetails = strReasonDetails;
            objAttachmentInfo.attachmentSize = iAttachmentSize;
            objAttachmentInfo.storagePath = strStoragePath;
            objAttachmentInfo.parentFolder = strParentFolder;
            objAttachmentInfo.mailbox = strMailBox;
            objAttachmentInfo.metaData = strMetaData;
            
            // Uses the same two-attempt recovery as QuarantineMail. After a rebuild, the call
            // repeats with the same attachment struct.
            for(int nCount = 0; nCount < 2; nCount++)
            {
                try
                {
                    m_quarantineManager.QuarantineAttachment(ref objAttachmentInfo, out iQuarantineId);
                }
                catch (Exception e)
                {
                    Exception baseException = e.GetBaseException();
                    
                    if (baseException is COMException)
                    {
                        COMException comException = (COMException)baseException;

                        UInt32 err = (UInt32)comException.ErrorCode;

                        if (err >= 0x800706A4 && err <= 0x800706F7 && nCount == 0)
                            m_quarantineManager = new FqmMailInterop();
                        else
                            throw e;
                    }
                    else
                    {
                        FSTrace.Trace(FSTrace.SEVR_ERR, "Catch Exception in time of calling QuarantineAttachment method. Error: " + e.Message + " ; " + e.InnerException);
                        throw e;
                    }
                     
                    continue;
                }

                break;
            }

            FSTrace.Trace(FSTrace.SEVR_INFO, "Attachment is successfully quarantined with QId = '" + iQuarantineId + "'");

            return iQuarantineId;
        }

        public static void UpdateQuarantinedItemReason(long lQuarantineId, UInt32 lProcessStatus, string strReasonDetails)
        {
            // Uses the same retry scheme. A repeated call after a rebuild sends the same id,
            // status and details again.
            for (int nCount = 0; nCount < 2; nCount++)
            {
                try
                {
                    m_quarantineManager.UpdateQuarantinedItemReason(lQuarantineId, lProcessStatus, strReasonDetails);
                }
                catch (Exception e)
                {
                    Exception baseException = e.GetBaseException();

                    if (baseException is COMException)
                    {
                        COMException comException = (COMException)baseException;
                        UInt32 err = (UInt32)comException.ErrorCode;

                        if (err >= 0x800706A4 && err <= 0x800706F7 && nCount == 0)
                            m_quarantineManager = new FqmMailInterop();
                        else
                            throw e;
                    }
                    else
                    {
                        FSTrace.Trace(FSTrace.SEVR_ERR, "Catch Exception in time of calling UpdateQuarantinedItemReason method. Error: " + e.Message + " ; " + e.InnerException);
                        throw e;
                    }

                    continue;
                }

                break;
            }

            FSTrace.Trace(FSTrace.SEVR_INFO, "Quarantined item reason is successfully updated for QId = '" + lQuarantineId + "'");
        }

        public static void ProcessQuarantinedItemCompleted(long lQuarantineId, UInt32 lProcessStatus, string strReasonDetails)
        {
            // Uses the same retry scheme as the other operations; only the invoked method and the
            // trace text differ.
            for (int nCount = 0; nCount < 2; nCount++)
            {
                try
                {
                    m_quarantineManager.ProcessQuarantinedItemCompleted(lQuarantineId, lProcessStatus, strReasonDetails);
                }
                catch (Exception e)
                {
                    Exception baseException = e.GetBaseException();

                    if (baseException is COMException)
                    {
                        COMException comException = (COMException)baseException;
                        UInt32 err = (UInt32)comException.ErrorCode;

                        if (err >= 0x800706A4 && err <= 0x800706F7 && nCount == 0)
                            m_quarantineManager = new FqmMailInterop();
                        else
                            throw e;
                    }
                    else
                    {
                        FSTrace.Trace(FSTrace.SEVR_ERR, "Catch Exception in time of calling ProcessQuarantinedItemCompleted method. Error: " + e.Message + " ; " + e.InnerException);
                        throw e;
                    }
                    
                    continue;
                }

                break;
            }

            // Logged only after a call has returned without an exception.
            FSTrace.Trace(FSTrace.SEVR_INFO, "ProcessQuarantinedItemCompleted is successfully called for QId = '" + lQuarantineId + "'");
        }
    }
}
