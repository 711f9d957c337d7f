using System;
using System.IO;
using System.Threading;
using Ionic.Zip;

namespace ImageDiags
{
    /// <summary>
    /// Process-wide singleton around one DotNetZip archive; the static members forward to the
    /// single instance. Open must run first, because AddFile does nothing while filePath is still
    /// empty.
    /// </summary>
    public sealed class Archive
    {
        private static readonly Archive instance = new Archive();

        /// <summary>
        /// Filepath of the archive
        /// </summary>
        private string filePath = string.Empty;

        /// <summary>
        /// Reference to the archive object
        /// </summary>
        private ZipFile zip = new ZipFile();

        /// <summary>
        /// Total uncompressed size on disk of all items appended to the archive object
        /// </summary>
        private ulong uncompressedDiskSpace = 0;

        /// <summary>
        /// An explicit static constructor keeps the type from being marked beforefieldinit, so the
        /// instance is created on first use of the class.
        /// </summary>
        static Archive() { }

        /// <summary>
        /// Singleton constructor
        /// </summary>
        private Archive() { }

        /// <summary>
        /// The Archive class is a singleton object.
        /// We'll use this field to get a reference to our Archive object.
        /// </summary>
        public static Archive Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Creates a new archive with the specified path name
        /// </summary>
        /// <param name="filePath"></param>
        public static void Open(string filePath)
        {            
            Instance.Instance_Open(filePath);
            Log.Write("Archive Path: {0}", filePath);
        }

        /// <summary>
        /// Add the specified file to the archive
        /// </summary>
        /// <param name="sourceFile">Full path and filename of the file to add to the archive</param>
        public static void AddFile(string sourceFile)
        {
            AddFile(sourceFile, string.Empty);
        }

        /// <summary>
        /// Add the specified file to the archive
        /// </summary>
        /// <param name="sourceFile">Full path and filename of the file to add to the archive</param>
        /// <param name="folderInZip">Desired archive path (i.e. "Files\SYSTEM\CONFIG")</param>
        /// <example>
        /// Example: Archive.AddFile(@"c:\temp\foo.txt");
        /// </example>
        public static void AddFile(string sourceFile, string folderInZip)
        {
            Instance.Instance_AddFile(sourceFile, folderInZip);
        }

        /// <summary>
        /// Returns the FilePath property of the singleton archive instance
        /// </summary>
        public static string FilePath
        {
            get
            {
                return Instance.Instance_FilePath;
            }
        }

        /// <summary>
        /// Returns the UncompressedDiskSpace property of the singleton archive instance
        /// </summary>
        public static ulong UncompressedDiskSpace
        {
            get
            {
                return Instance.Instance_UncompressedDiskSpace;
            }
        }

        /// <summary>
        /// Saves the archive object
        /// </summary>
        public static void Save()
        {
            Instance.Instance_Save();
        }

        /// <summary>
        /// Handles the SaveProgress event that is raised when Save() is called
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void SaveProgress(object sender, SaveProgressEventArgs e)
        {
            int pcnt = 0;
            
            // EntriesTotal is zero on progress events that carry no entry count; the guard keeps
            // the division from dividing by zero.
            if (e.EntriesTotal > 0)
                pcnt = Convert.ToInt32((1 - ((e.EntriesTotal - e.EntriesSaved) / e.EntriesTotal)) * 100);
        }

        /// <summary>
        /// Creates a new archive with the specified filename
        /// </summary>
        /// <param name="fileName">Path and filename of archive to create</param>
        private void Instance_Open(string fileName)
        {
            // A non-empty filePath is the signal AddFile uses to tell that Open has run.
            filePath = fileName;

            // Delete the file if it already exists
            if (File.Exists(filePath))
                File.Delete(filePath);
           
            // The old file is deleted first so the archive starts empty instead of picking up
            // entries from an earlier run.
            zip = new ZipFile(filePath);
            // Zip64 extensions are written only when the archive passes the classic zip limits (4
            // GiB, 65,535 entries).
            zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
        }

        /// <summary>
        /// Instance version of the AddFile method
        /// </summary>
        /// <param name="sourceFile">Full path and filename of the file to add to the archive</param>
        /// <param name="folderInZip">Desired archive path (i.e. "Files\SYSTEM\CONFIG")</param>
        private void Instance_AddFile(string sourceFile, string folderInZip)
        {
            // Calls made before Open are ignored without logging.
            if (filePath.Equals(string.Empty)) return;

            // A missing source is logged and skipped rather than thrown, so one absent file does
            // not stop the collection.
            if (!File.Exists(sourceFile))
            {
                Log.Write("\nThe source file \"{0}\" does not exist.",sourceFile);
                return;
            }

            //Lock the archive object
            Monitor.Enter(this);

            try
            {
                // Adding a second entry with the same path in the archive throws; the catch below
                // retries it under a subfolder.
                zip.AddFile(sourceFile, folderInZip);

                // Add this file to the archive list in the reports
                HTMLReport.AddArchiveLink(Path.Combine(folderInZip, Path.GetFileName(sourceFile)), folderInZip);

                try
                {
                    FileInfo fi = new FileInfo(sourceFile);

                    // Size is counted only after a successful add. If the file cannot be read for
                    // its length, it stays in the archive uncounted. For example, files of 1,024
                    // and 2,048 bytes give 3,072.
                    uncompressedDiskSpace += Convert.ToUInt64(fi.Length);
                }
                catch { }
            }
            catch (System.Exception ex)
            {
                // The comparison is on exact message text, so only this English wording takes the
                // retry path; anything else is just logged.
                if (ex.Message.Equals("An item with the same key has already been added."))
                {
                    try
                    {
                        // The retry nests the file under its parent folder's name:
                        // C:\logs\app\a.txt with folder "Files" becomes "Files\app\a.txt". A
                        // second collision is only logged, and this path does not add to
                        // uncompressedDiskSpace.
                        folderInZip = Path.Combine(folderInZip,Path.GetFileName(Path.GetDirectoryName(sourceFile)));
                        zip.AddFile(sourceFile, folderInZip);

                        // Add this file to the archive list in the reports
                        HTMLReport.AddArchiveLink(Path.Combine(folderInZip, Path.GetFileName(sourceFile)), folderInZip);
                    }
                    catch (System.Exception ex2)
                    {
                        Log.Write(ex2);
                    }
                }
                else
                    Log.Write(ex);
              }
            finally
            {
                // Ensure that we release the Monitor.Lock
                // so that other threads can access the archive object
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Instance version of the Save() method
        /// </summary>
        private void Instance_Save()
        {
            // The handler is attached only for this save. Removing it with a new delegate works
            // because delegates compare equal by method and target, so repeated saves do not stack
            // handlers.
            zip.SaveProgress += new EventHandler<SaveProgressEventArgs>(SaveProgress);
            zip.Save();

            // Unhook the event
            zip.SaveProgress -= new EventHandler<SaveProgressEventArgs>(SaveProgress);         
        }

        /// <summary>
        /// Instance version of the FilePath property
        /// </summary>
        private string Instance_FilePath
        {
            get
            {
                return filePath;
            }
        }

        /// <summary>
        /// Instance version of the UncompressedDiskSpace property
        /// </summary>
        private ulong Instance_UncompressedDiskSpace
        {
            get
            {
                return uncompressedDiskSpace;
            }
        }
    }
}
