using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ImageDiags
{
    /// <summary>
    /// Checks for a newer published build and replaces the running executable with it.
    /// </summary>
    public static class AutoUpdate
    {
        /// <summary>
        /// Any failure during the check, including a short version array, reports no update. The
        /// finally block removes the readme file from the current directory either way.
        /// </summary>
        public static bool IsUpdateAvailable()
        {
            IdrDownloader newVersion;

            try
            {
                // Following parameters not needed at this time.
                newVersion = new IdrDownloader("", Util.ApplicationPath, "", "");

                // Must hold at least four numbers; CurrentVersionOutOfDate indexes 0 to 3.
                int[] webVersionDigits = newVersion.getWebVersionDigits();

                return CurrentVersionOutOfDate(webVersionDigits);
            }
            catch
            {
                return false;
            }
            finally
            {
                if (File.Exists(Path.Combine(Environment.CurrentDirectory, IdrDownloader.README_NAME)))
                {
                    File.Delete(Path.Combine(Environment.CurrentDirectory, IdrDownloader.README_NAME));
                }
            }
        }

        /// <summary>
        /// Downloads the latest build of IDR from the FTP site and runs.
        /// </summary>
        /// <param name="downloader"></param>
        public static void PerformUpdate(string[] args, IdrDownloader downloader = null)
        {
            string exeLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The old executable is kept under a fixed name beside the application so that
            // DeleteOldIdr in the new instance can find it.
            string oldDest = Path.Combine(Util.ApplicationPath, "OLDImageDiags.exe");

            try
            {
                if (downloader == null)
                    downloader = new IdrDownloader("", Util.ApplicationPath, "", "");

                string downloaderOutput = string.Empty;
                
                try
                {
                    downloaderOutput = downloader.downloadIDR();

                    // An empty result counts as a failed download; the current version keeps
                    // running.
                    if (downloaderOutput == string.Empty)
                        throw new Exception("Unable to download new version of IDR.\n");
                }
                catch (Exception ex)
                {
                    Log.Write("Unable to download latest version of ImageDiags. See below for exception message. Continuing to run current version...\n");
                    Log.Write(ex.Message);
                    return;
                }

                // File.Move throws if the destination exists, so a leftover from an earlier update
                // is removed first.
                if (File.Exists(oldDest))
                {
                    File.Delete(oldDest);
                }
                // OLD is placed in the ApplicationPath directory.
                File.Move(exeLocation, oldDest);
                // Order matters: the running executable can be renamed but not overwritten, so it
                // is moved aside before the download, resolved against the current directory,
                // takes its place.
                File.Move(Path.Combine(Environment.CurrentDirectory, downloaderOutput), exeLocation);

                Process p = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = exeLocation;
                startInfo.CreateNoWindow = false;
                startInfo.UseShellExecute = true;

                // Put the original arguments in an argument string builder
                StringBuilder sb = new StringBuilder();
                // The new instance receives this process ID so it can kill this process if it is
                // still alive.
                int pid = Process.GetCurrentProcess().Id;
                string pidString = pid.ToString();
                string pidArg = string.Format("pid:{0}", pidString);
                // Add the original arguments to the argument string builder
                foreach (string str in args)
                {
                    // Arguments are re-quoted so values with spaces or quotes arrive unchanged.
                    // For example, {"a b"} becomes "a b" newVersionRunning pid:1234.
                    sb.Append(AutoUpload.QuoteArgument(str));
                    sb.Append(" ");
                }
                // Add the new argument indicating that a new version is running
                sb.Append("newVersionRunning");
                sb.Append(" ");
                // Add the process ID. This will be used later to kill a hanging process in the AutoUpdate.DeleteOldIDR method.
                sb.Append(pidArg);

                string arguments = sb.ToString();

                startInfo.Arguments = arguments;
                p.StartInfo = startInfo;
                p.Start();
                // Exits right after launch so the new instance can delete the old executable.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // Continue with current version if an error occurs, with its executable back in place.
                Log.Write(ex);
                // Restores the old executable only when the new one never reached its place; once
                // both moves succeed, the new file stays.
                if (!File.Exists(exeLocation) && File.Exists(oldDest))
                    File.Move(oldDest, exeLocation);
            }
        }

        /// <summary>
        /// ImageDiags's version format is 00.00.000.00. Versions will be
        /// stored in an array of four ints.
        /// </summary>
        /// <param name="webVersionDigits"></param>
        /// <returns></returns>
        private static bool CurrentVersionOutOfDate(int[] webVersionDigits)
        {
            Version curVer = Util.ToolVersion;
            Version webVer = new Version(webVersionDigits[0], webVersionDigits[1], webVersionDigits[2], webVersionDigits[3]);

            if (curVer != null && webVer.CompareTo(curVer) > 0) return true;
            return false;
        }

        /// <summary>
        /// Quick cleanup of the old executable if it is found in the root directory after an update operation has been performed.
        /// </summary>
        public static void DeleteOldIdr()
        {

            try
            {
                Log.Write("**Running a more current version of ImageDiags in a new instance.**\n");
                string[] files = System.IO.Directory.GetFiles(Util.ApplicationPath, "OLDImageDiags.exe");

                if (files.Length != 0)
                {
					int pid;
					// pid stays 0 when the setting is missing or is not a number.
					int.TryParse(Util.GetStringConfigSetting("pid"), out pid);

					// Kill the hanging old process from the previous process that just called AutoUpdate.PerformUpdate.
					if (Util.isProcessRunning(pid))
                    {
                        Log.Write("Attempting to kill old version process...\n");
                        Util.killProcess(pid);
                        if (Util.isProcessRunning(pid))
                            Log.Write("Unable to kill old version process.\n");                      
                    }

                    // If the old process still holds the file, this delete throws and is logged
                    // below.
                    System.IO.File.Delete(Path.Combine(Util.ApplicationPath, "OLDImageDiags.exe"));
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                Log.Write("Unable to clean up old version. Continuing...\n");
            }
        }
    }
}
