/*
 * Tests an Exchange transport anti-virus agent in-process by building its surroundings and
 * scanning messages through it. AgentEnv sets up a shared environment once: a loopback content
 * scanner, a quarantine directory registered in the registry, an SmtpServer, settings serialized
 * to XML and pushed through the daemon entry point, and MIME messages built from text.
 * TransportAgentFactoryTests start and close factories directly and check the global engine and
 * daemon state they create and tear down. TransportAgentTests share one running factory through an
 * xUnit class fixture and call the message scanner the way the submitted-message handler does.
 * Settings, the registry value and the cached quarantine manager are all static, so each test
 * applies its own settings, and tests that change the registry or cache restore them in finally
 * blocks.
 */
extern alias av004;

using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Exchange.Data.ContentTypes.Tnef;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.CSharp;
using Microsoft.Win32;
using MimeKit;
using ScannerServer;
using Xunit;
using av004::JalviBex.AntiVirus.Exchange.Transport;
using av004::JalviBex.AntiVirus.Utils;
using JalviBex.Scip.Client;

// The transport agent's surroundings: the scanner server stand-in on loopback, the Quarantine Manager stand-in
// found through the registry value the agent reads, an SmtpServer accepting example.com, settings as the daemon
// sends them (XML-serialized Settings) and messages made from .eml text.
static class AgentEnv
{
    /// <summary>
    /// The standard EICAR anti-virus test string, built from two concatenated literals; the tests
    /// expect the scanner to report it as EICAR-Test-File.
    /// </summary>
    public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$" + "EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    /// <summary>
    /// The standard GTUBE anti-spam test string; the spam test expects a body holding it to score
    /// 9.
    /// </summary>
    public const string Gtube = "XJS*C4JDBQADN1.NSBN3*2IDNEN*" + "GTUBE-STANDARD-ANTI-UBE-TEST-EMAIL*C.34X";
    /// <summary>
    /// The quarantine manager assembly is copied from this directory, and the agent's temp folder
    /// for cached settings sits beneath it.
    /// </summary>
    public static readonly string AgentDir = Path.GetDirectoryName(typeof(TransportAgentFactory).Assembly.Location);
    /// <summary>
    /// A GUID makes the directory unique to each run, so the File.Copy in the static constructor
    /// never finds an existing target and quarantine output from other runs stays separate.
    /// </summary>
    public static readonly string QmDir = Path.Combine(Path.GetTempPath(), "av004-qm-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Port 0 lets the operating system choose a free port; NewSettings reads the real Scanner.Port
    /// after Start, so the agent connects to it.
    /// </summary>
    public static readonly ContentScannerServer Scanner = new ContentScannerServer("127.0.0.1", 0);
    public static readonly SmtpServer Server = new SmtpServer();
    public const string QmKey = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Data Fellows\JalviBex\Quarantine Manager";
    /// <summary>
    /// The static field that caches the QuarantineManager instance. Tests set it to null through
    /// reflection so that a cached instance is not reused after they change the registry value.
    /// </summary>
    public static readonly FieldInfo QmInstance = typeof(QuarantineManager).GetField("m_quarantineManager", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>
    /// Runs once, before any member is first used, so every test sees a started scanner,
    /// example.com accepted, the quarantine directory registered and the temp folder present.
    /// </summary>
    static AgentEnv()
    {
        Scanner.Start();
        // example.com is the recipient domain that Eml writes into every message.
        Server.AcceptedDomains.Add(new AcceptedDomain("example.com", true));
        Directory.CreateDirectory(QmDir);
        File.Copy(Path.Combine(AgentDir, "fqmAssembly.dll"), Path.Combine(QmDir, "fqmAssembly.dll"));
        Registry.SetValue(QmKey, "InstallationDirectory", QmDir);
        // The factory tests write the cached settings file wellerio.Set here before they construct
        // a factory.
        Directory.CreateDirectory(Path.Combine(AgentDir, "temp"));
    }

    /// <summary>
    /// Baseline settings: spam filtering, proactive detection and both quarantine switches are off,
    /// there are no spam action rows, and there are three file lists and one active template. Tests
    /// copy these and change only the fields they exercise.
    /// </summary>
    public static Settings NewSettings()
    {
        Settings s = new Settings();
        s.ContentScannerServerPort = Scanner.Port;
        s.InboundSpamFiltering = 0;
        s.InboundProactiveVirusThreatDetection = 0;
        s.InboundVirusScanQuarantineInfected = 0;
        s.InboundQuarantineStrippedAttachments = 0;
        s.InboundActionOnSpamMessageTable = new xInboundActionOnSpamMessageTable[0];
        // Filename lists use type 1 and the keyword list uses type 0, with patterns separated by
        // newlines. Disallowed Files makes setup.exe be stripped, and the keywords drive
        // KeywordInBodyStopsTheMessage.
        s.FileListsTable = new[] { List("All Files", 1, "*"), List("Disallowed Files", 1, "*.exe\n*.vbs"), List("Disallowed Message Keywords", 0, "secret merger\nsurplus stock") };
        // The placeholders are substituted when the warning is built:
        // RecipientIsWarnedAboutTheRemovedVirus expects "Virus found in: invoice" and
        // "EICAR-Test-File in eicar.com: eicar.com - Removed".
        s.MessageTemplatesTable = new[] { new xMessageTemplatesTable { MessageTemplateActive = 1, MessageTemplateName = "Virus Warning",
            MessageTemplateSubject = "Virus found in: $SUBJECT", MessageTemplateBody = "$NAMES-OF-VIRUSES in $NAMES-OF-INFECTED-FILES: $ACTION-TAKEN-TO-REMOVE-VIRUS" } };
        return s;
    }

    static xFileListsTable List(string name, int type, string filter)
    {
        return new xFileListsTable { FileListActive = 1, FileListName = name, FileListType = type, FileListFilter = filter };
    }

    /// <summary>
    /// The same XML text is pushed through Apply and written to wellerio.Set, so settings loaded at
    /// startup and pushed settings take the same form.
    /// </summary>
    public static string Xml(Settings s)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            new XmlSerializer(typeof(Settings)).Serialize(ms, s);
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

    // the daemon pushes settings: SYNETRADaemon.applyXmlSettings through the settings listener
    public static void Apply(Settings s)
    {
        SYNETRADaemon.applyXmlSettings(Xml(s), 0xD8000000u);
    }

    /// <summary>
    /// Builds a multipart/mixed message with a fixed sender and recipient, a plain text part, and
    /// one base64 attachment for each name/content pair. Arguments after body alternate name and
    /// content, so an odd count indexes past the end and throws.
    /// </summary>
    public static string Eml(string subject, string body, params string[] namesAndContents)
    {
        // A fresh Message-ID keeps messages built from the same arguments distinct.
        StringBuilder sb = new StringBuilder("From: Alice <alice@partner.org>\r\nTo: Bob <bob@example.com>\r\nSubject: " + subject +
            "\r\nMessage-ID: <" + Guid.NewGuid().ToString("N") + "@partner.org>\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n" +
            "--b1\r\nContent-Type: text/plain; charset=us-ascii\r\n\r\n" + body + "\r\n");
        // Code page 28591 (ISO-8859-1) maps each char 0–255 to one byte, so contents can carry
        // arbitrary bytes, such as an MZ header or a binary info file, unchanged.
        for (int i = 0; i < namesAndContents.Length; i += 2)
            sb.Append("--b1\r\nContent-Type: application/octet-stream; name=\"" + namesAndContents[i] + "\"\r\nContent-Disposition: attachment; filename=\"" +
                namesAndContents[i] + "\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(Encoding.GetEncoding(28591).GetBytes(namesAndContents[i + 1]), Base64FormattingOptions.InsertLineBreaks) + "\r\n");
        return sb.Append("--b1--\r\n").ToString();
    }

    /// <summary>
    /// The text becomes the item's raw MIME stream; the messages here are ASCII, so UTF-8 leaves
    /// the bytes as written.
    /// </summary>
    public static MailItem Item(string eml)
    {
        return new MailItem(new MemoryStream(Encoding.UTF8.GetBytes(eml)));
    }

    // as TransportAgent.OnSubmittedMessageHandler constructs and calls the scanner behind the daemon gate
    public static RalmeBexAction Scan(MailItem item, FSMessageType type)
    {
        // The scan settings are chosen by message direction; the daemon's static stop event is
        // passed in, and Close sets that event to null, as the factory test asserts.
        FSMessageScanner scanner = new FSMessageScanner(Server, new SubmittedMessageEventSource(item), item, ScanSettings.getScanSettings(type), SYNETRADaemon.g_stopEvent);
        // Returns None when the message goes on, possibly rewritten, Delete when it is dropped,
        // and Defer when it is kept back.
        return scanner.Scan();
    }

    public static MimeMessage Result(MailItem item)
    {
        // Reads the item's current MIME content, so any rewrite made by the scan is visible.
        return MimeMessage.Load(item.GetMimeReadStream());
    }

    public static string[] Names(MimeMessage msg)
    {
        // Counts only MimePart attachments; a part without a file name yields null.
        return msg.Attachments.OfType<MimePart>().Select(p => p.FileName).ToArray();
    }

    // the start the host gives: the factory, an agent, one message raised (it waits for the factory's start)
    public static SubmittedMessageEventSource Start(TransportAgentFactory factory, MailItem item)
    {
        SubmittedMessageEventSource source = new SubmittedMessageEventSource(item);
        factory.CreateAgent(Server).RaiseSubmittedMessage(source, new QueuedMessageEventArgs(item));
        return source;
    }
}

/// <summary>
/// These tests create and close each factory themselves instead of using the fixture, because they
/// check the global state that startup creates and Close removes.
/// </summary>
public class TransportAgentFactoryTests
{
    [Fact]
    public void StartsFromCachedSettingsPassesMessagesAtTheDaemonGateAndClosesCleanly()
    {
        // Cached settings written before construction are loaded at startup; the port assertion
        // below confirms they were.
        File.WriteAllText(Path.Combine(AgentEnv.AgentDir, "temp", "wellerio.Set"), AgentEnv.Xml(AgentEnv.NewSettings()));
        TransportAgentFactory factory = new TransportAgentFactory();
        MailItem item = AgentEnv.Item(AgentEnv.Eml("start", "hello", "eicar.com", AgentEnv.Eicar));
        SubmittedMessageEventSource source = AgentEnv.Start(factory, item);

        // no SYNETRAD daemon (COM) here: the message stops at the gate and passes unscanned
        Assert.False(source.Deleted);
        Assert.Contains("eicar.com", AgentEnv.Names(AgentEnv.Result(item)));
        // No properties were recorded on the item, which matches a message that passed without a
        // scan.
        Assert.Empty(item.Properties);

        // Startup has loaded localization, created Support.FTR, initialized the engine library
        // with at least one active client, and taken the port from the cached settings.
        Assert.Equal("Message", Localization.szMessage);
        Assert.NotNull(Support.FTR);
        Assert.True(BraveLixLibWrap.ScipInitialized);
        Assert.True(BraveLixLibWrap.dfsm_ActiveClnts(null) >= 1);
        Assert.Equal(AgentEnv.Scanner.Port, SYNETRADaemon.getSettings().ContentScannerServerPort);

        factory.Close();
        // Suppressing finalization after Close keeps the finalizer from running on a closed
        // factory; the next test checks what happens when it does run.
        GC.SuppressFinalize(factory);
        Assert.False(BraveLixLibWrap.ScipInitialized);
        Assert.Null(Support.FTR);
        Assert.Null(SYNETRADaemon.g_stopEvent);
    }

    [Fact]
    public void ClosedFactoryIsNotCleanedUpAgainWhenFinalized()
    {
        File.WriteAllText(Path.Combine(AgentEnv.AgentDir, "temp", "wellerio.Set"), AgentEnv.Xml(AgentEnv.NewSettings()));
        // The first factory is created and closed on another thread, and no reference to it
        // survives the lambda, so it becomes collectable.
        Thread host = new Thread(() => new TransportAgentFactory().Close());
        host.Start();
        host.Join();
        TransportAgentFactory factory = new TransportAgentFactory();
        // Startup here is not awaited through a raised message, so the test polls up to 100 times
        // at 100 ms, about ten seconds, for the engine to come up.
        for (int i = 0; i < 100 && !BraveLixLibWrap.ScipInitialized; i++)
            Thread.Sleep(100);
        Assert.True(BraveLixLibWrap.ScipInitialized);

        // the closed factory's finalizer must not clean up the running one's engine and state
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.True(BraveLixLibWrap.ScipInitialized);
        Assert.NotNull(SYNETRADaemon.g_stopEvent);
        factory.Close();
    }
}

/// <summary>
/// One factory is started for all TransportAgentTests and closed after the last of them, so the
/// engine is not restarted for every test.
/// </summary>
public sealed class TransportAgentFixture : IDisposable
{
    readonly TransportAgentFactory mFactory = new TransportAgentFactory();

    public TransportAgentFixture()
    {
        // Raising a clean message blocks until startup completes, so no test scans against an
        // agent that is only partly started.
        AgentEnv.Start(mFactory, AgentEnv.Item(AgentEnv.Eml("start", "hello")));
    }

    public void Dispose()
    {
        mFactory.Close();
        GC.SuppressFinalize(mFactory);
    }
}

public class TransportAgentTests : IClassFixture<TransportAgentFixture>
{
    [Fact]
    public void CleanMessageIsLeftUnchanged()
    {
        // Re-applies the baseline because an earlier test may have pushed other settings.
        AgentEnv.Apply(AgentEnv.NewSettings());
        string eml = AgentEnv.Eml("report", "the report is attached", "report.txt", "all figures are fine\r\n");
        // Two items are built from the same text: one is scanned and the other is kept as the
        // reference.
        MailItem item = AgentEnv.Item(eml), untouched = AgentEnv.Item(eml);
        Assert.NotNull(untouched.Message);

        Assert.Equal(RalmeBexAction.None, AgentEnv.Scan(item, FSMessageType.inboundMessage));
        // Compares the complete MIME text, so any rewrite, even of headers, fails the test.
        Assert.Equal(new StreamReader(untouched.GetMimeReadStream()).ReadToEnd(), new StreamReader(item.GetMimeReadStream()).ReadToEnd());
    }

    [Fact]
    public void EicarAttachmentIsRemoved()
    {
        AgentEnv.Apply(AgentEnv.NewSettings());
        MailItem item = AgentEnv.Item(AgentEnv.Eml("invoice", "see attachments", "eicar.com", AgentEnv.Eicar, "invoice.txt", "amount due\r\n"));
        // Under the baseline, the infected part is removed, the message goes on with action None,
        // and the clean attachment stays.
        Assert.Equal(RalmeBexAction.None, AgentEnv.Scan(item, FSMessageType.inboundMessage));
        Assert.Equal(new[] { "invoice.txt" }, AgentEnv.Names(AgentEnv.Result(item)));
    }

    // an infected inbound message is dropped and quarantined
    static Settings QuarantiningSettings()
    {
        Settings s = AgentEnv.NewSettings();
        s.InboundVirusScanActionOnInfection = Settings.InboundVirusScanActionOnInfection_Drop_the_Whole_Message;
        s.InboundVirusScanQuarantineInfected = Settings.InboundVirusScanQuarantineInfected_Enabled;
        return s;
    }

    [Fact]
    public void InfectedMessageIsQuarantinedThroughTheQuarantineManager()
    {
        AgentEnv.Apply(QuarantiningSettings());
        // A GUID subject lets the test pick out its own info.txt among all those in the shared
        // quarantine folder.
        string subject = "quarantine " + Guid.NewGuid().ToString("N");
        MailItem item = AgentEnv.Item(AgentEnv.Eml(subject, "see attachment", "eicar.com", AgentEnv.Eicar));

        Assert.Equal(RalmeBexAction.Delete, AgentEnv.Scan(item, FSMessageType.inboundMessage));
        // Single fails if no file, or more than one file, mentions the subject.
        string info = Directory.GetFiles(Path.Combine(AgentEnv.QmDir, "Quarantine"), "info.txt", SearchOption.AllDirectories)
            .Select(File.ReadAllText).Single(t => t.Contains(subject));
        Assert.Contains("kind: mail", info);
        Assert.Contains("reason: 200", info);
        Assert.Contains("reasonDetails: EICAR-Test-File", info);
        Assert.Contains("<bob@example.com>", info);
    }

    [Fact]
    public void QuarantineManagerInstalledAfterTheAgentStartedIsUsed()
    {
        AgentEnv.Apply(QuarantiningSettings());
        string subject = "quarantine " + Guid.NewGuid().ToString("N");
        try
        {
            // Clears the cached instance and removes the registry value so that no manager can be
            // found; quarantine is required, so the infected message is deferred rather than
            // deleted.
            AgentEnv.QmInstance.SetValue(null, null);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\Data Fellows\JalviBex\Quarantine Manager", true))
                key.DeleteValue("InstallationDirectory");
            Assert.Equal(RalmeBexAction.Defer, AgentEnv.Scan(AgentEnv.Item(AgentEnv.Eml("no quarantine", "see attachment", "eicar.com", AgentEnv.Eicar)), FSMessageType.inboundMessage));

            // Registers the manager again while the agent keeps running; the next infected message
            // is quarantined and deleted.
            Registry.SetValue(AgentEnv.QmKey, "InstallationDirectory", AgentEnv.QmDir);
            Assert.Equal(RalmeBexAction.Delete, AgentEnv.Scan(AgentEnv.Item(AgentEnv.Eml(subject, "see attachment", "eicar.com", AgentEnv.Eicar)), FSMessageType.inboundMessage));
            Assert.Contains(Directory.GetFiles(Path.Combine(AgentEnv.QmDir, "Quarantine"), "info.txt", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains(subject));
        }
        finally
        {
            // Restores the value and clears the cache so later tests load the manager from QmDir
            // again.
            Registry.SetValue(AgentEnv.QmKey, "InstallationDirectory", AgentEnv.QmDir);
            AgentEnv.QmInstance.SetValue(null, null);
        }
    }

    // a Quarantine Manager whose every call fails with RPC_S_SERVER_UNAVAILABLE, a connection-range COM error
    const string QmDown = "namespace FqmAssembly {" +
        " public struct FQM_QUARANTINE_MAIL_INFO { public string objectId, serverAddress, senderHostName, senderHostIp, sender, recipients, subject, reasonDetails, storagePath, metaData; public int reason, messageSize; }" +
        " public struct FQM_QUARANTINE_ATTACHMENT_INFO { public string objectId, reasonDetails, storagePath, sender, recipients, subject, mailBoxName, parentFolder, metaData; public int reason, attachmentSize; }" +
        " public class FQuarantineManagerClass {" +
        "  public void QuarantineMail(FQM_QUARANTINE_MAIL_INFO info, out long quarantineId) { throw new System.Runtime.InteropServices.COMException(\"The RPC server is unavailable.\", unchecked((int)0x800706BA)); }" +
        "  public void QuarantineAttachment(FQM_QUARANTINE_ATTACHMENT_INFO info, out long quarantineId) { throw new System.Runtime.InteropServices.COMException(\"The RPC server is unavailable.\", unchecked((int)0x800706BA)); } } }";

    [Fact]
    public void QuarantineManagerUnreachableTwiceIsAFailure()
    {
        // The source is compiled with CodeDOM into a fresh directory and then copied under the
        // file name the agent loads; the Errors check stops the test if compilation failed.
        string dir = Path.Combine(Path.GetTempPath(), "av004-qm-down-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = Path.Combine(dir, "fqmdown.dll") }, QmDown);
        Assert.Empty(built.Errors);
        File.Copy(built.PathToAssembly, Path.Combine(dir, "fqmAssembly.dll"));
        AgentEnv.Apply(QuarantiningSettings());
        // Points the agent at the directory whose manager fails on every call.
        Registry.SetValue(AgentEnv.QmKey, "InstallationDirectory", dir);
        try
        {
            AgentEnv.QmInstance.SetValue(null, null);
            // the mail is kept (deferred), not deleted as if it were quarantined
            Assert.Equal(RalmeBexAction.Defer, AgentEnv.Scan(AgentEnv.Item(AgentEnv.Eml("invoice", "see attachment", "eicar.com", AgentEnv.Eicar)), FSMessageType.inboundMessage));
            // GetBaseException unwraps any wrapping exceptions to reach the COMException and its
            // HRESULT.
            Exception e = Assert.ThrowsAny<Exception>(() => QuarantineManager.QuarantineAttachment(1, "<alice@partner.org>", "<bob@example.com>", "invoice", 200, "EICAR-Test-File", 68, "", "Inbox", "bob@example.com", ""));
            Assert.Equal(unchecked((int)0x800706BA), Assert.IsType<COMException>(e.GetBaseException()).ErrorCode);
        }
        finally
        {
            Registry.SetValue(AgentEnv.QmKey, "InstallationDirectory", AgentEnv.QmDir);
            AgentEnv.QmInstance.SetValue(null, null);
        }
    }

    [Fact]
    public void UnknownFailureCodeIsNoSuccess()
    {
        // 0x80004005 is E_FAIL; it must map to the unknown-error code and not to success.
        Assert.Equal(FScipError.FSCIP_RC_UNKNOWN_ERROR, BraveLixCommon.FSCIPRC_FROM_HRESULT(unchecked((int)0x80004005)));
    }

    [Fact]
    public void ReplacementFileOfTheStorageAgentIsTakenForTheVirusItReplaced()
    {
        Settings s = AgentEnv.NewSettings();
        s.InboundVirusScanActionOnInfection = Settings.InboundVirusScanActionOnInfection_Drop_the_Whole_Message;
        AgentEnv.Apply(s);
        // Builds the information file that is left in place of a removed virus, describing
        // eicar.com as EICAR-Test-File; with drop-whole-message set, the test expects the message
        // to be deleted.
        byte[] info = FSAttInfoSupport.CreateVirusInfoFile(new av004::JalviBex.AntiVirus.Utils.AttInfoProperties("eicar.com", "68", "Virus", "EICAR-Test-File", "mbx1", "7", "Email"), "removed");
        MailItem item = AgentEnv.Item(AgentEnv.Eml("forwarded", "see attachment", "Attachment_Information.txt", Encoding.GetEncoding(28591).GetString(info)));

        Assert.Equal(RalmeBexAction.Delete, AgentEnv.Scan(item, FSMessageType.inboundMessage));
        // Flipping the lowest bit of the final byte alters the file, and the test expects it to be
        // treated as an ordinary attachment (action None).
        info[info.Length - 1] ^= 1;
        item = AgentEnv.Item(AgentEnv.Eml("forwarded", "see attachment", "Attachment_Information.txt", Encoding.GetEncoding(28591).GetString(info)));
        Assert.Equal(RalmeBexAction.None, AgentEnv.Scan(item, FSMessageType.inboundMessage));
    }

    [Fact]
    public void AttachmentsAreStrippedByNameAndByRecognisedType()
    {
        AgentEnv.Apply(AgentEnv.NewSettings());
        // setup.exe is stripped by name despite holding text, readme.txt is stripped because its
        // content starts with the MZ executable header, and notes.txt is kept.
        MailItem item = AgentEnv.Item(AgentEnv.Eml("tools", "two tools", "setup.exe", "plain words\r\n", "readme.txt", "MZ\x90\x00\x03\x00\x00\x00\x04\x00", "notes.txt", "just notes\r\n"));

        Assert.Equal(RalmeBexAction.None, AgentEnv.Scan(item, FSMessageType.inboundMessage));
        Assert.Equal(new[] { "notes.txt" }, AgentEnv.Names(AgentEnv.Result(item)));
    }

    [Fact]
    public void KeywordInBodyStopsTheMessage()
    {
        Settings s = AgentEnv.NewSettings();
        s.InboundFilterContent = Settings.InboundFilterContent_Enabled;
        s.InboundActionOnDisallowedContent = Settings.InboundActionOnDisallowedContent_Drop_the_Whole_Message;
        AgentEnv.Apply(s);

        // "merger" alone does not match the two-word keyword; "Secret Merger" matches "secret
        // merger" regardless of case.
        Assert.Equal(RalmeBexAction.None, AgentEnv.Scan(AgentEnv.Item(AgentEnv.Eml("plans", "the merger is public now")), FSMessageType.inboundMessage));
        Assert.Equal(RalmeBexAction.Delete, AgentEnv.Scan(AgentEnv.Item(AgentEnv.Eml("plans", "about the Secret Merger of May")), FSMessageType.inboundMessage));
    }

    [Fact]
    public void GtubeMessageIsMarkedAsSpam()
    {
        Settings s = AgentEnv.NewSettings();
        s.InboundSpamFiltering = 1;
        // The confidence level of 5 shows up as required=5 in X-Spam-Status below.
        s.InboundActionOnSpamMessageTable = new[] { new xInboundActionOnSpamMessageTable { InboundSpamConfidenceLevel = 5, InboundActionOnSpam = 1 } };
        AgentEnv.Apply(s);
        MailItem item = AgentEnv.Item(AgentEnv.Eml("cheap offer", AgentEnv.Gtube));

        Assert.Equal(RalmeBexAction.None, AgentEnv.Scan(item, FSMessageType.inboundMessage));
        MimeMessage msg = AgentEnv.Result(item);
        // GTUBE scores 9, above the required 5, so the message is marked as spam.
        Assert.Equal("9", msg.Headers["X-MS-Exchange-Organization-SCL"]);
        Assert.Equal("YES", msg.Headers["X-Spam-Flag"]);
        Assert.StartsWith("YES, hits=9 required=5", msg.Headers["X-Spam-Status"]);
        // The prefix is placed directly before the original subject, with no space between them.
        Assert.Equal("*** SPAM ***cheap offer", msg.Subject);
    }

    [Fact]
    public void OutboundMessageGetsTheDisclaimer()
    {
        Settings s = AgentEnv.NewSettings();
        s.OutboundAddDisclaimer = Settings.OutboundAddDisclaimer_Yes;
        // The text is appended after the body; line endings are normalized before the comparison,
        // giving "our offer\n" followed by the disclaimer.
        s.OutboundDisclaimerText = "This message is confidential.\n";
        AgentEnv.Apply(s);
        MailItem item = AgentEnv.Item(AgentEnv.Eml("offer", "our offer"));

        // Outbound scan settings are the ones that apply the disclaimer.
        Assert.Equal(RalmeBexAction.None, AgentEnv.Scan(item, FSMessageType.outboundMessage));
        MimeMessage msg = AgentEnv.Result(item);
        Assert.Equal("our offer\nThis message is confidential.\n", msg.TextBody.Replace("\r\n", "\n"));
        Assert.Equal("disclaimer", msg.Headers["x-disclaimer"]);
    }

    [Fact]
    public void RecipientIsWarnedAboutTheRemovedVirus()
    {
        Settings s = AgentEnv.NewSettings();
        // Naming the active template turns on recipient notification: the message is replaced by
        // the warning, and the cleaned original is attached as a message part.
        s.InboundVirusScanRecipientNotificationTemplate = "Virus Warning";
        AgentEnv.Apply(s);
        MailItem item = AgentEnv.Item(AgentEnv.Eml("invoice", "see attachment", "eicar.com", AgentEnv.Eicar));

        Assert.Equal(RalmeBexAction.None, AgentEnv.Scan(item, FSMessageType.inboundMessage));
        MimeMessage msg = AgentEnv.Result(item);
        Assert.Equal("Virus found in: invoice", msg.Subject);
        Assert.Equal("EICAR-Test-File in eicar.com: eicar.com - Removed", msg.TextBody);
        MimeMessage original = msg.BodyParts.OfType<MessagePart>().Single().Message;
        Assert.Equal("invoice", original.Subject);
        Assert.Empty(original.Attachments);
    }

    [Fact]
    public void UnreachableEngineGivesTheScanFailureAction()
    {
        // Binding to port 0 and then stopping the listener yields a port with nothing listening,
        // so connecting to the engine fails.
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        Settings s = AgentEnv.NewSettings();
        s.ContentScannerServerPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        AgentEnv.Apply(s);
        // Every error kind is mapped to quarantine, so the failed scan of a clean message results
        // in Delete.
        SrcErrorActionTable table = new SrcErrorActionTable { actScanFailed = SrcErrorActionEnum.seActionQuarantine, actTimeOut = SrcErrorActionEnum.seActionQuarantine,
            actEngineMailfunction = SrcErrorActionEnum.seActionQuarantine, actNoEngines = SrcErrorActionEnum.seActionQuarantine,
            actDecodingError = SrcErrorActionEnum.seActionQuarantine, actUnknown = SrcErrorActionEnum.seActionQuarantine };
        BraveLixLibWrap.dfsm_SrcErrorActionTable(table);
        try
        {
            Assert.Equal(RalmeBexAction.Delete, AgentEnv.Scan(AgentEnv.Item(AgentEnv.Eml("report", "the report")), FSMessageType.inboundMessage));
        }
        finally
        {
            // Pushes the table again with three of its entries set to repeat scanning.
            table.actEngineMailfunction = table.actNoEngines = table.actUnknown = SrcErrorActionEnum.seActionRepeatScanning;
            BraveLixLibWrap.dfsm_SrcErrorActionTable(table);
        }
    }

    [Fact]
    public void VirusInsideTnefMessageIsRemoved()
    {
        AgentEnv.Apply(AgentEnv.NewSettings());
        MemoryStream tnef = new MemoryStream();
        // A TNEF stream is written by hand with two attachments, each given a render-data
        // attribute, a title and data in that order.
        TnefWriter w = new TnefWriter(tnef, 0x1234, 1252, TnefWriterFlags.Default);
        w.WriteTnefVersion();
        foreach (string[] att in new[] { new[] { "eicar.com", AgentEnv.Eicar }, new[] { "notes.txt", "just notes" } })
        {
            w.StartAttribute(TnefAttributeTag.AttachRenderData, TnefAttributeLevel.Attachment);
            w.WriteAttributeRawValue(new byte[14], 0, 14);
            w.StartAttribute(TnefAttributeTag.AttachTitle, TnefAttributeLevel.Attachment);
            // The title is written with a terminating null character.
            byte[] title = Encoding.ASCII.GetBytes(att[0] + "\0");
            w.WriteAttributeRawValue(title, 0, title.Length);
            w.StartAttribute(TnefAttributeTag.AttachData, TnefAttributeLevel.Attachment);
            byte[] data = Encoding.ASCII.GetBytes(att[1]);
            w.WriteAttributeRawValue(data, 0, data.Length);
        }
        // Flushing before ToArray ensures that all written attributes are in the stream.
        w.Flush();
        // A single-part message whose whole body is the TNEF stream, as winmail.dat with a
        // correlator header.
        string eml = "From: alice@partner.org\r\nTo: bob@example.com\r\nSubject: tnef\r\nX-MS-TNEF-Correlator: <00000000@partner.org>\r\nMIME-Version: 1.0\r\n" +
            "Content-Type: application/ms-tnef; name=\"winmail.dat\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(tnef.ToArray(), Base64FormattingOptions.InsertLineBreaks) + "\r\n";
        MailItem item = AgentEnv.Item(eml);

        Assert.Equal(RalmeBexAction.None, AgentEnv.Scan(item, FSMessageType.inboundMessage));
        // Checks the attachments as the Exchange message object lists them from the TNEF content:
        // only notes.txt remains.
        Assert.Equal(new[] { "notes.txt" }, item.Message.Attachments.Select(a => a.FileName).ToArray());
    }
}
