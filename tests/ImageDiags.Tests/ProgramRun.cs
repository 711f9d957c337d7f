using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ImageDiags.Tests
{
    /// <summary>
    /// Runs ImageDiags.exe under Mono in a scratch copy of the build output, in the environment
    /// of the test run (stubs/env.sh) plus the variables a test adds.
    /// </summary>
    internal sealed class ProgramRun
    {
        public string AppDir { get; private set; }
        public string StandardOutput { get; private set; }
        public int ExitCode { get; private set; }

        private readonly StringBuilder output = new StringBuilder();
        private Process process;

        /// <summary>
        /// A new scratch copy, or appDir when another run's copy is to be started again.
        /// </summary>
        public ProgramRun(string appDir = null)
        {
            AppDir = appDir;
            if (appDir != null)
                return;
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // A space in the path, as a user's folder can have.
            AppDir = Path.Combine(baseDir, "runs", "run " + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(AppDir);
            string[] programFiles = { ".exe", ".dll", ".config", ".xml" };
            foreach (string file in Directory.GetFiles(baseDir).Where(f => programFiles.Contains(Path.GetExtension(f)) && !Path.GetFileName(f).StartsWith("ImageDiags.Tests")))
                File.Copy(file, Path.Combine(AppDir, Path.GetFileName(file)));
            // The copy must not lie under the temp folder, or console mode refuses to run.
            Directory.CreateDirectory(TempDir);
        }

        public string TempDir
        {
            get { return AppDir + "-tmp"; }
        }

        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return dir;
            }
        }

        public string[] Files(string pattern)
        {
            return Directory.GetFiles(AppDir, pattern).Select(Path.GetFileName).OrderBy(n => n.Length).ThenBy(n => n).ToArray();
        }

        /// <summary>
        /// Starts the program with its input redirected, so it reads no keys.
        /// </summary>
        /// <summary>
        /// The program's file name in the copy.
        /// </summary>
        public string ExeName { get; set; } = "ImageDiags.exe";

        public ProgramRun Start(params string[] args)
        {
            Start("mono", "\"" + ExeName + "\" " + Quote(args));
            process.StandardInput.Close();
            return this;
        }

        /// <summary>
        /// Starts the program on a terminal of its own, so Type can answer its key prompts.
        /// </summary>
        public ProgramRun StartInTerminal(params string[] args)
        {
            return Start("script", "-qec \"mono ImageDiags.exe " + Quote(args).Replace("\"", "'") + "\" /dev/null");
        }

        public ProgramRun Run(params string[] args)
        {
            return Start(args).WaitForExit();
        }

        private static string Quote(string[] args)
        {
            return string.Join(" ", args.Select(a => "\"" + a + "\""));
        }

        private ProgramRun Start(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.WorkingDirectory = AppDir;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.EnvironmentVariables["TMPDIR"] = TempDir;

            process = new Process { StartInfo = startInfo };
            process.Start();
            // Read as it comes, so a prompt without a line end is seen.
            readers = new[] { process.StandardOutput, process.StandardError }.Select(reader => new Thread(() =>
            {
                char[] buffer = new char[4096];
                int count;
                while ((count = reader.Read(buffer, 0, buffer.Length)) > 0)
                    lock (output)
                        output.Append(buffer, 0, count);
            })).ToArray();
            foreach (Thread reader in readers)
                reader.Start();
            return this;
        }

        private Thread[] readers;

        /// <summary>
        /// Waits for the text to be shown, then types the keys.
        /// </summary>
        public ProgramRun Type(string prompt, string keys)
        {
            DateTime end = DateTime.Now.AddMinutes(2);
            while (!OutputSoFar.Contains(prompt))
            {
                if (DateTime.Now > end || process.HasExited)
                    throw new TimeoutException("No prompt \"" + prompt + "\":\n" + OutputSoFar);
                Thread.Sleep(100);
            }
            process.StandardInput.Write(keys);
            process.StandardInput.Flush();
            return this;
        }

        public ProgramRun WaitForExit()
        {
            if (!process.WaitForExit(600000))
            {
                process.Kill();
                throw new TimeoutException("ImageDiags did not exit:\n" + output);
            }
            foreach (Thread reader in readers)
                reader.Join();
            ExitCode = process.ExitCode;
            lock (output)
                StandardOutput = output.ToString();
            return this;
        }

        public string OutputSoFar
        {
            get { lock (output) return output.ToString(); }
        }
    }
}
