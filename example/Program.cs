using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Garsania.ZipClass;

namespace Example
{
    class Program
    {
        // Zips a folder into an archive, then unzips that archive into an output folder,
        // printing the library's progress events.
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Example.exe <folder> <archive.zip> <output folder>");
                return 1;
            }
            zip z = new zip();
            ManualResetEvent created = new ManualResetEvent(false);
            ManualResetEvent opened = new ManualResetEvent(false);
            int max = 0;
            int count = 0;
            int entries = 0;
            Exception error = null;

            z.BeforCreate += delegate
            {
                max = z.GetMaxSize(args[0]);
                Console.WriteLine("Zipping " + max + " files");
            };
            z.OnCreatZip += delegate
            {
                count++;
                Console.WriteLine(count + "/" + max);
            };
            // The After... events carry AsyncCompletedEventArgs, whose Error is what the job threw.
            z.AfterCreate += delegate (object sender, EventArgs e)
            {
                error = ((AsyncCompletedEventArgs)e).Error;
                Console.WriteLine(error == null ? "Created " + args[1] : error.Message);
                created.Set();
            };
            // BeforOpen runs once OpenZip has accepted its arguments, before the worker starts.
            z.BeforOpen += delegate
            {
                Directory.CreateDirectory(args[2]);
            };
            z.OnOpeningZip += delegate
            {
                entries++;
                Console.WriteLine("Extracted entry " + entries);
            };
            z.AfterOpen += delegate (object sender, EventArgs e)
            {
                error = ((AsyncCompletedEventArgs)e).Error;
                Console.WriteLine(error == null ? "Opened into " + args[2] : error.Message);
                opened.Set();
            };

            try
            {
                z.CreateZip(args[0], args[1]);
                created.WaitOne();
                if (error != null)
                    return 1;
                z.OpenZip(args[1], args[2]);
                opened.WaitOne();
                if (error != null)
                    return 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }
    }
}
