/*
 * Lists installed Windows quick-fix updates by running wmic with the QFE alias and every field in
 * table form, then writes that output to the log.
 */
using System.IO;

using Microsoft.Win32;

namespace ImageDiags
{
    /// <summary>
    /// This class collects the Microsoft Quick Fix Engineering data on
    /// the machine.
    /// </summary>
    public class QFE : ToolBase
    {
        public QFE()
            :
            base("QFE", "MS QFEs Installed",ToolPriority.MinimumRecommended)
        {
            enabled = true;
            description = "Collects Microsoft engineering quick fix information using the WMI provider Win32_QuickFixEngineering";
        }

        public override void Run()
        {
            WMIC wmic = new WMIC();
            wmic.Path = "QFE";
            wmic.UseAlias = true;
            wmic.Fields = "/ALL";             
            wmic.Format = WMICFormat.TABLE;
            wmic.Run();
            // If wmic times out, Results keeps its empty default, so an empty string is logged.
            Log.Write(wmic.Results);
        }
    }
}
