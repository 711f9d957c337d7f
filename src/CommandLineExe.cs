/*
 * Starts an external program with no window, waits up to the timeout for it to exit, and records
 * its exit code. When output is wanted, for OutputTextWriter or for a log file, standard output
 * and error are redirected and read on tasks started before the wait, so neither pipe can fill up
 * and stall the program. The two texts are joined with output first, then handed to the writer
 * and, when no file exists yet, to the log path. Set FilePath, Arguments and the writer before
 * calling Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace ImageDiags
{
    /// <summary>
    /// Runs a command-line program. Its output is appended to OutputTextWriter when one is set,
    /// and written to logFilePath when the program leaves no such file itself.
    /// </summary>
    public class CommandLineExe : ToolBase
    {
        protected string filePath = string.Empty;
        protected string arguments = string.Empty;
        /// <summary>
        /// Both fields have no setter here, so only this class and derived ones can change them.
        /// </summary>
        protected string logFilePath = string.Empty;
        protected bool useShellExecute = false;
        protected TextWriter textWriter = null;

        public CommandLineExe(string commandName, string displayName)
            : base(commandName, displayName)
        { }

        public CommandLineExe(string commandName, string displayName, ToolPriority priority)
            : base(commandName, displayName, priority)
        { }

        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        public string Arguments
        {
            get { return arguments; }
            set { arguments = value; }
        }

        /// <summary>
        /// Receives the program's output; null leaves it uncaptured.
        /// </summary>
        public TextWriter OutputTextWriter
        {
            get { return textWriter; }
            set { textWriter = value; }
        }

        /// <summary>
        /// Gets/Sets the timeout in milliseconds.
        /// </summary>
        public new int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        public override void Run()
        {
            bool captureToLog = !string.IsNullOrEmpty(logFilePath);
            // Redirection needs UseShellExecute off; with shell execute on, nothing is captured
            // even when a writer or log path is set.
            bool redirect = !useShellExecute && (textWriter != null || captureToLog);
            string output = string.Empty;

            using (Process process = new Process())
            {
                process.StartInfo.FileName = filePath;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.UseShellExecute = useShellExecute;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.RedirectStandardOutput = redirect;
                process.StartInfo.RedirectStandardError = redirect;
                process.Start();

                // The output is passed on as the program wrote it, line ends included.
                Task<string> standardOutput = redirect ? process.StandardOutput.ReadToEndAsync() : Task.FromResult(string.Empty);
                Task<string> standardError = redirect ? process.StandardError.ReadToEndAsync() : Task.FromResult(string.Empty);

                // timeout is in milliseconds, and the log shows whole seconds: 90500 ms prints as
                // 90.
                if (!process.WaitForExit(timeout))
                {
                    Log.Write("{0} timed out after {1} seconds.", Path.GetFileName(filePath), timeout / 1000);
                    // A killed program is reported as exit code 1, whatever it would have
                    // returned.
                    process.Kill();
                    exitCode = 1;
                    errorMessage = "Timed out";
                }
                else
                    exitCode = process.ExitCode;

                // Result blocks until each stream ends; because the two streams are concatenated,
                // lines written alternately to output and error lose their order.
                output = standardOutput.Result + standardError.Result;
            }

            if (textWriter != null)
                textWriter.Write(output);
            // A file already at logFilePath is left as it is, so a log the program wrote itself is
            // kept.
            if (captureToLog && redirect && !File.Exists(logFilePath))
                File.WriteAllText(logFilePath, output);
        }
    }
}
