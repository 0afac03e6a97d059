// Opens a management session, writes a scalar and a table policy, reads them back,
// and prints the PolicyChanged message that the session's message pump delivers.
using System;
using System.Threading;
using JalviBex.Management;

namespace ManagementExample
{
    static class Program
    {
        /// <summary>
        /// Both policies are written under this OID, as .1.10 and .1.20.
        /// </summary>
        const string ModuleOid = "1.3.6.1.4.1.2213.99";

        static int Main()
        {
            using (ISession session = Session.Factory.Instance.Create(OID.Factory.Instance.Create(ModuleOid)))
            using (IMessagePump pump = MessagePump.Factory.Instance.Create(session))
            {
                // Set by the handler on the pump thread and waited on at the end, so Main learns
                // whether a PolicyChanged message came within five seconds.
                ManualResetEvent received = new ManualResetEvent(false);
                session.AddConfigurationHandlerPattern(OID.Factory.Instance.Create(ModuleOid));
                // The pattern and the handler are in place before the pump thread starts and
                // before any write.
                pump.OnMessage += delegate (IMessage msg)
                {
                    if (msg.ID == FSMAMessageIDs.PolicyChanged)
                    {
                        Console.WriteLine("PolicyChanged: {0}", string.Join(", ", msg.ChangedPolicies));
                        received.Set();
                    }
                };
                // IsBackground keeps this thread from holding the process open once Main returns.
                new Thread(pump.Run) { IsBackground = true }.Start();

                // DateTime.Now makes the written text differ from run to run.
                session.WritePolicy(ModuleOid + ".1.10", "scanned at " + DateTime.Now);
                using (IPolicy scalar = session.ReadPolicy(ModuleOid + ".1.10"))
                    Console.WriteLine("{0} {1} = {2}", scalar.OID, scalar.ValueType, scalar.AsString);

                using (IPolicy table = Policy.Factory.Instance.Create(IScalarVariable.Type.Table))
                {
                    table.InsertColumn(IScalarVariable.Type.DisplayString);
                    table.InsertColumn(IScalarVariable.Type.Number);
                    table.InsertRow();
                    table[0, 0].Value = "mailbox1";
                    table[0, 1].Value = 1;
                    session.WritePolicy(ModuleOid + ".1.20", table);
                }
                using (IPolicy read = session.ReadPolicy(ModuleOid + ".1.20"))
                {
                    // The table as read back gets a second row at index 1 and is written again
                    // through the overload that takes only the policy.
                    read.InsertRow();
                    read[1, 0].Value = "mailbox2";
                    read[1, 1].Value = 0;
                    session.WritePolicy(read);
                }
                using (IPolicy read = session.ReadPolicy(ModuleOid + ".1.20"))
                {
                    Console.WriteLine("{0} {1} with {2} rows:", read.OID, read.ValueType, read.Dimensions.rows);
                    for (int i = 0; i < read.Dimensions.rows; i++)
                        Console.WriteLine("  {0}, {1}", read[i, 0].AsString, read[i, 1].AsInt32);
                }

                // Returning 1 here still disposes the pump and then the session, because the
                // return leaves both using blocks.
                if (!received.WaitOne(5000))
                {
                    Console.WriteLine("no PolicyChanged message");
                    return 1;
                }
            }
            return 0;
        }
    }
}
