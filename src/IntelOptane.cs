/*
 * Runs rstcli64.exe from the tool folder with status and info arguments, captures its output in a
 * StringWriter and writes that text to Log. Any exception is logged instead.
 */
using System;
using System.IO;

namespace ImageDiags
{
    class IntelOptane : ToolBase
    {
        public IntelOptane() : base("OPTANE", "Intel Optane Status")
        {
            enabled = true;
        }

        public override void Run()
        {
            try
            {
                TextWriter sw = new StringWriter();
                Util.ExecuteProcess(Path.Combine(toolPath, "rstcli64.exe"), "-OptaneMemory -status -info", sw);
                Log.Write(sw.ToString());
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }
    }
}
