/*
 * Runs winsat.exe through cmd.exe, choosing the prepop mode instead of formal when the battery
 * reports discharging. It then queries Win32_WinSAT through a WMIC helper and appends the scores
 * to the log as a table. Run sets arguments before calling the base Run and reads the scores only
 * afterwards.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace ImageDiags
{
    class WinSat: CommandLineExe
    {
        int batteryStatus = -1;
        public WinSat() : base("WinSAT", "Windows System Assessment Tool")
        {
            timeout = 300000;
            filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
            enabled = true;
            description = "Collects the results of WinSAT (Windows System Assessment Tool) using winsat.exe and the WMI provider Win32_WinSAT";
            estimatedTimeRequired = 100;
        }

        public override void Run()
        {
            // check battery status
            string result = Util.QueryWMISingleValue("root\\CIMV2", "SELECT BatteryStatus FROM Win32_Battery");
            // An empty result, as when no battery is reported, leaves batteryStatus at -1 and so
            // selects the formal assessment.
            if (result != string.Empty)
                batteryStatus = Convert.ToInt32(result);

            // if running on battery then use prepop to save battery
            if (batteryStatus == 1) // 1 = Battery discharging
                arguments = "/c winsat.exe prepop -v";
            else
                arguments = "/c winsat.exe formal -v";

            base.Run();
            GetWinSatScores();
        }

        private void GetWinSatScores()
        {
            // The WMIC query reuses the same timeout value as the assessment command.
            WMIC wmic = new WMIC(timeout);
            wmic.Path = "Win32_WinSAT";
            wmic.Fields = "CPUScore, D3DScore, DiskScore, GraphicsScore, MemoryScore, TimeTaken, WinSATAssessmentState, WinSPRLevel";
            wmic.Format = WMICFormat.TABLE;
            wmic.Run();
            Log.Write();
            Log.Write("WinSAT Performance Scores");
            Log.Write("-------------------------");
            Log.Write(wmic.Results);
        }
    }
}
