using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;
using SharpZip = ICSharpCode.SharpZipLib.Zip;

namespace Garsania.ZipClass.Tests
{
    // Each test calls the class as a caller does: call, wait for the After... event, then look at
    // the disk. Paths are absolute, as Mono maps the code's "\" joins only within rooted paths.
    public class ZipTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "zipclass-" + Guid.NewGuid().ToString("N"));

        public ZipTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string Write(string relative, string text)
        {
            string file = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        private static void Wait(ManualResetEvent done)
        {
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)), "the After... event was not raised");
        }

        [Fact]
        public void CreateZipWritesTheTreeAndClosesTheArchiveBeforeAfterCreate()
        {
            string folder = Path.Combine(root, "in");
            string[] names = { "a.txt", "sub/b.txt", "sub/c.txt", "sub/deep/d.txt" };
            foreach (string name in names)
            {
                Write("in/" + name, "data of " + name);
            }
            string dest = Write("out.zip", "an older archive");
            zip z = new zip();
            int before = 0, creating = 0;
            string listed = null;
            Exception error = new Exception("not raised");
            ManualResetEvent done = new ManualResetEvent(false);
            z.BeforCreate += delegate { before++; };
            z.OnCreatZip += delegate { creating++; };
            z.AfterCreate += delegate (object sender, EventArgs args)
            {
                error = ((AsyncCompletedEventArgs)args).Error;
                // Read at once: the archive must be finished and closed when AfterCreate is raised.
                try
                {
                    using (SharpZip.ZipFile archive = new SharpZip.ZipFile(dest))
                    {
                        listed = string.Join(",", archive.Cast<SharpZip.ZipEntry>().OrderBy(e => e.Name, StringComparer.Ordinal)
                            .Select(e => e.Name + "=" + new StreamReader(archive.GetInputStream(e)).ReadToEnd()));
                    }
                }
                catch (Exception ex)
                {
                    listed = ex.ToString();
                }
                done.Set();
            };

            z.CreateZip(folder, dest);
            Assert.Equal(1, before);
            Wait(done);

            Assert.Null(error);
            Assert.Equal(z.GetMaxSize(folder), creating);
            Assert.Equal(string.Join(",", names.Select(n => n + "=data of " + n)), listed);

            // A destination in a missing folder: the error reaches AfterCreate and the process lives on.
            done.Reset();
            z.CreateZip(folder, Path.Combine(root, "missing", "out.zip"));
            Wait(done);
            Assert.IsType<DirectoryNotFoundException>(error);
        }

        [Fact]
        public void GetMaxSizeCountsFilesOfTheWholeTree()
        {
            Write("in/a.txt", "a");
            Write("in/b.txt", "b");
            Write("in/sub/c.txt", "c");
            Write("in/sub/deep/d.txt", "d");
            Directory.CreateDirectory(Path.Combine(root, "in/empty"));

            Assert.Equal(4, new zip().GetMaxSize(Path.Combine(root, "in")));
        }

        [Fact]
        public void OpenZipExtractsEntriesAndSkipsThoseOutsideTheFolder()
        {
            string source = Path.Combine(root, "in.zip");
            string[] names = { "a.txt", "sub/b.txt", "sub/deep/c.txt", "empty/", "../x.txt", "..\\x.txt" };
            using (ZipArchive archive = ZipFile.Open(source, ZipArchiveMode.Create))
            {
                foreach (string name in names)
                {
                    using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        writer.Write(name.EndsWith("/") ? "" : "data of " + name);
                    }
                }
            }
            using (ZipArchive archive = ZipFile.OpenRead(source))
            {
                Assert.Equal(names, archive.Entries.Select(e => e.FullName).ToArray());
            }

            string output = Path.Combine(root, "out");
            Directory.CreateDirectory(output);
            zip z = new zip();
            int before = 0, opening = 0, after = 0;
            Exception error = new Exception("not raised");
            ManualResetEvent done = new ManualResetEvent(false);
            z.BeforOpen += delegate { before++; };
            z.OnOpeningZip += delegate { opening++; };
            z.AfterOpen += delegate (object sender, EventArgs args)
            {
                error = ((AsyncCompletedEventArgs)args).Error;
                after++;
                done.Set();
            };

            z.OpenZip(source, output);
            Wait(done);

            Assert.Null(error);
            Assert.Equal(1, before);
            Assert.Equal(4, opening);
            Assert.Equal(1, after);
            foreach (string name in names.Take(3))
            {
                Assert.Equal("data of " + name, File.ReadAllText(Path.Combine(output, name)));
            }
            Assert.True(Directory.Exists(Path.Combine(output, "empty")));
            Assert.Equal(new[] { source, output }, Directory.GetFileSystemEntries(root).OrderBy(p => p).ToArray());

            // A corrupt archive: the error reaches AfterOpen and the process lives on.
            done.Reset();
            z.OpenZip(Write("corrupt.zip", "not an archive"), output);
            Wait(done);
            Assert.IsType<SharpZip.ZipException>(error);
        }

        [Fact]
        public void BlankArgumentsThrowAndStartNothing()
        {
            string dest = Path.Combine(root, "out.zip");
            zip z = new zip();
            int before = 0;
            z.BeforCreate += delegate { before++; };
            z.BeforOpen += delegate { before++; };

            Exception create = Assert.Throws<Exception>(() => z.CreateZip("  ", dest));
            Exception open = Assert.Throws<Exception>(() => z.OpenZip(Write("in.zip", ""), ""));

            Assert.Equal("Must Enter Path and dest File Name", create.Message);
            Assert.Equal("Must Enter Zip File Name and Output path ", open.Message);
            Assert.Equal(0, before);
            Thread.Sleep(500);
            Assert.Equal(new[] { Path.Combine(root, "in.zip") }, Directory.GetFileSystemEntries(root));
        }
    }
}
