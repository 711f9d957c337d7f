/*
 * The tests call Util.ReadCommandLine directly and read the result back from ToolsCollection and
 * from the settings store. Switches take "-" or "/", any case, and an optional ":false", and a
 * later call overrides an earlier one.
 */
using System.Configuration;
using Xunit;

namespace ImageDiags.Tests
{
    /// <summary>
    /// The command line and the settings store it fills.
    /// </summary>
    public class CommandLineTests
    {
        [Fact]
        public void ToolSwitches_TurnToolsOnAndOff()
        {
            Util.ReadCommandLine(new[] { "-sfc", "/BROWSER:false" });

            Assert.True(ToolsCollection.GetTool("SFC").Enabled);
            Assert.False(ToolsCollection.GetTool("BROWSER").Enabled);

            Util.ReadCommandLine(new[] { "-SFC:false", "-BROWSER" });
            Assert.False(ToolsCollection.GetTool("SFC").Enabled);
            Assert.True(ToolsCollection.GetTool("BROWSER").Enabled);
        }

        [Fact]
        public void RequiredToolSwitch_IsIgnored()
        {
            // SYSTEM is a required tool, so ":false" leaves it enabled.
            Util.ReadCommandLine(new[] { "-SYSTEM:false" });

            Assert.True(ToolsCollection.GetTool("SYSTEM").Enabled);
        }

        [Fact]
        public void OtherKeys_BecomeSettings_SplitAtTheFirstColon()
        {
            // Only the first colon splits: "C:\\logs:x" keeps its later colons, a bare key such as
            // "newVersionRunning" reads as true, and a key without a dash still becomes a setting
            // stored upper case.
            Util.ReadCommandLine(new[] { "-LogPath:C:\\logs:x", "newVersionRunning", "pid:42" });

            Assert.Equal("C:\\logs:x", Util.GetStringConfigSetting("LOGPATH"));
            Assert.True(Util.GetBoolConfigSetting("NEWVERSIONRUNNING"));
            Assert.Equal("42", ConfigurationManager.AppSettings["PID"]);
            // A key that was never given reads as false.
            Assert.False(Util.GetBoolConfigSetting("NOT_GIVEN"));
        }
    }
}
