/*
 * Finds HP components on disk, logs their names, creation times and file versions, and can
 * download and run an installer for the shared framework. isFusionInstalled searches the driver
 * store and fills the four static path fields and presence flags. writeFusionInfoToLog calls it
 * first and then reads those fields, so the flags are set before they are read. isCASLInstalled
 * and writeCASLInfoToLog check two fixed Program Files folders and do not touch that shared state.
 * installCASL asks on the console, then fetches, runs and deletes the setup program.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace ImageDiags
{
    static class HPFramework
    {
        /// <summary>
        /// Full paths to the four component files, filled in by isFusionInstalled; empty until it
        /// has run.
        /// </summary>
        static string CUSTOM_CAP_DRIVER_PATH = string.Empty;
        static string SYS_INFO_CAP_PATH = string.Empty;
        static string APP_HELPER_CAP_PATH = string.Empty;
        static string NETWORK_CAP_PATH = string.Empty;

        /// <summary>
        /// Presence flags for those paths; isFusionInstalled only ever sets them to true, and
        /// writeFusionInfoToLog uses them to choose between a version row and a not-found line.
        /// </summary>
        static bool HAS_CUSTOM_CAP_DRIVER = false;
        static bool HAS_SYS_INFO_CAP = false;
        static bool HAS_APP_HELPER_CAP = false;
        static bool HAS_NETWORK_CAP = false;

        #region public static methods
        /// <summary>
        /// Builds the whole text block in memory and passes it to Log.Write in one call. Each of
        /// the four components gets one row: the file name padded to 25 characters, the creation
        /// time padded to 25, then the file version, or else a fixed not-found line.
        /// </summary>
        public static void writeFusionInfoToLog()
        {
            StringWriter sw = new StringWriter();
            sw.WriteLine("[HP Application Driver]");
            sw.WriteLine("-----------------------");

            // Called both for its result and to fill the paths and flags read below. The warning
            // line is written once, and each missing part still gets its own not-found row.
            if (!isFusionInstalled())
                sw.WriteLine("HP Application Driver not installed, or installed incorrectly - one or more required files is missing.");

            if (HAS_CUSTOM_CAP_DRIVER)
            {
                FileInfo finfo = new FileInfo(CUSTOM_CAP_DRIVER_PATH);
                // Reads the version resource; a file without one leaves FileVersion null, which is
                // handled below.
                var fileInfo = FileVersionInfo.GetVersionInfo(CUSTOM_CAP_DRIVER_PATH);

                sw.Write(finfo.Name.PadRight(25));
                sw.Write(finfo.CreationTime.ToString().PadRight(25));

                // Commas become dots, so a version reported as 10,0,1,5 is logged as 10.0.1.5.
                if (fileInfo.FileVersion != null)
                    sw.WriteLine(fileInfo.FileVersion.Replace(',', '.'));
                else
                    sw.WriteLine("Could not parse FileVersion");
            }
            else
            {
                sw.WriteLine(string.Format("{0} not found.", "hpcustomcapdriver.sys"));
            }

            if (HAS_SYS_INFO_CAP)
            {
                FileInfo finfo = new FileInfo(SYS_INFO_CAP_PATH);
                var fileInfo = FileVersionInfo.GetVersionInfo(SYS_INFO_CAP_PATH);

                sw.Write(finfo.Name.PadRight(25));
                sw.Write(finfo.CreationTime.ToString().PadRight(25));

                if (fileInfo.FileVersion != null)
                    sw.WriteLine(fileInfo.FileVersion.Replace(',', '.'));
                else
                    sw.WriteLine("Could not parse FileVersion");
            }
            else
            {
                sw.WriteLine(string.Format("{0} not found.", "SysInfoCap.exe"));
            }

            if (HAS_APP_HELPER_CAP)
            {
                FileInfo finfo = new FileInfo(APP_HELPER_CAP_PATH);
                var fileInfo = FileVersionInfo.GetVersionInfo(APP_HELPER_CAP_PATH);

                sw.Write(finfo.Name.PadRight(25));
                sw.Write(finfo.CreationTime.ToString().PadRight(25));

                if (fileInfo.FileVersion != null)
                    sw.WriteLine(fileInfo.FileVersion.Replace(',', '.'));
                else
                    sw.WriteLine("Could not parse FileVersion");
            }
            else
            {
                sw.WriteLine(string.Format("{0} not found.", "AppHelperCap.exe"));
            }

            if (HAS_NETWORK_CAP)
            {
                FileInfo finfo = new FileInfo(NETWORK_CAP_PATH);
                var fileInfo = FileVersionInfo.GetVersionInfo(NETWORK_CAP_PATH);

                sw.Write(finfo.Name.PadRight(25));
                sw.Write(finfo.CreationTime.ToString().PadRight(25));

                if (fileInfo.FileVersion != null)
                    sw.WriteLine(fileInfo.FileVersion.Replace(',', '.'));
                else
                    sw.WriteLine("Could not parse FileVersion");
            }
            else
            {
                sw.WriteLine(string.Format("{0} not found.", "NetworkCap.exe"));
            }

            Log.Write(sw.ToString());
            sw.Flush();
        }

        /// <summary>
        /// Returns true only when all four component files exist. Driver store folders are matched
        /// by name prefix, so folder names with suffixes are accepted. Any exception, such as an
        /// unreadable repository, is written to the console and reported as false.
        /// </summary>
        public static bool isFusionInstalled()
        {
            try
            {
                string customcapcomp = string.Empty;
                bool installIsFine = true;

                var paths = Directory.GetDirectories(@"C:\Windows\System32\DriverStore\FileRepository\", "hpcustomcap*", SearchOption.TopDirectoryOnly);
                foreach (var path in paths)
                {
                    // If several folders share a prefix, the last one returned by the enumeration
                    // wins.
                    if (path.StartsWith(@"C:\Windows\System32\DriverStore\FileRepository\hpcustomcapdriver"))
                    {
                        CUSTOM_CAP_DRIVER_PATH = path;
                    }
                    if (path.StartsWith(@"C:\Windows\System32\DriverStore\FileRepository\hpcustomcapcomp"))
                    {
                        customcapcomp = path;
                    }
                }

                // Each file sits in an x64 subfolder of its package folder, and the three
                // executables share the hpcustomcapcomp package.
                CUSTOM_CAP_DRIVER_PATH = Path.Combine(CUSTOM_CAP_DRIVER_PATH, @"x64\hpcustomcapdriver.sys");
                SYS_INFO_CAP_PATH = Path.Combine(customcapcomp, @"x64\SysInfoCap.exe");
                APP_HELPER_CAP_PATH = Path.Combine(customcapcomp, @"x64\AppHelperCap.exe");
                NETWORK_CAP_PATH = Path.Combine(customcapcomp, @"x64\NetworkCap.exe");

                // Every check runs even after a failure, so the flag is set for every file that is
                // present.
                if (File.Exists(CUSTOM_CAP_DRIVER_PATH))
                {
                    HAS_CUSTOM_CAP_DRIVER = true;
                }
                else
                {
                    installIsFine = false;
                }

                if (File.Exists(SYS_INFO_CAP_PATH))
                {
                    HAS_SYS_INFO_CAP = true;
                }
                else
                {
                    installIsFine = false;
                }

                if (File.Exists(APP_HELPER_CAP_PATH))
                {
                    HAS_APP_HELPER_CAP = true;
                }
                else
                {
                    installIsFine = false;
                }

                if (File.Exists(NETWORK_CAP_PATH))
                {
                    HAS_NETWORK_CAP = true;
                }
                else
                {
                    installIsFine = false;
                }

                return installIsFine;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// True when CASLVer.exe, HPQWMIEX.exe and Wireless.exe all exist in one shared folder. The
        /// HP folder is tried first, and the Hewlett-Packard folder only if any of the three is
        /// missing there.
        /// </summary>
        public static bool isCASLInstalled()
        {
            string USING_HP = @"C:\Program Files (x86)\HP\Shared";
            string USING_HEWLETTPACKARD = @"C:\Program Files (x86)\Hewlett-Packard\Shared";

            try
            {
                // The expression !(A && B) || !C is true whenever any one of the three files is
                // absent.
                if (!(File.Exists(Path.Combine(USING_HP, "CASLVer.exe")) && File.Exists(Path.Combine(USING_HP, "HPQWMIEX.exe"))) || !File.Exists(Path.Combine(USING_HP, "Wireless.exe")))
                {
                    if (!(File.Exists(Path.Combine(USING_HEWLETTPACKARD, "CASLVer.exe")) && File.Exists(Path.Combine(USING_HEWLETTPACKARD, "HPQWMIEX.exe"))) || !File.Exists(Path.Combine(USING_HEWLETTPACKARD, "Wireless.exe")))
                        return false;
                }
                
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the HP folder when CASLVer.exe exists there and otherwise the Hewlett-Packard
        /// folder. Logs one row per file in the same column layout as writeFusionInfoToLog.
        /// </summary>
        public static void writeCASLInfoToLog()
        {
            StringWriter sw = new StringWriter();

            sw.WriteLine();
            sw.WriteLine("[HP SW Framework]");
            sw.WriteLine("-----------------");

            try
            {
                string USING_HP = @"C:\Program Files (x86)\HP\Shared";
                string USING_HEWLETTPACKARD = @"C:\Program Files (x86)\Hewlett-Packard\Shared";
                var fileUsesHP = Path.Combine(USING_HP, "CASLVer.exe");


                // Only CASLVer.exe decides the folder; the other two files are read without an
                // existence check of their own.
                if (File.Exists(fileUsesHP))
                {
                    FileInfo finfo = new FileInfo(fileUsesHP);
                    var fileInfo = FileVersionInfo.GetVersionInfo(fileUsesHP);

                    sw.Write(finfo.Name.PadRight(25));
                    sw.Write(finfo.CreationTime.ToString().PadRight(25));
                    if (fileInfo.FileVersion != null)
                        sw.WriteLine(fileInfo.FileVersion.Replace(',', '.'));
                    else
                        sw.WriteLine("Could not parse FileVersion");

                    fileUsesHP = Path.Combine(USING_HP, "HPQWMIEX.exe");
                    finfo = new FileInfo(fileUsesHP);
                    fileInfo = FileVersionInfo.GetVersionInfo(fileUsesHP);
                    sw.Write(finfo.Name.PadRight(25));
                    sw.Write(finfo.CreationTime.ToString().PadRight(25));

                    if (fileInfo.FileVersion != null)
                        sw.WriteLine(fileInfo.FileVersion.Replace(',', '.'));
                    else
                        sw.WriteLine("Could not parse FileVersion");

                    fileUsesHP = Path.Combine(USING_HP, "Wireless.exe");
                    finfo = new FileInfo(fileUsesHP);
                    fileInfo = FileVersionInfo.GetVersionInfo(fileUsesHP);

                    sw.Write(finfo.Name.PadRight(25));
                    sw.Write(finfo.CreationTime.ToString().PadRight(25));

                    if (fileInfo.FileVersion != null)
                        sw.WriteLine(fileInfo.FileVersion.Replace(',', '.'));
                    else
                        sw.WriteLine("Could not parse FileVersion");
                }
                else
                {
                    fileUsesHP = Path.Combine(USING_HEWLETTPACKARD, "CASLVer.exe");

                    FileInfo finfo = new FileInfo(fileUsesHP);
                    var fileInfo = FileVersionInfo.GetVersionInfo(fileUsesHP);

                    sw.Write(finfo.Name.PadRight(25));
                    sw.Write(finfo.CreationTime.ToString().PadRight(25));
                    if (fileInfo.FileVersion != null)
                        sw.WriteLine(fileInfo.FileVersion.Replace(',', '.'));
                    else
                        sw.WriteLine("Could not parse FileVersion");

                    fileUsesHP = Path.Combine(USING_HEWLETTPACKARD, "HPQWMIEX.exe");
                    finfo = new FileInfo(fileUsesHP);
                    fileInfo = FileVersionInfo.GetVersionInfo(fileUsesHP);
                    sw.Write(finfo.Name.PadRight(25));
                    sw.Write(finfo.CreationTime.ToString().PadRight(25));

                    if (fileInfo.FileVersion != null)
                        sw.WriteLine(fileInfo.FileVersion.Replace(',', '.'));
                    else
                        sw.WriteLine("Could not parse FileVersion");

                    fileUsesHP = Path.Combine(USING_HEWLETTPACKARD, "Wireless.exe");
                    finfo = new FileInfo(fileUsesHP);
                    fileInfo = FileVersionInfo.GetVersionInfo(fileUsesHP);

                    sw.Write(finfo.Name.PadRight(25));
                    sw.Write(finfo.CreationTime.ToString().PadRight(25));

                    if (fileInfo.FileVersion != null)
                        sw.WriteLine(fileInfo.FileVersion.Replace(',', '.'));
                    else
                        sw.WriteLine("Could not parse FileVersion"); 
                }

                sw.WriteLine("");
                // Reached only if every file was read. Any exception above skips this call and the
                // partial text is not logged.
                Log.Write(sw.ToString());
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                // The writer is flushed and closed whether or not an exception occurred.
                sw.Flush();
                sw.Close();
            }
        }

        /// <summary>
        /// Returns true only when the setup program was downloaded and started and its process has
        /// exited; the installer's exit code is not inspected.
        /// </summary>
        public static bool installCASL()
        {
            Console.WriteLine("HP SW Framework not detected - required to run HP Battery Check. Do you want to install it? (yes/no)");
            string answer = string.Empty;

            // When the UI setting is on, no answer is read and false is returned, although the
            // prompt above has already been printed.
            if (Util.GetBoolConfigSetting("UI"))
            {
                return false;
            }
            
            do
            {
                // End of input counts as no, so a closed console ends the loop. Answers are
                // compared in lower case, and anything other than yes or no causes another read.
                answer = Console.ReadLine() ?? "no";
                if (answer.ToLower() == "yes")
                {
                    Console.WriteLine("Attempting to install HP SW Framework. Installer will launch in new window...");
                    break;
                }
                else if (answer.ToLower() == "no")
                {
                    Console.WriteLine("HP SW Framework will not be installed and Battery Test will not run. Continuing...");
                    return false;
                }

            } while (answer.ToLower() != "yes" && answer.ToLower() != "no");

            try
            {
                WebDownloader app = new WebDownloader("https://ftp.hp.com/pub/caps-softpaq/cmit/softpaq/CASLSetup.exe", "CASLSetup.exe", "", "");
                app.Run();


                // The setup file is looked for in the current directory, resolved to an absolute
                // path.
                var exePath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "CASLSetup.exe"));
                if (File.Exists(exePath))
                {
                    Process proc = new Process();
                    proc.StartInfo.FileName = exePath;
                    proc.StartInfo.RedirectStandardOutput = false;

                    proc.Start();
                    // Blocks until the installer exits, so the file is not deleted while it is
                    // still in use.
                    proc.WaitForExit();

                    if (File.Exists(exePath))
                    {
                        // Clearing the attributes first lets File.Delete succeed on a read-only
                        // file.
                        File.SetAttributes(exePath, FileAttributes.Normal);
                        File.Delete(exePath);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Download or launch errors are logged and turn into the false result below.
                Log.Write(ex);
            }

            // Also reached when the downloaded file is not found.
            return false;
        }

        #endregion
    }
}
