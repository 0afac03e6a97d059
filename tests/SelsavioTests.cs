/*
 * These tests run the selsavio program end to end inside the test process. Each test builds a
 * temporary root with an agent folder holding the source tree's policies.txt, a mailbox store of
 * .eml files and a scanner server on a free port, and writes registry values and list files into
 * the program's folder. Policy edits before a run load, change and save the agent's policy file.
 * Run then calls the program's entry point with a task argument and signals it to stop once a stop
 * alert appears. Assertions read the rewritten mail items, the HTML and tab-separated reports, the
 * policy table and the agent's log. The registry and the program's folder are shared by every
 * test, so the constructor resets the files in that folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using ManagementAgent;
using MimeKit;
using Microsoft.Win32;
using ScannerServer;
using selsavio.ews;
using Xunit;

// selsavio.exe runs from its start (Main with a task argument) against stand-ins laid out here: the management agent
// with 003_selsavio/policies.txt, an EWS mailbox store (alice, bob and public folders) and the scanner server.
public class SelsavioTests : IDisposable
{
    /// <summary>
    /// Policy OIDs are this prefix plus a suffix.
    /// </summary>
    const string A = "1.3.6.1.4.1.2213.20.";
    /// <summary>
    /// Together the two parts form the EICAR test string, which the scanner reports as
    /// EICAR-Test-File.
    /// </summary>
    static readonly string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    /// <summary>
    /// This is the folder of the program's assembly; reports, list files and the temp folder go
    /// here for every test.
    /// </summary>
    static readonly string Bin = Path.GetDirectoryName(typeof(SelsavioService).Assembly.Location);

    readonly string root = Path.Combine(Path.GetTempPath(), "selsavio-" + Guid.NewGuid().ToString("N"));
    readonly string store;
    readonly Agent agent;
    /// <summary>
    /// Port 0 lets the system choose a free port; after Start the chosen Port is written into
    /// policy 1.100.70.20.
    /// </summary>
    readonly ContentScannerServer scanner = new ContentScannerServer("127.0.0.1", 0);

    public SelsavioTests()
    {
        store = Path.Combine(root, "store");
        agent = ManagementAgent.Program.Install(Path.Combine(root, "agent"));
        // The policy file is copied before the first Policy call, so every edit goes to this
        // test's fresh copy.
        File.Copy(PolicySource(), agent.PolicyPath, true);
        scanner.Start();
        Policy(A + "1.100.70.20", p => p.Value = scanner.Port.ToString());

        // The mailbox store is given as a file URI of the store folder.
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\PrilaNix\JalviBex\Anti-Virus for Microsoft Exchange", "EwsUrl", new Uri(store).AbsoluteUri);
        // The host name reappears in strip messages such as "removed by exch1".
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "Hostname", "exch1");
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters", "Domain", "example.com");

        // the installation folder: the program, its temp folder and the protected mailboxes and public folders
        Directory.CreateDirectory(Path.Combine(Bin, "temp"));
        // Deleting earlier runs' outputs ensures the assertions read this run's files.
        foreach (string f in new[] { "synetra_rpt.htm", "synetra_rpt.log", "PublicFolderList.txt" })
            File.Delete(Path.Combine(Bin, f));
        if (Directory.Exists(Path.Combine(Bin, "Reports")))
            Directory.Delete(Path.Combine(Bin, "Reports"), true);
        // Each line holds a display name and an address separated by a tab. The display name is
        // what the report paths show, as in Alice\Inbox\....
        File.WriteAllText(Path.Combine(Bin, "ProtectedMailboxes.txt"), "Alice\talice@example.com\nBob\tbob@example.com\n");
        File.WriteAllText(Path.Combine(Bin, "ProtectedPubFolders.txt"), "/Sales\n/Sales/Archive\n/HR\n");

        // The store layout is <mailbox>/<folder>/<item>.eml, with public folders under "Public
        // Folders".
        Mail("alice@example.com/Inbox/virus.eml", "Infected", "eicar.txt", Eicar);
        Mail("alice@example.com/Inbox/tool.eml", "Tool", "run.exe", "MZ");
        Mail("alice@example.com/Inbox/clean.eml", "Clean", "notes.txt", "just notes");
        Mail("bob@example.com/Inbox/virus.eml", "Infected", "eicar.txt", Eicar);
        foreach (string pf in new[] { "Sales", "Sales/Archive", "HR" })
            Mail("Public Folders/" + pf + "/offer.eml", "Offer", "offer.txt", Eicar);
    }

    public void Dispose()
    {
        scanner.Dispose();
        Directory.Delete(root, true);
    }

    string Mail(string path, string subject, string attachment, string content, DateTime? modified = null)
    {
        string file = Path.Combine(store, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "From: sender@example.org\r\nSubject: " + subject + "\r\nMIME-Version: 1.0\r\n" +
            "Content-Type: multipart/mixed; boundary=b\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nhello\r\n--b\r\n" +
            "Content-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=" + attachment + "\r\n\r\n" +
            content + "\r\n--b--\r\n");
        // Items default to one hour old. The incremental test uses two hours old and now to fall
        // on either side of its first run.
        File.SetLastWriteTimeUtc(file, modified ?? DateTime.UtcNow.AddHours(-1));
        return file;
    }

    static string PolicySource([CallerFilePath] string source = "")
    {
        // CallerFilePath gives this source file's compile-time path, so the policy file comes from
        // the 003_selsavio folder beside tests in the source tree, which must be present where the
        // tests run.
        return Path.Combine(Path.GetDirectoryName(source), "..", "003_selsavio", "policies.txt");
    }

    // the item's attachments: name and decoded text
    string[] Attachments(string path)
    {
        // Only MimePart attachments are listed. Each is decoded from its transfer encoding, and a
        // leading BOM is trimmed from the text.
        return MimeMessage.Load(Path.Combine(store, path)).Attachments.OfType<MimePart>().Select(a =>
        {
            MemoryStream text = new MemoryStream();
            a.Content.DecodeTo(text);
            return a.FileName + ": " + Encoding.UTF8.GetString(text.ToArray()).TrimStart('\uFEFF');
        }).ToArray();
    }

    string Item(string path)
    {
        return File.ReadAllText(Path.Combine(store, path));
    }

    void Policy(string oid, Action<StoredPolicy> change)
    {
        var policies = PolicyFile.Load(agent.PolicyPath);
        // First throws when the OID is not in the file.
        change(policies.First(p => p.Oid == oid));
        PolicyFile.Save(agent.PolicyPath, policies);
    }

    // runs selsavio.exe with the arguments; once the task's stop alert is in the agent's log the scanner
    // is stopped instead of waiting for further tasks; returns the agent's log
    string Run(params string[] args)
    {
        // Contains also matches longer numbers: "event 14" matches the 140 and 142 end alerts and
        // "event 15" matches the 150 abort alert.
        Func<int> stopAlerts = () => File.Exists(agent.LogPath) ? File.ReadAllLines(agent.LogPath).Count(l => l.Contains("event 14") || l.Contains("event 15") || l.Contains("event 16")) : 0;
        // The log accumulates across runs, so only alerts beyond this count end this run.
        int before = stopAlerts();
        // The program runs on its own thread so the test can poll the log. Invoke wraps args
        // because Main takes one string[] parameter.
        Thread main = new Thread(() => typeof(SelsavioService).Assembly.EntryPoint.Invoke(null, new object[] { args }));
        main.Start();
        // Polling lasts up to 1200 × 100 ms, that is two minutes, and then allows 30 more seconds
        // after the stop event.
        for (int i = 0; i < 1200 && !main.Join(100); i++)
        {
            if (stopAlerts() > before)
                SelsavioService.gStopEvent.Set();
        }
        Assert.True(main.Join(30000));
        return File.Exists(agent.LogPath) ? File.ReadAllText(agent.LogPath) : "";
    }

    [Fact]
    public void ManualScan_RemovesVirusAndStripsByName_ReportsAndAlerts()
    {
        string log = Run("/ods");

        // the infected and the stripped attachments are replaced by the replacement text file, the clean item is as it was
        Assert.StartsWith("Attachment_Information.txt: eicar.txt was removed by 127.0.0.1:" + scanner.Port + ": EICAR-Test-File",
            Attachments("alice@example.com/Inbox/virus.eml").Single());
        Assert.StartsWith("Attachment_Information.txt: run.exe was removed by exch1: Unallowed", Attachments("alice@example.com/Inbox/tool.eml").Single());
        Assert.DoesNotContain("EICAR-STANDARD", Item("bob@example.com/Inbox/virus.eml"));
        Assert.Equal(new[] { "notes.txt: just notes" }, Attachments("alice@example.com/Inbox/clean.eml"));

        string report = File.ReadAllText(Path.Combine(Bin, "synetra_rpt.htm"));
        Assert.Contains("<tr><td>Status</td><td>Completed</td></tr>", report);
        Assert.Contains("Alice\\Inbox\\Infected\\eicar.txt</td><td><a href=", report);
        Assert.Contains("EICAR-Test-File</a></td><td>Removed</td>", report);
        Assert.Contains("Alice\\Inbox\\Tool\\run.exe</td><td>Unallowed</td><td>Removed</td>", report);
        Assert.Contains("<tr><td>Number of Processed Items</td><td>4</td></tr>", report);
        Assert.Contains("run.exe\tRemoved\tAttachment 'run.exe' matches 'Strip executables'", File.ReadAllText(Path.Combine(Bin, "synetra_rpt.log")));

        // start and stop alerts, the report sent in managed mode
        Assert.Contains("ALERT info event 130 from \"JalviBex Anti-Virus for Microsoft Exchange On-Demand Scanner\"", log);
        Assert.Contains("ALERT security alert event 190", log);
        Assert.Contains("report " + Path.Combine(Bin, "synetra_rpt.htm"), log);
        Assert.Contains("ALERT info event 140", log);
    }

    [Fact]
    public void Disinfection_ReplacesArchiveByCleanedOne()
    {
        // a.zip (deflated): eicar.txt and readme.txt
        const string Zip = "UEsDBBQAAAAIAHUWi108z1FoRgAAAEQAAAAJAAAAZWljYXIudHh0izD1VwxQdXAMiDaJCYiKMDXRCIjTNHd21jSvVXH1dHYM0g0OcfRzcQxy0XX0C/EM8wwKDdYNcQ0O0XXz9HFVVPHQ9tACAFBLAwQUAAAACAB1FotdBaah5QoAAAAIAAAACgAAAHJlYWRtZS50eHQrSk1MUchN5QIAUEsBAhQDFAAAAAgAdRaLXTzPUWhGAAAARAAAAAkAAAAAAAAAAAAAAKSBAAAAAGVpY2FyLnR4dFBLAQIUAxQAAAAIAHUWi10FpqHlCgAAAAgAAAAKAAAAAAAAAAAAAACkgW0AAAByZWFkbWUudHh0UEsFBgAAAAACAAIAbwAAAJ8AAAAAAA==";
        // With this policy at 1, the infected archive is expected to be reported as Disinfected
        // and written back, instead of being removed.
        Policy(A + "1.300.30.20.100", p => p.Value = "1");
        File.WriteAllText(Path.Combine(store, "alice@example.com/Inbox/virus.eml"), "From: sender@example.org\r\nSubject: Zipped\r\nMIME-Version: 1.0\r\n" +
            "Content-Type: multipart/mixed; boundary=b\r\n\r\n--b\r\nContent-Type: text/plain\r\n\r\nhello\r\n--b\r\nContent-Type: application/zip\r\n" +
            "Content-Disposition: attachment; filename=a.zip\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Zip + "\r\n--b--\r\n");
        Run("/ods");

        // the whole cleaned archive is written back: readme.txt and the end of the central directory, no eicar.txt
        string zip = Attachments("alice@example.com/Inbox/virus.eml").Single();
        // The attachment is decoded to text, so the zip's PK signatures can be found as strings.
        Assert.StartsWith("a.zip: PK", zip);
        Assert.Contains("readme.txt", zip);
        Assert.Contains("PK\u0005\u0006", zip);
        Assert.DoesNotContain("eicar.txt", zip);
        Assert.Contains("a.zip\tDisinfected\tEICAR-Test-File", File.ReadAllText(Path.Combine(Bin, "synetra_rpt.log")));
    }

    [Fact]
    public void IncrementalScan_ScansOnlyNewerItems()
    {
        // The first run has only the clean item left in Alice's mailbox. The second run must skip
        // old.eml, which is older than the first run, and process only new.eml, so the count is 1.
        // Policy .40 is the public-folder mode, which the theory below sets to 2 or 3.
        Policy(A + "1.300.30.1.100", p => p.Value = "1");
        Policy(A + "1.300.30.1.40", p => p.Value = "0");
        File.Delete(Path.Combine(store, "alice@example.com/Inbox/virus.eml"));
        File.Delete(Path.Combine(store, "alice@example.com/Inbox/tool.eml"));
        Directory.Delete(Path.Combine(store, "bob@example.com"), true);
        Run("/ods");

        Mail("alice@example.com/Inbox/old.eml", "Old", "eicar.txt", Eicar, DateTime.UtcNow.AddHours(-2));
        Mail("alice@example.com/Inbox/new.eml", "New", "eicar.txt", Eicar, DateTime.UtcNow);
        Run("/ods");

        Assert.Contains("EICAR-STANDARD", Item("alice@example.com/Inbox/old.eml"));
        Assert.DoesNotContain("EICAR-STANDARD", Item("alice@example.com/Inbox/new.eml"));
        Assert.Contains("<tr><td>Number of Processed Items</td><td>1</td></tr>", File.ReadAllText(Path.Combine(Bin, "synetra_rpt.htm")));
    }

    [Theory]
    [InlineData(2, "/Sales", 0, "Sales")]                  // included: /Sales without its sub-folders
    [InlineData(3, "/Sales/Archive", 1, "Sales HR")]       // all except excluded: /Sales/Archive and its sub-folders
    public void PublicFolderScan_FollowsIncludeAndExcludeLists(int mode, string folder, int subFolders, string scanned)
    {
        Policy(A + "1.300.30.1.10", p => p.Value = "0");
        Policy(A + "1.300.30.1.40", p => p.Value = mode.ToString());
        // Mode 2 adds the row to the include table .50 and mode 3 to the exclude table .60. Each
        // row holds the folder and a sub-folder flag.
        Policy(A + (mode == 2 ? "1.300.30.1.50" : "1.300.30.1.60"), p => p.Rows.Add(new[] { folder, subFolders.ToString() }));
        Run("/ods");

        // A folder counts as scanned exactly when its EICAR content is gone.
        foreach (string pf in new[] { "Sales", "Sales/Archive", "HR" })
            Assert.Equal(scanned.Split(' ').Contains(pf), !Item("Public Folders/" + pf + "/offer.eml").Contains("EICAR-STANDARD"));
        Assert.Contains("<tr><td>Number of Processed Public Folders</td><td>" + scanned.Split(' ').Length + "</td></tr>",
            File.ReadAllText(Path.Combine(Bin, "synetra_rpt.htm")));
    }

    [Fact]
    public void ScheduledTask_UsesItsTableRow_WritesReportRow()
    {
        // WEEKLY: only Alice's mailbox, no public folders, stripped attachments quarantined
        Policy(A + "1.300.40.10", p => { p.Rows[0][5] = "2"; p.Rows[0][6] = "Alice"; p.Rows[0][15] = "1"; });
        string log = Run("weekly");

        Assert.DoesNotContain("EICAR-STANDARD", Item("alice@example.com/Inbox/virus.eml"));
        // the Quarantine Manager (a COM server) is not there: the attachment stays, with no replacement text file
        Assert.Equal(new[] { "run.exe: MZ" }, Attachments("alice@example.com/Inbox/tool.eml"));
        Assert.Contains("EICAR-STANDARD", Item("bob@example.com/Inbox/virus.eml"));
        Assert.Contains("EICAR-STANDARD", Item("Public Folders/Sales/offer.eml"));

        // The scheduled task's report goes under Reports, with a name made from the task name.
        string report = Directory.GetFiles(Path.Combine(Bin, "Reports"), "VALTAZO_Weekly scan_*.htm").Single();
        Assert.Contains("<tr><td>Status</td><td>Completed</td></tr>", File.ReadAllText(report));
        Assert.Contains("run.exe</td><td>Unallowed</td><td>Was not stripped due to quarantine failure</td><td>None</td>", File.ReadAllText(report));
        // The run adds one row to the 4.30 table, with the task name in column 0 and the report
        // path in column 2.
        string[] row = PolicyFile.Load(agent.PolicyPath).First(p => p.Oid == A + "4.30").Rows.Single();
        Assert.Equal("WEEKLY", row[0]);
        Assert.Equal(report, row[2]);
        Assert.Contains("event 132", log);
        Assert.Contains("event 192", log);
        Assert.Matches("event 142 .*WEEKLY", log);
    }

    [Fact]
    public void StopSignal_AbortsScan()
    {
        // The stop signal is already set when the run starts. Bob's item keeps its virus, and the
        // program copies the signal into 4.10.21 to acknowledge it.
        Policy(A + "4.10.20", p => p.Value = "stop-1");
        string log = Run("/ods");

        Assert.Contains("<tr><td>Status</td><td>Aborted</td></tr>", File.ReadAllText(Path.Combine(Bin, "synetra_rpt.htm")));
        Assert.Contains("ALERT warning event 150", log);
        Assert.Contains("EICAR-STANDARD", Item("bob@example.com/Inbox/virus.eml"));
        // the signal is acknowledged
        Assert.Equal("stop-1", agent.ReadPolicy(A + "4.10.21").Value);
    }

    [Fact]
    public void PublicFolderListRequest_WritesListFile()
    {
        // The argument is the internal-request prefix followed by the request name and the
        // administrator's address.
        Run(selsavio.ews.Program.m_InternalRequest + "ENUM_PUBLIC_FOLDERS_admin@example.com");

        // The list file is UTF-16 and its folders are sorted by path.
        string[] list = File.ReadAllLines(Path.Combine(Bin, "PublicFolderList.txt"), Encoding.Unicode);
        Assert.Equal(new[] { "/HR", "/Sales", "/Sales/Archive" }, list);
    }
}
