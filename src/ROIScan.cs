/*
 * Runs the inventory script through cscript with no visible window, waits for it to finish, then
 * adds its output to the result archive. The script is told to write its logs under toolPath. The
 * code archives every file directly inside the toolPath\ROIScan folder and an XML file named after
 * the machine. It logs a line for each of the two that is missing. Any exception is logged and
 * ends the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace ImageDiags
{
    class ROIScan : ToolBase
    {
        /// <summary>
        /// For a machine named PC01 this is "PC01_ROIScan", and Run adds ".xml" to get the file it
        /// archives.
        /// </summary>
        private string RAW_FILENAME = string.Format("{0}_ROIScan", Environment.MachineName);
        private const string ROI_FILENAME = "ROIScan.vbs";
        private const string CSCRIPT_FILENAME = "cscript.exe";

        public ROIScan()
            : base("ROIScan", "Robust Office Inventory Scan")
        {
            description = "Performs Microsoft ROIScan (Robust Office Inventory Scan) using ROIScan.vbs";

            estimatedTimeRequired = 60;
        }

        public override void Run()
        {
            try
            {
                
                string roiScanPath = Path.Combine(toolPath, ROI_FILENAME);

                string logPath = string.Format("{0}\\ROIScan", toolPath);
                string rawFilePath = string.Format("{0}.xml", Path.Combine(toolPath, RAW_FILENAME));
                

                ProcessStartInfo procInfo = new ProcessStartInfo();
                // No folder is given, so the usual executable search decides which cscript runs.
                procInfo.FileName = CSCRIPT_FILENAME;
                procInfo.UseShellExecute = false;
                procInfo.CreateNoWindow = true;
                procInfo.WindowStyle = ProcessWindowStyle.Hidden;
                procInfo.RedirectStandardOutput = false;
                procInfo.Arguments = string.Format("\"{0}\" /Full /LogVerbose /Quiet /Logfolder \"{1}\"", roiScanPath, toolPath);

                Process p = new Process();
                p.StartInfo = procInfo;
                p.Start();
                // WaitForExit has no timeout, so Run blocks until the script ends.
                p.WaitForExit();

                if (Directory.Exists(logPath))
                {                    
                    // EnumerateFiles looks only at the top level of the folder, so files in
                    // subfolders are not archived.
                    foreach (string filePath in Directory.EnumerateFiles(logPath))
                    {
                        Archive.AddFile(filePath, commandName);
                    }
                }
                else
                {
                    Log.Write("Logs directory not found: {0}", logPath);
                }

                if (File.Exists(rawFilePath))
                {
                    Archive.AddFile(rawFilePath, commandName);
                }
                else
                {
                    Log.Write(".xml file not found: {0}", rawFilePath);
                }

            }
            catch (Exception e)
            {
                Log.Write(e);
            }
           
        }

       
    }
}
