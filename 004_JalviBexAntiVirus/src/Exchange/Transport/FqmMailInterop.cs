/*
 * Loads a quarantine-manager assembly at run time from a directory read from the registry and
 * drives it entirely through reflection, so nothing here binds to its types at compile time. The
 * constructor finds the directory, loads fqmAssembly.dll and creates one
 * FqmAssembly.FQuarantineManagerClass instance, which every later call targets. QuarantineMail and
 * QuarantineAttachment copy a local struct field by field into a matching type created from that
 * assembly. They then invoke the manager by name and read back the quarantine id it writes into
 * the by-reference second argument. The two status methods forward their three arguments
 * unchanged.
 */
using System;
using System.Collections.Generic;

using JalviBex.AntiVirus.Utils;

using System.Reflection;
using Microsoft.Win32;

namespace JalviBex.AntiVirus.Exchange.Transport
{
    public class FqmMailInterop
    {
        /// <summary>
        /// Local mirror of the assembly's FqmAssembly.FQM_QUARANTINE_MAIL_INFO. QuarantineMail
        /// copies each field to the remote field of the same name, so a field added here has no
        /// effect until a matching SetField call is added too.
        /// </summary>
        public struct FQM_QUARANTINE_MAIL_INFO
        {
            public string objectId;
            public string serverAddress;
            public string senderHostName;
            public string senderHostIp;
            public string sender;
            public string recipients;
            public string subject;
            public int    reason;
            public int    messageSize;
            public string reasonDetails;
            public string storagePath;
            public string metaData;
        };

        /// <summary>
        /// Local mirror of FqmAssembly.FQM_QUARANTINE_ATTACHMENT_INFO. Field names match the remote
        /// ones except mailbox, which QuarantineAttachment writes to the remote field mailBoxName.
        /// </summary>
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
            public string mailbox;
            public string parentFolder;
            public string metaData;
        };

        /// <summary>
        /// Created from m_fqmMail in the constructor. All four operations invoke methods on it by
        /// name, so its real type is known only at run time.
        /// </summary>
        private object m_quarantineManager;
        /// <summary>
        /// Loaded in the constructor and kept so each call can create the remote info object it
        /// passes to the manager.
        /// </summary>
        private Assembly m_fqmMail;

        public FqmMailInterop()
        {
            String strPathToFqmDirectory = GetPathToFqmInstallationDirectory();

            // With null passed as the default, Registry.GetValue yields null both when the key is
            // missing and when the value is missing, so either case stops construction with an
            // exception.
            if (strPathToFqmDirectory == null)
            {
                FSTrace.Trace(FSTrace.SEVR_INFO, "Couldn't locate path to Fqm interop assembly");
                throw new InvalidOperationException("Couldn't locate path to Fqm interop assembly");
            }

            strPathToFqmDirectory = System.IO.Path.Combine(strPathToFqmDirectory, "fqmAssembly.dll");

            FSTrace.Trace(FSTrace.SEVR_INFO, "Path to Fqm interop assembly: '{0}...'", strPathToFqmDirectory);

            m_fqmMail = Assembly.LoadFile(strPathToFqmDirectory);

            FSTrace.Trace(FSTrace.SEVR_INFO, "Creating Instance 'FqmAssembly.FQuarantineManagerClass'");
            // Assembly.CreateInstance uses the parameterless constructor and returns null rather
            // than throwing when the type name is not found in the assembly.
            m_quarantineManager = m_fqmMail.CreateInstance("FqmAssembly.FQuarantineManagerClass");
        }

        public void QuarantineMail(ref FQM_QUARANTINE_MAIL_INFO MailInfo, out long quarantineId)
        {
            // A fresh remote info object is built for each call. The names passed to SetField must
            // match the remote field names exactly, because binding happens by name at run time.
            object pQuarantineMailInfo = m_fqmMail.CreateInstance("FqmAssembly.FQM_QUARANTINE_MAIL_INFO");

            SetField(pQuarantineMailInfo, MailInfo.objectId, "objectId");
            SetField(pQuarantineMailInfo, MailInfo.serverAddress, "serverAddress");
            SetField(pQuarantineMailInfo, MailInfo.senderHostName, "senderHostName");
            SetField(pQuarantineMailInfo, MailInfo.senderHostIp, "senderHostIp");
            SetField(pQuarantineMailInfo, MailInfo.sender, "sender");
            SetField(pQuarantineMailInfo, MailInfo.recipients, "recipients");
            SetField(pQuarantineMailInfo, MailInfo.subject, "subject");
            SetField(pQuarantineMailInfo, MailInfo.reason, "reason");
            SetField(pQuarantineMailInfo, MailInfo.messageSize, "messageSize");
            SetField(pQuarantineMailInfo, MailInfo.reasonDetails, "reasonDetails");
            SetField(pQuarantineMailInfo, MailInfo.storagePath, "storagePath");            
            SetField(pQuarantineMailInfo, MailInfo.metaData, "metaData");

            // The out parameter must be assigned before it is read. That zero also fills the
            // second argument slot, boxed as a long.
            quarantineId = 0;

            Object[] parameters = { pQuarantineMailInfo, quarantineId };
            // The modifier marks the second argument as by-reference so that InvokeMember writes
            // the callee's output back into parameters[1]; the first argument stays by value.
            ParameterModifier[] modifiers = { new ParameterModifier(2) };
            modifiers[0][0] = false;
            modifiers[0][1] = true;

            m_quarantineManager.GetType().InvokeMember("QuarantineMail", BindingFlags.InvokeMethod, null, m_quarantineManager, parameters, modifiers, null, null);

            // The unboxing cast needs the written-back value to be a boxed long; any other boxed
            // type throws InvalidCastException.
            quarantineId = (long)parameters[1];
        }

