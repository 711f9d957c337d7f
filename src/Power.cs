/*
 * Collects power and battery diagnostics for the log and the result archive. Run first asks WMI
 * whether a battery exists. Only then does it add a battery section, an optional vendor battery
 * test, a table of battery properties and a PowerCfg battery report file. RunPowerCfg then runs a
 * fixed series of PowerCfg commands whether or not a battery was found. It copies their console
 * output into one text block and archives the HTML and CSV reports they write under toolPath. An
 * exception that reaches Run's catch is logged and ends the remaining steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ImageDiags
{
    class Power : ToolBase
    {
        /// <summary>
        /// The subheading list starts empty because the AddSubheading calls made during Run fill it
        /// in the order the sections are produced.
        /// </summary>
        public Power() : base("Power", "Power Info")
        {
            enabled = true;
            Subheadings = new List<string>();
            estimatedTimeRequired = 100;
        }

        public override void Run()
        {
            // A full path under the system folder is built, so the executable is not looked up
            // through the search path.
            string powercfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "powercfg.exe");

            try
            {
                //---[Query Battery Status Information]----------------------------------
                string batteryStatusValue = GetWMIBatteryStatus();
                // A null query result would throw inside BatteryFound, and the catch below would
                // then skip RunPowerCfg as well.
                if (BatteryFound(batteryStatusValue))
                {
                    AddSubheading("[Battery]");
                    Log.Write("[Battery]");

                    // The vendor battery test runs only when this config setting is true. Its
                    // files are extracted before the test and removed with Cleanup after its text
                    // is logged.
                    if (Util.GetBoolConfigSetting("IS_HP_COMPUTER"))
                    {
                        BatteryTest batteryTest = new BatteryTest();
                        batteryTest.ExtractFiles();

                        AddSubheading("[HP Battery Test Results]");
                        Log.Write(batteryTest.RunHPBatteryTest());
                        batteryTest.Cleanup();
                    }
                    // GetWMIBatteryInfo catches its own exceptions, so a WMI failure shows up as
                    // text in the log rather than aborting the PowerCfg steps.
                    Log.Write(GetWMIBatteryInfo());


                    Log.Write("[PowerCfg - Battery Report]");

                    // PowerCfg - Battery report (battery-report.html)
                    CommandLineExe powerBatteryReport = new CommandLineExe("PowerCfg", "PowerCfg Battery Report");
                    powerBatteryReport.FilePath = powercfgPath;
                    string batteryReportPath = Path.Combine(toolPath, "battery-report.html");
                    // No console capture is set because the report goes to the file named after
                    // /OUTPUT, and only that file is kept.
                    powerBatteryReport.OutputTextWriter = null;
                    powerBatteryReport.DisplayName = "PowerCfg - Battery Report (battery-report.html)";
                    powerBatteryReport.Arguments = string.Format("-BATTERYREPORT /OUTPUT \"{0}\"", batteryReportPath);
                    // Given as 60 * 1000, the same form as the 10 * 1000 and 120 * 1000 timeouts
                    // in RunPowerCfg.
                    powerBatteryReport.Timeout = 60 * 1000;
                    powerBatteryReport.Run();
                    // The report is archived only if PowerCfg actually created it. A failed or
                    // timed-out run leaves nothing to add, and the annotation is written only when
                    // the file exists.
                    if (File.Exists(batteryReportPath))
                    {
                        Archive.AddFile(batteryReportPath, commandName);
                        // The annotation uses the path inside the archive,
                        // POWER\battery-report.html, not the local toolPath location.
                        Log.Write(Util.CreateRelatedFileAnnotation(@"POWER\battery-report.html"));
                    }
                }
                else
                {
                    // Without a battery no battery subheading is added, and the code goes straight
                    // on to RunPowerCfg.
                    Log.Write("No battery found");
                }



                Log.Write(RunPowerCfg());

            }
            catch (Exception e)
            {
                Log.Write(e);
            }

        }

        /// <summary>
        /// Runs a list-format WMI query for just the BatteryStatus property of Win32_Battery and
        /// returns the raw text. BatteryFound only inspects that text for the property name.
        /// </summary>
        private string GetWMIBatteryStatus()
        {
            WMIC wmicBatteryStatus = new WMIC();
            wmicBatteryStatus.Path = "Win32_Battery";
            wmicBatteryStatus.Fields = "BatteryStatus";
            wmicBatteryStatus.Format = WMICFormat.LIST;
            wmicBatteryStatus.Run();

            return wmicBatteryStatus.Results;
        }

        private bool BatteryFound(string batteryStatusResults)
        {
            // Presence is decided by text alone: the property name anywhere in the output,
            // compared in lower case, counts as a battery whatever its value.
            return batteryStatusResults.ToLower().Contains("batterystatus");
        }

        /// <summary>
        /// Builds a fixed-width table of Win32_Battery properties with one separate WMI query per
        /// property. Each row is the name padded on the right to 30 characters, then "= " and the
        /// value. For example, "Availability" (12 characters) is followed by 18 spaces. If a query
        /// throws, the rows already written stay and the exception text is appended, so the caller
        /// always gets a string.
        /// </summary>
        private string GetWMIBatteryInfo()
        {
            StringWriter sw = new StringWriter();
            try
            {
                // The subheading is registered before any query runs, so it appears even when the
                // first query throws.
                AddSubheading("[WMI Battery Info]");
                // WriteLine adds its own line end after the embedded "\n", so a blank line follows
                // the header.
                sw.WriteLine("[WMI Battery Info]\n");
                sw.WriteLine(string.Format("{0,-30}= {1}", "Availability", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT Availability FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "BatteryRechargeTime", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT BatteryRechargeTime FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "BatteryStatus", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT BatteryStatus FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "Caption", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT Caption FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "Chemistry", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT Chemistry FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "ConfigManagerErrorCode", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT ConfigManagerErrorCode FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "CreationClassName", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT CreationClassName FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "Description", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT Description FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "DesignCapacity", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT DesignCapacity FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "DesignVoltage", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT DesignVoltage FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "DeviceID", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT DeviceID FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "ErrorCleared", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT ErrorCleared FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "ErrorDescription", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT ErrorDescription FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "EstimatedChargeRemaining", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT EstimatedChargeRemaining FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "EstimatedRunTime", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT EstimatedRunTime FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "ExpectedBatteryLife", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT ExpectedBatteryLife FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "ExpectedLife", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT ExpectedLife FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "FullChargeCapacity", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT FullChargeCapacity FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "InstallDate", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT InstallDate FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "LastErrorCode", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT LastErrorCode FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "MaxRechargeTime", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT MaxRechargeTime FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "Name", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT Name FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "PNPDeviceID", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT PNPDeviceID FROM Win32_Battery")));
                sw.WriteLine(string.Format("{0,-30}= {1}", "PowerManagementCapabilities", Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT PowerManagementCapabilities FROM Win32_Battery")));
                // The trailing blank line separates this table from the next log entry.
                sw.WriteLine();

            }
            catch (Exception e)
            {
                sw.WriteLine(e);
            }

            return sw.ToString();
        }

        /// <summary>
        /// Runs PowerCfg commands in a fixed order and returns their captured console output as one
        /// text block, with a header line before each titled section. The first three commands use
        /// fresh CommandLineExe objects. From the scheme contents query on, one object is reused,
        /// so FilePath and any Timeout not set again carry over from the previous command. Report
        /// files are archived only when they exist after the run. An exception stops the sequence,
        /// and the text gathered so far plus the exception is returned.
        /// </summary>
        public string RunPowerCfg()
        {
            StringWriter sw = new StringWriter();
            try
            {
                AddSubheading("[PowerCfg - List Available Sleep States]");
                sw.WriteLine("[PowerCfg - List Available Sleep States]");

                // PowerCfg - List Avialable sleep states
                CommandLineExe powerAvailSleepStates = new CommandLineExe("PowerCfg", "PowerCfg - List Available Sleep States");
                // A fresh StringWriter per command keeps each section's captured text separate;
                // ToString after Run reads what that command printed.
                powerAvailSleepStates.OutputTextWriter = new StringWriter();
                powerAvailSleepStates.FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "powercfg.exe");
                powerAvailSleepStates.Arguments = "/A";
                // Each of the first commands gets 10 * 1000, a sixth of the battery report's 60 *
                // 1000.
                powerAvailSleepStates.Timeout = 10 * 1000;
                powerAvailSleepStates.Run();

                sw.WriteLine(powerAvailSleepStates.OutputTextWriter.ToString());
                powerAvailSleepStates.OutputTextWriter.Flush();

                // PowerCfg - Sleepstudy (sleepstudy-report.html)
                powerAvailSleepStates = new CommandLineExe("PowerCfg", "PowerCfg - Sleepstudy Duration 10 days, only applies to machines that support connected standby.");
                powerAvailSleepStates.OutputTextWriter = new StringWriter();
                powerAvailSleepStates.FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "powercfg.exe");
                string sleepstudyReportPath = Path.Combine(toolPath, "sleepstudy-report.html");
                // The study covers the 10 days passed to /DURATION, and the HTML file goes to
                // toolPath.
                powerAvailSleepStates.Arguments = string.Format("/Sleepstudy /DURATION 10 /OUTPUT \"{0}\"", sleepstudyReportPath);
                powerAvailSleepStates.Timeout = 10 * 1000;

                powerAvailSleepStates.Run();

                sw.WriteLine(powerAvailSleepStates.OutputTextWriter.ToString());
                powerAvailSleepStates.OutputTextWriter.Flush();

                // Archived only when PowerCfg produced the file.
                if (File.Exists(sleepstudyReportPath))
                    Archive.AddFile(sleepstudyReportPath, commandName);

                AddSubheading("[PowerCfg - Power Schemes]");
                sw.WriteLine("[PowerCfg - Power Schemes]");

                // PowerCfg - Power Schemes
                powerAvailSleepStates = new CommandLineExe("PowerCfg", "PowerCfg - Power Schemes");
                powerAvailSleepStates.OutputTextWriter = new StringWriter();
                powerAvailSleepStates.FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "powercfg.exe");
                powerAvailSleepStates.Arguments = "-L";
                powerAvailSleepStates.Timeout = 10 * 1000;
                powerAvailSleepStates.Run();

                sw.WriteLine(powerAvailSleepStates.OutputTextWriter.ToString());
                powerAvailSleepStates.OutputTextWriter.Flush();

                powerAvailSleepStates.OutputTextWriter.Close();
                // Swapping in a new writer before reusing the same object lets the following query
                // start with empty captured text.
                powerAvailSleepStates.OutputTextWriter = new StringWriter();


                // The writer was just created, so this writes only an empty line between the
                // scheme list and the next header.
                sw.WriteLine(powerAvailSleepStates.OutputTextWriter.ToString());
                AddSubheading("[PowerCfg - Power Scheme Contents]");
                sw.WriteLine("[PowerCfg - Power Scheme Contents]");
                
                // PowerCfg - Power scheme settings
                powerAvailSleepStates.DisplayName = "PowerCfg - Power Scheme Contents";
                // Reuses the previous object, so FilePath and the 10 * 1000 timeout from the
                // scheme list still apply.
                powerAvailSleepStates.Arguments = "-Qh";
                powerAvailSleepStates.Run();
                sw.WriteLine(powerAvailSleepStates.OutputTextWriter.ToString());

                powerAvailSleepStates.OutputTextWriter.Flush();

                // PowerCfg - Energy report (energy-report.html)
                powerAvailSleepStates.DisplayName = "PowerCfg - Energy Report (energy-report.html)";
                string energyReportPath = Path.Combine(toolPath, "energy-report.html");
                powerAvailSleepStates.Arguments = string.Format("-ENERGY /OUTPUT \"{0}\"", energyReportPath);
                // The energy report gets the longest timeout in this file, 120 * 1000.
                powerAvailSleepStates.Timeout = 120 * 1000;
                powerAvailSleepStates.Run();
                if (File.Exists(energyReportPath))
                {
                    Archive.AddFile(energyReportPath, commandName);
                }


                // srumutil
                energyReportPath = Path.Combine(toolPath, "srumutil.csv");
                // Console capture is turned off because srumutil writes its result to the CSV file
                // named after /OUTPUT.
                powerAvailSleepStates.OutputTextWriter= null;
                powerAvailSleepStates.DisplayName = "PowerCfg - srumutil (srumutil.csv)";
                powerAvailSleepStates.Arguments = string.Format(@"/srumutil /OUTPUT ""{0}""", energyReportPath );
                powerAvailSleepStates.Timeout = 60 * 1000;

                powerAvailSleepStates.Run();
                if (File.Exists(energyReportPath))
                {
                    Archive.AddFile(energyReportPath, commandName);
                }
                

                AddSubheading("[PowerCfg - Devices that support system wakeup from standby]");
                sw.WriteLine("[PowerCfg - Devices that support system wakeup from standby]");
                // Capture is turned back on because the device queries print their results to the
                // console.
                powerAvailSleepStates.OutputTextWriter = new StringWriter();
                // PowerCfg - Wake_from_any
                powerAvailSleepStates.DisplayName = "PowerCfg - Devices that support system wakeup from standby";
                powerAvailSleepStates.Arguments = "-devicequery wake_from_any";
                powerAvailSleepStates.Timeout = 60 * 1000;
                
                powerAvailSleepStates.Run();
                sw.WriteLine(powerAvailSleepStates.OutputTextWriter.ToString());


                AddSubheading("[PowerCfg - Devices currently set to wake system from standby]");
                sw.WriteLine("[PowerCfg - Devices currently set to wake system from standby]");
                // PowerCfg - Wake_Armed
                powerAvailSleepStates.OutputTextWriter.Close();
                powerAvailSleepStates.OutputTextWriter = new StringWriter();

                powerAvailSleepStates.DisplayName = "PowerCfg - Devices currently set to wake system from standby";
                // No Timeout is set here, so the 60 * 1000 from the wake_from_any query still
                // applies.
                powerAvailSleepStates.Arguments = "-devicequery wake_armed";
                powerAvailSleepStates.Run();

                sw.WriteLine(powerAvailSleepStates.OutputTextWriter.ToString());

                powerAvailSleepStates.OutputTextWriter.Close();
            }
            catch (Exception e)
            {
                sw.WriteLine(e);
            }
            return sw.ToString();
        }
    }
}
