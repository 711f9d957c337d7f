/*
 * Queries WMI for video controllers and desktop monitors and formats each row as a block of
 * aligned name = value lines under its key. The whole text is built in memory and written to the
 * log in one call. Any exception during the queries or formatting ends the run: the text gathered
 * so far is dropped, the exception is logged instead, and the tool reports exit code 1 with the
 * exception's message.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ImageDiags
{
    /// <summary>
    /// Logs the display adapters and monitors reported by WMI.
    /// </summary>
    public class Display : ToolBase
    {
        public Display() : base("Display", "Display Information")
        {
            enabled = true;
            description = "Collects display adapter and monitor information using the Win32_VideoController & Win32_DesktopMonitor WMI classes.";
        }

        public override void Run()
        {
            try
            {
                StringWriter sw = new StringWriter();

                // Every property read below must be in this SELECT list, because the dictionary
                // indexer throws for a missing key, and that throw discards the whole report in
                // the catch.
                IDictionary<string, IDictionary<string, string>> adapters = Util.QueryWMITable_GenerateKey("root\\CIMV2", "SELECT Name,AdapterRAM,DriverVersion,DriverDate,VideoModeDescription,CurrentRefreshRate,PNPDeviceID FROM Win32_VideoController");
                sw.WriteLine("Display Adapters:");
                sw.WriteLine();
                // An empty result still prints the heading and a note, so the log shows that the
                // query ran.
                if (adapters.Count == 0)
                    sw.WriteLine("No display adapters found.");
                foreach (KeyValuePair<string, IDictionary<string, string>> kvp in adapters)
                {
                    IDictionary<string, string> adapter = kvp.Value;
                    sw.WriteLine("Adapter {0}:", kvp.Key);
                    sw.WriteLine(string.Format("Name           = {0}", adapter["Name"]));
                    // AdapterRAM arrives as text and goes through ConvertBytesToMB, so a value
                    // that isn't numeric is printed unchanged.
                    sw.WriteLine(string.Format("Adapter RAM    = {0} MB", ConvertBytesToMB(adapter["AdapterRAM"])));
                    sw.WriteLine(string.Format("Driver Version = {0}", adapter["DriverVersion"]));
                    sw.WriteLine(string.Format("Driver Date    = {0}", adapter["DriverDate"]));
                    sw.WriteLine(string.Format("Video Mode     = {0}", adapter["VideoModeDescription"]));
                    sw.WriteLine(string.Format("Refresh Rate   = {0} Hz", adapter["CurrentRefreshRate"]));
                    sw.WriteLine(string.Format("PNP Device ID  = {0}", adapter["PNPDeviceID"]));
                    sw.WriteLine();
                }

                IDictionary<string, IDictionary<string, string>> monitors = Util.QueryWMITable_GenerateKey("root\\CIMV2", "SELECT Name,MonitorManufacturer,ScreenWidth,ScreenHeight,PNPDeviceID FROM Win32_DesktopMonitor");
                sw.WriteLine("Monitors:");
                sw.WriteLine();
                if (monitors.Count == 0)
                    sw.WriteLine("No monitors found.");
                foreach (KeyValuePair<string, IDictionary<string, string>> kvp in monitors)
                {
                    IDictionary<string, string> monitor = kvp.Value;
                    sw.WriteLine("Monitor {0}:", kvp.Key);
                    sw.WriteLine(string.Format("Name           = {0}", monitor["Name"]));
                    sw.WriteLine(string.Format("Manufacturer   = {0}", monitor["MonitorManufacturer"]));
                    // Width and height come from two separate columns and are joined here, e.g.
                    // 1920 and 1080 give "1920 x 1080".
                    sw.WriteLine(string.Format("Resolution     = {0} x {1}", monitor["ScreenWidth"], monitor["ScreenHeight"]));
                    sw.WriteLine(string.Format("PNP Device ID  = {0}", monitor["PNPDeviceID"]));
                    sw.WriteLine();
                }

                Log.Write(sw.ToString());
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                exitCode = 1;
                errorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Falls back to the raw value when it is not a number.
        /// </summary>
        private string ConvertBytesToMB(string bytes)
        {
            double value;
            // 1048576 is 1024 × 1024, so "2147483648" shows as 2048; the "0" format rounds to a
            // whole number, e.g. 1.5 MB prints as 2.
            return double.TryParse(bytes, out value) ? (value / 1048576).ToString("0") : bytes;
        }
    }
}
