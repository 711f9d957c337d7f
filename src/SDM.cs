/*
 * Produces a report of installed software packages and drivers by running the SDM program and
 * archiving its CSV report. Run skips itself when the collection is not full and the tool
 * ToolsCollection returns for "HPIA" is enabled and ended with exit code 0. Otherwise it finds the
 * program through the registry. If it is absent, the program is installed silently from setup.msi
 * under toolPath and looked up again. A run that reports a newly downloaded version is repeated
 * once. Only a Success result leads to base.Run and ReadSDMReport, which archives and logs the
 * CSV.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.IO.Compression;


namespace ImageDiags
{
    public class SDM : ToolBase
    {
        /// <summary>
        /// Exit code treated as success both for msiexec and for the other tool checked in Run.
        /// </summary>
        private const int ERROR_SUCCESS = 0;
        private const string SOFTPAQ_FILENAME = "sp35546.exe";

        /// <summary>
        /// Outcome of one RunSDM call, decided from which files exist after the program ends.
        /// </summary>
        private enum RunResult
        {
            Exception,
            NewVersionDownloaded,
            NoCSV,
            Success
        };

        public SDM() : base("SDM", "Softpaq Download Manager", ToolPriority.MinimumRecommended)
        {
            enabled = true;
            description = "Collects softpaq and driver information using HP SDM (Softpaq Download Manager)";

            estimatedTimeRequired = 80;
            isHPSpecific = true;
        }

        public override void Run()
        {
            try
            {
                // When the full collection is requested, this tool always runs, even if the other
                // tool succeeded.
                if (!ToolsCollection.FullCollection)
                {
                    if (ToolsCollection.GetTool("HPIA").Enabled && ToolsCollection.GetTool("HPIA").ExitCode == ERROR_SUCCESS)
                    {
                        Log.Write("HPIA was run successfully. SDM will be skipped.");
                        return;
                    }
                }


                string exePath = string.Empty;
                // After a successful install the registry is checked again, because the executable
                // path comes only from the MainExe value.
                if (!IsSDMInstalled(out exePath))
                {
                    if (!InstallSDM())
                    {
                        Log.Write("Error installing SDM. Try installing manually first.");
                        return;
                    }

                    if (!IsSDMInstalled(out exePath))
                    {
                        Log.Write("Error installing SDM. Try installing manually first.");
                        return;
                    }
                }

                RunResult sdmResult = RunSDM(exePath);
                if (sdmResult == RunResult.Exception)
                {
                    Log.Write("Error running SoftPaqDownloadManager");
                    return;
                }
                else if (sdmResult == RunResult.NewVersionDownloaded)
                {
                    // New version was downloaded... running again
                    sdmResult = RunSDM(exePath);
                    // A second NewVersionDownloaded is treated as an error, so the program runs at
                    // most twice.
                    if (sdmResult == RunResult.Exception)
                    {
                        Log.Write("Error running SoftPaqDownloadManager");
                    }
                    else if (sdmResult == RunResult.NewVersionDownloaded)
                    {
                        Log.Write("SDM reports new version downloaded twice. Error running SoftPaqDownloadManager");
                    }
                    else if (sdmResult == RunResult.NoCSV)
                    {
                        Log.Write("Likely network error running SoftPaqDownloadManager. CSV is missing");
                    }
                    else if (sdmResult == RunResult.Success)
                    {
                        // The success message goes to the console, while the failure messages go
                        // to the log.
                        Console.Write("Run SDM successful");
                        base.Run();
                        ReadSDMReport();
                    }
                }
                else if (sdmResult == RunResult.NoCSV)
                {
                    Log.Write("Likely network error running SoftPaqDownloadManager. CSV is missing");
                }
                else if (sdmResult == RunResult.Success)
                {
                    Console.Write("Run SDM successful");
                    base.Run();
                    ReadSDMReport();
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }

        /// <summary>
        /// Looks for the install key under four HKLM paths in order: the native and Wow6432Node
        /// forms of two company folder names. It stops at the first key found. The key's MainExe
        /// value is returned through exePath, and the method returns true only when that file
        /// exists. A missing MainExe value gives null, which File.Exists reports as absent. An
        /// exception, including a value that is not a string, gives false.
        /// </summary>
        private bool IsSDMInstalled(out string exePath)
        {
            exePath = string.Empty;
            try
            {
                string key = @"SOFTWARE\Hewlett-Packard Company\HP SoftPaq Download Manager";
                RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key);
                if (subKey == null)
                {
                    // If HP SoftPaq Download Manager is not found on x86_x64 then try Wow6432Node (x86 key location on x64 systems).
                    key = @"SOFTWARE\Wow6432Node\Hewlett-Packard Company\HP SoftPaq Download Manager";
                    subKey = Registry.LocalMachine.OpenSubKey(key);
                    if (subKey == null)
                    {
                        key = @"SOFTWARE\HP Company\HP SoftPaq Download Manager";
                        subKey = Registry.LocalMachine.OpenSubKey(key);
                        if (subKey == null)
                        {
                            // If HP SoftPaq Download Manager is not found on Wow6432Node (x64 systems).
                            key = @"SOFTWARE\Wow6432Node\HP Company\HP SoftPaq Download Manager";
                            subKey = Registry.LocalMachine.OpenSubKey(key);
                            if (subKey == null)
                            {
                                //if none of the above keys are in the registry then we assume SDM is not installed.
                                Log.Write("SDM install key not found. SDM is not currently installed.");
                                return false;
                            }
                        }
                    }
                }
                
                exePath = (string)subKey.GetValue("MainExe");
                subKey.Close();

                if (File.Exists(exePath))
                {
                    return true;
                }
                else
                {
                    Log.Write(@"SDM exe not found at ""{0}"".", exePath);
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Write("Exception checking for SDM installation. Msg:{0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs msiexec with /i on setup.msi from toolPath and /qn for no user interface. It waits
        /// without a timeout and treats any exit code other than 0 as failure.
        /// </summary>
        private bool InstallSDM()
        {
            Process p = new Process();
            try
            {
                p.StartInfo.FileName = "msiexec.exe";
                p.StartInfo.Arguments = string.Format(@"/i ""{0}"" /qn", Path.Combine(toolPath, "setup.msi"));
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                Log.Write("Installing HP Softpaq Download Manager, please wait... ");
                p.Start();
                p.WaitForExit();

                if (p.ExitCode != ERROR_SUCCESS)
                {
                    Log.Write("Error running msiexec.exe to install SDM. msiexec.exe return code {0}", p.ExitCode);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Write("Exception extracting and running SoftPaq. Msg:{0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns RunResult.Exception on an exception.
        /// </summary>
        /// <param name="installationLocation"></param>
        private RunResult RunSDM(string installationLocation)
        {
            Console.WriteLine("Analyzing Installed SoftPaqs, please wait... ");
            // If the report file already exist, delete it
            string sMachineProfilePath = SDMReportPath;
            string softpaqReportPath = "C:\\ProgramData\\HP\\HP SoftPaq Download Manager\\SoftPaqReport.csv";

            try
            {
                // The old reports are deleted first so that their existence afterwards reflects
                // only this run.
                if (File.Exists(sMachineProfilePath)) File.Delete(sMachineProfilePath);
                if (File.Exists(softpaqReportPath)) File.Delete(softpaqReportPath);
                Process p = new Process();
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = installationLocation;

                //we are trying to force SDM to use http the default is ftp first
                if (!Util.IsFTPAvailable())
                {
                    // /FORCEHTTP is added only when Util.IsFTPAvailable returns false.
                    p.StartInfo.Arguments = "/AUTOREPORT /RUNHIDDEN /FORCEHTTP";
                }
                else
                {
                    p.StartInfo.Arguments = "/AUTOREPORT /RUNHIDDEN";
                }

                p.StartInfo.CreateNoWindow = true;
                
                p.Start();
                // WaitForInputIdle waits for the program to reach an idle message loop before the
                // wait for exit. It throws for a process without a graphical interface, which ends
                // here as RunResult.Exception.
                p.WaitForInputIdle();
                p.WaitForExit();

                // An update file in the program's data folder means the run fetched a new version,
                // so Run tries once more.
                if (File.Exists("C:\\ProgramData\\HP\\HP SoftPaq Download Manager\\sp35546.exe")) return RunResult.NewVersionDownloaded;
                // SoftPaqReport.csv decides success, while ReadSDMReport later reads
                // InstalledStatus.csv from SDMReportPath.
                if (!File.Exists(softpaqReportPath)) return RunResult.NoCSV;

                return RunResult.Success;
            }
            catch (Exception e)
            {
                Log.Write("Exception running SDM. Msg:{0}", e.Message);
                return RunResult.Exception;
            }
        }
        
        /// <summary>
        /// InstalledStatus.csv in the Temp folder under the USERPROFILE folder. RunSDM deletes it
        /// before a run, and ReadSDMReport reads it after.
        /// </summary>
        private string SDMReportPath
        {
            get
            {
                return Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), @"AppData\Local\Temp\InstalledStatus.csv");
            }
        }

        private void ReadSDMReport()
        {
            string sdmReportPath = SDMReportPath;

            // A missing report is logged, and nothing is archived or converted.
            if (File.Exists(sdmReportPath))
                Archive.AddFile(sdmReportPath, CommandName);
            else
            {
                Log.Write("File not found: {0}", sdmReportPath);
                return;
            }
            
            // Util.CSVToFixedWidthText turns the CSV into column-aligned text for the log.
            Log.Write(Util.CSVToFixedWidthText(sdmReportPath));
        }

        /// <summary>
        /// Add the letters "SP" to a softpaq number as they intended to do in the csv file, but failed.
        /// </summary>
        /// <param name="sLine">A line of text from the csv file. This string will be altered.</param>
        private void AddSpToSoftpaq(ref string sLine)
        {
            // LastIndexOf returns -1 when there is no comma, so index 0 puts "SP" at the start.
            // For "a,b,12345" the index is 4 and the result is "a,b,SP12345".
            int index = sLine.LastIndexOf(",") + 1;
            sLine = sLine.Insert(index, "SP");
        }
    }
}
