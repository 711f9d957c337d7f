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
    public class ConsoleModeTests
    {
        private const string LicencePrompt = "Enter Y if you agree";

        internal static string[] Console(params string[] args)
        {
            return new[] { "-UI:false", "-SKIPUPDATE" }.Concat(args).ToArray();
        }

        [Fact]
        public void LicenceDeclined_ExitsWithoutRunningTools()
        {
            ProgramRun run = new ProgramRun().StartInTerminal(Console()).Type(LicencePrompt, "n").WaitForExit();

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("LICENSE AGREEMENT", run.StandardOutput);
            Assert.DoesNotContain("[Computer]", run.StandardOutput);
            Assert.Empty(run.Files("IDR_*"));
        }

        [Fact]
        public void LicenceAgreedWithY_RunsTheTools()
        {
            ProgramRun run = new ProgramRun().StartInTerminal(Console()).Type(LicencePrompt, "y").WaitForExit();

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("[Computer]", run.StandardOutput);
            Assert.Single(run.Files("IDR_*.zip"));
        }

        [Fact]
        public void YesAgree_ArchivesLogBenchmarksAndReportWithASectionPerTool()
        {
            ProgramRun run = new ProgramRun().Run(Console("-YESAGREE"));

            Assert.Equal(0, run.ExitCode);
            string archive = Assert.Single(run.Files("IDR_*.zip"));
            string name = Path.GetFileNameWithoutExtension(archive);
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(run.AppDir, archive)))
            {
                Assert.Equal(new[] { "DevLogs/ToolBenchmarks.txt", name + ".htm", name + ".log" },
                    zip.Entries.Select(e => e.FullName).Where(n => n.StartsWith("DevLogs/") || n.StartsWith(name)).OrderBy(n => n));
                string log = new StreamReader(zip.GetEntry(name + ".log").Open()).ReadToEnd();
                string html = new StreamReader(zip.GetEntry(name + ".htm").Open()).ReadToEnd();
                string[] toolsRun = Regex.Match(log, @"Tools completed:\r?\n(.*?)\r?\n\r?\n", RegexOptions.Singleline).Groups[1].Value
                    .Split('\n').Select(l => l.Split('\t')[0].Trim()).ToArray();
                Assert.Contains("Computer", toolsRun);
                // MER switches itself off when McAfee is absent, which drops its section.
                foreach (string tool in toolsRun.Where(t => t != "MCAfee MER"))
                    Assert.Contains(string.Format("<div id=\"{0}\">", tool), html);
            }
            Assert.Empty(run.Files("IDR_*.log"));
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
        public void SecondInstance_ExitsWithOne()
        {
            ProgramRun first = new ProgramRun().StartInTerminal(Console()).Type(LicencePrompt, "");

            ProgramRun second = new ProgramRun(first.AppDir).Run(Console("-YESAGREE"));

            first.Type(LicencePrompt, "n").WaitForExit();
            Assert.Equal(1, second.ExitCode);
            Assert.Equal(0, first.ExitCode);
        }

        [Fact]
        public void LogPath_ReceivesACopyOfTheLog()
        {
            ProgramRun run = new ProgramRun();
            string logPath = run.AppDir + "-logs";
            Directory.CreateDirectory(logPath);

            run.Run(Console("-YESAGREE", "-LOGPATH:" + logPath));

            string archive = Assert.Single(run.Files("IDR_*.zip"));
            Assert.Equal(new[] { Path.ChangeExtension(archive, ".log") }, Directory.GetFiles(logPath).Select(Path.GetFileName));
        }

        [Fact]
        public void SecondRun_NumbersItsArchive()
        {
            ProgramRun run = new ProgramRun().Run(Console("-YESAGREE"));
            string first = Assert.Single(run.Files("IDR_*.zip"));

            run.Run(Console("-YESAGREE"));

            Assert.Equal(new[] { first, Path.GetFileNameWithoutExtension(first) + "_1.zip" }, run.Files("IDR_*.zip"));
        }
    }
}
