/*
 * Runs the HPIA executable in analysis mode and turns its output into archive files and report
 * tables. Run stops if an HPIA process is already running, and installs from the softpaq in
 * ToolPath when the executable is missing from its fixed folder. It then calls RunHPIA, adds the
 * files from the HPIA output folder to Archive and calls ParseHPIAReport. That method loads the
 * XML report named after the WMI product name and writes one table per component type from
 * RecommendationInfoObject instances. Failures go into errorMessage and exitCode or into Log.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System;
using System.Xml.Linq;
using System.Linq;
using System.Xml.XPath;

namespace ImageDiags
{
    class HPIA : ToolBase
    {
        public enum RunResult
        {
            Exception = 0,
            NewVersionDownloaded = 1,
            NoCSV = 2,
            Success = 3,
        }

        /// <summary>
        /// Every property defaults to a single space, so a field that is never set stays " " rather
        /// than null.
        /// </summary>
        public class RecommendationInfoObject : CollectionObjectBase
        {
            public string TargetComponent { get; set; } = " ";
            public string LocalVersion { get; set; } = " ";
            public string LatestVersion { get; set; } = " ";
            public string Comments { get; set; } = " ";
            public string Softpaq { get; set; } = " ";
            public string Url { get; set; } = " ";
            public string ReleaseNotesUrl { get; set; } = " ";
            public string CvaUrl { get; set; } = " ";
        }

        public static System.Version CURRENT_HPIA_VERSION = new System.Version("5.1.2.19143");
        public static string HPIA_EXE = "HPImageAssistant.exe";
        public static string HPIA_SOFTPAQ = "sp121443";
        public static string HPIA_SOFTPAQ_EXE = "hp-hpia-5.1.2.exe";
        /// <summary>
        /// Set by Run to the name, without extension, of an htm file in the HPIA output folder.
        /// </summary>
        public static string HTML_LOGNAME { get; set; }
        private static int ERROR_SUCCESS = 0;

        /// <summary>
        /// Maps RunHPIA's non-zero exit codes to log messages. A code missing from this table falls
        /// back to a generic message.
        /// </summary>
        static Dictionary<int, string> ErrorCodes = new Dictionary<int, string>()
        {
            {1, "HPIA RunError Exitcode: Not Found." },
            {2, "HPIA RunError Exitcode: Exception Occurred." },
            {3, "HPIA RunError Exitcode: Invalid Company." },
            {4, "HPIA RunError Exitcode: Authenticode Failed." },
            {5, "HPIA RunError Exitcode: Certificate Chain Failed."},
            {0x1000, "HPIA RunError Exitcode: Unsupported Platform." },
            {0x1001, "HPIA RunError Exitcode: Invalid Parameter." },
            {0x1002, "HPIA RunError Exitcode: No Internet Connection." },
            {0x1003, "HPIA RunError Exitcode: Invalid Softpaq number in SPList file." },
            {0x1004, "HPIA RunError Exitcode: Download Softpaq My Product List is empty, so no data was processed"},
            {0x2000, "HPIA RunError Exitcode: Failed Operation." },
            {0x2001, "HPIA RunError Exitcode: Failed Image Capture." },
            {0x2002, "HPIA RunError Exitcode: Failed to create Output Folder." },
            {0x2003, "HPIA RunError Exitcode: Failed to create Download Folder." },
            {0x2004, "HPIA RunError Exitcode: Failed to download supported platform list." },
            {0x2005, "HPIA RunError Exitcode: Failed to download KB." },
            {0x2006, "HPIA RunError Exitcode: Failed to create extract folder." },
            {0x2007, "HPIA RunError Exitcode: Failed to download softpaq." },
            {0x2008, "HPIA RunError Exitcode: Failed to extract softpaq." },
            {0x3000, "HPIA RunError Exitcode: Target file open failed."},
            {0x3001, "HPIA RunError Exitcode: Target file invalid."},
            {0x4000, "HPIA RunError Exitcode: Reference file open failed."},
            {0x4001, "HPIA RunError Exitcode: Reference file invalid."},
            {0x4002, "HPIA RunError Exitcode: Unsupported Win10 release on this platform. Is this a long term service branch?"},
            {0x100, "HPIA RunError Exitcode: Analysis No Recommendations." },
            {0x101, "HPIA RunError Exitcode: Analysis No Recommendations selected." },
            {0xBCA, "HPIA RunError Exitcode: All Softpaqs installed successfully, and at least one requires a reboot."},
            {0xBD4, "HPIA RunError Exitcode: One or more softpaq installations failed."},
            {0x31D30, "HPIA RunError Exitcode: OS Migration OS Architecture Not Supported."}
        };


        /// <summary>
        /// Names RecommendationInfoObject's properties in declaration order. It is passed to
        /// Util.WriteCollectionToTable as that method's field list.
        /// </summary>
        string[] tableFields = { "TargetComponent", "LocalVersion", "LatestVersion", "Comments", "Softpaq", "Url", "ReleaseNotesUrl", "CvaUrl"};

        public HPIA() : base("HPIA", "HP Image Assistant", ToolPriority.MinimumRecommended)
        {
            enabled = true;
            description = "Collects softpaq and driver information using HPIA (HP Image Assistant)";
            estimatedTimeRequired = 132;
            isHPSpecific = true;
        }

        public override void Run()
        {
            try
            {
                // The process name has no ".exe" and matches HPIA_EXE without its extension.
                Process[] procs = Process.GetProcessesByName("HPImageAssistant");
                if (procs.Length > 0)
                {
                    errorMessage = "An instance of HPIA is already running. Please close HPIA before running ImageDiags.";
                    exitCode = 1;

                    Log.Write(errorMessage);
                    return;
                }

                // Install runs only when the executable is missing at this path. RunHPIA is then
                // given this same path.
                string installationLocation = $@"C:\SWSetup\{HPIA_SOFTPAQ}\{HPIA_EXE}";

                if (!File.Exists(installationLocation))
                {
                    string softpaqExe = Path.Combine(ToolPath, HPIA_SOFTPAQ_EXE);
                    Install(softpaqExe);
                }

                RunHPIA(installationLocation);

                // The HPIA folder beside the executable is where RunHPIA looks for its log.
                // Directory.GetFiles without an option lists only the top level.
                string[] files = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(installationLocation), "HPIA"), "*.*");
                foreach (string file in files)
                {
                    // Any path containing "htm" matches, so .htm and .html both count. If several
                    // match, the last one listed wins.
                    if (file.Contains("htm"))
                        HTML_LOGNAME = Path.GetFileNameWithoutExtension(file);

                    // Only the file name is compared, so every other file in the folder is
                    // archived under commandName.
                    if (!Path.GetFileName(file).Equals(HPIA_SOFTPAQ_EXE))
                        Archive.AddFile(file, commandName);
                }

                // Parsing comes after archiving, so the files are archived even if the report
                // cannot be parsed.
                ParseHPIAReport();
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                exitCode = 1;

                Log.Write("Exception running HP Image Assistant.");
                Log.Write(e);
            }
        }

        /// <summary>
        /// Exit codes 0 and 12 both count as success. Any other code is logged and returns false,
        /// and so does an exception.
        /// </summary>
        bool Install(string softpaqExe)
        {
            Process installHPIA = new Process();

            try
            {
                installHPIA.StartInfo.FileName = softpaqExe;
                installHPIA.StartInfo.Arguments = "/s /e \"cmd.exe\" -a /c exit /b 0";
                installHPIA.StartInfo.UseShellExecute = false;
                installHPIA.StartInfo.CreateNoWindow = false;

                Console.WriteLine(" Installing HP ImageAssistant, please wait... ");

                installHPIA.Start();

                installHPIA.WaitForExit();

                if (installHPIA.ExitCode != ERROR_SUCCESS && installHPIA.ExitCode != 12)
                {
                    Log.Write(" Error running installing HP ImageAssistant. Return code: {0}", installHPIA.ExitCode);
                    return false;
                }


                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Exception installing HP Image Assistant.");
                Log.Write(ex.Message);
            }
            return false;
        }


        /// <summary>
        /// Runs a list-only analysis and stores the process exit code in exitCode. Success depends
        /// on the log file existing, so a non-zero exit with the log present still returns Success.
        /// </summary>
        public RunResult RunHPIA(string installationLocation)
        {
            Console.WriteLine(" HP Image Assistant Analyzing image, please wait... ");

            Process runHPIA = new Process();

            try
            {
                   runHPIA.StartInfo.UseShellExecute = false;
                   runHPIA.StartInfo.FileName = installationLocation;
                   // The report and log folders are given as the relative name HPIA. The log check
                   // below and Run's file listing look in HPIA beside the executable.
                   runHPIA.StartInfo.Arguments = string.Format($"/Operation:Analyze /category:all /selection:all /Action:List /Silent /ReportFolder:HPIA /Log /LogFolder:HPIA /Debug");
                   runHPIA.StartInfo.CreateNoWindow = true;

                   runHPIA.Start();

                   runHPIA.WaitForInputIdle();

                   runHPIA.WaitForExit();

                   exitCode = runHPIA.ExitCode;

                   if (exitCode != 0)
                   {
                       try
                       {
                           // The Dictionary indexer throws KeyNotFoundException for an unlisted
                           // code, and the catch below logs the generic message.
                           Log.Write(ErrorCodes[runHPIA.ExitCode]);
                       } catch
                       {
                            Log.Write("An unspecified error occured.");
                       }

                   }
               
                string logfile = Path.Combine(Path.Combine(Path.GetDirectoryName(installationLocation), "HPIA"), "HP Image Assistant.log");
                if (!File.Exists(logfile))
                {
                    // Overwrites the process exit code with 5.
                    exitCode = 5;
                    Log.Write(" Error running installing HP ImageAssistant. HPIA logfile \"{0}\" was not found.", logfile);
                    return RunResult.Exception;
                }


                return RunResult.Success;
            }
            catch (Exception e)
            {
                Log.Write("Exception running HP Image Assistant.");
                Log.Write(e);

                return RunResult.Exception;
            }
        }

        void ParseHPIAReport()
        {
            // The report file is the product Name returned by WMI plus ".xml", inside the HPIA
            // output folder.
            string inputPath = $@"C:\SWSetup\{HPIA_SOFTPAQ}\HPIA\{Util.QueryWMISingleValue(@"root\CIMV2", "SELECT Name FROM Win32_ComputerSystemProduct")}.xml";

            if (!File.Exists(inputPath))
            {
                // A missing report returns silently, and no recommendation tables are written.
                return;
            }
            
            try
            {
                XElement report = XElement.Load(inputPath);
            Dictionary<string, CollectionObjectBase> recommendations = new Dictionary<string, CollectionObjectBase>();

            // Create the HPIA Recommended Objects
            string[] componentTypes = { "Drivers", "BIOS", "Accessories" };
            for (int i = 0; i < componentTypes.Length; i++)
            {
                string componentType = componentTypes[i];

                // Takes the child element named componentType from each Recommendations element.
                // The Recommendation descendants of these children are enumerated below.
                var filteredReport = from category in report.Descendants("Recommendations")
                                     select category.Element(componentType);


                // Each recommendation has its own key, as two can share a TargetComponent; the
                // table is ordered by TargetComponent.
                foreach (var element in filteredReport.Descendants("Recommendation"))
                {
                    var obj = CreateRecommendationObject(element);
                    recommendations.Add(recommendations.Count.ToString(), obj);
                }

                Util.WriteCollectionToTable(recommendations, tableFields, "HPIA Recommended " + componentType, false, "TargetComponent");
                // Clearing keeps the next type's table free of earlier records and restarts the
                // keys at "0".
                recommendations.Clear();
            }
        }
        catch(Exception e)
        {
            Log.Write(e);
        }

    }

    /// <summary>
    /// Uses the explicit string conversion of XElement, which gives null for a missing element, so
    /// each missing simple element becomes "not found".
    /// </summary>
    private RecommendationInfoObject CreateRecommendationObject(XElement rec)
    {
        
        RecommendationInfoObject obj = new RecommendationInfoObject();
            try
            {
                obj.TargetComponent = (string)rec.Element("TargetComponent") ?? "not found";
                obj.LocalVersion = (string)rec.Element("TargetVersion") ?? "not found";
                obj.LatestVersion = (string)rec.Element("ReferenceVersion") ?? "not found";
                obj.Comments = (string)rec.Element("Comments") ?? "not found";
                // If Solution or Softpaq is absent, the chained Element call throws
                // NullReferenceException. The empty catch then returns the object with the fields
                // set so far, and the rest stay " ".
                obj.Softpaq = (string)rec.Element("Solution").Element("Softpaq").Element("Id") ?? "not found";

                string Url = (string)rec.Element("Solution").Element("Softpaq").Element("Url") ?? "not found";
                string RelNotesUrl = (string)rec.Element("Solution").Element("Softpaq").Element("ReleaseNotesUrl") ?? "not found";
                string CvaUrl = (string)rec.Element("Solution").Element("Softpaq").Element("CvaUrl") ?? "not found";
                obj.Url = Url == "not found" ? Url : $"https://{Url}";
                obj.ReleaseNotesUrl = RelNotesUrl == "not found" ? RelNotesUrl : $"https://{RelNotesUrl}";
                obj.CvaUrl = CvaUrl == "not found" ? CvaUrl : $"https://{CvaUrl}";
            } catch(Exception)
            {

            }
        
            return obj;
        }
    }
}
