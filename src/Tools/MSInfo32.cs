using System;
using System.IO;

namespace ImageDiags.Tools
{
    /// <summary>
    /// Referencing https://en.wikipedia.org/wiki/MSInfo32.exe, the MSInfo32 tool
    /// can be called via Administrative prompt to dump a .nfo (NFO Binary format)
    /// and a .txt
    /// </summary>
    internal class MSInfo32 : ToolBase
    {
        public MSInfo32() : base("MSINFO32", "MSInfo Tool")
        {
            enabled = true;
            // The report generation takes a long time, and this estimate reflects that.
            estimatedTimeRequired = 350.0d;
        }

        public override void Run()
        {
            try
            {
                // MER tool (which is also used by the IXVEVO USB Key to quickly diagnose machines) auto generates msinfo log as well, which is redundant, bad if over run.
                if (ToolsCollection.GetTool("MER").Enabled)
                {
                    Log.Write("McAfee MER tool enabled which also runs MSInfo32. Extract McAfeeLogs.tar from McAfeeLog.tgz from the MER folder in IDR*.zip for details.");
                    return;
                }
                else if (ToolsCollection.GetTool("UNICOMMS").Enabled && Slice.UniCommProductIDs.Contains(Util.QueryWMISingleValue("root\\CIMV2", "SELECT Product FROM Win32_BaseBoard"))) // UNICOM tool which is only distributed for Slice 
                {
                    // Logging to the Image_Diagnostics_Log and stops, since UNICOMMS collects commands like this one and bundles them into its own logs
                    Log.Write("MTR device detected, which calls MSInfo32 from a separate script. See Rigel.zip in IDR*.zip for details.");
                    return;
                }

                string outputFile = Path.Combine(toolPath, "msinfo.txt");
                // Output is written under toolPath; the path is quoted, as toolPath may hold spaces.
                Util.ExecuteProcess("cmd.exe", "/c " + string.Format("msinfo32.exe /report \"{0}\"", outputFile), new StringWriter());
                Archive.AddFile(outputFile, commandName);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            // A separate try, so the .nfo export runs even when the text report fails. The early
            // returns above skip it as well.
            try
            {
                string outputFile2 = Path.Combine(toolPath, "msinfo.nfo");
                Util.ExecuteProcess("cmd.exe", "/c " + string.Format("msinfo32.exe /nfo \"{0}\"", outputFile2), new StringWriter());
                Archive.AddFile(outputFile2, commandName);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
    }
}
