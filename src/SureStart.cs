/*
 * Runs the read-audit-log.exe utility from the tool folder with the /v switch and copies its
 * captured output into the diagnostic log.
 */
using System;
using System.IO;

namespace ImageDiags
{
    class SureStart : ToolBase
    {
        public SureStart() : base("SURESTART", "HP Sure Start Logs")
        {
            enabled = true;
            isHPSpecific = true;
        }

        public override void Run()
        {
            string cmd = Path.Combine(toolPath, "read-audit-log.exe");
            StringWriter sw = new StringWriter();
            // Any failure is discarded, so nothing is logged and exitCode stays unchanged.
            try
            {
                Util.ExecuteProcess(cmd, "/v", sw); // /v to turn on verbose
                Log.Write(sw.ToString());
            }
            catch (Exception) { }
        }
    }
}
