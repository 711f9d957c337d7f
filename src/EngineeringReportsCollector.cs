using System;
using System.Collections.Generic;
using System.IO;

namespace ImageDiags
{
    /// <summary>
    /// Copies the engineering and factory log files into the archive under System Logs.
    /// </summary>
    public class EngineeringReportsCollector : ToolBase
    {
        /// <summary>
        /// A file to collect and the System Logs folder it is archived in.
        /// </summary>
        public class EngineeringReport
        {
            public EngineeringReport(string fromPath, string category)
            {
                FromPath = Environment.ExpandEnvironmentVariables(fromPath);
                Category = category;
            }

            public string FromPath { get; private set; }

            public string Category { get; private set; }
        }

        /// <summary>
        /// The logs the other tools name. Files under C:\System.sav\logs go to PreinstallLogs,
        /// the other factory files to Preinstall, as the IMAGE tool's annotations expect.
        /// </summary>
        private static readonly EngineeringReport[] engineeringReports =
        {
            new EngineeringReport(@"C:\System.sav\logs\install_fpp.log", "PreinstallLogs"),
            new EngineeringReport(@"C:\SYSTEM.SAV\info.bom", "Preinstall"),
            new EngineeringReport(@"C:\SYSTEM.SAV\CTO.TXT", "Preinstall"),
            new EngineeringReport(@"C:\SYSTEM.SAV\CTOHW.TXT", "Preinstall"),
            new EngineeringReport(@"C:\SYSTEM.SAV\cpqdl.ini", "Preinstall"),
            new EngineeringReport(@"%windir%\logs\cbs\cbs.log", "CBS"),
            new EngineeringReport(@"%SystemRoot%\System32\winevt\Logs\System.evtx", "EventLogs"),
            new EngineeringReport(@"%SystemRoot%\System32\winevt\Logs\Application.evtx", "EventLogs"),
        };

        public EngineeringReportsCollector() : base("LOGS", "System Logs")
        {
            enabled = true;
            description = "Collects engineering and factory log files into the System Logs folder of the archive.";
        }

        public static IEnumerable<EngineeringReport> GetEngineeringReportsCollectionTable()
        {
            return engineeringReports;
        }

        public override void Run()
        {
            foreach (EngineeringReport report in engineeringReports)
            {
                try
                {
                    if (File.Exists(report.FromPath))
                    {
                        Archive.AddFile(report.FromPath, @"System Logs\" + report.Category);
                        Log.Write("Collected {0}", report.FromPath);
                    }
                    else
                        Log.Write("{0} was not found.", report.FromPath);
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            }
        }
    }
}
