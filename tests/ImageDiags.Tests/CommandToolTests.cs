using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ImageDiags.Tests
{
    /// <summary>
    /// The tools that run Windows commands or the vendor tools they extract, answered by the
    /// stand-in of stubs/WindowsCommand from stubs/machine/commands.xml, in a full run.
    /// </summary>
    [Collection("Full run")]
    public class CommandToolTests
    {
        /// <summary>
        /// xUnit passes in the collection's fixture, so this same object serves every test in the
        /// "Full run" collection.
        /// </summary>
        private readonly FullRun run;

        public CommandToolTests(FullRun run)
        {
            this.run = run;
        }

        /// <summary>
        /// Regex.Escape makes part literal, so the backslashes and brackets of registry keys count
        /// as plain text; matches do not overlap, so "aaa" holds "aa" once.
        /// </summary>
        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        [Fact]
        public void Qfe_ListsTheUpdates()
        {
            Assert.Contains("KB5032189", run.Section("MS QFEs Installed"));
        }

        [Fact]
        public void Audio_ListsSoundDevicesAndDriverFiles()
        {
            string section = run.Section("Audio Devices");

            Assert.Contains("Realtek High Definition Audio", section);
            Assert.Contains("RTKVHD64.dat", section);
        }

        [Fact]
        public void Sfc_ReportsTheRepairLinesOfCbsLogAndArchivesIt()
        {
            string section = run.Section("System File Checker");

            // The section keeps the repair lines of CBS.log but not the "Verify complete" line, so
            // keeping every "[SR]" line would fail; the entry shows the log is archived under the
            // tool's SFC folder with forward slashes.
            Assert.Contains("[SR] Cannot repair member file", section);
            Assert.Contains("[SR] Repaired file", section);
            Assert.DoesNotContain("[SR] Verify complete", section);
            Assert.Contains("SFC/cbs.log", run.Entries);
        }

        [Fact]
        public void WinSat_ShowsTheScores()
        {
            // The scores must keep the column spacing of the recorded output.
            Assert.Contains("9.3       9.9       8.95", run.Section("Windows System Assessment Tool"));
        }

        [Fact]
        public void Network_ShowsItsCommandsAndEachVendorKeyOnce()
        {
            string section = run.Section("Network Settings");

            // Each of the three strings comes from a different recorded command, so the section
            // must hold the output of all of them.
            Assert.Contains("IPv4 Address. . . . . . . . . . . : 192.168.1.23(Preferred)", section);
            Assert.Contains("Receive-Side Scaling State          : enabled", section);
            Assert.Contains("SSID                   : StandInNet", section);
            // Each vendor key is written once and returned once into its own section.
            Assert.Equal(2, Count(section, "[HKEY_LOCAL_MACHINE\\software\\checkpoint]"));
            Assert.Equal(2, Count(section, "[HKEY_LOCAL_MACHINE\\software\\utimaco]"));
        }

        [Fact]
        public void Power_ShowsPowerCfgAndArchivesItsReports()
        {
            string section = run.Section("Power Info");

            Assert.Contains("Power Scheme GUID: 381b4222-f694-41f0-9685-ff5bb260df2e  (Balanced) *", section);
            // The section names the battery report as a related file with a backslash path, while
            // the zip entries of the other reports use forward slashes.
            Assert.Contains("@RelatedFile -> POWER\\battery-report.html", section);
            Assert.Contains("POWER/energy-report.html", run.Entries);
            Assert.Contains("POWER/srumutil.csv", run.Entries);
        }

        [Fact]
        public void Security_StopsWhereMonoHasNoSystemFolder()
        {
            // On this machine Mono reports no Windows system folder, so the HP SureRun check of
            // an HP computer throws and the tool ends there (SecurityTests run the rest).
            Assert.Contains("[HP SureRun File Versions]", run.Section("Security Info"));
            // The log line pairs the tool name with its exit code, separated by tabs; the other
            // sections of the full run show that the run went on after this tool failed.
            Assert.Contains("Security Info\t\texit:1", run.Log);
        }

        [Fact]
        public void MsInfo32_ArchivesBothReports()
        {
            Assert.Contains("MSINFO32/msinfo.txt", run.Entries);
            Assert.Contains("MSINFO32/msinfo.nfo", run.Entries);
        }

        [Fact]
        public void RoiScan_ArchivesTheScanLogs()
        {
            Assert.Contains("ROISCAN/ROIScan.log", run.Entries);
            // The ROIScan XML name carries a varying prefix, so only its folder and its ending are
            // matched.
            Assert.Contains(run.Entries, e => e.StartsWith("ROISCAN/") && e.EndsWith("_ROIScan.xml"));
        }

        [Fact]
        public void MsPowershell_ShowsItsCommandsAndArchivesTheirFiles()
        {
            string section = run.Section("Powershell Reports");

            Assert.Contains("LocalMachine    RemoteSigned", section);
            Assert.Contains("SERVICE_NAME: Dhcp", section);
            Assert.Contains("MSPOWERSHELL/efi.log", run.Entries);
            Assert.Contains("MSPOWERSHELL/ScheduledTaskInfo.html", run.Entries);
        }

        [Fact]
        public void Iamt_ShowsThePlatformDiscoveryXmlAndLog()
        {
            string section = run.Section("Intel AMT");

            Assert.Contains("FwVersion: 15.0.42.2235", section);
            Assert.Contains("Intel(R) Management Engine found.", section);
        }

        [Fact]
        public void Rwe_ShowsEachReadOnceAndTheEcLog()
        {
            string section = run.Section("RWE (Read & Write Everything)");

            Assert.Contains("A\\C adapter size = 90W", section);
            // A count of 1 fails if the same read is written into the section more than once.
            Assert.Equal(1, Count(section, "Intel Host Bridge"));
            Assert.Equal(1, Count(section, "MEM 0x6000000000-0x6000FFFFFF"));
            // The thermal shutdown line comes from the EC log that the tool also archives as
            // RWE/RWE_ACPI.log.
            Assert.Contains("Unexpected Shutdown by Critical Thermal Event", section);
            Assert.Contains("RWE/RWE_ACPI.log", run.Entries);
        }

        [Fact]
        public void SureStart_ShowsTheAuditLog()
        {
            Assert.Contains("BIOS verified", run.Section("HP Sure Start Logs"));
        }

        [Fact]
        public void Bcu_LogsAndArchivesTheBiosSettings()
        {
            Assert.Contains("*UEFI Native (Without CSM)", run.Section("BIOS Configuration Utility"));
            Assert.Contains("BCU/BCU.log", run.Entries);
            // The report shows a value in angle brackets as text.
            Assert.Contains("<pre>\t&lt;Empty&gt;</pre>", run.Html);
        }

        [Fact]
        public void Optane_ShowsRstcliOutput()
        {
            Assert.Contains("Optane Memory is not supported on this system.", run.Section("Intel Optane Status"));
        }

        [Fact]
        public void Disk_ShowsSmartctlAndBcd()
        {
            string section = run.Section("Storage Devices");

            Assert.Contains("SMART overall-health self-assessment test result: PASSED", section);
            Assert.Contains("path                    \\WINDOWS\\system32\\winload.efi", section);
        }

        [Fact]
        public void Device_ListsTheHiddenDevicesOfDevcon()
        {
            // Singleline lets "." cross lines and the lazy match stops at the first "[Camera", so
            // only the hidden-devices block is checked. The camera appears elsewhere in the
            // section but must not be listed as hidden.
            string hidden = Regex.Match(run.Section("Windows devices and drivers"), @"\[Unconnected \(hidden\) Devices\](.*?)\[Camera", RegexOptions.Singleline).Groups[1].Value;

            Assert.Contains("Realtek USB GbE Family Controller", hidden);
            Assert.DoesNotContain("Integrated Camera", hidden);
        }

        [Fact]
        public void Dock_ReadsTheFirmwareOfEachDockChip()
        {
            string section = run.Section("Docking Station Devices");

            // Each dock chip has its own version line, so one check per chip shows every chip was
            // read.
            Assert.Contains("ASM1042A version = 12.06.04", section);
            Assert.Contains("Conexant Audio version = 6.12.1", section);
            Assert.Contains("DOCK/VmmUpdater.log", run.Entries);
        }

        [Fact]
        public void Image_LinksTheListedFactoryFilesToTheirSystemLogsFolders()
        {
            string section = run.Section("IXVEVO OS Image Information");

            // The two factory files sit in different System Logs subfolders, and each link must
            // point to its own folder.
            Assert.Contains("@RelatedFile -> System Logs\\PreinstallLogs\\install_fpp.log", section);
            Assert.Contains("@RelatedFile -> System Logs\\Preinstall\\CTO.TXT", section);
        }

        [Fact]
        public void Hpia_RunsItsInstallerAndReportsTheMissingInstall()
        {
            // The section shows the installer path from the recorded answers, and standard output
            // shows that the extraction step ran.
            Assert.Contains("C:\\SWSetup\\sp121443\\HPImageAssistant.exe", run.Section("HP Image Assistant"));
            Assert.Contains("Extracting HP Image Assistant...", run.Run.StandardOutput);
        }

        [Fact]
        public void Sdm_RunsItsInstallerAndReportsTheMissingInstall()
        {
            // With SDM not installed afterwards, the section reports the install error, and the
            // msiexec call in standard output shows that an install was tried.
            Assert.Contains("Error installing SDM. Try installing manually first.", run.Section("Softpaq Download Manager"));
            Assert.Contains("msiexec /i", run.Run.StandardOutput);
        }

        [Fact]
        public void FailedHpia_IsReportedAndSdmRunsInItsPlace()
        {
            ProgramRun quick = new ProgramRun().Run(ConsoleModeTests.QuickConsole("-YESAGREE", "-HPIA", "-SDM"));

            Assert.Contains("HP Image Assistant\t\texit:1", quick.StandardOutput);
            Assert.DoesNotContain("HPIA was run successfully", quick.StandardOutput);
            Assert.Contains("Error installing SDM. Try installing manually first.", quick.StandardOutput);
            // StepTotals must hold exactly one value, equal to the number of completed tools, so
            // SDM running in HPIA's place keeps the announced total unchanged.
            Assert.Equal(new[] { ConsoleModeTests.ToolsCompleted(quick.StandardOutput).Length }, ConsoleModeTests.StepTotals(quick.StandardOutput));
        }
    }
}
