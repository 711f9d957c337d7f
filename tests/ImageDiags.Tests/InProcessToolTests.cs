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
            Util.SetBoolConfigSetting("IS_HP_COMPUTER", false);

            string log = ToolRun.Log("SECURITY");

            Assert.Contains("HP device not detected", log);
            Assert.Contains("Protection Status:    Protection On", log);
            Assert.Contains("PCR[07]", log);
            Assert.Contains("DisableAutomaticRestartSignOn", log);
            Assert.Contains("- Secure Boot is available", log);
            string dlvAll = log.Substring(log.IndexOf("OS License - dlv all"));
            Assert.Contains("Office 21", dlvAll);
            Assert.Single(Regex.Matches(dlvAll, "Software licensing service version"));
        }

        [Fact]
        public void UniComms_OnAUnifiedCommunicationsBoard_ReadsTheDeviceVersions()
        {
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
        public void Dock_WhenNoNamespaceMatchesTheProvidersName_ReportsTheProviderMissing()
        {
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
