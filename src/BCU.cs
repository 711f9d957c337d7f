/*
 * Picks the BIOS configuration utility build that matches the OS architecture and runs it to dump
 * current settings into a log file in the tool folder. It then adds that file to the archive and
 * copies its text into the main log.
 */
using System;
using System.Configuration;
using System.IO;

namespace ImageDiags
{
    /// <summary>
    /// Runs BCU to collect the current BIOS settings.
    /// </summary>
    public class BCU : CommandLineExe
    {
        string resultsFilePath = string.Empty;
        string executionLogsFolder = string.Empty;

        public BCU()
            : base("BCU", "BIOS Configuration Utility", ToolPriority.MinimumRecommended)
        {
            timeout = 300000;
            enabled = true;
            description = "Runs BCU (HP BIOS Configuration Utility) to collect the current BIOS settings.";
            isHPSpecific = true;
        }
        public override void Run()
        {
            try
            {
                // The "64" check comes first. Text containing neither "64" nor "32" is logged and
                // thrown, the catch below logs the exception again, and no utility runs.
                string arch = Util.QueryWMISingleValue("root\\CIMV2", "SELECT OSArchitecture FROM Win32_OperatingSystem");
                if (arch.Contains("64"))
                    filePath = System.IO.Path.Combine(toolPath, "BiosConfigUtility64.exe");
                else if (arch.Contains("32"))
                    filePath = System.IO.Path.Combine(toolPath, "BiosConfigUtility.exe");
                else
                {
                    string errMsg = "OS Architecture could not be found.";
                    Log.Write("OS Architecture could not be found.");
                    throw new System.InvalidOperationException(errMsg);
                }
                                

                logFilePath = Path.Combine(toolPath, string.Format("{0}.log", commandName));
                useShellExecute = true;
                // The quotes around the output path keep a tool path that contains spaces as one
                // argument.
                arguments = string.Format(@"/get:""{0}""", logFilePath);

                base.Run();

                // If the utility produced no file, nothing is archived or copied, but the
                // completion line below is still written.
                if (File.Exists(logFilePath))
                {
                    Archive.AddFile(logFilePath, commandName);
                    
                    StringWriter sw = new StringWriter();
                    sw.Write(File.ReadAllText(logFilePath));
                    Log.Write(sw.ToString());
                }

                Log.Write("BCU Complete! See {0} in {1}\n", Path.GetFileName(logFilePath),  Path.GetFileName(FileLocations.ArchiveFilePath));
            }
            catch (Exception ex) { Log.Write(ex); }
        }
    }


}
