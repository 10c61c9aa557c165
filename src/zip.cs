/*
 * Packs a folder tree into a zip archive and unpacks an archive into a folder, each on a
 * background thread. A public call checks its two arguments and stores them in fields. It then
 * raises the matching Befor event on the caller's thread and starts a worker that reads those
 * fields. The worker raises a progress event as it goes and, at the end, an After event whose
 * AsyncCompletedEventArgs carry any error. Zipping and unzipping both store their worker in th, so
 * each call replaces the reference held from the one before.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Threading;
using ICSharpCode.SharpZipLib.Checksum;
using System.ComponentModel;

namespace Garsania.ZipClass
{
    public class zip
    {
        /// <summary>
        /// Raised on the worker thread after each file is written into the archive, so handlers run
        /// off the caller's thread; GetMaxSize on the same folder gives how many times it fires
        /// when nothing fails.
        /// </summary>
        public event EventHandler OnCreatZip ;
        /// <summary>
        /// Raised on the caller's thread, inside CreateZip(path, dest), just before the worker
        /// starts.
        /// </summary>
        public event EventHandler BeforCreate ;
        public event EventHandler AfterCreate;
        private Thread th;
        /// <summary>
        /// Source folder and archive file for the zipping worker, stored before th.Start so the
        /// worker reads them.
        /// </summary>
        private string Cpath;
        private string Cdest;

        public zip()
        {
        }

        //1- Create Zip File
        
        public void CreateZip(string path,string dest)
        {
            // The thread is built before the arguments are checked but only started when both are
            // non-blank; a dest of "  " throws instead.
            ThreadStart d = new ThreadStart(CreateZip);
            th = new Thread(d);
            if (path.Trim() != "" && dest.Trim() != "")
            {
                //Fire OnBeforeCreate Event
                Cpath = path;
                Cdest = dest;
                this.OnBeforeCreate(new EventArgs());
                th.Start();
                
            }
            else
                throw new Exception("Must Enter Path and dest File Name");
        }

        /// <summary>
        /// Counts files, not bytes, under path and all its subfolders: a folder with 2 files and
        /// one subfolder holding 3 gives 2 + 3 = 5. Folders themselves add nothing.
        /// </summary>
        public int GetMaxSize(string path)
        {
            string[] fls = Directory.GetFiles(path);
            string[] dirs = Directory.GetDirectories(path);
            int size = fls.Length;
            foreach (string dir in dirs)
            {
                size += GetMaxSize(dir);
            }
            return size;
        }
        //2- Open Zip File
        public event EventHandler OnOpeningZip ;
        /// <summary>
        /// Unzipping counterparts: OnOpeningZip fires on the worker after each extracted file or
        /// created folder entry, BeforOpen on the caller's thread before the worker starts, and
        /// AfterOpen on the worker at the end.
        /// </summary>
        public event EventHandler BeforOpen;
        public event EventHandler AfterOpen;

        public void OpenZip(string source,string path) 
        {
            ThreadStart d = new ThreadStart(OpenZip);
            th = new Thread(d);
            if (source.Trim() != "" && path.Trim() != "")
            {
                //Fire OnBeforeOpen Event
                Osource = source;
                Opath = path;
                this.OnBeforeOpen(new EventArgs());
                th.Start();

            }
            else
                throw new Exception("Must Enter Zip File Name and Output path ");
        }

        #region Event-Raisers
        /// <summary>
        /// Each raiser does nothing when no handler is attached.
        /// </summary>
        private void OnOnCreateZip(EventArgs e)
        {
            if (OnCreatZip != null)
            {
                OnCreatZip(this, e);
            }
        }

        private void OnBeforeCreate(EventArgs e)
        {
            if (BeforCreate != null)
            {
                BeforCreate(this, e);
            }
        }

        private void OnAfterCreate(EventArgs e)
        {
            if (AfterCreate != null)
            {
                AfterCreate(this, e);
            }
        }

        #endregion

        /// <summary>
        /// Adds every file in path, then recurses into each subfolder with dir extended by its
        /// name, so entry names are relative to the top folder: zipping C:\a that holds b\c.txt
        /// yields the entry b\c.txt. dir is "" only at the top, which keeps a leading backslash off
        /// the names.
        /// </summary>
        private void CreateZip(ZipOutputStream zopstream,string path,string dir)
        {
            try
            {
                Crc32 crc = new Crc32();
                string[] fls = Directory.GetFiles(path);
                string[] dirs = Directory.GetDirectories(path);
                FileStream fs;
                byte[] buf;
                FileInfo fi;
                ZipEntry entry;

                foreach (string file in fls)
                {
                    fs = File.OpenRead(file);
                    // The whole file is read into one buffer so its size and CRC can be set on the
                    // entry before PutNextEntry.
                    buf = new byte[fs.Length];
                    fs.Read(buf, 0, buf.Length);
                    fi = new FileInfo(file);
                    entry = new ZipEntry((dir.Trim() != "" ? dir + "\\" : "") + fi.Name);
                    entry.DateTime = DateTime.Now;
                    entry.Size = fs.Length;
                    fs.Close();
                    // One Crc32 serves every file in this folder, so Reset clears the previous
                    // file's checksum first.
                    crc.Reset();
                    crc.Update(buf);
                    entry.Crc = crc.Value;
                    zopstream.PutNextEntry(entry);
                    zopstream.Write(buf, 0, buf.Length);
                    this.OnOnCreateZip(new EventArgs());
                    // Pauses 100 ms after each file, spacing out the progress events.
                    Thread.Sleep(100);

                }


                DirectoryInfo di;

                foreach (string d in dirs)
                {
                    di = new DirectoryInfo(d);
                    CreateZip(zopstream, path + "\\" + di.Name, (dir.Trim() != "" ? dir + "\\" : "") + di.Name);
                }


            }
            catch (Exception ex)
            {
                // A failure at any depth climbs the recursion to the parameterless CreateZip,
                // which keeps it for AfterCreate.
                throw ex;
            }

        }

        /// <summary>
        /// Worker body: creates the archive at Cdest and fills it from Cpath.
        /// </summary>
        private void CreateZip()
        {

            ZipOutputStream zpstream = null;
            Exception error = null;
            
            
            try
            {
                zpstream = new ZipOutputStream(File.Create(Cdest));
                // Level 6 sits in SharpZipLib's 0 to 9 range, between storing without compression
                // and the smallest output.
                zpstream.SetLevel(6);
                CreateZip(zpstream,Cpath, "");
                
            }
            catch (Exception ex)
            {
                // Kept for AfterCreate: thrown on the worker thread, it would end the process and
                // the caller of CreateZip(path, dest) would never learn of it.
                error = ex;
            }
            finally
            {
                if (zpstream != null)
                {
                    // Finish writes the archive's central directory. It runs in finally, so a
                    // partial archive is still closed after a failure. What these throw, such as a
                    // full disk, is kept for AfterCreate too.
                    try
                    {
                        try
                        {
                            zpstream.Finish();
                        }
                        finally
                        {
                            zpstream.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Keeps the first error, so one from zipping wins over a later one from
                        // Finish or Close.
                        error = error ?? ex;
                    }
                }
            }
            // Raised after the archive is finished and closed, so a handler can open it at once.
            // Its args are AsyncCompletedEventArgs: Error holds what zipping threw, or null.
            this.OnAfterCreate(new AsyncCompletedEventArgs(error, false, null));
        }
        private void OnOnOpeningZip(EventArgs e)
        {
            if (OnOpeningZip != null)
            {
                OnOpeningZip(this, e);
            }
        }

        private void OnBeforeOpen(EventArgs e)
        {
            if (BeforOpen != null)
            {
                BeforOpen(this, e);
            }
        }

        private void OnAfterOpen(EventArgs e)
        {
            if (AfterOpen != null)
            {
                AfterOpen(this, e);
            }
        }

        /// <summary>
        /// Archive file and output folder for the unzipping worker, stored before th.Start.
        /// </summary>
        string Opath;
        string Osource;

        /// <summary>
        /// baseDir ends with a separator, so C:\out\ matches C:\out\x.txt but not C:\outside\x.txt.
        /// GetFullPath also resolves .. parts, so an entry named ..\x.txt lands outside and fails
        /// the test.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string target)
        {
            string full = Path.GetFullPath(target);
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private void OpenZip() 
        {
            ZipInputStream inputStream = null;
            Exception error = null;
            try
            {
                inputStream = new ZipInputStream(System.IO.File.OpenRead(Osource));
                // Resolved once and given a trailing separator so IsInsideFolder can compare by
                // prefix.
                string baseDir = Path.GetFullPath(Opath);
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    baseDir += Path.DirectorySeparatorChar;

                ZipEntry theEntry;
                while ((theEntry = inputStream.GetNextEntry()) != null)
                {
                    string fileName = Opath + "\\" + theEntry.Name;
                    // Entries whose resolved path falls outside Opath are skipped with no error
                    // and no progress event.
                    if (!IsInsideFolder(baseDir, fileName))
                        continue;
                    //=== check it's a directory?
                    if (theEntry.IsDirectory)
                    {
                        string dirName = Opath + "\\" + theEntry.Name;
                        if (!Directory.Exists(dirName))
                            Directory.CreateDirectory(dirName);
                        this.OnOnOpeningZip(new EventArgs());
                        continue;
                    }
                    //=== end check

                    //=== check for addition directory
                    if (theEntry.Name.Contains("\\") || theEntry.Name.Contains("/"))
                    {
                        string thepath = Path.GetDirectoryName(Opath + "\\" + theEntry.Name);
                        DirectoryInfo dirInfo = new DirectoryInfo(thepath);
                        if (!dirInfo.Exists)
                            Directory.CreateDirectory(dirInfo.FullName);
                    }

                    if (fileName != String.Empty)
                    {
                        // File.Create replaces any existing file with the same name.
                        FileStream streamWriter = File.Create(fileName);
                        int size = 2048;
                        byte[] data = new byte[2048];
                        // Copies in 2048-byte chunks until Read returns 0, which marks the end of
                        // the current entry's data rather than the end of the archive. The file is
                        // closed even when reading a corrupt entry throws.
                        try
                        {
                            do
                            {
                                size = inputStream.Read(data, 0, data.Length);
                                if (size > 0)
                                    streamWriter.Write(data, 0, size);
                            } while (size > 0);
                        }
                        finally
                        {
                            streamWriter.Close();
                        }
                        this.OnOnOpeningZip(new EventArgs());
                        // Pauses 100 ms after each extracted file; folder entries continue without
                        // a pause.
                        Thread.Sleep(100);


                    }

                }
            }
            catch (Exception ex)
            {
                // Kept for AfterOpen: thrown on the worker thread, it would end the process and
                // the caller of OpenZip(source, path) would never learn of it.
                error = ex;
            }
            finally {
                if (inputStream != null)
                    inputStream.Close();
            }
            // Raised once the archive is closed. Its args are AsyncCompletedEventArgs: Error holds
            // what unzipping threw, or null.
            this.OnAfterOpen(new AsyncCompletedEventArgs(error, false, null));
        }
    }
}
