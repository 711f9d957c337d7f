/*
 * Gathers crash dumps from the registry-configured locations, a configured folder and the live
 * kernel reports folder, runs the bundled command-line debugger over each one with an analysis
 * script, and adds each log to the archive. ExtractFiles must run first, because it places
 * cdb.exe, its libraries, the extension folders and the script under toolPath. Before each
 * base.Run call, Run sets the inherited filePath, arguments and logFilePath. A failure on one dump
 * is logged and the loop goes on, while any other failure ends the run and is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;

namespace ImageDiags.Tools
{
    /// <summary>
    /// Class to run standard CDB.exe to collect/analyze crash dumps. This does not display output
    /// </summary>
    public class CommandLineDebugger : CommandLineExe
    {
        /// <summary>
        /// ExtractFiles creates these subfolders under toolPath. "analysis" also receives the logs,
        /// and "symbols" is the local symbol cache named in the -y argument.
        /// </summary>
        private readonly string[] debuggerDirectories = new string[]
                { "analysis", "symbols", "triage", "winext", "winxp" };
        public CommandLineDebugger() : base("CDB", "Analyze crash dump files")
        {
            enabled = true;
            timeout = 600000;
        }

        #region Overridden methods
        public override void Run()
        {
            try
            {
                List<string> crashDumps = new List<string>();

                // The full-dump path comes from the registry, falling back to MEMORY.DMP under the
                // system root. It is added first, so it is analysed before any minidump.
                string dumpFile = Util.GetRegValue(Registry.LocalMachine,
                    @"SYSTEM\CurrentControlSet\Control\CrashControl", "DumpFile",
                    Environment.ExpandEnvironmentVariables(@"%SystemRoot%\MEMORY.DMP"));

                if (File.Exists(dumpFile)) crashDumps.Add(dumpFile);

                string minidumpDir = Util.GetRegValue(Registry.LocalMachine,
                    @"SYSTEM\CurrentControlSet\Control\CrashControl", "MinidumpDir",
                    Environment.ExpandEnvironmentVariables(@"%SystemRoot%\Minidump"));

                if (Directory.Exists(minidumpDir))
                {
                    // Only dumps created within the last year are kept, newest first, so the cap
                    // of three applied later keeps the most recent ones.
                    crashDumps.AddRange(Directory.GetFiles(minidumpDir, "*.dmp")
                        .Select(f => new FileInfo(f))
                        .Where(f => (f.CreationTime > DateTime.Now.AddYears(-1)))
                        .OrderByDescending(f => f.CreationTime)
                        .Select(f => f.FullName));
                }
                // If the setting is empty or the folder is absent, Directory.Exists is false and
                // this source is skipped. Dumps found here are not capped.
                string dumpPath = Util.GetStringConfigSetting("DUMPPATH");
                if (Directory.Exists(dumpPath))
                {
                    crashDumps.AddRange(Directory.GetFiles(dumpPath, "*.dmp")
                         .Select(f => new FileInfo(f))
                         .Where(f => (f.CreationTime > DateTime.Now.AddYears(-1)))
                         .OrderByDescending(f => f.CreationTime)
                         .Select(f => f.FullName));
                }
                string liveKernelDumpDir = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\LiveKernelReports");
                if (Directory.Exists(liveKernelDumpDir))
                {
                    // Live kernel reports are searched in every subfolder, unlike the two flat
                    // searches above.
                    crashDumps.AddRange(Directory.GetFiles(liveKernelDumpDir, "*.dmp", SearchOption.AllDirectories)
                        .Select(f => new FileInfo(f))
                        .Where(f => (f.CreationTime > DateTime.Now.AddYears(-1)))
                        .OrderByDescending(f => f.CreationTime)
                        .Select(f => f.FullName));
                }
                filePath = Path.Combine(toolPath, "cdb.exe");

                // limit minidumps and live kernel dumps
                int minidumpCount = 0;
                int livedumpCount = 0;

                foreach (string crashDump in crashDumps)
                {
                    logFilePath = Path.Combine(
                        Path.Combine(toolPath, "analysis"),
                        string.Format("{0}.log", Path.GetFileNameWithoutExtension(crashDump)));
                    // This is the dump's folder with the drive root stripped, so
                    // C:\Windows\Minidump\a.dmp gives "Windows\Minidump". It is used as the
                    // archive subfolder.
                    string parentDir = Path.GetDirectoryName(crashDump.Substring(
                        Path.GetPathRoot(crashDump).Length));

                    // The copy happens before the cap checks, so with DC set every dump is
                    // archived, even those that are not analysed.
                    if (Util.GetBoolConfigSetting("DC"))
                    {
                        Archive.AddFile(crashDump, @"CrashDumps\" + parentDir);
                    }

                    // This is a substring test against the folder path. With five minidumps, only
                    // the three newest are analysed, and the rest produce no log.
                    if (crashDump.Contains(minidumpDir))
                    {
                        if (minidumpCount >= 3) continue;
                        minidumpCount++;
                    }

                    if (crashDump.Contains(liveKernelDumpDir))
                    {
                        if (livedumpCount >= 3) continue;
                        livedumpCount++;
                    }

                    // This turns "Windows\Minidump" into "Minidump" for the log's archive folder
                    // only, while the dump copy above used the untrimmed path.
                    if (parentDir.StartsWith("windows", StringComparison.OrdinalIgnoreCase))
                    {
                        parentDir = parentDir.Substring("windows".Length).TrimStart('\\');
                    }

                    try
                    {
                        // -y puts the local cache in front of the public symbol server, -z opens
                        // the dump, -c runs mex_analysis.cmd as a command script, and -logo writes
                        // the output to logFilePath.
                        arguments = string.Format(@"-y ""SRV*{0}*https://msdl.microsoft.com/download/symbols"" -z ""{1}"" -c ""$$><{2}"" -logo ""{3}""",
                                Path.Combine(toolPath, "symbols"),
                                crashDump,
                                Path.Combine(toolPath, "mex_analysis.cmd"),
                                logFilePath);

                        // base.Run launches filePath with the arguments just set. An exception
                        // here is caught, so the remaining dumps are still processed.
                        base.Run();
                    }
                    catch (Exception e)
                    {
                        Log.Write("Analyze crash dump failed. Message:{0}", e.Message);
                    }

                    // The log path is archived even when the run above failed.
                    Archive.AddFile(logFilePath, @"CrashDumpAnalysis\" + parentDir);
                    Log.Write("{0} added to archive", Path.GetFileName(logFilePath));
                    Log.Write();
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }

        public override void ExtractFiles()
        {
            if (!Directory.Exists(toolPath))
                Directory.CreateDirectory(toolPath);

            // Resource names are built from commandName, so they must match the embedded folder
            // that shares the command's name.
            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.cdb.exe", commandName),
                Path.Combine(toolPath, "cdb.exe"));

            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.dbgeng.dll", commandName),
                Path.Combine(toolPath, "dbgeng.dll"));

            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.dbghelp.dll", commandName),
                Path.Combine(toolPath, "dbghelp.dll"));

            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.DbgModel.dll", commandName),
                Path.Combine(toolPath, "DbgModel.dll"));

            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.symsrv.dll", commandName),
                Path.Combine(toolPath, "symsrv.dll"));

            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.mex.dll", commandName),
                Path.Combine(toolPath, "mex.dll"));

            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.mex_analysis.cmd", commandName),
                Path.Combine(toolPath, "mex_analysis.cmd"));

            // The subfolders must exist before the triage, winext and winxp files below are
            // extracted into them.
            foreach (var directory in debuggerDirectories)
            {
                string filePath = Path.Combine(new string[] { Path.Combine(toolPath, directory) });
                if (!Directory.Exists(filePath)) Directory.CreateDirectory(filePath);
            }

            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.triage.pooltag.txt", commandName),
                Path.Combine(Path.Combine(toolPath, "triage"), "pooltag.txt"));

            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.triage.triage.ini", commandName),
                Path.Combine(Path.Combine(toolPath, "triage"), "triage.ini"));

            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.winext.ext.dll", commandName),
                Path.Combine(Path.Combine(toolPath, "winext"), "ext.dll"));

            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.winext.kext.dll", commandName),
                Path.Combine(Path.Combine(toolPath, "winext"), "kext.dll"));

            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.winxp.exts.dll", commandName),
                Path.Combine(Path.Combine(toolPath, "winxp"), "exts.dll"));

            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.winxp.kdexts.dll", commandName),
                Path.Combine(Path.Combine(toolPath, "winxp"), "kdexts.dll"));

            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.winxp.wmitrace.dll", commandName),
                Path.Combine(Path.Combine(toolPath, "winxp"), "wmitrace.dll"));

            string toolDescriptionPath = Path.Combine(toolPath, commandName + ".txt");
            Util.ExtractEmbeddedResource(string.Format("ImageDiags.Tools.{0}.{0}.txt", commandName), toolDescriptionPath);
            // If the bundled text file was extracted, its contents replace the tool's description.
            if (File.Exists(toolDescriptionPath))
                description = File.ReadAllText(toolDescriptionPath);
        }
        #endregion
    }
}
