/*
 * Wraps a COM quarantine object that runs in a separate local server process and forwards
 * attachment quarantine requests to it. The constructor creates the object at once, taking the
 * class from a ProgID and the interface id from the nested interface's Guid attribute. On failure
 * the error is traced and the reference stays null. QuarantineAttachment recreates a null object
 * and retries up to three times, dropping the proxy after COM errors in one fixed range. Dispose
 * releases the reference, and the finalizer also runs it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security;
using System.Threading;
using System.Diagnostics;

using fsss = JalviBex.Security.SortedStreams;

namespace JalviBex.AntiVirus.Utils {
  internal class QuarantineManager : IDisposable {
    /// <summary>
    /// This is null until creation succeeds, and null again after Dispose or a failed creation.
    /// QuarantineAttachment tests it on each pass.
    /// </summary>
    private IFQuarantineManager m_object = null;

    internal QuarantineManager()
      : base() {
      GetQuarantineManagerInterface();
    }

    ~QuarantineManager() {
      Dispose();
    }

    /// <summary>
    /// Release errors are swallowed and the field is cleared in finally. Repeated calls, including
    /// the finalizer's after an explicit Dispose, therefore do nothing further.
    /// </summary>
    public virtual void Dispose() {
      if (m_object != null) {
        try {
          try {
            Marshal.ReleaseComObject(m_object);
          }
          catch (Exception) {
          }
        }
        finally {
          m_object = null;
        }
      }
    }

    public static QuarantineManager CreateInstance() {
      return new QuarantineManager();
    }

    private void GetQuarantineManagerInterface() {
      try {
        FSTrace.Trace(FSTrace.SEVR_INFO, "CreateInstance(IFQuarantineManager)");

        // release current object if available
        Dispose();

        // The string overload returns null for an unregistered ProgID. Reading t.GUID then throws,
        // and the catch below leaves m_object null.
        Type t = Type.GetTypeFromProgID("fqm.FQuarantine");
        Guid clsid = t.GUID;

        // The IID comes from the Guid attribute on the nested interface, so it matches the
        // declaration below. attrs[0] relies on that attribute being present.
        Object[] attrs = typeof(QuarantineManager.IFQuarantineManager).GetCustomAttributes(typeof(GuidAttribute), true);
        GuidAttribute guidAttr = (GuidAttribute)attrs[0];
        Guid iid = new Guid(guidAttr.Value);

        m_object = (IFQuarantineManager)Ole32Methods.CoCreateInstance(
                    clsid,
                    null,
                    Ole32Methods.CLSCTX_LOCAL_SERVER,
                    iid);
      }
      catch (Exception ex) {
        FSTrace.Trace(FSTrace.SEVR_ERR, "IFQuarantineManager Failed : {0}", ex.Message);
        // release current object if available
        Dispose();
      }
    }

    public long QuarantineAttachment(FQM_QUARANTINE_ATTACHMENT_INFO attachmentInfo,
                                     ManualResetEvent stopEvent) {
      long quarantineId = 0;
      int nRetries;
      int MAX_RETRIES = 3;
      for (nRetries = 0; nRetries < MAX_RETRIES; nRetries++) {
        try {
          if (m_object == null) {
            GetQuarantineManagerInterface();
          }
          // Creation failed, so the loop is left and the closing ArgumentException is thrown.
          if (m_object == null) {
            break;
          }
          m_object.QuarantineAttachment(attachmentInfo, out quarantineId);
          FSTrace.Trace(FSTrace.SEVR_INFO, "Attachment is successfully quarantined with QId = '" + quarantineId + "'");
          return quarantineId;
        }
        catch (Exception ex) {
          Exception ex_base = ex.GetBaseException();
          if (ex_base is COMException) {
            COMException ex_com = (COMException)ex_base;
            // The bounds below exceed int.MaxValue, so the signed ErrorCode is compared in its
            // unsigned form.
            uint ecode = (uint)ex_com.ErrorCode;
            FSTrace.Trace(FSTrace.SEVR_ERR, "QuarantineAttachment() Failed (COMException:{0:X}) : {1}\r\n{2}",
                          ecode, ex.Message, ex.InnerException);
            // Only codes in this range are retried: the proxy is dropped and the next pass
            // recreates it. Three such failures in a row end at the ArgumentException.
            if (ecode >= 0x800706A4u && ecode <= 0x800706F7u) {
              Dispose();
              continue;
            }
          }
          else {
            FSTrace.Trace(FSTrace.SEVR_ERR, "QuarantineAttachment() Failed : {0}\r\n{1}",
                          ex.Message, ex.InnerException);
          }
          throw ex;
        }
      }
      throw new ArgumentException("QuarantineManager is not started");
    }

    private String GetCurrentDirectory() {
      String path = System.Reflection.Assembly.GetExecutingAssembly().Location;
      path = path.Remove(path.LastIndexOf('\\') + 1);
      return path;
    }

    private String GetPathToFqmInstallationDirectory() {
      String path = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\PrilaNix\\JalviBex\\Quarantine Manager",
                                               "InstallationDirectory", null);
      return path;
    }

    /// <summary>
    /// In a dual interface, method order defines the vtable slots and must match the server's, so
    /// these methods cannot be reordered or removed.
    /// </summary>
    [Guid("BE34E0A9-18CA-4465-917B-015F1A7F6556"), ComVisibleAttribute(false),
     SuppressUnmanagedCodeSecurityAttribute,
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IFQuarantineManager {
      void QuarantineMail(FQM_QUARANTINE_MAIL_INFO p, out long quarantineId);
      void QuarantineAttachment(FQM_QUARANTINE_ATTACHMENT_INFO p, out long quarantineId);
      void ProcessQuarantinedItemCompleted(long quarantineId, UInt32 status, String reasonDetails);
      void UpdateQuarantinedItemReason(long quarantineId, UInt32 status, String reasonDetails);
    };
  } // end of class QuarantineManager.
}
