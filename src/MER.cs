/*
 * Runs a bundled antivirus log collector when the registry shows that vendor's software is
 * present. It waits for the collector's archive to appear in toolPath and adds the archive to the
 * collection. The registry check looks for a SOFTWARE subkey name containing the vendor name,
 * first under the local machine hive, then under the current user hive. The collector executable
 * is deleted in a finally block on every path, and Cleanup removes a leftover XML file from the
 * application folder.
 */
using System;

using System.IO;

using Microsoft.Win32;

using System.Threading;

namespace ImageDiags

{

    public class MER : ToolBase

    {

        const string MER_FILENAME = "MER.exe";

        const string LOG_FILENAME = "McAfeeLogs.tgz";

        public MER() :

            base("MER", "MCAfee MER")

        {

            enabled = true;

            description = "Collects McAfee antivirus information if installed using the McAfee MER.exe tool";

            estimatedTimeRequired = 500;

        }

        public override void Run()

        {

            string logpath = Path.Combine(toolPath, LOG_FILENAME);

            string meraPath = Path.Combine(toolPath, MER_FILENAME);

            try

            {

                if (!IsMcAfeeAVInstalled)

                {

                    Log.Write("McAfee AV is not installed according to the Windows registry.");
                    enabled = false;
                    return;
                }
                System.Diagnostics.ProcessStartInfo procStartInfo = new System.Diagnostics.ProcessStartInfo();

                procStartInfo.FileName = Path.Combine(toolPath, MER_FILENAME);

                procStartInfo.Arguments = string.Format("/silent /detected /save \"{0}\"", logpath);

                System.Diagnostics.Process p = new System.Diagnostics.Process();

                p.StartInfo = procStartInfo;

                p.Start();

                // Polls every 10 seconds for up to 90 rounds, about 15 minutes in all. Once the
                // archive appears, it waits 10 seconds more, kills the collector, and waits
                // another 10 seconds before leaving the loop; the empty catch absorbs any
                // exception from Kill.
                for (int i = 0; i < 90; i++)
                {
                    System.Threading.Thread.Sleep(1000 * 10);
                    if (File.Exists(logpath))
                    {
                        System.Threading.Thread.Sleep(1000 * 10);
                        try
                        {
                            p.Kill();
                        }
                        catch
                        {
                        }
                        System.Threading.Thread.Sleep(1000 * 10);
                        break;
                    }
                }
                // A collector still running after the polling window is stopped, so that its
                // executable can be deleted below.
                if (!p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit();
                }
                // Runs whether or not the archive appeared within the polling window.
                Archive.AddFile(logpath, CommandName);

            }
            catch (Exception ex)

            {
                Log.Write(ex);
            }

            finally

            {
                // Also runs on the early return taken when the software is not found.
                if (File.Exists(meraPath)) File.Delete(meraPath);
            }

        }

        public override void Cleanup()

        {

            base.Cleanup();

            string tempFilePath = Path.Combine(Util.ApplicationPath, "wfpstate.xml");

            if (File.Exists(tempFilePath)) File.Delete(tempFilePath);

        }

        /// <summary>
        /// Matches by case-sensitive substring, so any subkey whose name contains the text counts.
        /// Any exception is logged and treated as not installed.
        /// </summary>
        private bool IsMcAfeeAVInstalled

        {

            get

            {

                try

                {

                    // how to find if McAfee AV is installed - perhaps we just get the "full upper folder list of HKLM\SOFTWARE" -- 

                    // look for MCafee

                    string regKeySoftware = @"SOFTWARE";

                    RegistryKey keySoftware = Registry.LocalMachine.OpenSubKey(regKeySoftware);

                    string[] folderList = keySoftware.GetSubKeyNames();

                    foreach (string folder in folderList)

                    {

                        if (folder.Contains("McAfee"))

                        {

                            Log.Write("McAfee AV appears to be installed. HKLM\\Software\\McAfee exists");

                            return true;

                        }

                    }

                    keySoftware.Close();

                    // If the current-user SOFTWARE key cannot be opened, folderList keeps the
                    // machine list, which already had no match, so the second loop finds nothing.
                    keySoftware = Registry.CurrentUser.OpenSubKey(regKeySoftware);

                    if (keySoftware != null) folderList = keySoftware.GetSubKeyNames();

                    foreach (string folder in folderList)

                    {

                        if (folder.Contains("McAfee"))

                        {

                            Log.Write("McAfee AV appears to be installed. HKCU\\Software\\McAfee exists");

                            return true;

                        }

                    }

                    keySoftware?.Close();

                    return false;

                }

                catch (Exception ex)

                {

                    Log.Write(ex);

                    return false;

                }

            }

        }

    }

}
