/*
 * Runs single tools inside the test process through ToolRun.Log and checks the text they log. Each
 * test gives the tool its own data: either a config setting, or an XML file of WMI namespaces or
 * command outputs. StandInData points an environment variable at that file for the length of the
 * using block. The tool runs inside that block, so it reads the test's data instead of the
 * machine's.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ImageDiags.Tests
{
    /// <summary>
    /// Tools run in this process on stand-in data of the test's own.
    /// </summary>
    public class InProcessToolTests
    {
        [Fact]
        public void Security_OnANonHPComputer_RunsEveryCheckAndEachSlmgrRunOnce()
        {
            // The tool reads this setting, so the non-HP branch is taken even on a machine the
            // tool would otherwise detect.
            Util.SetBoolConfigSetting("IS_HP_COMPUTER", false);

            string log = ToolRun.Log("SECURITY");

            Assert.Contains("HP device not detected", log);
            Assert.Contains("Protection Status:    Protection On", log);
            Assert.Contains("PCR[07]", log);
            Assert.Contains("DisableAutomaticRestartSignOn", log);
            Assert.Contains("- Secure Boot is available", log);
            // Slicing from the dlv all heading to the end of the log lets the next two asserts
            // look only at that part of the output.
            string dlvAll = log.Substring(log.IndexOf("OS License - dlv all"));
            Assert.Contains("Office 21", dlvAll);
            // Exactly one licensing-service version header in the slice shows that this slmgr
            // output was written once, not repeated.
            Assert.Single(Regex.Matches(dlvAll, "Software licensing service version"));
        }

        [Fact]
        public void UniComms_OnAUnifiedCommunicationsBoard_ReadsTheDeviceVersions()
        {
            // The PnP device's HardwareID ends in REV_0123, which the tool reports as the audio
            // DSP firmware. The signed driver shares the audio function's DeviceID, which links
            // its DriverVersion to the audio entry. No touch device is listed, so that line reads
            // not found.
            using (StandInData.Wmi(
                "<Namespace Name=\"root\\CIMV2\">" +
                "<Class Name=\"Win32_BaseBoard\"><Instance><P Name=\"Product\">81C3</P></Instance></Class>" +
                "<Class Name=\"Win32_PnPEntity\">" +
                "<Instance><P Name=\"DeviceID\">USB\\VID_03F0&amp;PID_0168\\5&amp;1</P><P Name=\"HardwareID\" Type=\"String[]\"><V>USB\\VID_03F0&amp;PID_0168&amp;REV_0123</V></P></Instance>" +
                "<Instance><P Name=\"DeviceID\">HDAUDIO\\FUNC_01&amp;VEN_14F1&amp;DEV_50F4\\4&amp;2</P><P Name=\"HardwareID\" Type=\"String[]\"><V>HDAUDIO\\FUNC_01&amp;VEN_14F1&amp;DEV_50F4</V></P></Instance>" +
                "</Class>" +
                "<Class Name=\"Win32_PnPSignedDriver\"><Instance><P Name=\"DeviceID\">HDAUDIO\\FUNC_01&amp;VEN_14F1&amp;DEV_50F4\\4&amp;2</P><P Name=\"DriverVersion\">8.66.95.51</P></Instance></Class>" +
                "</Namespace>"))
            {
                string log = ToolRun.Log("UNICOMMS");

                Assert.Contains("Audio DSP FW : 0123", log);
                Assert.Contains("Cap Touch FW : not found", log);
                Assert.Contains("Conextant HD Audio : 8.66.95.51", log);
                Assert.Contains("Problem running CollectSrsV2Logs.ps1", log);
            }
        }

        [Fact]
        public void Fan_ReadsEachLogFromItsOwnRecordWhenALogEndsEarly()
        {
            // Two logs of two readings each; each log ends after its first reading.
            using (StandInData.Wmi(
                "<Namespace Name=\"root\\WMI\"><Class Name=\"PrivateBiosInterface\"><Instance><P Name=\"InstanceName\">ACPI\\PNP0C14\\0_0</P></Instance>" +
                "<Method Name=\"Execute\" Parameters=\"Command,CommandType,InData,OutData\">" +
                "<Call Command=\"1\" CommandType=\"2315\" InData=\"01 00 00 00\" Return=\"0\"><P Name=\"OutData\" Type=\"Byte[]\">" +
                "02 02 0E 1E 05 0C 0F EA 07 01 78 F0 00 00 00 0F 1F 06 0C 10 EA 07 04 78 80 00 00 00</P></Call>" +
                "<Call Command=\"1\" CommandType=\"2315\" Return=\"0\"><P Name=\"OutData\" Type=\"Byte[]\">00 00</P></Call>" +
                "</Method></Class></Namespace>"))
            {
                // The first Execute call, the one with InData, returns both logs; any later call
                // returns only two zero bytes.
                string log = ToolRun.Log("FAN");

                // Each asserted line comes from a different log, so the tool must have read both
                // logs from their own records.
                Assert.Contains("2048             1024             Fan A stall. (1)", log);
                Assert.Contains("F:1F:6 C-10-7EA", log);
                Assert.Contains("2048             1920             Fan B stall. (4)", log);
            }
        }

        [Fact]
        public void Rwe_ReadsThePortReadAfterAHeaderAndBareHexEcBytes()
        {
            // STANDIN_COMMANDS maps a command name plus its exact argument string to the output it
            // prints. Here the port output has a header line, and the EC output has extra lines
            // around the bare hex byte.
            using (new StandInData("STANDIN_COMMANDS", "<Commands>" +
                "<Command Name=\"rw\" Arguments=\"I 0x090b\"><Output>RW port read\nIn Port 0x090B = 0x00</Output></Command>" +
                "<Command Name=\"rw\" Arguments=\"WEC 0X80 0xF0\"><Output>Write EC Byte 0x80 = F0\nDelay 2000 ms\nRead EC Byte 0x80 = 06</Output></Command>" +
                "</Commands>"))
            {
                string log = ToolRun.Log("RWE");

                Assert.Contains("Ultra-slim dock was detected.", log);
                Assert.Contains("Unexpected Shutdown by Critical Thermal Event", log);
            }
        }

        [Fact]
        public void Audio_ReadsAWmicTableLargerThanThePipe()
        {
            // About 3000 lines of roughly fifty characters each is far more than a pipe buffer
            // holds, so the tool has to keep reading while the command runs; seeing the last line
            // proves it read to the end.
            string table = string.Join("\n", Enumerable.Range(0, 3000).Select(i => "Realtek High Definition Audio  HDAUDIO\\FUNC_01  device " + i));
            using (new StandInData("STANDIN_COMMANDS", "<Commands><Command Name=\"wmic\" Arguments=\"Win32_SoundDevice\"><Output><![CDATA[" + table + "]]></Output></Command></Commands>"))
            {
                Assert.Contains("device 2999", ToolRun.Log("AUDIO"));
            }
        }

        [Fact]
        public void Dock_WhenNoNamespaceMatchesTheProvidersName_ReportsTheProviderMissing()
        {
            // The dock's USB ID is present, and a namespace is given under a name other than the
            // one the tool looks for, so the dock is found while the provider counts as missing.
            using (StandInData.Wmi(
                "<Namespace Name=\"root\\CIMV2\"><Class Name=\"Win32_PnPEntity\"><Instance><P Name=\"PNPDeviceID\">USB\\VID_03F0&amp;PID_0A6B\\5&amp;1</P></Instance></Class></Namespace>" +
                "<Namespace Name=\"root\\HP\\InstrumentedBIOS\" />"))
            {
                string log = ToolRun.Log("DOCK");

                Assert.Contains("\"HP USB-C/A Universal Dock G2\" dock connected.", log);
                Assert.Contains("Failed to install ETag WMI provider. Try installing manually.", log);
            }
        }
    }
}