        public void QuarantineAttachment(ref FQM_QUARANTINE_ATTACHMENT_INFO AttachmentInfo, out long quarantineId)
        {
            object pQuarantineAttachmentInfo = m_fqmMail.CreateInstance("FqmAssembly.FQM_QUARANTINE_ATTACHMENT_INFO");

            SetField(pQuarantineAttachmentInfo, AttachmentInfo.objectId, "objectId");
            SetField(pQuarantineAttachmentInfo, AttachmentInfo.reason, "reason");
            SetField(pQuarantineAttachmentInfo, AttachmentInfo.reasonDetails, "reasonDetails");
            SetField(pQuarantineAttachmentInfo, AttachmentInfo.attachmentSize, "attachmentSize");
            SetField(pQuarantineAttachmentInfo, AttachmentInfo.storagePath, "storagePath");
            SetField(pQuarantineAttachmentInfo, AttachmentInfo.sender, "sender");
            SetField(pQuarantineAttachmentInfo, AttachmentInfo.recipients, "recipients");
            SetField(pQuarantineAttachmentInfo, AttachmentInfo.subject, "subject");                       
            // The local field mailbox maps to the remote field mailBoxName, unlike the other
            // fields, which keep the same name.
            SetField(pQuarantineAttachmentInfo, AttachmentInfo.mailbox, "mailBoxName");
            SetField(pQuarantineAttachmentInfo, AttachmentInfo.parentFolder, "parentFolder");
            SetField(pQuarantineAttachmentInfo, AttachmentInfo.metaData, "metaData");

            quarantineId = 0;

            Object[] parameters = { pQuarantineAttachmentInfo, quarantineId };
            ParameterModifier[] modifiers = { new ParameterModifier(2) };
            modifiers[0][0] = false;
            modifiers[0][1] = true;

            m_quarantineManager.GetType().InvokeMember("QuarantineAttachment", BindingFlags.InvokeMethod, null, m_quarantineManager, parameters, modifiers, null, null);

            quarantineId = (long)parameters[1];
        }

        /// <summary>
        /// All three arguments go by value and nothing is read back, so the call's only effect lies
        /// in the remote manager.
        /// </summary>
        public void UpdateQuarantinedItemReason(long quarantineId, UInt32 processStatus, string reasonDetails)
        {

            Object[] parameters = { quarantineId, processStatus, reasonDetails };
            ParameterModifier[] modifiers = { new ParameterModifier(3) };
            modifiers[0][0] = false;
            modifiers[0][1] = false;
            modifiers[0][0] = false; 

            m_quarantineManager.GetType().InvokeMember("UpdateQuarantinedItemReason", BindingFlags.InvokeMethod, null, m_quarantineManager, parameters, modifiers, null, null);
        }
        /// <summary>
        /// Argument passing is identical to UpdateQuarantinedItemReason; only the invoked method
        /// name differs.
        /// </summary>
        public void ProcessQuarantinedItemCompleted(long quarantineId, UInt32 processStatus, string reasonDetails)
        {

            Object[] parameters = { quarantineId, processStatus, reasonDetails };
            ParameterModifier[] modifiers = { new ParameterModifier(3) };
            modifiers[0][0] = false;
            modifiers[0][1] = false;
            modifiers[0][0] = false;

            m_quarantineManager.GetType().InvokeMember("ProcessQuarantinedItemCompleted", BindingFlags.InvokeMethod, null, m_quarantineManager, parameters, modifiers, null, null);
        }

        string GetCurrentDirectory()
        {
            string path = Assembly.GetExecutingAssembly().Location;
            path = path.Remove(path.LastIndexOf('\\') + 1);
            return path;
        }

        String GetPathToFqmInstallationDirectory()
        {
            // Reads InstallationDirectory from the local machine hive under the Wow6432Node path.
            // The cast assumes the value is stored as a string.
            String strPathToFqmSdkDirectory = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Wow6432Node\\Data Fellows\\JalviBex\\Quarantine Manager", "InstallationDirectory", null);
            return strPathToFqmSdkDirectory;
        }

        void SetField(object obj, Int16 v, string name)
        {
            obj.GetType().InvokeMember(name, BindingFlags.SetField, null, obj, new object[] { v });
        }

        void SetField(object obj, Int32 v, string name)
        {
            obj.GetType().InvokeMember(name, BindingFlags.SetField, null, obj, new object[] { v });
        }

        /// <summary>
        /// Each SetField overload boxes the value and sets the named field through reflection. A
        /// misspelled name or a field of an incompatible type makes InvokeMember throw.
        /// </summary>
        void SetField(object obj, string v, string name)
        {
            obj.GetType().InvokeMember(name, BindingFlags.SetField, null, obj, new object[] { v });
        }
    }
}
