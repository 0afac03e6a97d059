/*
 * These tests take the recognition Library through its whole cycle: validate and load the magic
 * database, recognise in-memory streams, and turn every failure into an FTRException whose Code
 * names the case. Content builds each stream from a Latin-1 string so that every character becomes
 * exactly one byte, and Code runs an action and returns the code of the exception it throws. The
 * first test checks results for a table of contents. The second checks the error codes, the log
 * handler that receives loader messages, and which combinations of single-instance and shared
 * Library objects may exist at the same time.
 */
using System;
using System.IO;
using System.Text;
using JalviBex.FileTypeRecognition;
using Xunit;

// 005: the magic database ftrmagic.def that the build puts beside its users, as 003 and 004 load it
public class FileTypeRecognitionTests
{
    /// <summary>
    /// Both tests load this one file from the test output folder, so the build has to copy
    /// ftrmagic.def there.
    /// </summary>
    static readonly string MagicPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftrmagic.def");

    static MemoryStream Content(string latin1)
    {
        return new MemoryStream(Encoding.GetEncoding("iso-8859-1").GetBytes(latin1));
    }

    static ErrorCode Code(Action action)
    {
        // ThrowsAny also accepts classes derived from FTRException, so each such exception still
        // gives its Code here.
        return Assert.ThrowsAny<FTRException>(() => action()).Code;
    }

    [Fact]
    public void RecognizesFilesFromTheirContent()
    {
        using (Library ftr = new Library(true, (LogHandler)null))
        {
            // Validation runs before the load; the second test shows that a malformed file fails
            // both calls with MDBInvalid.
            ftr.ValidateMagicDatabase(MagicPath);
            ftr.LoadMagicDatabase(MagicPath);

            // Each row holds the content, the expected comma-separated extension list and the
            // expected encode type. The "BMW" row expects txt while the "BM\x36" row expects bmp,
            // so two matching leading letters are not enough for bmp.
            string[,] cases =
            {
                { "MZ\x90\0\x03\0\0\0\x04\0", "exe,dll,sys,scr,com,cpl,ocx", "binary" },
                { "PK\x03\x04\x14\0\0\0\x08\0", "zip", "binary" },
                { "%PDF-1.4\n%\xE2\xE3\xCF\xD3\n", "pdf", "binary" },
                { "\x89PNG\r\n\x1A\n\0\0\0\rIHDR", "png", "binary" },
                { "\xD0\xCF\x11\xE0\xA1\xB1\x1A\xE1\0\0", "doc,xls,ppt,msg,msi,dot,xlt", "binary" },
                { "{\\rtf1\\ansi hello}", "rtf", "us-ascii" },
                { "<!-- x -->\n<HTML><BODY>caf\xC3\xA9</BODY></HTML>", "html,htm", "utf-8" },
                { "From: a@example.com\r\nMIME-Version: 1.0\r\n\r\nbody", "eml,mime", "us-ascii" },
                { "BMW is not a bitmap\r\n", "txt", "us-ascii" },
                { "BM\x36\0\0\0\0\0\0\0\x36\0\0\0", "bmp", "binary" },
            };
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                MemoryStream stm = Content(cases[i, 0]);
                // Setting Position to 3 before the call, checking it afterwards, and expecting
                // rows to match on their first bytes together require Recognize to read the
                // content independently of the caller's position and to put the position back.
                stm.Position = 3;
                FileTypeInfo info = ftr.Recognize(stm);
                Assert.Equal(cases[i, 1], info.Extension);
                Assert.Equal(cases[i, 2], info.EncodeType);
                // ContentType and Description are only required to be non-empty.
                Assert.False(string.IsNullOrEmpty(info.ContentType) || string.IsNullOrEmpty(info.Description));
                Assert.Equal(3, stm.Position);
            }

            // binary content that no entry names is not recognised: 004 scans it anyway
            Assert.Equal(ErrorCode.MDBUnrecognized, Code(() => ftr.Recognize(Content("\x01\x02\0\xFA"))));
        }
    }

    [Fact]
    public void ReportsErrorsWithTheirCodes()
    {
        // This temp file holds the malformed databases, and the finally block deletes it even when
        // an assertion fails.
        string bad = Path.GetTempFileName();
        try
        {
            string messages = "";
            using (Library ftr = new Library(true, (severity, message) => messages += message + "\n"))
            {
                // Recognize gives NoMDB before any database has been loaded.
                Assert.Equal(ErrorCode.NoMDB, Code(() => ftr.Recognize(Content("hello"))));

                File.WriteAllText(bad, "# comment only\n");
                // A file with nothing but a comment is rejected as MDBInvalid.
                Assert.Equal(ErrorCode.MDBInvalid, Code(() => ftr.ValidateMagicDatabase(bad)));
                File.WriteAllText(bad, "0 string \\xZZ zip application/zip binary bad escape\n");
                Assert.Equal(ErrorCode.MDBInvalid, Code(() => ftr.LoadMagicDatabase(bad)));
                Assert.Contains(bad + "(1)", messages);
                // The failed load leaves no database behind, so Recognize still gives NoMDB.
                Assert.Equal(ErrorCode.NoMDB, Code(() => ftr.Recognize(Content("hello"))));

                // A missing file gives FileNotExist, while an empty or null name gives FileNoName.
                Assert.Equal(ErrorCode.FileNotExist, Code(() => ftr.LoadMagicDatabase(bad + ".missing")));
                Assert.Equal(ErrorCode.FileNoName, Code(() => ftr.ValidateMagicDatabase("")));
                Assert.Equal(ErrorCode.FileNoName, Code(() => ftr.LoadMagicDatabase(null)));

                // With a good database loaded, a null stream gives InvalidFileHandle and an empty
                // stream gives FileEmpty.
                ftr.LoadMagicDatabase(MagicPath);
                Assert.Equal(ErrorCode.InvalidFileHandle, Code(() => ftr.Recognize(null)));
                Assert.Equal(ErrorCode.FileEmpty, Code(() => ftr.Recognize(new MemoryStream())));

                // only one instance while a single-instance one lives, as 003 and 004 create it
                Assert.IsType<FTRMultipleInstanceException>(Record.Exception(() => new Library(true)));
                Assert.Equal(ErrorCode.MultipleInstance, Code(() => new Library(false)));
            }
            // With a shared (false) Library alive, another shared one can be created, but a
            // single-instance one fails with MultipleInstance.
            using (Library other = new Library(false))
            {
                Assert.Equal(ErrorCode.MultipleInstance, Code(() => new Library(true)));
                new Library(false).Dispose();
            }
            // Once every Library has been disposed, a single-instance one can be created again.
            new Library(true).Dispose();
        }
        finally
        {
            File.Delete(bad);
        }
    }
}
