/*
 * Runs ImageDiags.exe end to end in console mode through ProgramRun and checks its exit code, its
 * output and the IDR_*.zip archives it leaves in its folder copy. Console puts the console-mode
 * and skip-update switches in front of every argument list. QuickConsole also switches off each
 * tool that is not Required, so a run stays short. Tests that need the licence answered start the
 * program on a terminal and type keys once the prompt shows; the others pass -YESAGREE. Tests in
 * the "Full run" collection read the single -ALL run of the shared FullRun fixture, and no test in
 * the assembly runs in parallel with another.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImageDiags.Tests
{
    /// <summary>
    /// The console mode of ImageDiags.exe, run as a user starts it.
    /// </summary>
    [Collection("Full run")]
    public class ConsoleModeTests
    {
        /// <summary>
        /// Type polls the output for this text before sending any keys, so it must match the prompt
        /// exactly.
        /// </summary>
        private const string LicencePrompt = "Enter Y if you agree";
        private readonly FullRun fullRun;

        public ConsoleModeTests(FullRun fullRun)
        {
            this.fullRun = fullRun;
        }

        internal static string[] Console(params string[] args)
        {
            return new[] { "-UI:false", "-SKIPUPDATE" }.Concat(args).ToArray();
        }

        /// <summary>
        /// Console mode with only the required tools, which can't be switched off.
        /// </summary>
        internal static string[] QuickConsole(params string[] args)
        {
            // Each non-Required tool becomes a switch placed ahead of the caller's args; for
            // example, a tool with CommandName AUDIO gives "-AUDIO:false".
            return Console(ToolsCollection.Tools.Values.Where(t => t.Priority != ToolPriority.Required)
                .Select(t => "-" + t.CommandName + ":false").Concat(args).ToArray());
        }

        internal static string[] ToolsCompleted(string log)
        {
            // Captures the lines between the "Tools completed:" heading and the next blank line,
            // with either line ending, and keeps each line's text before its first tab, trimmed.
            // If the heading is absent, the group is empty and the result is one empty string.
            return Regex.Match(log, @"Tools completed:\r?\n(.*?)\r?\n\r?\n", RegexOptions.Singleline).Groups[1].Value
                .Split('\n').Select(l => l.Split('\t')[0].Trim()).ToArray();
        }

        /// <summary>
        /// The distinct totals N of the "Step n of N" lines.
        /// </summary>
        internal static int[] StepTotals(string output)
        {
            // For example, "Step 1 of 5" and "Step 2 of 5" give { 5 }, so a single value means
            // every step line counted to the same total.
            return Regex.Matches(output, @"Step \d+ of (\d+)").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToArray();
        }

        [Fact]
        public void LicenceDeclined_ExitsWithoutRunningTools()
        {
            // Answering n declines the licence: no [Computer] section is printed and no IDR_ file
            // is written, yet the exit code is still 0.
            ProgramRun run = new ProgramRun().StartInTerminal(Console()).Type(LicencePrompt, "n").WaitForExit();

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("LICENSE AGREEMENT", run.StandardOutput);
            Assert.DoesNotContain("[Computer]", run.StandardOutput);
            Assert.Empty(run.Files("IDR_*"));
        }

        [Fact]
        public void LicenceAgreedWithY_RunsTheTools()
        {
            ProgramRun run = new ProgramRun().StartInTerminal(QuickConsole()).Type(LicencePrompt, "y").WaitForExit();

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("[Computer]", run.StandardOutput);
            Assert.Single(run.Files("IDR_*.zip"));
        }

        [Fact]
        public void YesAgree_ArchivesLogBenchmarksAndReportWithASectionPerTool()
        {
            Assert.Equal(0, fullRun.Run.ExitCode);
            string name = Path.GetFileNameWithoutExtension(fullRun.ArchiveName);
            Assert.Equal(new[] { "DevLogs/ToolBenchmarks.txt", name + ".htm", name + ".log" },
                fullRun.Entries.Where(n => n.StartsWith("DevLogs/") || n.StartsWith(name)).OrderBy(n => n));
            string[] toolsRun = ToolsCompleted(fullRun.Log);
            // The -ALL run completes every registered tool but one, and the Step n of N lines must
            // count exactly those tools.
            Assert.Equal(ToolsCollection.Tools.Count - 1, toolsRun.Length);
            Assert.Equal(new[] { toolsRun.Length }, StepTotals(fullRun.Run.StandardOutput));
            foreach (string tool in toolsRun)
                Assert.Contains(string.Format("<div id=\"{0}\">", tool), fullRun.Html);
            // The log exists only inside the archive; no loose IDR_*.log may remain in the folder.
            Assert.Empty(fullRun.Run.Files("IDR_*.log"));
        }

        [Fact]
        public void HelpSwitch_PrintsTheSwitchesAndTools()
        {
            ProgramRun run = new ProgramRun().Run(Console("-?"));

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("-UI:false", run.StandardOutput);
            Assert.Contains("-SYSTEM", run.StandardOutput);
            Assert.Empty(run.Files("IDR_*.zip"));
        }

        [Fact]
        public void SwitchesInTheExeName_AreRead()
        {
            // The switch is read from the file name alone, so the exe in the copy is renamed
            // before the run and -YESAGREE is not passed.
            ProgramRun run = new ProgramRun { ExeName = "ImageDiags -YESAGREE.exe" };
            File.Move(Path.Combine(run.AppDir, "ImageDiags.exe"), Path.Combine(run.AppDir, run.ExeName));

            run.Run(QuickConsole());

            Assert.DoesNotContain("LICENSE AGREEMENT", run.StandardOutput);
            Assert.Single(run.Files("IDR_*.zip"));
        }

        [Fact]
        public void SecondInstance_ExitsWithOne()
        {
            // Typing an empty string leaves the first instance waiting at the licence prompt, so
            // it is still running when the second starts in the same folder.
            ProgramRun first = new ProgramRun().StartInTerminal(Console()).Type(LicencePrompt, "");

            ProgramRun second = new ProgramRun(first.AppDir).Run(QuickConsole("-YESAGREE"));

            // The first instance is released only after the second has exited.
            first.Type(LicencePrompt, "n").WaitForExit();
            Assert.Equal(1, second.ExitCode);
            Assert.Equal(0, first.ExitCode);
        }

        [Fact]
        public void LogPath_ReceivesACopyOfTheLog()
        {
            ProgramRun run = new ProgramRun();
            // The log folder sits beside the copy, not inside it, so the only file found there is
            // the copied log.
            string logPath = run.AppDir + "-logs";
            Directory.CreateDirectory(logPath);

            run.Run(QuickConsole("-YESAGREE", "-LOGPATH:" + logPath));

            string archive = Assert.Single(run.Files("IDR_*.zip"));
            Assert.Equal(new[] { Path.ChangeExtension(archive, ".log") }, Directory.GetFiles(logPath).Select(Path.GetFileName));
        }

        [Fact]
        public void SecondRun_NumbersItsArchive()
        {
            ProgramRun run = new ProgramRun().Run(QuickConsole("-YESAGREE"));
            string first = Assert.Single(run.Files("IDR_*.zip"));
            // Another machine's archive does not number this one's.
            File.WriteAllText(Path.Combine(run.AppDir, "IDR_OTHERMACHINESERIAL_7.zip"), string.Empty);

            run.Run(QuickConsole("-YESAGREE"));

            // Files sorts by length, then by name, so the unnumbered first archive comes before
            // its _1 successor; the other serial's file is left as it is.
            Assert.Equal(new[] { first, Path.GetFileNameWithoutExtension(first) + "_1.zip", "IDR_OTHERMACHINESERIAL_7.zip" }, run.Files("IDR_*.zip"));
        }
    }
}
