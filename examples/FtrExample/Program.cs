/*
 * Exits with 2 when no file is named and with 1 when the database can't be loaded; otherwise it
 * prints one line per file and returns 0, even when some files fail.
 */
using System;
using System.IO;
using JalviBex.FileTypeRecognition;

namespace FtrExample
{
    // Prints the type that file type recognition gives each file named on the command line,
    // with the magic database (ftrmagic.def) beside the program, as 003 and 004 load it.
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: FtrExample.exe file...");
                return 2;
            }
            // true makes this the only Library object allowed in the process; the using block
            // disposes it after the last file, which gives that claim back.
            using (Library ftr = new Library(true))
            {
                try
                {
                    ftr.LoadMagicDatabase(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftrmagic.def"));
                }
                catch (FTRException e)
                {
                    Console.Error.WriteLine(e.Message);
                    return 1;
                }
                foreach (string file in args)
                {
                    // Every exception is caught here, so an unreadable or empty file, or one that
                    // no entry matches, prints its message and the next file is still tried.
                    try
                    {
                        using (FileStream stm = File.OpenRead(file))
                        {
                            FileTypeInfo info = ftr.Recognize(stm);
                            Console.WriteLine("{0}: {1} | {2} | {3} | {4}", file, info.Extension, info.ContentType, info.EncodeType, info.Description);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("{0}: {1}", file, e.Message);
                    }
                }
            }
            return 0;
        }
    }
}
