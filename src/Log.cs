using System;
using System.IO;
using System.Text;
using System.Threading;

namespace ImageDiags
{
    /// <summary>
    /// Summary description for Logger.
    /// </summary>
    public sealed class Log
    {
        /// <summary>
        /// The single instance is created by the static initializer; the empty static constructor
        /// keeps the type from being marked beforefieldinit, so the instance is built on first
        /// access to the class.
        /// </summary>
        private static readonly Log instance = new Log();

        /// <summary>
        /// Public static delegate field rather than an event, so any caller can replace or clear
        /// the whole subscriber list. Only the WriteNotify overloads raise it.
        /// </summary>
        public static EventHandler<WriteLineEventArgs> WriteEvent;

        /// <summary>
        /// Empty until Open is called; every write before that is silently dropped, because the
        /// exception it causes is swallowed by the catch below.
        /// </summary>
        private string filePath = string.Empty;

        // Code from http://msdn.microsoft.com/en-us/library/ms998558.aspx as reference for implementing a singleton
        static Log()
        {
        }

        private Log()
        {
        }

        // Singleton accessor.
        public static Log Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Opens a new log file. If there is already a log file present, it is be deleted and a new one is to be created.
        /// </summary>
        /// <param name="filePath">The name of the log file to create.</param>
        public static void Open(string filePath)
        {
            Instance.Instance_Open(filePath);

        }

        public static string FilePath
        {
            get
            {
                return Instance.Instance_FilePath;
            }
        }

        /// <summary>
        /// Writes an empty line to the end of the log file.
        /// </summary>
        public static void Write()
        {
            Instance.Instance_WriteLine(string.Empty);
        }

        /// <summary>
        /// Appends a message to the open log file.
        /// </summary>
        /// <param name="message">The message to append to the end of the log file.</param>
        public static void Write(string message)
        {
            Instance.Instance_WriteLine(message);
        }

        /// <summary>
        /// With no format arguments the message is written as is, so text holding literal braces
        /// does not go through string.Format and cannot throw a FormatException.
        /// </summary>
        public static void Write(string message, params object[] msgParams)
        {
            if (msgParams.Length == 0)
            {
                Write(message);
            }
            else
            {
                string msg = string.Format(message, msgParams);
                Write(msg);
            }
        }

        /// <summary>
        /// Writes exceptions to the log file.
        /// </summary>
        /// <param name="exc"></param>
        public static void Write(System.Exception exc)
        {
            Write(exc.ToString());
        }

        public static void WriteNotify()
        {
            Instance.Instance_WriteLine(string.Empty);
            FireWriteEvent(string.Empty);
        }

        public static void WriteNotify(string message)
        {
            Instance.Instance_WriteLine(message);
            FireWriteEvent(message);
        }

        public static void WriteNotify(System.Exception exc)
        {
            WriteNotify(exc.ToString());
        }

        public static void WriteNotify(string message, params object[] msgParams)
        {
            if (msgParams.Length == 0)
            {
                WriteNotify(message);
            }
            else
            {
                string msg = string.Format(message, msgParams);
                WriteNotify(msg);
            }
        }

        private static void FireWriteEvent(string message)
        {
            if (WriteEvent != null)
            {
                // Subscribers get one event per line. TrimEnd removes the '\r' left by splitting
                // "\r\n" text such as exception traces, so "a\r\nb" gives the two lines "a" and
                // "b".
                string[] lines = message.Split('\n');
                foreach (string line in lines)
                {
                    WriteEvent(null, new WriteLineEventArgs(line.TrimEnd()));
                }
            }
        }

        public static void WriteLinkAnnotation(string filename, string folderInZip)
        {
            Instance.Instance_WriteLinkAnnotation(filename, folderInZip);
        }

        /// <summary>
        /// Open a new log file with the given filepath. In the process, the existing log file is removed.
        /// </summary>
        /// <param name="fileName">The filepath for the log file to create.</param>
        private void Instance_Open(string fileName)
        {
            // Open truncates by deleting the old file; later writes append, so the header written
            // next is always the first line.
            filePath = fileName;
            if (File.Exists(filePath))
                File.Delete(filePath);

            Write(Util.ReportHeaderText);
        }

        /// <summary>
        /// The file name of the log file that was opened with Open.
        /// </summary>
        private string Instance_FilePath
        {
            get
            {
                return filePath;
            }
        }

        /// <summary>
        /// Opens the current log file and appends the supplied message. If
        /// the log file is not currently open, nothing is written. The text
        /// file stream object is created and disposed on each method call,
        /// which opens and closes the log file each time it is called.
        /// </summary>
        /// <param name="message">Any text to be appended to the log file.</param>
        private void Instance_WriteLine(string message)
        {
            // Serialises writes from multiple threads onto the same file. Monitor.Exit in finally
            // releases the lock even when opening the file fails.
            Monitor.Enter(this);

            FileStream fileStream = null;
            StreamWriter stream = null;

            try
            {
                DateTime curTime = DateTime.Now;

                // The throw only leads to the empty catch, so writing before Open is a silent
                // no-op, not an error reaching the caller.
                if (filePath.Equals(string.Empty))
                    throw new InvalidOperationException("Open must be called to set filename.");

                // Replacement fallbacks of empty strings drop characters that cannot be encoded,
                // so an unpaired surrogate is left out and never throws.
                Encoding utf8Encoding = Encoding.GetEncoding("utf-8", new EncoderReplacementFallback(String.Empty),
                                                new DecoderReplacementFallback(String.Empty));
                // The file is opened and closed on every line, so it is complete on disk after
                // each write. FileShare.Read lets other readers open it, for example to copy it
                // into the archive.
                fileStream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                stream = new StreamWriter(fileStream, utf8Encoding);

                stream.WriteLine(message);
                // The console echo comes after the file write, so a line that fails to reach the
                // file is not echoed either.
                System.Console.WriteLine(message);
            }
            catch
            {
                //  If there are problems with opening the file, we don't want an app to die
                //  because of it - just a loss in diagnostic ability.
            }
            finally
            {
                if (stream != null)
                    stream.Close();

                if (fileStream != null)
                    fileStream.Close();

                Monitor.Exit(this);
            }
        }

        private void Instance_WriteLinkAnnotation(string filename, string  folderInZip)
        {
            // The link is the folder in the archive, then the file name, joined by a backslash.
            Write("@RelatedFile -> {0}\\{1}", folderInZip, filename);
        }
    }

    public class WriteLineEventArgs : EventArgs
    {
        public WriteLineEventArgs(string line)
        {
            Line = line;
        }

        public string Line { get; set; }
    }
}
