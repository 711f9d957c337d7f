/*
 * Checks the text and HTML report of one full run over the machine data in stubs/machine/wmi.xml,
 * with one test per tool section. The class is in the "Full run" collection, so xUnit passes the
 * shared FullRun fixture to the constructor and every test reads from that one instance. Each test
 * picks a section by its heading through run.Section and looks for exact lines. The padding inside
 * the expected strings is therefore part of what is checked, and changing the column widths breaks
 * these tests.
 */
using System.Linq;
using Xunit;

namespace ImageDiags.Tests
{
    /// <summary>
    /// The tools that read WMI, in a full run on the stand-in machine (stubs/machine/wmi.xml).
    /// </summary>
    [Collection("Full run")]
    public class WmiToolTests
    {
        /// <summary>
        /// Shared by all tests of the collection; the tests here only read from it.
        /// </summary>
        private readonly FullRun run;

        public WmiToolTests(FullRun run)
        {
            this.run = run;
        }

        [Fact]
        public void System_ShowsTheMachinesIdentityAndTheSerialNamesTheArchive()
        {
            string section = run.Section("Computer");

            // The archive name asserted below contains the same serial number as this line.
            Assert.Contains("Serial Number       = 5CG0000STD", section);
            Assert.Contains("System Id           = 8723", section);
            Assert.Contains("Feature Byte        = 3X47676J6S6b7B7H7M7R7W7m7saBapaqauawbhcAd6dUdpdqfPhKhWhkpShwi6jhk8m9.Q6;", section);
            Assert.Contains("SW Build Number     = 20WWCGAT6av", section);
            // Total and usable memory share one line, with the usable amount in parentheses to two
            // decimals.
            Assert.Contains("Total Memory        = 16 GB (15.84 GB usable)", section);
            Assert.Equal("IDR_5CG0000STD.zip", run.ArchiveName);
        }

        [Fact]
        public void Os_ShowsTheOperatingSystem()
        {
            string section = run.Section("Operating System");

            Assert.Contains("Name          = Microsoft Windows 10 Pro", section);
            Assert.Contains("Locale        = en-US", section);
            Assert.Contains("Computer Name = STANDIN-PC", section);
        }

        [Fact]
        public void CpuInfo_ShowsTheProcessor()
        {
            string section = run.Section("CPU Information");

            Assert.Contains("= 11th Gen Intel(R) Core(TM) i5-1145G7 @ 2.60GHz", section);
            Assert.Contains("Number of Logical Processors                = 8", section);
        }

        [Fact]
        public void Memory_ListsBothModules()
        {
            string section = run.Section("Memory Information");

            // Both banks must appear, so the section has to list every module, not just the first
            // one.
            Assert.Contains("Bank                   = BANK 0", section);
            Assert.Contains("Bank                   = BANK 2", section);
            Assert.Contains("Serial Number          = 87654321", section);
            Assert.Contains("Memory Type            = DDR4", section);
        }

        [Fact]
        public void Services_ListsDependenciesBothWays()
        {
            string section = run.Section("Services Info");

            // Services this one depends on are joined by commas with no space; the reverse
            // direction is shown under Dependency.
            Assert.Contains("Dependent On       = nsi,RpcSs", section);
            Assert.Contains("Dependent On       = nsi", section);
            Assert.Contains("Dependency         = Dhcp", section);
        }

        [Fact]
        public void Smbios_DumpsTheTableBytes()
        {
            string section = run.Section("SMBIOS Table");

            // The size is printed as four hex digits with an h suffix, and each dump row starts
            // with a four-digit offset and puts a dash after the eighth byte.
            Assert.Contains("SMBIOS Table Size = 009Eh", section);
            Assert.Contains(" 0000 00 18 00 00 01 02 00 F0-03 FF 0B 00 00 00 00 00", section);
        }

        [Fact]
        public void Device_ListsDevicesAndCameraIdsButNotRootOrSnapshotDevices()
        {
            string section = run.Section("Windows devices and drivers");

            // A device line lists its ids after " - ", separated by a comma and a space.
            Assert.Contains("Integrated Camera - USB\\VID_04F2&PID_B6BB&REV_0017&MI_00, USB\\VID_04F2&PID_B6BB&MI_00", section);
            Assert.Contains("Unknown Fingerprint Sensor Error  28", section);
            // Root-enumerated devices and volume shadow copy devices must be filtered out of the
            // list.
            Assert.DoesNotContain("Microsoft Basic Display Driver Root Device", section);
            Assert.DoesNotContain("Generic volume shadow copy", section);
        }

        [Fact]
        public void Dock_FindsTheDockAmongThePnpDevices()
        {
            Assert.Contains("\"HP Elite Thunderbolt 3 Dock G1\" dock connected.", run.Section("Docking Station Devices"));
        }

        [Fact]
        public void Fan_DecodesTheFanErrorLogOfTheBiosInterface()
        {
            string section = run.Section("Fan Information");

            // A fan that has log entries gets table rows, while a fan without any gets a sentence
            // naming its number.
            Assert.Contains("2048             1024             Fan A stall. (1)", section);
            Assert.Contains("No fan error logs found for fan #2", section);
        }

        [Fact]
        public void Disk_ShowsTheSmartAttributes()
        {
            string section = run.Section("Storage Devices");

            Assert.Contains("SMART data is active and PredictFailure is False", section);
            // SMART rows use fixed-width columns, so the spacing in this expected row matters.
            Assert.Contains("  194     64       36      0     45   - Temperature", section);
        }

        [Fact]
        public void Display_ShowsTheAdapterAndTheMonitor()
        {
            string section = run.Section("Display Information");

            Assert.Contains("Name           = Intel(R) Iris(R) Xe Graphics", section);
            Assert.Contains("Resolution     = 1920 x 1080", section);
            // The HTML report wraps the section in a div whose id is the section title.
            Assert.Contains("<div id=\"Display Information\">", run.Html);
        }
    }
}
