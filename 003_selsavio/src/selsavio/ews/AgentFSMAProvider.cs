/*
 * Sends management alerts through the current FSMASession, tagging each one with the module name
 * and a product identifier cut from the provider's OID. Three SendAlert overloads cover plain
 * parameters, an optional report file and no parameters. Errors while sending are traced, not
 * thrown.
 */
using System;
using JalviBex.Management;
using JalviBex.AntiVirus.Utils;

namespace selsavio.ews
{
    internal class AgentFSMAProvider : FSMAProvider
    {
        private string mModuleName;
        private string mProductOid;

        internal AgentFSMAProvider(string name, string oid, IOID.IFactory oidFactory, ISession.IFactory sessionFactory, IMessagePump.IFactory msgPumpFactory, string[] oids2ch, JalviBex.Common.Tracer t)
            : base(oidFactory, sessionFactory, msgPumpFactory, oid ,oids2ch, t)
        {
            mModuleName = name;
            mProductOid = getProductOid(oid);
        }

        /// <summary>
        /// Cuts the OID right after the first component that follows ".2213.", so "1.2.2213.12.5"
        /// gives "1.2.2213.12". The whole OID comes back unchanged when it is null or empty, when
        /// the marker is missing or at index 0, when nothing follows the marker, or when no further
        /// dot exists.
        /// </summary>
        private string getProductOid(string oid)
        {
            string od = ".2213.";
            string fs = oid;
            if ((!String.IsNullOrEmpty(oid)))
            {
                int s = oid.IndexOf(od);
                int p = s;
                if((s > 0) && ((p + od.Length) < oid.Length))
                {
                    p  = oid.IndexOf('.', (p+od.Length));
                    if(p > 0)
                        fs = oid.Remove(p);
                }
            }
            return fs;
        }

        public void SendAlert(uint severity, ushort event_id, params string[] param)
        {
            try
            {
                // Read once into a local; when there is no session, the alert is dropped without
                // any trace.
                ISession s = FSMASession;
                if (s != null)
                    s.Alert(mModuleName, mProductOid, (uint)severity, event_id, 0x2710, param);
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "SendAlert() Failed: {0}, {1}", e.Message, e.StackTrace);
            }
        }

        public void SendAlert(uint severity, ushort event_id, string reportFile, string[] param)
        {
            try
            {
                ISession s = FSMASession;
                // An empty report file name is sent as null.
                if (s != null)
                    s.Alert(mModuleName, mProductOid, (uint)severity, event_id, 0x2710, ((String.IsNullOrEmpty(reportFile))?null:reportFile), param);
            }
            catch (Exception e)
            {
                FSTrace.Trace(FSTrace.SEVR_ERR, "SendAlert() Failed: {0}, {1}", e.Message, e.StackTrace);
            }
        }

        public void SendAlert(uint severity, ushort event_id)
        {
            // Resolves to the params overload and passes a null parameter array.
            SendAlert(severity, event_id, null);
            return;
        }
    }
}
