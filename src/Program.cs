/*
 * Main opens a zip archive and a log file in the application folder that share one base name, the
 * system serial number plus an optional sequence suffix, then reads settings from the executable
 * name and the command line. In UI mode it may show an update form, then shows either the help
 * form or the main form. In console mode it may update, then shows help or checks the temp folder,
 * the license agreement, admin rights and the network, runs the tools and saves the archive. It
 * then copies the log to LOGPATH if that folder exists and deletes the tool folder unless
 * SKIP_CLEANUP is set. The finally block deletes the report and log files at FileLocations on
 * every exit, early returns included. GetNextArchiveFileName picks the base name by sorting
 * existing IDR_*.zip files with LogFilenameComparer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Configuration;
using ImageDiags.UI;

namespace ImageDiags
{
    internal static class Program
    {
        private struct CommandHelp
        {
            public string State;
            public string Name;

            public CommandHelp(string state, string name)
            {
                State = state;
                Name = name;
            }
        }

        /// <summary>
        /// Exit codes returned from Main; 1 means another instance was found and nothing else was
        /// done.
        /// </summary>
        static int SUCCESS = 0;
        static int INSTANCE_ALREADY_RUNNING = 1;
        static int APP_ERROR = 2;
        static int TOOL_ERROR = 3;

		/// <summary>
		/// Assigned only in the UI branch, just before Application.Run, so it stays null in console
		/// mode.
		/// </summary>
		public static FormMain MainForm = null;

		[STAThread]
        private static int Main(string[] args)
        {
            int retVal = SUCCESS;

            try
            {
                Util.AllocConsole();            // Always work with a console; run heedlesly or from command prompt
                Util.HideConsoleWindow();       // Needed, but hide for now.
                Util.SetBoolConfigSetting("UI");

                Util.SetBoolConfigSetting("DC");

                // Returning from inside the try still runs the finally block, but it skips
                // Util.FreeConsole, which sits after the finally; every other early return below
                // does the same.
                if (Util.SingleAppInstance.IsRunning())
                {
                    retVal = INSTANCE_ALREADY_RUNNING;
                    return retVal;
                }

                string archiveFileName = string.Empty;
                // On false the bare serial is used, so serial ABC gives IDR_ABC.zip and
                // IDR_ABC.log even when IDR_ABC.zip already exists.
                if (GetNextArchiveFileName(out archiveFileName) == false)
                    archiveFileName = string.Format("{0}", Util.GetSystemSerialNumber());

                string archiveFilePath = Path.Combine(Util.ApplicationPath, string.Format("IDR_{0}.zip", archiveFileName));
                Archive.Open(archiveFilePath);

                string logFile = Path.Combine(Util.ApplicationPath, string.Format("IDR_{0}.log", archiveFileName));
                // Log.Open deletes any existing file at this path and writes the report header, so
                // a reused name starts a fresh log.
                ConfigurationManager.AppSettings["LOG"] = logFile;
                Log.Open(logFile);

                try
                {
                    // Commands in the executable name are read before the command line, so the
                    // command line is applied second.
                    Util.ReadExeFilenameCommands();
                    Util.ReadCommandLine(args);
                    SystemIDList.checkSystemID();
                    Util.SetBoolConfigSetting("IS_HP_COMPUTER", Util.IsHPComputer());

                    string toolPath = Util.ToolPath;
                    // Created here so the tools have a folder; it is deleted near the end unless
                    // SKIP_CLEANUP is set.
                    if (!Directory.Exists(toolPath))
                        Directory.CreateDirectory(toolPath);

                    if (Util.GetBoolConfigSetting("UI"))
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);

                        if (Util.IsNetworkAvailable())
                        {
                            if (!Util.GetBoolConfigSetting("newVersionRunning") && !Util.GetBoolConfigSetting("SKIPUPDATE"))
                            {
                                // Application.Run blocks until the update form closes; execution
                                // then goes on to the help or main form.
                                if (AutoUpdate.IsUpdateAvailable())
                                    Application.Run(new UI.FormAutoUpdateStatus(args));
                            }

                            // When newVersionRunning is set, no update check is made, and
                            // DeleteOldIdr is called whenever the network is available.
                            if (Util.GetBoolConfigSetting("newVersionRunning"))
                                AutoUpdate.DeleteOldIdr();
                        }

                        // Show the help form if "-?" or "-h" were used.
                        if (Util.GetBoolConfigSetting("?") || Util.GetBoolConfigSetting("HELP") || Util.GetBoolConfigSetting("H"))
                        {
                            // The help form replaces the main form, and Main returns 0 when it
                            // closes.
                            Application.Run(new FormHelp());
                            retVal = SUCCESS;
                            return retVal;
                        }
						MainForm = new FormMain();
                        Application.Run(MainForm);
                    }
                    else
                    {
                        // The console was hidden at startup and is shown only in this branch.
                        Util.ShowConsoleWindow();

                        if (Util.IsNetworkAvailable())
                        {
                            if (!Util.GetBoolConfigSetting("newVersionRunning") && !Util.GetBoolConfigSetting("SKIPUPDATE"))
                            {
                                if (AutoUpdate.IsUpdateAvailable())
                                {
                                    Console.WriteLine("ImageDiags is updating, please wait...");
                                    using (var progress = new ProgressBar())
                                    {
                                        IdrDownloader updateDownloader = new IdrDownloader("", Util.ApplicationPath, "", "");
                                        // Converts the percentage to a fraction for the progress
                                        // bar; 45 percent is reported as 0.45.
                                        DownloadProgressChangedEventHandler progEventHandler = (sender, e) => { DownloadProgressChangedEventArgs parms = e; progress.Report((double)e.ProgressPercentage / 100); };
                                        updateDownloader.ProgEvent += progEventHandler;
                                        AutoUpdate.PerformUpdate(args, updateDownloader);
                                        // The handler is removed before the using block disposes
                                        // the progress bar, so later download events do not reach
                                        // it.
                                        updateDownloader.ProgEvent -= progEventHandler;
                                    }
                                }
                            }                            

                            if (Util.GetBoolConfigSetting("newVersionRunning"))
                                AutoUpdate.DeleteOldIdr();
                        }

                        // Show the help form if "-?" or "-h" were used.
                        if (Util.GetBoolConfigSetting("?") || Util.GetBoolConfigSetting("HELP") || Util.GetBoolConfigSetting("H"))
                        {
                            Console.Write(Util.HelpMessage);
                            Console.WriteLine();
                            Console.WriteLine("Press any key to continue...");
                            Console.ReadKey();
                            retVal = SUCCESS;
                            return retVal;
                        }

                        // This check comes after the update and help steps, so help still works
                        // when run from the temp folder.
                        if (Util.ApplicationIsRunningFromTemp())
                        {
                            Console.WriteLine("ImageDiags cannot be run from the temp directory because some OS images restrict this capability.");
                            Console.WriteLine("Press any key to continue.");
                            Console.ReadKey();
                            retVal = SUCCESS;
                            return retVal;

                        }

                        // A declined agreement returns 0 without running tools; the finally block
                        // still deletes the intermediate files.
                        if (!LicenseAgreementPrompt())
                        {
                            retVal = SUCCESS;
                            return retVal;
                        }

                        // The admin and network checks only warn and wait for a key; the tools run
                        // either way.
                        if(!Util.UACHelper.IsAdminEquivalent())
                        {
                            Console.WriteLine("ImageDiags does not appear to be running as an administrator or equivalent. Functionality may be limited.");
                            Console.WriteLine("Press any key to continue.");
                            Console.ReadKey();
                        }                        

                        if (!Util.IsNetworkAvailable())
                        {
                            Console.WriteLine("No network connectivity was found. Functionality will be limited when running offline.");
                            Console.WriteLine("Press any key to continue.");
                            Console.ReadKey();
                        }

                        // Measures the whole run from the start of the tools; timer2 below
                        // measures only the archive save.
                        DateTime timer = DateTime.Now;
                        ToolsCollection.RunTools();

                        Console.WriteLine("Saving files. Please wait...");
                        // The file is added before Save, so lines logged after this point are not
                        // in the archive.
                        Archive.AddFile(FileLocations.LogFilePath);
                        DateTime timer2 = DateTime.Now;
                        Archive.Save();
                        // TotalMinutes formatted with "0.##" prints 1.5 minutes as "1.5" and 2
                        // minutes as "2".
                        Console.WriteLine("Archive time required: {0}m", DateTime.Now.Subtract(timer2).TotalMinutes.ToString("0.##"));
                        Console.WriteLine("Save files complete!");

                        // Clean up after all the tools have been run.
                        ToolsCollection.Cleanup();
                        Console.Write("Total time required: {0}m", DateTime.Now.Subtract(timer).TotalMinutes.ToString("0.##"));
                    }

                    // Copy the logs to the network location, if available.
                    string networkLogPath = Util.GetStringConfigSetting("LOGPATH");
                    // Directory.Exists returns false for a missing or empty setting, so no copy is
                    // tried. File.Copy without overwrite throws if the target exists; the inner
                    // catch logs it, and the tool folder is then left in place.
                    if (Directory.Exists(networkLogPath))
                    {
                        // Build the filepath where the log should be copied.
                        string networkLocation = Path.Combine(networkLogPath, Path.GetFileName(logFile));
                        File.Copy(logFile, networkLocation);
                    }

                    if (!Util.GetBoolConfigSetting("SKIP_CLEANUP"))
                    {
                        // Remove the tools directory and what is in it, since these files were copied enough time ago to not fail.
                        Util.DelTree(toolPath);
                    }
                }
                catch (Exception exc)
                {                    
                    // Failures after Log.Open are written to the log file.
                    Log.Write(exc);
                }
            }
            catch (Exception exc)
            {
                // Failures before Log.Open are not written to the file, because Instance_WriteLine
                // throws when no path is set and swallows its own exception; the message still
                // reaches neither file nor console.
                Log.Write(exc);
            }
            finally
            {
                // Remove intermediate files.
                if (File.Exists(FileLocations.ReportFilePath))
                    File.Delete(FileLocations.ReportFilePath);

                // These run on every exit from the try, early returns included, after any archive
                // save or network copy.
                if (File.Exists(FileLocations.LogFilePath))
                    File.Delete(FileLocations.LogFilePath);
            }

            // Reached only when Main falls through to the end, not on the early returns.
            Util.FreeConsole();

            return retVal;
        }

        /// <summary>
        /// Returns true at once when YESAGREE is set; otherwise prints the embedded agreement and
        /// accepts the reply from a single key press.
        /// </summary>
        private static bool LicenseAgreementPrompt()
        {
            if (!Util.GetBoolConfigSetting("YESAGREE"))
            {
                Console.Write(Util.GetManifestResourceText("ImageDiags.LicenseAgreement.txt"));
                Console.WriteLine("\r\n\r\n");
                Console.Write("Enter Y if you agree: ");

                // Toggle on user approval of the license agreement if requested, otherwise quit, skipping cleanup
                if (!Util.GetBoolConfigSetting("YESAGREE"))
                {
                    ConsoleKeyInfo key = Console.ReadKey();
                    Console.WriteLine();
                    Console.WriteLine();
                    // key.Key is the ConsoleKey value, whose name for the Y key is "Y", so both y
                    // and Y accept; any other key declines.
                    if (key.Key.ToString().ToUpper().Equals("Y"))
                        return true;
                    else
                        return false;
                }
                else
                {
                    Console.WriteLine();
                    Console.WriteLine();
                    return true;
                }
            }
            else
                return true;
        }


        /// <summary>
        /// Returns true with the base name to use. False makes Main fall back to the bare serial.
        /// Any exception, such as from reading the folder, also gives false.
        /// </summary>
        private static bool GetNextArchiveFileName(out string fileName)
        {
            fileName = string.Empty;

            try
            {
                fileName = Util.GetSystemSerialNumber();

                List<string> archiveFiles = new List<string>(Directory.GetFiles(Util.ApplicationPath, "IDR_*.zip"));

                // With no archives at all, the name is the serial alone, for example ABC.
                if (archiveFiles.Count == 0) //no archives found.
                    return true;

                //filter out any files that don't end with 'SERIALNUMBER', 'SERIALNUMBER_1', 'SERIALNUMBER_2',... 'SERIALNUMBER_NN'
                List<string> sameSerialFiles = new List<string>();

                foreach (string f in archiveFiles)
                {
                    string baseFileName = Path.GetFileNameWithoutExtension(f);

                    // An archive of this serial number whose name ends in a digit is kept, so its
                    // suffix can decide the next number.
                    if (Char.IsNumber(baseFileName[baseFileName.Length - 1]) && baseFileName.StartsWith(string.Format("IDR_{0}_", fileName)))
                    {
                        sameSerialFiles.Add(f);
                    }
                    else if (Path.GetFileName(f).Equals(string.Format("IDR_{0}.zip", fileName)))
                    {
                        sameSerialFiles.Add(f);
                    }
                    else
                        continue;
                }

                // Sorts ascending, so the last entry holds the highest sequence number.
                LogFilenameComparer comp = new LogFilenameComparer();
                sameSerialFiles.Sort(comp);

                if (sameSerialFiles.Count > 0)
                {
                    // Example: IDR_ABC.zip, IDR_ABC_1.zip and IDR_ABC_2.zip sort with
                    // IDR_ABC_2.zip last; splitting IDR_ABC_2 on '_' gives IDR, ABC and 2, so the
                    // new name is ABC_3.
                    string mostRecentLog = sameSerialFiles[sameSerialFiles.Count - 1];

                    //If the serial number file exists, then the next log is appended as _1
                    if (Path.GetFileName(mostRecentLog).Equals(String.Format("IDR_{0}.zip", fileName)))
                    {
                        fileName = string.Format("{0}_1", fileName);
                        return true;
                    }

                    string[] fileParts = Path.GetFileNameWithoutExtension(mostRecentLog).Split('_');

                    // A serial that itself contains '_' splits into more than three parts, which
                    // returns false.
                    if (fileParts.Length == 3)
                    {
                        int suffix = 0;

                        try
                        {
                            // A parse failure is logged and leaves suffix at 0, which returns
                            // false.
                            suffix = Convert.ToInt32(fileParts[fileParts.Length - 1]);
                        }
                        catch (Exception e)
                        {
                            Log.Write(e);
                        }

                        if (suffix > 0)
                        {
                            suffix++;
                            fileName = string.Format("{0}_{1}", fileName, suffix);
                            return true;
                        }
                        else
                            return false;
                    }
                    else
                        return false;
                }
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Orders archive paths by length first, so IDR_ABC_10.zip sorts after IDR_ABC_9.zip, which
        /// plain string order would reverse. Paths of equal length are ordered by the numeric third
        /// part. Null sorts before any string.
        /// </summary>
        private class LogFilenameComparer : IComparer<string>
        {
            /// <summary>
            /// Compares two filenames expected to be in the format serialnumber[_seq].log
            /// Where seq is an optional sequence number, indicating files created on the same date
            /// </summary>
            /// <param name="a"></param>
            /// <param name="b"></param>
            /// <returns></returns>
            public int Compare(string a, string b)
            {
                if (a == null)
                {
                    if (b == null)
                    {
                        return 0;
                    }
                    else
                        return -1;
                }
                else
                {
                    if (b == null)
                        return 1;
                    else
                    {
                        // Paths from the same folder share a prefix, so length tracks the number
                        // of suffix digits.
                        if (a.Length > b.Length)
                            return 1;
                        else if (a.Length < b.Length)
                            return -1;
                        else
                        {
                            try
                            {
                                string aString = Path.GetFileNameWithoutExtension(a);
                                string bString = Path.GetFileNameWithoutExtension(b);

                                string[] aParts = aString.Split('_');
                                string[] bParts = bString.Split('_');

                                // Names without exactly three parts, or whose third part does not
                                // parse, compare as equal.
                                if (aParts.Length != 3 || bParts.Length != 3)
                                    return 0;

                                int aSequence = Convert.ToInt32(aParts[2]);
                                int bSequence = Convert.ToInt32(bParts[2]);

                                return aSequence.CompareTo(bSequence);
                            }
                            catch (Exception)
                            {
                                return 0;
                            }
                        }
                    }
                }
            }
        }
    }
}
