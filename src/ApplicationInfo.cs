/*
 * Builds an inventory of installed software and related per-user and machine state, and writes
 * each section to the shared log. Run reads every uninstall subkey under HKLM that has a
 * DisplayName into InstalledApps. When WMI reports a 64-bit OS it also reads the Wow6432Node copy,
 * and on a name clash the entry found first wins. GetFullZoomVersions then adds or updates entries
 * found from fixed install folders, and the whole dictionary is written as one table. The later
 * sections log one after another: per-profile client versions, optional vendor framework info,
 * add-ins, resiliency keys, pending renames and BITS jobs. Most of them catch their own
 * exceptions.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Security.Principal;
using Newtonsoft.Json.Linq;

namespace ImageDiags
{
    /// <summary>
    /// InstalledApps is instance state that Run never clears, so running the same object twice
    /// keeps the first run's entries and skips names it already holds.
    /// </summary>
    public class ApplicationInfo : ToolBase
    {
        /// <summary>
        /// Names of the AppInfoObject properties handed to Util.WriteCollectionToTable as the table
        /// fields; they must stay spelled like those properties.
        /// </summary>
        private string[] tableFields = { "Name", "DisplayVersion", "InstallDate", "Publisher", "HelpLink" };
        /// <summary>
        /// Keyed by display name. Only the first entry for a name is kept, so native-view data
        /// takes precedence over Wow6432Node data and over folder-based entries.
        /// </summary>
        public Dictionary<string, CollectionObjectBase> InstalledApps = new Dictionary<string, CollectionObjectBase>();

        public ApplicationInfo()
            : base("APPINFO", "Application Info", ToolPriority.MinimumRecommended)
        {
            enabled = true;
            timeout = 900000;
            Subheadings = new List<string>();
        }

        public override void Run()
        {
            // Any exception in this block jumps to the empty catch, which stops the native listing
            // at the failing subkey but lets Run go on to the 32-bit view.
            try
            {
                // Subkeys without a DisplayName value are skipped entirely, so unnamed components
                // never reach the table.
                string regKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                RegistryKey localMachine = Registry.LocalMachine;
                RegistryKey regKey = localMachine.OpenSubKey(regKeyPath);
                if (regKey != null)
                {
                    foreach (string keyName in regKey.GetSubKeyNames())
                    {
                        RegistryKey key = regKey.OpenSubKey(keyName);
                        string displayName = (string)key.GetValue("DisplayName");
                        if (displayName != null)
                        {
                            AppInfoObject appInfo = new AppInfoObject();
                            appInfo.Name = displayName;
                            // A missing DisplayVersion defaults to blanks. The {0,-15} alignment
                            // left-aligns and pads to at least 15 characters, so "1.2.3" gains ten
                            // trailing spaces, while a longer version is kept whole rather than
                            // cut.
                            string version = (string)key.GetValue("DisplayVersion", "            ");
                            string fixedSizeVersion = string.Format("{0,-15:S}", version);
                            appInfo.DisplayVersion = fixedSizeVersion;

                            // A value such as 20210315 parses as yyyyMMdd and is stored as
                            // 2021-03-15. Any other text, including the eight-space default, makes
                            // ParseExact throw, and the raw text is kept instead.
                            string installDateString = (string)key.GetValue("InstallDate", "        ");
                            try
                            {
                                appInfo.InstallDate = DateTime.ParseExact(installDateString, "yyyyMMdd", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                            }
                            catch (Exception)
                            {
                                appInfo.InstallDate = installDateString;
                            }

                            appInfo.Publisher = (string)key.GetValue("Publisher", "        ");
                            appInfo.HelpLink = (string)key.GetValue("HelpLink", "        ");

                            // A second subkey with the same display name is dropped, not merged.
                            if (!InstalledApps.ContainsKey(displayName))
                            {
                                InstalledApps.Add(displayName, appInfo);
                            }
                        }
                        // Each subkey is closed after reading, whether or not it produced an
                        // entry.
                        key.Close();
                    }
                    regKey.Close();
                }
            }
            catch
            {
                // Do Nothing.
            }

            // if this is 64bit machine, the 32bit installed apps are stored in a different section of the registry
            try
            {
                // Only the exact text "64-bit" enables the second pass. Any other value, including
                // null, leaves the table with native-view entries only.
                string osArch = Util.QueryWMISingleValue("root\\CIMV2", "SELECT OSArchitecture FROM Win32_OperatingSystem");

                if ("64-bit".Equals(osArch))
                {
                    // Parsing matches the native pass. Names already present are not replaced, so
                    // a product registered in both views appears once, with its native data.
                    string regKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                    RegistryKey localMachine = Registry.LocalMachine;
                    RegistryKey regKey = localMachine.OpenSubKey(regKeyPath);
                    if (regKey != null)
                    {
                        foreach (string keyName in regKey.GetSubKeyNames())
                        {
                            RegistryKey key = regKey.OpenSubKey(keyName);
                            string displayName = (string)key.GetValue("DisplayName");
                            if (displayName != null)
                            {
                                AppInfoObject appInfo = new AppInfoObject();
                                appInfo.Name = displayName;

                                string version = (string)key.GetValue("DisplayVersion", "            ");
                                string fixedSizeVersion = string.Format("{0,-15:S}", version);
                                appInfo.DisplayVersion = fixedSizeVersion;


                                string installDateString = (string)key.GetValue("InstallDate", "        ");
                                try
                                {
                                    appInfo.InstallDate = DateTime.ParseExact(installDateString, "yyyyMMdd", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
                                }
                                catch (Exception)
                                {
                                    appInfo.InstallDate = installDateString;
                                }

                                appInfo.Publisher = (string)key.GetValue("Publisher", "        ");
                                appInfo.HelpLink = (string)key.GetValue("HelpLink", "        ");

                                if (!InstalledApps.ContainsKey(displayName))
                                {
                                    InstalledApps.Add(displayName, appInfo);
                                }
                            }
                            key.Close();
                        }
                        regKey.Close();
                    }

                }

                // The logged count is taken before GetFullZoomVersions, so it does not include the
                // entries that method may add.
                Log.Write("\nNumber of apps detected = " + InstalledApps.Count);
                // Passed by ref, but the method only adds to and updates the same dictionary
                // object, so the table below sees its changes.
                GetFullZoomVersions(ref InstalledApps);

                // The table is written only when the Zoom step succeeds; an exception there skips
                // it and is logged.
                Util.WriteCollectionToTable(InstalledApps, tableFields, "", false, "Name");
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            /*Get the MS Teams version that each user has installed
             * We need to this for both 32 & 64-bit versions. Both exe's end up in the local profile folder.
             */

            AddSubheading("[MS Teams Version Info]");
            // The section title is written to the log before the section's own output, so the rows
            // follow their heading.
            Log.Write("[MS Teams Version Info]");
            GetMSTeamsVersion();

            // The vendor framework sections run only when the IS_HP_COMPUTER config flag is true.
            // Only the subheadings are added here; the HPFramework methods do their own logging.
            if (Util.GetBoolConfigSetting("IS_HP_COMPUTER"))
            {
                AddSubheading("[HP Application Driver]");
                HPFramework.writeFusionInfoToLog();

                AddSubheading("[HP SW Framework]");
                HPFramework.writeCASLInfoToLog();
            }

            AddSubheading("[Office Add-ins]");
            Log.Write("[Office Add-ins]");
            GetOfficeAddIns();


            AddSubheading("[Office Resiliency Reg Info]");
            Log.Write("[Office Resiliency Reg Info]");
            GetOfficeResiliencyInfo();

            // Both of these methods add their own subheadings.
            GetPendingFileRenames();

            GetPendingBITSJobs();
            
        }

        /// <summary>
        /// Handles three install folders. Each is checked both under Program Files (x86) and under
        /// roaming AppData. When either folder exists, the method ensures a dictionary entry
        /// exists, creating one with fixed publisher and help text if needed, and then overwrites
        /// its DisplayVersion from the executable's file version.
        /// </summary>
        private void GetFullZoomVersions(ref Dictionary<string, CollectionObjectBase> InstalledApps)
        {
            if (Directory.Exists(@"C:\Program Files (x86)\zoom\bin") || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zoom\\bin")))
            {
                if (!InstalledApps.ContainsKey("Zoom")) 
                {
                    ApplicationInfo.AppInfoObject info = new ApplicationInfo.AppInfoObject();
                    info.Name = "Zoom";
                    info.HelpLink = "https://support.zoom.us/home";
                    info.Publisher = "Zoom";
                    // InstallDate here is the folder's last write time in the current culture's
                    // default DateTime text, unlike the yyyy-MM-dd form used for registry entries.
                    DirectoryInfo zoomPathInfo = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zoom\\bin"));
                    info.InstallDate = zoomPathInfo.LastWriteTime.ToString();
                    InstalledApps.Add("Zoom", info);                
                }
                // Runs even when the entry came from the registry, so the file's product version
                // replaces the registry DisplayVersion.
                ReadZoomVersionFromPath(ref InstalledApps, "Zoom", "bin\\zoom.exe");
            }
                
            if (Directory.Exists(@"C:\Program Files (x86)\Zoom\Zoom Outlook Plugin") || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zoom\\Zoom Outlook Plugin")))
            {
                if (!InstalledApps.ContainsKey("Zoom Outlook Plugin"))
                {
                    ApplicationInfo.AppInfoObject info = new ApplicationInfo.AppInfoObject();
                    info.Name = "Zoom Outlook Plugin";
                    info.HelpLink = "https://support.zoom.us/hc";
                    info.Publisher = "Zoom";
                    DirectoryInfo zoomPathInfo = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zoom\\Zoom Outlook Plugin"));
                    info.InstallDate = zoomPathInfo.LastWriteTime.ToString();
                    InstalledApps.Add("Zoom Outlook Plugin", info);
                }
                ReadZoomVersionFromPath(ref InstalledApps, "Zoom Outlook Plugin", "Zoom Outlook Plugin\\plugin_Launcher.exe");
            }
               
            if (Directory.Exists(@"C:\Program Files (x86)\Zoom\Zoom Skype for Business Plugin") || Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zoom\\Zoom Skype for Business Plugin")))
            {
                if (!InstalledApps.ContainsKey("Zoom Skype for Business Plugin"))
                {
                    ApplicationInfo.AppInfoObject info = new ApplicationInfo.AppInfoObject();
                    info.Name = "Zoom Skype for Business Plugin";
                    info.HelpLink = "https://support.zoom.us/hc";
                    info.Publisher = "Zoom";
                    DirectoryInfo zoomPathInfo = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zoom\\Zoom Skype for Business Plugin"));
                    info.InstallDate = zoomPathInfo.LastWriteTime.ToString();
                    InstalledApps.Add("Zoom Skype for Business Plugin", info);
                }
                ReadZoomVersionFromPath(ref InstalledApps, "Zoom Skype for Business Plugin", "Zoom Skype for Business Plugin\\plugin_Launcher.exe");
            }
        }

        /// <summary>
        /// Uses the file under Program Files (x86)\zoom when it exists, else the same relative path
        /// under roaming AppData. Commas in ProductVersion become dots, e.g. "5,4,3" becomes
        /// "5.4.3". When neither file exists, GetVersionInfo throws, and the exception reaches the
        /// catch in Run, which skips the table.
        /// </summary>
        private void ReadZoomVersionFromPath(ref Dictionary<string, CollectionObjectBase> InstalledApps, string appListKeyName, string zoomDirPath) 
        {
            if (InstalledApps.ContainsKey(appListKeyName))
            {
                AppInfoObject info = (AppInfoObject)InstalledApps[appListKeyName];
                info.DisplayVersion = File.Exists(String.Format(@"C:\Program Files (x86)\zoom\{0}", zoomDirPath)) ?
                    FileVersionInfo.GetVersionInfo(String.Format(@"C:\Program Files (x86)\zoom\{0}", zoomDirPath))
                    .ProductVersion.ToString().Replace(',', '.') :
                    FileVersionInfo.GetVersionInfo(
                        Path.Combine(
                            Environment.GetFolderPath(
                                Environment.SpecialFolder.ApplicationData),
                                String.Format("Zoom\\{0}", zoomDirPath)))
                            .ProductVersion.ToString().Replace(',', '.');
                InstalledApps[appListKeyName] = info;
            }
        }

        /// <summary>
        /// Builds one table row per loaded user profile that has settings.json in its roaming
        /// AppData. Version, ring and environment come from that JSON, the install time is the raw
        /// text of installTime.txt, and the account name is resolved from the profile's SID. The
        /// architecture comes from Util.GetMachineType on the executable under local AppData. The
        /// header is written only before the first row, so with no rows an empty string is logged.
        /// </summary>
        private void GetMSTeamsVersion()
        {
            StringBuilder result = new StringBuilder();
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
            {
                // If the ProfileList key can't be opened, the method returns without logging
                // anything.
                if (regKey == null) { return; }

                bool headerWritten = false;

                foreach (string keyName in regKey.GetSubKeyNames())
                {
                    try
                    {
                        // A missing FullProfile value reads as -1, so that profile is skipped. Any
                        // exception for one profile adds its message as a line and moves on to the
                        // next profile.
                        RegistryKey key = regKey.OpenSubKey(keyName);
                        
                        // associated profile is loaded
                        if ( (int)key.GetValue("FullProfile", -1) == 1)
                        {
                            string profilePath = (string)key.GetValue("ProfileImagePath", "");
                            if (profilePath != "")
                            {
                                // settings.json file contains version for current ring and environment.
                                // installTime.txt file contains timestamp for last install of current version.
                                string settingsFilePath = Path.Combine(profilePath, @"AppData\Roaming\Microsoft\Teams\settings.json");
                                // A profile without settings.json is skipped silently. A missing
                                // installTime.txt or invalid JSON instead throws, and the
                                // exception message is written in place of that profile's row.
                                if (!File.Exists(settingsFilePath)) { continue; }

                                JObject installMetadata = JObject.Parse(File.ReadAllText(settingsFilePath));
                                string version = (string)installMetadata["version"];
                                string ring = (string)installMetadata["ring"];
                                string environment = (string)installMetadata["environment"];
                                string installTimeStamp = File.ReadAllText(Path.Combine(profilePath, @"AppData\Roaming\Microsoft\Teams\installTime.txt"));
                                // keyName is the profile's SID string. A SID that cannot be mapped
                                // to an account throws, and the profile gets a message line
                                // instead of a row.
                                string account = new SecurityIdentifier(keyName).Translate(typeof(NTAccount)).ToString();

                                MachineType machType = Util.GetMachineType(Path.Combine(profilePath, @"AppData\Local\Microsoft\Teams\current\Teams.exe"));

                                // Append table header
                                if (!headerWritten)
                                {
                                    // Fixed column widths: a value longer than its width, such as
                                    // a profile path over 25 characters, pushes later columns
                                    // right rather than being cut.
                                    result.AppendLine(string.Format("{0,-20} {1,-25} {2,-13} {3,-13} {4,-13} {5,-8} {6}", "Profile", "ProfilePath", "Version", "Architecture", "InstallDate", "Ring", "Environment"));
                                    // Each dash underline is as long as its header word, not the
                                    // column width, e.g. 7 dashes for Profile in a 20-wide column.
                                    result.AppendLine(string.Format("{0,-20} {1,-25} {2,-13} {3,-13} {4,-13} {5,-8} {6}", new string('-', "Profile".Length), new string('-', "ProfilePath".Length), new string('-', "Version".Length), new string('-', "Architecture".Length), new string('-', "InstallDate".Length), new string('-', "Ring".Length), new string('-', "Environment".Length)));
                                    headerWritten = true;
                                }
                                result.AppendLine(string.Format("{0,-20} {1,-25} {2,-13} {3,-13} {4,-13} {5,-8} {6}", account, profilePath, version, machType, installTimeStamp, ring, environment));
                            }
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        result.AppendLine(ex.Message);
                    }
                    
                }
            } 

            // Rows and error lines are logged together in one write after all profiles are read.
            Log.Write(result.ToString());
        }

        /// <summary>
        /// Reads HKCU Software\Microsoft\Office\16.0\&lt;app&gt;\Resiliency for four application
        /// names and lists the values of three known subkeys. Binary values are formatted by
        /// Util.ConvertFormatBinaryByteArray, DWORDs are printed in decimal, and strings as stored.
        /// Any other kind keeps the text "unable to parse".
        /// </summary>
        private void GetOfficeResiliencyInfo()
        {
            StringBuilder result = new StringBuilder();
            try
            {
                List<string> appNames = new List<string>();
                appNames.Add("Outlook");
                appNames.Add("Excel");
                appNames.Add("Word");
                appNames.Add("PowerPoint");



                foreach (string appName in appNames)
                {

                    // Only the 16.0 path of the current user's hive is read; an app without this
                    // key adds nothing.
                    using (RegistryKey regKeyResiliency = Registry.CurrentUser.OpenSubKey(string.Format(@"Software\Microsoft\Office\16.0\{0}\Resiliency", appName)))
                    {
                        if (regKeyResiliency != null)
                        {
                            foreach (string keyName in regKeyResiliency.GetSubKeyNames())
                            {
                                // All other Resiliency subkeys are ignored.
                                if ( keyName.Equals("CrashingAddinList") ||
                                    keyName.Equals("DisabledItems") ||
                                    keyName.Equals("DoNotDisableAddinList"))
                                {
                                    result.AppendLine(string.Format("{0} - {1}", appName, keyName));
                                    // The underline matches the heading length, e.g. Word and
                                    // DisabledItems give 4 + 13 + the 3 characters of " - " = 20
                                    // dashes.
                                    result.AppendLine(new String('-', appName.Length + keyName.Length + 3));
                                    RegistryKey subkey = regKeyResiliency.OpenSubKey(keyName);
                                    foreach (string value in subkey.GetValueNames())
                                    {
                                        try {
                                            string displayString = "unable to parse";
                                            // The value kind is compared by its enum name, so
                                            // kinds such as ExpandString or MultiString fall
                                            // through all three checks.
                                            if (subkey.GetValueKind(value).ToString().Equals("Binary"))
                                            {
                                                displayString = Util.ConvertFormatBinaryByteArray((byte[])subkey.GetValue(value));
                                            }
                                            if (subkey.GetValueKind(value).ToString().Equals("DWord"))
                                            {
                                                displayString = ((int)subkey.GetValue(value)).ToString();
                                            }
                                            if (subkey.GetValueKind(value).ToString().Equals("String"))
                                            {
                                                displayString = (string)subkey.GetValue(value);
                                            }
                                            // A value that fails to read or convert throws before
                                            // this line and is dropped without any output.
                                            result.AppendLine(String.Format("{0,-25} {1}", value, displayString));
                                        }
                                        catch (Exception){ } //no actions    
                                    }
                                    result.AppendLine();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ) { }//no actions
            // Also reached after an outer failure, so whatever was gathered up to that point is
            // still logged.
            Log.Write(result.ToString());
        }
        /// <summary>
        /// Returns one line per subkey of key: the FriendlyName value, or the subkey name when that
        /// value is absent, padded to 70 characters, then LoadBehavior. seenBefore is shared across
        /// the three keys of one app, so a name listed from an earlier key is skipped later. For
        /// example, an add-in in both HKCU and HKLM shows only its HKCU value. A null key returns
        /// an empty string.
        /// </summary>
        private string GetAddinSubkeyValues(RegistryKey key, ref IList<string> seenBefore)
        {
            StringBuilder sb = new StringBuilder();
            if (key != null)
            {
                foreach (string keyName in key.GetSubKeyNames())
                {
                    try
                    {
                        RegistryKey subkey = key.OpenSubKey(keyName);
                        string name = (string)subkey.GetValue("FriendlyName", keyName);
                        if (!seenBefore.Contains(name))
                        {
                            seenBefore.Add(name);
                            // A missing LoadBehavior reads as the -1 default and prints as "not
                            // found".
                            int value = (int)subkey.GetValue("LoadBehavior", -1);
                            string loadBehaviorValue = (value == -1) ? "not found" : value.ToString();
                            sb.AppendLine(String.Format("{0,-70} {1}", name, loadBehaviorValue));
                        }
                    }
                    catch (Exception)
                    {
                        sb.AppendLine("problem accessing subkey");
                    }
                }

            }
            return sb.ToString();
        }
        /// <summary>
        /// For each of four apps, lists add-ins from three keys in order: HKCU, HKLM at the same
        /// path, and HKLM Wow6432Node. Absent keys produce empty output and add nothing. A failure
        /// for one app adds a message line and moves on to the next app.
        /// </summary>
        private void GetOfficeAddIns()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // {0} takes the app name, e.g. Excel gives SOFTWARE\Microsoft\Office\Excel\Addins.
                string HKCUoffAddinsStr = @"SOFTWARE\Microsoft\Office\" + "{0}" + @"\Addins";
                string HKLMoff32bitAddinsWow6432nodeStr = @"SOFTWARE\Wow6432Node\Microsoft\Office\" + "{0}" + @"\Addins";
                
                sb.AppendLine("Note: AddIns listed in the form {Name} {LoadBehavior} ");
                //possible load behavior values: https://docs.microsoft.com/en-us/visualstudio/extensibility/configuring-loadbehaviorvalue-and-commandpreload-in-the-pkgdef-file?view=vs-2017 
                List<string> listOfficeApps = new List<string>();
                listOfficeApps.Add("Outlook");
                listOfficeApps.Add("Excel");
                listOfficeApps.Add("Word");
                listOfficeApps.Add("PowerPoint");

                foreach(string appName in listOfficeApps)
                {
                    sb.AppendLine(appName);
                    sb.AppendLine(new String('-', appName.Length));
                    try {
                        RegistryKey regKeyHKCU = Registry.CurrentUser.OpenSubKey(string.Format(HKCUoffAddinsStr, appName));
                        // The HKCU path template is reused here against HKLM.
                        RegistryKey regKeyHKLM = Registry.LocalMachine.OpenSubKey(string.Format(HKCUoffAddinsStr, appName));
                        RegistryKey regKeyWow64 = Registry.LocalMachine.OpenSubKey(string.Format(HKLMoff32bitAddinsWow6432nodeStr, appName));
                        // A new list for each app, so the same add-in name can still appear under
                        // several apps.
                        IList<string> siteWideRecords = new List<string>();
                        List<RegistryKey> regKeyList = new List<RegistryKey>();
                        regKeyList.Add(regKeyHKCU);
                        regKeyList.Add(regKeyHKLM);
                        regKeyList.Add(regKeyWow64);

                        foreach (RegistryKey key in regKeyList)
                        {
                            string keyOutput = GetAddinSubkeyValues(key, ref siteWideRecords);
                            if ((String.IsNullOrEmpty(keyOutput)))
                            {
                                continue;
                            }
                            else sb.Append(keyOutput);
                        }
                        sb.AppendLine();
                    }
                    catch (Exception) {
                        sb.AppendLine("problem accessing regkey");
                    }


                }
            }
            catch (Exception) { }
            Log.Write(sb.ToString());
        }

        /// <summary>
        /// Runs bitsadmin /list, captures its output in a StringWriter and logs it. Any exception
        /// is logged in place of the output.
        /// </summary>
        private void GetPendingBITSJobs()
        {
            AddSubheading("[Background Intelligent Transer Service (BITS) Jobs]");
            Log.Write("[Background Intelligent Transer Service (BITS) Jobs]");

            try
            {
                StringWriter sw = new StringWriter();
                Util.ExecuteProcess("bitsadmin.exe", "/list", sw);
                Log.Write(sw.ToString());
            }
            catch (Exception ex) { Log.Write(ex); }
        }

        /// <summary>
        /// Reads the multi-string PendingFileRenameOperations value under Session Manager. The
        /// subheading is added only after the read returns, so an exception in the read drops the
        /// whole section without a heading.
        /// </summary>
        private void GetPendingFileRenames()
        {
            try
            {
                List<string> list = Util.GetRegValueMultiString(Registry.LocalMachine, @"System\CurrentControlSet\Control\Session Manager",
                    "PendingFileRenameOperations", "no files found");

                AddSubheading("[Pending file rename operations]");
                Log.Write("[Pending file rename operations]");
                Log.Write("--------------------------------");

                // An empty list logs a fixed message; otherwise each entry is logged on its own
                // line, followed by a blank line.
                if (list.Count == 0)
                {
                    Log.Write("No pending file renames found.\n");
                    return;
                }
                
                list.ForEach(filepath => Log.Write(filepath));
                Log.Write("\n");
                

            }
            catch (Exception ) { }
        }
        /// <summary>
        /// Row type for the installed-apps table. Every property defaults to a single space, so
        /// fields left unset, as in folder-based entries, are never null.
        /// </summary>
        public class AppInfoObject : CollectionObjectBase
        {
            public AppInfoObject() { }
            public string Name { get; set; } = " ";
            public string DisplayVersion { get; set; } = " ";
            public string InstallDate { get; set; } = " ";
            public string Publisher { get; set; } = " ";
            public string HelpLink { get; set; } = " ";
        }

    }

}
