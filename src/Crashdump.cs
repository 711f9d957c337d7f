/*
 * Gathers crash diagnostics into the archive. A VBScript collector runs under cscript and writes a
 * dump report, which is archived and then deleted, and its console output is appended to the
 * shared log. When the DC configuration flag is set, existing memory dumps, minidumps and live
 * kernel reports are copied into a Dumps folder under the current directory. Only if one of those
 * sources existed are the System and Application event logs copied beside them and archived.
 * Report and event log paths are relative to or combined with the current directory, so it has to
 * stay the same for the whole of Run.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ImageDiags
{
    class Crashdump : ToolBase
    {
        /// <summary>
        /// Constructor. Sets default values.
        /// </summary>
        public Crashdump() : base("Crashdump", "Crashdump Analysis")
        {
            description = "Analyzes any crash dumps found using the Microsoft crash dump analyzer cbd.exe";

            enabled = true;
            estimatedTimeRequired = 60;
        }

        /// <summary>
        /// Runs tool.
        /// </summary>
        public override void Run()
        {
            // The report step runs first and regardless of configuration; RunCdb catches failures
            // of the script process itself, so dump collection still runs after a failed script.
            RunCdb();

            //Collect existing memory dumps
            if (Util.GetBoolConfigSetting("DC"))
            {
                // Event logs are gathered only when at least one dump source existed;
                // collectExistingDumps has no try, so an IO or registry error there propagates out
                // of Run.
                if (collectExistingDumps())
                {
                    CollectWindowsEventLogs();
                    // These paths match the destinations CollectWindowsEventLogs copies to in the
                    // current directory.
                    Archive.AddFile(System.IO.Path.Combine(Environment.CurrentDirectory, "Application.evtx"), CommandName);
                    Archive.AddFile(System.IO.Path.Combine(Environment.CurrentDirectory, "System.evtx"), CommandName);
                }
            }
        }

        /// <summary>
        /// Runs cdb to gather crash dump info.
        /// </summary>
        private void RunCdb()
        {
            Process toolProc = new Process();
            // Opened in append mode, so the script output is added after whatever the log file
            // already holds.
            StreamWriter writer = new StreamWriter(Log.FilePath, true);
            try
            {
                // Redirecting standard output requires UseShellExecute to be false.
                toolProc.StartInfo.UseShellExecute = false;
                toolProc.StartInfo.FileName = "cscript.exe";
                // The script and cdb.exe are both expected under the tool path; both paths are
                // quoted so a tool path with spaces still reaches cscript as one argument each.
                toolProc.StartInfo.Arguments = "\"" + toolPath + "\\DumpCollector.VBS\" /maxage:180 /maxfiles:20 /debuginfo /cdbpath:\"" + ToolPath + "\\cdb.exe\"";
                toolProc.StartInfo.CreateNoWindow = true;
                toolProc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                toolProc.StartInfo.RedirectStandardOutput = true;
                toolProc.Start();
                // The do-while reads once before testing EndOfStream, so a process with no output
                // still writes one line, a lone space from the null ReadLine. Draining the pipe
                // before WaitForExit keeps the child from blocking on a full output buffer.
                do
                {
                    string output = toolProc.StandardOutput.ReadLine();
                    writer.WriteLine(" " + output);
                } while (!toolProc.StandardOutput.EndOfStream);
                toolProc.WaitForExit();
            }
            catch (Exception ex)
            {
                // Failures to start or read the process land here; the message follows any lines
                // already copied, and the writer is still closed below.
                writer.Write(" CDB.exe problem - " + ex.Message);
            }
            writer.Flush();
            writer.Close();

            // The script leaves its reports in the current directory, named after the machine,
            // e.g. HOST1_DumpReport.htm; these calls run even when the script failed.
            Archive.AddFile($"{Environment.MachineName}_DumpReport.htm", CommandName);
            Archive.AddFile($"{Environment.MachineName}_DumpReport.log", CommandName);

            // Delete report files once they are archived.
            if (File.Exists($"{Environment.MachineName}_DumpReport.htm")) File.Delete($"{Environment.MachineName}_DumpReport.htm");
            if (File.Exists($"{Environment.MachineName}_DumpReport.log")) File.Delete($"{Environment.MachineName}_DumpReport.log");
        }

        /// <summary>
        /// Gets which marker a node's image uses from files in SYSTEM32\drivers\.
        /// </summary>
        /// <returns></returns>
        public static string GetMarkerFile()
        {
            // Returned unchanged when nothing matches or the search throws, for example when the
            // drivers directory cannot be read.
            string markerFile = "Not found";
            try
            {
                string[] markerFiles = Directory.GetFiles(Environment.SystemDirectory + @"\drivers", @"103C*.MRK");
                if (markerFiles.Length > 0)
                {
                    // Only the first match is used; removing the directory prefix leaves the bare
                    // name, so C:\Windows\system32\drivers\103C1.MRK becomes 103C1.MRK.
                    markerFile = markerFiles[0].Replace(Environment.SystemDirectory + @"\drivers\", "");
                }
            }
            catch (Exception)
            {
            }
            return markerFile;
        }
        /// <summary>
        /// Collects Windows event logs.
        /// </summary>
        public static void CollectWindowsEventLogs()
        {
            // System
            try
            {
                // The registry File value gives the log location, with a literal default path
                // passed as the last argument. Both copies share one try, so a failure on System
                // skips the Application copy.
                String sysEvenLogPath = Util.GetRegValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\services\eventlog\System", "File", @"%SystemRoot%\system32\winevt\Logs\System.evtx");
                // Overwrite is on, so a copy left by an earlier run in the current directory is
                // replaced.
                File.Copy(sysEvenLogPath, Path.Combine(Environment.CurrentDirectory, "System.evtx"), true);

                String appEvenLogPath = Util.GetRegValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\services\eventlog\Application", "File", @"%SystemRoot%\system32\winevt\Logs\Application.evtx");
                File.Copy(appEvenLogPath, Path.Combine(Environment.CurrentDirectory, "Application.evtx"), true);
            }
            catch (Exception ex)
            {
                Log.Write("There was a problem collecting Windows event logs:\n\t");
                Log.Write(ex);
            }
        }
        /// <summary>
        /// Finds existing crash dumps and copies them into the Dumps folder.
        /// </summary>
        public static bool collectExistingDumps()
        {
            // Becomes true as soon as a source is found to exist, before its copy is attempted.
            bool sentAnything = false;
            string dumpPath = Path.Combine(Environment.CurrentDirectory, "Dumps");

            // OpenSubKey returns null when the key is missing, and the default paths below then
            // apply.
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CrashControl");
            string memDmp = @"C:\Windows\MEMORY.DMP";
            string miniDumpFolder = @"C:\Windows\Minidump";
            if (registryKey != null)
            {
                // RegistryKey.GetValue expands environment variables in expandable string values
                // by default, so a value like %SystemRoot%\MEMORY.DMP arrives as a usable path.
                if (registryKey.GetValue("DumpFile") != null) memDmp = registryKey.GetValue("DumpFile").ToString();
            }
            if (File.Exists(memDmp))
            {
                if (!Directory.Exists(dumpPath)) Directory.CreateDirectory(dumpPath);
                sentAnything = true;
                // File.Copy with overwrite fails on a read-only destination, so a previous copy's
                // attributes are reset first.
                if (File.Exists(Path.Combine(dumpPath, "MEMORY.DMP"))) File.SetAttributes(Path.Combine(dumpPath, "MEMORY.DMP"), FileAttributes.Normal);
                File.Copy(memDmp, Path.Combine(dumpPath, "MEMORY.DMP"), true);
            }
            if (registryKey != null)
            {
                if (registryKey.GetValue("MinidumpDir") != null) miniDumpFolder = registryKey.GetValue("MinidumpDir").ToString();
            }
            if (Directory.Exists(miniDumpFolder))
            {
                if (!Directory.Exists(dumpPath)) Directory.CreateDirectory(dumpPath);
                sentAnything = true;
                // Whatever the source folder is called, its contents land in Dumps\Minidump.
                Util.DirectoryCopy(miniDumpFolder, Path.Combine(dumpPath, "Minidump"), true);
            }
            // This location is fixed and not read from CrashControl.
            if (Directory.Exists(@"C:\Windows\LiveKernelReports"))
            {
                if (!Directory.Exists(dumpPath)) Directory.CreateDirectory(dumpPath);
                sentAnything = true;
                Util.DirectoryCopy(@"C:\Windows\LiveKernelReports", Path.Combine(dumpPath, "LiveKernelReports"), true);
            }
            return sentAnything;
        }
    }
}
