/*
 * Checks the log sections that several tools write in the shared FullRun, for tools that read the
 * registry, files and event logs of the test machine. Each test cuts one tool's section out of the
 * log by its display name and looks for the lines the tool should write for that data, or checks
 * the archive entries the tool added.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ImageDiags.Tests
{
    /// <summary>
    /// The tools that read the registry, files and event logs of the stand-in machine
    /// (stubs/machine/registry, Windows/, events.xml), in a full run.
    /// </summary>
    [Collection("Full run")]
    public class HostToolTests
    {
        private readonly FullRun run;

        public HostToolTests(FullRun run)
        {
            this.run = run;
        }

        [Fact]
        public void AppInfo_ListsTheUninstallEntriesOfBothViews()
        {
            string section = run.Section("Application Info");

            // Three uninstall entries are counted in total across both registry views.
            Assert.Contains("Number of apps detected = 3", section);
            // The regex accepts any run of spaces between columns, so a change in the padding
            // width does not break the match.
            Assert.Matches(@"Adobe Acrobat Reader DC +23\.006\.20320 +2026-09-14 +Adobe", section);
            Assert.Contains("Microsoft VBA for Outlook Addin", section);
        }

        [Fact]
        public void Browser_ReadsChromesVersion()
        {
            Assert.Contains("Chrome Version: 120.0.6099.130", run.Section("Web Browser Information"));
        }

        [Fact]
        public void Os_ShowsTheBuildDetailsOfTheRegistry()
        {
            string section = run.Section("Operating System");

            Assert.Contains("Release       = 2009", section);
            Assert.Contains("UBR: 3636", section);
        }

        [Fact]
        public void EventLogs_ListOnlyTheEventsEachQueryMatches()
        {
            string section = run.Section("Event Logs Significant Entries");
            // Each slice runs from one subsection heading to the next, so each assert looks only
            // inside that subsection; a missing heading gives an empty slice and the Contains
            // asserts fail.
            string reboots = Regex.Match(section, @"\[Unexpected Reboots\](.*?)\[Netwtw08", RegexOptions.Singleline).Groups[1].Value;
            string errors = Regex.Match(section, @"\[System Log Errors\](.*?)\[WER Errors\]", RegexOptions.Singleline).Groups[1].Value;

            Assert.Contains("Microsoft-Windows-Kernel-Power           41", reboots);
            Assert.Contains("EventLog                                 6008", reboots);
            // Kernel-Power 41 and EventLog 6008 count as unexpected reboots, but 6006 does not,
            // and the Kernel-Power event must not also show among the System Log errors.
            Assert.DoesNotContain("6006", reboots);
            Assert.Contains("The Fingerprint Service service failed to start", errors);
            Assert.DoesNotContain("Kernel-Power", errors);
            Assert.Contains("OUTLOOK.EXE                         16.0.14332.20604", section);
            Assert.Contains("Package KB5032189 was successfully changed", section);
            // This is checked over the whole section, so no line mentioning WUSA may appear in any
            // subsection.
            Assert.DoesNotContain("WUSA", section);
        }

        [Fact]
        public void MsPowershell_ChecksTheRegistryKeys()
        {
            string section = run.Section("Powershell Reports");

            Assert.Contains("FeatureSettingsOverride: 72", section);
            Assert.Contains("cadca5fe-87d3-4b96-b7fb-a231484277cc: 0", section);
        }

        [Fact]
        public void Cdb_FindsTheMinidumpOfTheCrashControlKeyAndArchivesItsAnalysis()
        {
            Assert.Contains("120126-10921-01.log added to archive", run.Section("Analyze crash dump files"));
            // The dump is archived under CrashDumps/ and its analysis under CrashDumpAnalysis/,
            // and both keep the Minidump/ tail of the path.
            Assert.Contains(run.Entries, e => e.StartsWith("CrashDumps/") && e.EndsWith("Minidump/120126-10921-01.dmp"));
            Assert.Contains(run.Entries, e => e.StartsWith("CrashDumpAnalysis/") && e.EndsWith("Minidump/120126-10921-01.log"));
        }

        [Fact]
        public void Logs_CopiesTheLogFilesIntoSystemLogs()
        {
            // A missing log file is reported in the section while the other files are still
            // copied.
            Assert.Contains("C:\\SYSTEM.SAV\\CTO.TXT was not found.", run.Section("System Logs"));
            Assert.Contains("System Logs/CBS/cbs.log", run.Entries);
            Assert.Contains("System Logs/EventLogs/System.evtx", run.Entries);
        }

        [Fact]
        public void Mer_SwitchesItselfOffWithoutMcAfee()
        {
            Assert.Contains("McAfee AV is not installed according to the Windows registry.", run.Section("MCAfee MER"));
        }
    }
}
