using System.Configuration;

namespace ImageDiags
{
    /// <summary>
    /// Paths of the files a run produces.
    /// </summary>
    public static class FileLocations
    {
        /// <summary>
        /// The log published in the "LOG" setting; null until Main opens it.
        /// </summary>
        public static string LogFilePath
        {
            get { return ConfigurationManager.AppSettings["LOG"]; }
        }

        /// <summary>
        /// The HTML report published in the "HTML" setting once it is built.
        /// </summary>
        public static string ReportFilePath
        {
            get { return ConfigurationManager.AppSettings["HTML"]; }
        }

        public static string ArchiveFilePath
        {
            get { return Archive.FilePath; }
        }
    }
}
