/*
 * Logs the installed browser's version and, for the current user's Default profile, each
 * extension's name and version. GetChromeVersion must run first because it sets ChromeInstalled,
 * and GetChromeExtensions checks that flag before scanning.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json.Linq;

namespace ImageDiags
{
    class Browser : ToolBase
    {
        /// <summary>
        /// Set only by GetChromeVersion, when an App Paths entry is found.
        /// </summary>
        bool ChromeInstalled = false;
        
        public Browser()
            : base("BROWSER", "Web Browser Information")
        {
            enabled = true;
            description = "Collects information about web browsers, including Chrome extensions";
        }

        public override void Run()
        {
            Log.Write(GetChromeVersion());
            Log.Write(GetChromeExtensions());
        }


        private string GetChromeVersion()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("\nChrome Version: ");
            string ChromeVersion = "Chrome installation not found";
            try
            {
                // check HKLM first then try HKCU
                object value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe", "", null);
                if (value != null)
                {
                    ChromeInstalled = true;
                    // If reading the file version throws, the exception is swallowed and the
                    // version text keeps its "not found" wording, but ChromeInstalled is already
                    // true, so the extension scan still runs.
                    ChromeVersion = FileVersionInfo.GetVersionInfo(value.ToString()).FileVersion;
                }
                else
                {
                    value = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe", "", null);
                    if (value != null)
                    {
                        ChromeInstalled = true;
                        ChromeVersion = FileVersionInfo.GetVersionInfo(value.ToString()).FileVersion;
                    }
                }
            }
            catch (Exception) { }//no actions

            sb.Append(ChromeVersion);
            return sb.ToString();
        }

        private string GetChromeExtensions()
        {
            if (!ChromeInstalled) return "Chrome Extensions: Chrome installation not found";

            // Fixed map from extension folder names to display names; for these folders it is used
            // instead of the manifest's name field.
            IDictionary<string, string> hash = new Dictionary<string, string>()
            {
                {"pjkljhegncpnkpknbcohdijeoejaedia", "Gmail"},
                {"nmmhkkegccagdldgiimedpiccmgmieda", "Google Wallet"},
                {"ghbmnnjooekpmoecnnnilnnbdlolhkhi", "Google Docs Offline"},
                {"felcaaldnbdncclmgdcncolpebgiejap", "Google Sheets"},
                {"blpcfgokakmgnkcojhhkbfbldkacnbeo", "YouTube"},
                {"apdfllckaahabafndbhieahigkjlhalf", "Google Drive"},
                {"aohghmighlieiainnegkcijnfilokake", "Google Docs"},
                {"aapocclcgogkmnckokdopfmhonfmgoek", "Google Slides"}
            };

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\nChrome Extensions:\n");
            sb.AppendLine(string.Format("{0,-30}{1,-25}", "Name", "Version"));
            sb.AppendLine(string.Format("{0,-30}{1,-25}", new string('-', "Name".Length), new string('-', "Version".Length)));

            // Only the Default profile of the current user is scanned.
            string chromeExtensionsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"google\chrome\user data\default\extensions");

            try
            {
                foreach (string extensionDirectory in Directory.GetDirectories(chromeExtensionsFolder))
                {
                    try
                    {
                        string name = "not found";
                        string version = "not found";

                        DirectoryInfo dirInfo = new DirectoryInfo(extensionDirectory);
                        // extensionDirectory contains a versionDirectory.  Grab the most recently updated one.
                        DirectoryInfo versionDirectoryInfo = (from d in dirInfo.EnumerateDirectories() orderby d.CreationTime descending select d).First();
                        string manifestJsonPath = Path.Combine(versionDirectoryInfo.FullName, "manifest.json");

                        JObject manifestJson = JObject.Parse(File.ReadAllText(manifestJsonPath));
                        if (hash.ContainsKey(Path.GetFileName(extensionDirectory)))
                        {
                            name = hash[Path.GetFileName(extensionDirectory)];
                        }
                        else
                        {
                            // For any other folder, the manifest's name field is used as stored.
                            name = (string)manifestJson["name"];
                        }

                        version = (string)manifestJson["version"];

                        sb.AppendLine(string.Format("{0,-30} {1,-25}", name, version));
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine(ex.Message);
                    }
                }
            }
            catch (Exception ) { }
            
            // A missing extensions folder makes GetDirectories throw into the empty catch above,
            // so only the heading lines are returned.
            return sb.ToString();

        }
    }
}
