/*
 * These tests exercise the management library: OID parsing, comparison and editing; table and
 * scalar policies; sessions that write policies and a provider that receives PolicyChanged
 * messages; alerts and posted messages written to the agent's log; and the message-id and status
 * helpers. The constructor points the registry value Path under the agent key at a fresh temporary
 * folder, and Dispose restores the old value or removes it and deletes the folder. As a result,
 * sessions in each test see an empty agent folder, in which policies.txt and agent.log are
 * created. Because the tests share that registry value, they depend on the assembly-wide setting
 * that turns off parallel runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using JalviBex.Management;
using Microsoft.Win32;
using Xunit;

public class ManagementTests : IDisposable
{
    const string AgentKey = @"Software\Data Fellows\JalviBex\Management Agent";
    /// <summary>
    /// Every OID in these tests lies under this prefix.
    /// </summary>
    const string Base = "1.3.6.1.4.1.2213.20";

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder name.
    /// </summary>
    readonly string mFolder = Path.Combine(Path.GetTempPath(), "mgmt-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// This is null when the value did not exist before; Dispose then deletes the value instead of
    /// writing it back.
    /// </summary>
    readonly object mOldPath;

    public ManagementTests()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AgentKey))
        {
            mOldPath = key.GetValue("Path");
            key.SetValue("Path", mFolder);
        }
    }

    public void Dispose()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AgentKey))
        {
            if (mOldPath != null)
                key.SetValue("Path", mOldPath);
            else
                key.DeleteValue("Path", false);
        }
        // The folder may never have been created, for example by tests that open no session.
        if (Directory.Exists(mFolder))
            Directory.Delete(mFolder, true);
    }

    [Fact]
    public void OidRules()
    {
        // Base has 8 arcs, so Base.1.100 has 10. The indexer is zero-based: arcs 0 to 6 are
        // 1,3,6,1,4,1,2213, so oid[6] is 2213.
        OID oid = new OID(Base + ".1.100");
        Assert.Equal(10, oid.Depth);
        Assert.Equal(2213u, oid[6]);
        Assert.Equal(Base + ".1.100", oid.ToString());
        // A non-numeric arc makes the constructor throw FSMAException.
        Assert.Throws<FSMAException>(() => new OID("1.3.x"));

        Assert.True(new OID("1.3.6").CompareTo(new OID("1.3.6.1")) < 0);
        Assert.True(new OID("1.3.10").CompareTo(new OID("1.3.9.1")) > 0);
        // A leading dot is ignored, and an OID equals an IOID with the same arcs.
        Assert.Equal(new OID(".1.3.6"), (IOID)new OID("1.3.6"));

        // HasPrefix accepts a dotted string or an OID. Base.2 fails because arc 8 of oid is 1, and
        // a longer OID is never a prefix of a shorter one.
        Assert.True(oid.HasPrefix(Base));
        Assert.True(oid.HasPrefix(new OID(Base + ".1")));
        Assert.False(oid.HasPrefix(Base + ".2"));
        Assert.False(new OID(Base).HasPrefix(oid));

        // Truncate(7) keeps the first seven arcs. Append then takes a dotted string or an OID: 20
        // and 4, then 30, give Base.4.30.
        oid.Truncate(7);
        Assert.Equal("1.3.6.1.4.1.2213", oid.ToString());
        oid.Append("20.4");
        oid.Append(new OID("30"));
        Assert.Equal(Base + ".4.30", oid.ToString());
        // Complete fills in the arcs the partial OID lacks, so Base completed from Base.4.30
        // equals it.
        IOID partial = new OID(Base);
        partial.Complete(oid);
        Assert.Equal(oid, partial);

        // ToPackage and Factory.Create round-trip an OID, while a byte array the factory cannot
        // read makes it throw FSMAException.
        IOID copy = OID.Factory.Instance.Create(oid.ToPackage());
        Assert.Equal(oid, copy);
        Assert.Throws<FSMAException>(() => OID.Factory.Instance.Create(new byte[] { 2, 0, 0, 0, 1, 0, 0, 0 }));
    }

    [Fact]
    public void TablePolicies()
    {
        // Rows and columns have typed cells. InsertRow() appends a row and InsertRow(0) inserts
        // one at the top, so "first" moves from row 0 to row 1, and 42 is then read from [1,1].
        IPolicy table = Policy.Factory.Instance.Create(IScalarVariable.Type.Table);
        table.InsertColumn(IScalarVariable.Type.DisplayString);
        table.InsertColumn(IScalarVariable.Type.Gauge);
        table.InsertRow();
        table.InsertRow();
        table[0, 0].Value = "first";
        table[0, 1].Value = "42";
        table[1, 0].AsString = "second";
        table.InsertRow(0);
        table[0, 0].Value = "inserted";
        Assert.Equal(3, table.Dimensions.rows);
        Assert.Equal(new[] { "inserted", "first", "second" }, Enumerable.Range(0, 3).Select(i => table[i, 0].AsString));
        Assert.Equal(42u, table[1, 1].AsUInt32);
        // An unset Gauge cell reads as null, and a non-numeric string is rejected by a Gauge cell.
        Assert.Null(table[2, 1].AsUInt32);
        Assert.Throws<FSMAException>(() => table[1, 1].Value = "many");

        // Removing row 1 drops "first", leaving "inserted" and "second". The new column 0 moves
        // the others right, so "second" goes from [1,0] to [1,1] and the new cells are empty.
        table.RemoveRow(1);
        table.InsertColumn(0, IScalarVariable.Type.Number);
        Assert.Equal(2, table.Dimensions.rows);
        Assert.Equal(3, table.Dimensions.cols);
        Assert.Equal(IScalarVariable.Type.Number, table.get_Columns(0).Type);
        Assert.Equal("second", table[1, 1].AsString);
        Assert.Null(table[1, 0].Value);

        // A scalar policy takes its value at creation and rejects row operations.
        IPolicy scalar = Policy.Factory.Instance.Create(IScalarVariable.Type.Number, 7);
        Assert.Equal("7", scalar.AsString);
        Assert.Throws<FSMAException>(() => scalar.InsertRow());
    }

    [Fact]
    public void SessionWritesAndAnotherSessionsPumpDeliversPolicyChanged()
    {
        // Only this OID lies under the provider's watched prefix Base.4. The writer is a separate
        // session from the provider's own.
        string watched = Base + ".4.10.1";
        using (ISession writer = Session.Factory.Instance.Create(new OID(Base + ".7")))
        using (FSMAProvider provider = new FSMAProvider(OID.Factory.Instance, Session.Factory.Instance, MessagePump.Factory.Instance, Base + ".1.2", new[] { Base + ".4" }, null))
        {
            var changes = new System.Collections.Concurrent.BlockingCollection<string[]>();
            // next waits up to 10 seconds. The BlockingCollection carries each PolicyChanged
            // raised by the provider's message pump over to the test thread.
            Func<string[]> next = () => { string[] item; Assert.True(changes.TryTake(out item, 10000), "no PolicyChanged message"); return item; };
            int sessionEvents = 0;
            provider.OnMessage += msg => { if (msg.ID == FSMAMessageIDs.PolicyChanged) changes.Add(msg.ChangedPolicies.Select(o => ((OID)o).ToString()).ToArray()); };
            provider.OnSession += () => sessionEvents++;
            // Start opens the session before it returns: FSMASession is set and OnSession has
            // fired once.
            provider.Start();
            Assert.NotNull(provider.FSMASession);
            Assert.Equal(1, sessionEvents);

            // Base.9.1 is outside the watched prefix, so the first message received names only the
            // watched OID.
            writer.WritePolicy(Base + ".9.1", "not watched");
            writer.WritePolicy(watched, 1);
            Assert.Equal(new[] { watched }, next());
            using (IPolicy p = provider.FSMASession.ReadPolicy(watched))
                Assert.Equal(1, p.AsInt32);
            // Reading a policy that was never written throws.
            Assert.Throws<FSMAException>(() => provider.FSMASession.ReadPolicy(Base + ".4.99"));

            // A line appended to policies.txt by hand (OID, type, quoted value) is also noticed
            // and reported as a PolicyChanged.
            File.AppendAllText(Path.Combine(mFolder, "policies.txt"), Base + ".4.20 DisplayString \"edited by hand\"\n");
            Assert.Equal(new[] { Base + ".4.20" }, next());
            using (IPolicy p = writer.ReadPolicy(Base + ".4.20"))
                Assert.Equal("edited by hand", p.AsString);

            // Disposing the provider closes its session and fires OnSession a second time.
            provider.Dispose();
            Assert.Null(provider.FSMASession);
            Assert.Equal(2, sessionEvents);
        }
    }

    [Fact]
    public void AlertsAndMessagesReachTheAgentLog()
    {
        using (ISession session = Session.Factory.Instance.Create(new OID(Base + ".5")))
        {
            // The agent log writes REPORT_SECR as "security alert", joins the arguments with " | "
            // and gives the report path.
            session.Alert("On-Demand Scanner", "1.3.6.1.4.1.2213", AlertSeverity.REPORT_SECR, 192, 0x2710, "/tmp/report.htm", new[] { "task1", "2 infected" });
            IMessage msg = Message.Factory.Instance.Create(FAMEHMessageIDs.SendAlertW);
            // The 12 characters in UTF-16 take 24 bytes, which is the count the log line shows;
            // the sender is the session's OID Base.5.
            msg.Data = System.Text.Encoding.Unicode.GetBytes("report ready");
            session.PostMessage(new OID("1.3.6.1.4.1.2213.1.1"), msg);
        }
        string log = File.ReadAllText(Path.Combine(mFolder, "agent.log"));
        Assert.Contains("ALERT security alert event 192 from \"On-Demand Scanner\" (1.3.6.1.4.1.2213) report /tmp/report.htm: task1 | 2 infected", log);
        Assert.Contains("POSTED message 0x24060000 from 1.3.6.1.4.1.2213.20.5 to 1.3.6.1.4.1.2213.1.1: 24 bytes: report ready", log);
    }

    [Fact]
    public void WithoutAnAgentTheProviderWaitsForIt()
    {
        // Removing Path makes Session.Factory fail. The provider still starts, without a session,
        // and opens one once Path is set again.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AgentKey))
            key.DeleteValue("Path", false);
        Assert.Throws<FSMAException>(() => Session.Factory.Instance.Create(new OID(Base)));
        using (FSMAProvider provider = new FSMAProvider(OID.Factory.Instance, Session.Factory.Instance, MessagePump.Factory.Instance, Base, new string[0], null))
        using (ManualResetEvent up = new ManualResetEvent(false))
        {
            // OnSession also fires when a session closes, so only a firing with a live session
            // sets the event.
            provider.OnSession += () => { if (provider.FSMASession != null) up.Set(); };
            provider.Start();
            Assert.Null(provider.FSMASession);

            // the agent comes up later: the provider opens its session then
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AgentKey))
                key.SetValue("Path", mFolder);
            Assert.True(up.WaitOne(15000));
        }
    }

    [Fact]
    public void MessageIdsAndStatusChecks()
    {
        // A message id is built from priority, customer type and two numbers: PolicyChanged is
        // Normal, FSMA, 3, 7.
        Assert.Equal(FSMAMessageIDs.PolicyChanged, MessageIDUtils.MakeMessageID(MessageIDUtils.MessagePriority.Normal, MessageIDUtils.CustomerType.FSMA, 3, 7));
        Assert.Equal(FSMAMessageIDs.GetVersion, MessageIDUtils.MakeMessageID(MessageIDUtils.MessagePriority.System, MessageIDUtils.CustomerType.FSMA, 0, 1));

        // SUCCESS passes silently. A known failure code becomes an exception whose message is the
        // status name, and an unknown one gives its decimal value.
        FSMAException.Check((uint)FSMAException.Status.SUCCESS);
        Assert.Equal("ACCESS_DENIED", Assert.Throws<FSMAException>(() => FSMAException.Check(0x84000002)).Message);
        Assert.Equal("1234", Assert.Throws<FSMAException>(() => FSMAException.Check(1234)).Message);
    }
}
