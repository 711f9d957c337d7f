/*
 * Detects a connected docking station by matching the device IDs that WMI reports against a table
 * of known hardware ID prefixes, then gathers firmware details for the matched dock. The
 * constructor fills that table. Run logs the device-install policy registry values, calls
 * DetectDock, and branches on the matched entry's code name. Each branch either runs bundled
 * version tools or, for entries flagged for it, queries a WMI class. ExtractFiles must run before
 * Run, because the tool methods launch executables from folders under toolPath that it creates.
 * Tool output is read from toolPath or the working directory and archived under commandName, and
 * Cleanup removes leftover logs.
 */
using System;

using System.Collections.Generic;

using System.Diagnostics;

using System.IO;

using System.Management;


using Microsoft.Win32;

namespace ImageDiags

{
    /// <summary>
    /// The table in dockingStations is built once per instance and read only by DetectDock.
    /// Supporting another dock means adding one entry in the constructor and, if it needs its own
    /// tools, a branch in Run keyed on its code name.
    /// </summary>
    public class Dock : ToolBase

    {

        /// <summary>
        /// Describes a known docking station PNPDeviceID.

        /// If a dock is found, it tells you what the pretty name is for the dock (e.g. "HP UltraSlim Docking Station") 
        /// and the code name for that dock ("Quest1").

        /// </summary>

        private class DockingStation

        {
            public DockingStation()
            {
            }

            /// <param name="hwidNIC">Hardware ID of the NIC device that the USB dock creates when attached.</param>
            public DockingStation(string productName, string codeName, string hwid, string hwidNIC, bool supportsETag)

            {

                ProductName = productName;

                CodeName = codeName;

                HWID = hwid;

                HWIDNIC = hwidNIC;

                SupportsETag = supportsETag;

            }

            public string ProductName { get; }

            public string CodeName { get; }

            /// <summary>
            /// Holds the same text as the entry's dictionary key; DetectDock matches on the key,
            /// not on this property.
            /// </summary>
            public string HWID { get; }

            public string HWIDNIC { get; }

            /// <summary>
            /// Read only in Run's last branch: true makes Run query the WMI provider for accessory
            /// data, while false leaves that branch writing just an empty log line.
            /// </summary>
            public bool SupportsETag { get; }

            private string macAddress = string.Empty;
            public string MACAddress => macAddress;
        }

        /// <summary>
        /// Keyed by hardware ID prefix. Dictionary.Add throws on a repeated key, so the constructor
        /// fails if two entries share a prefix. DetectDock stops at the first key, in enumeration
        /// order, that a device ID starts with.
        /// </summary>
        private Dictionary<string, DockingStation> dockingStations = new Dictionary<string, DockingStation>();

        /// <summary>
        /// Enables the tool and loads the fixed table; each entry's key repeats its hwid argument,
        /// and the code names are what Run branches on.
        /// </summary>
        public Dock() : 
            base("DOCK", "Docking Station Devices")

        {

            enabled = true;

            description = "Collects FW version information for supported docking stations";

            // Keys are prefixes: a reported PNP device ID carries further text after them, such as
            // an instance path, which is why DetectDock uses StartsWith rather than equality.
            dockingStations.Add(@"USB\VID_0424&PID_5434", new DockingStation(
                productName: "HP UltraSlim Docking Station",

                codeName: "Quest1",

                hwid: @"USB\VID_0424&PID_5434",

                hwidNIC: string.Empty,

                supportsETag: false));

            dockingStations.Add(@"USB\VID_0424&PID_2134", new DockingStation(
                productName: "HP 2013 UltraSlim Docking Station",
                codeName: "Quest2",
                hwid: @"USB\VID_0424&PID_2134",
                hwidNIC: string.Empty,
                supportsETag: false));

            // The only PCI-bus key; its code name sends Run to both the DisplayPort firmware query
            // and GetTrumpDockInfo.
            dockingStations.Add(@"PCI\VEN_1B21&DEV_1142", new DockingStation(
                productName: "HP Elite Thunderbolt 3 Dock G1",
                codeName: "Trump",
                hwid: @"PCI\VEN_1B21&DEV_1142",
                hwidNIC: @"PCI\VEN_14E4&DEV_1682",
                supportsETag: false));

            dockingStations.Add(@"USB\VID_17E9&PID_4354", new DockingStation(
                productName: "HP Elite USB-C Docking Station G1 & G2",
                codeName: "Ace",
                hwid: @"USB\VID_17E9&PID_4354",
                hwidNIC: @"USB\VID_0BDA&PID_8153",
                supportsETag: false));

            dockingStations.Add(@"USB\VID_03F0&PID_0867", new DockingStation(
                productName: "HP USB-C Universal Dock",
                codeName: "Crawford",
                hwid: @"USB\VID_03F0&PID_0867",
                hwidNIC: @"USB\VID_0BDA&PID_8153",
                supportsETag: false));

            dockingStations.Add(@"USB\VID_2109&PID_8888", new DockingStation(
                productName: "HP Thunderbolt 3 Dock G2",
                codeName: "Hook",
                hwid: @"USB\VID_2109&PID_8888",
                hwidNIC: @"USB\VID_0BDA&PID_8153",
                supportsETag: false));

            dockingStations.Add(@"USB\VID_03F0&PID_046A", new DockingStation(
                productName: "HP Elite USB-C Dock G1 & G3",
                codeName: "Mockingjay1 & Mockingjay2",
                hwid: @"USB\VID_03F0&PID_046A",
                hwidNIC: @"USB\VID_0BDA&PID_8153",
                supportsETag: false));

            dockingStations.Add(@"USB\VID_03F0&PID_484A", new DockingStation(
                productName: "HP Elite USB-C Dock G4",
                codeName: "Mockingjay3",
                hwid: @"USB\VID_03F0&PID_484A",
                hwidNIC: @"USB\VID_0BDA&PID_8153",
                supportsETag: false));

            // Only this entry and the next set supportsETag, so Run's final branch calls
            // GetETagInfo for them. The other entries without a dedicated branch get only an empty
            // log line.
            dockingStations.Add(@"USB\VID_03F0&PID_0A6B", new DockingStation(
                productName: "HP USB-C/A Universal Dock G2",
                codeName: "Adicora-D",
                hwid: @"USB\VID_03F0&PID_0A6B",
                hwidNIC: @"USB\VID_0BDA&PID_8153",
                supportsETag: true));

            dockingStations.Add(@"USB\VID_03F0&PID_046B", new DockingStation(
                productName: "HP USB-C Dock G5",
                codeName: "Adicora-A",
                hwid: @"USB\VID_03F0&PID_046B",
                hwidNIC: @"USB\VID_0BDA&PID_8153",
                supportsETag: true));
        }
        /// <summary>
        /// Logs the install-restriction policy before detection, so it is recorded even when no
        /// dock is attached. Code-name branches are tested in order; the first and third compare
        /// ordinally and case-sensitively, the second ignores case. Every branch that runs a tool
        /// needs ExtractFiles to have placed it in toolPath.
        /// </summary>
        public override void Run()
        {
            Log.Write(GetDeviceInstallRestrictions());
            DockingStation dock = null;

            // DetectDock leaves dock null when it returns false, so this return keeps the
            // code-name checks below from dereferencing null.
            if (!DetectDock(out dock))

            {

                Log.Write("No docking station device detected.");

                return;

            }

            Log.Write($"\"{dock.ProductName}\" dock connected.");
            if (dock.CodeName.Equals("Quest1"))

            {

                Log.Write("This generation of the dock is not FW upgradeable, so no FW info will be collected.");

            }

            else
                if (dock.CodeName.Equals("Quest2", StringComparison.InvariantCultureIgnoreCase))
            {
                // The bool result is discarded; failures are logged inside, and any version other
                // than all zeros also triggers the detailed dump.
                GetSynapticsDPFWVersion();
            }

            else
                if (dock.CodeName.Equals("Trump"))
            {
                GetSynapticsDPFWVersion();
                GetTrumpDockInfo();
            }

            //If ETag hasn't been added yet, legacy docks may fall through to here
            else
            {
                if (dock.SupportsETag)
                {
                    GetETagInfo();
                }

                Log.Write();

            }

        }

        /// <summary>
        /// Writes the embedded tools under toolPath before Run needs them: the updater executable
        /// at the root, and each resource group into a subfolder created if missing. These folder
        /// names must match the paths built in the GetTrump*Info methods, which locate their
        /// executables as toolPath plus the same subfolder.
        /// </summary>
        public override void ExtractFiles()

        {

            if (!Directory.Exists(toolPath)) Directory.CreateDirectory(toolPath);

            string vmmupdaterPath = Path.Combine(toolPath, "VmmUpdater_v.8.1.3.0.exe");

            Util.ExtractEmbeddedResource("ImageDiags.Tools.Dock.VmmUpdater_v.8.1.3.0.exe", vmmupdaterPath);

            string trumpPath = Path.Combine(toolPath, @"Trump\ASM1042A");

            if (!Directory.Exists(trumpPath)) Directory.CreateDirectory(trumpPath);

            Util.ExtractEmbeddedResourcesWithPrefix("ImageDiags.Tools.Dock.Trump.ASM1042A", trumpPath);

            trumpPath = Path.Combine(toolPath, @"Trump\ASM1074");

            if (!Directory.Exists(trumpPath)) Directory.CreateDirectory(trumpPath);

            Util.ExtractEmbeddedResourcesWithPrefix("ImageDiags.Tools.Dock.Trump.ASM1074", trumpPath);

            trumpPath = Path.Combine(toolPath, @"Trump\ConexantAudio");

            if (!Directory.Exists(trumpPath)) Directory.CreateDirectory(trumpPath);

            Util.ExtractEmbeddedResourcesWithPrefix("ImageDiags.Tools.Dock.Trump.ConexantAudio", trumpPath);

            trumpPath = Path.Combine(toolPath, @"Trump\IntelT3");

            if (!Directory.Exists(trumpPath)) Directory.CreateDirectory(trumpPath);

            Util.ExtractEmbeddedResourcesWithPrefix("ImageDiags.Tools.Dock.Trump.IntelT3", trumpPath);

        }

        /// <summary>
        /// Builds the report as text so Run can log it in one call. Any exception while reading the
        /// registry becomes its message line in the returned text instead of propagating.
        /// </summary>
        private string GetDeviceInstallRestrictions()

        {

            StringWriter sw = new StringWriter();

            sw.WriteLine($"Windows Device Install Restrictions");

            sw.WriteLine($"-----------------------------------");

            try

            {

                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\DeviceInstall\Restrictions");

                // OpenSubKey returns null when the policy key is absent, which is reported as a
                // line rather than as an error.
                if (key == null)
                {
                    sw.WriteLine("DeviceInstall key not found");
                    return sw.ToString();
                }

                Util.TraverseRegTree(sw, key, 4);

            }

            catch (Exception ex)

            {

                sw.WriteLine(ex.Message);

            }

            return sw.ToString();

        }

        /// <summary>

        /// Queries WMI for a connected dock.

        /// </summary>

        private bool DetectDock(out DockingStation dockFound)
        {
            dockFound = null;
            // Collects the PNPDeviceID of every Plug and Play entity. The device loop is
            // outermost, so the first device in WMI order that matches any key decides the result:
            // if USB\VID_03F0&PID_046A\x is listed before a device matching the PCI key, the entry
            // under that USB key is returned.
            IList<string> deviceList = Util.QueryWMIList(@"root\CIMV2", "SELECT PnPDeviceID FROM Win32_PnPEntity", "PNPDeviceID");
            foreach (string pnpDeviceID in deviceList)
            {
                foreach (KeyValuePair<string, DockingStation> kvp in dockingStations)
                {
                    // StartsWith with no comparison argument is culture-sensitive and
                    // case-sensitive, so the device ID must use the same letter case as the key.
                    if (pnpDeviceID.StartsWith(kvp.Key))
                    {
                        dockFound = kvp.Value;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the bundled updater with -s -v and reads its result from update.log in the current
        /// working directory, not toolPath. The first line must start with "ver" in any case, and
        /// the rest is the version, so "ver1.02.003" yields "1.02.003". Returns false only when an
        /// exception reaches the outer catch; a missing or unrecognised log still returns true.
        /// </summary>
        private bool GetSynapticsDPFWVersion()
        {

            //Details for .dp (DisplayPort hub) devices
            try
            {

                Process process = new Process();

                process.StartInfo.UseShellExecute = false;

                process.StartInfo.FileName = Path.Combine(toolPath, "VmmUpdater_v.8.1.3.0.exe");

                process.StartInfo.Arguments = "-s -v";

                process.StartInfo.CreateNoWindow = true;

                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                process.StartInfo.RedirectStandardOutput = false;

                process.Start();

                // Waits for exit so that update.log is complete before it is read.
                process.WaitForExit();

                if (File.Exists("update.log"))
                {

                    string[] updateLogLines = File.ReadAllLines("update.log");

                    if (updateLogLines.Length != 0)
                    {

                        string output = updateLogLines[0];

                        // The Length check keeps a bare "ver" line from producing an empty
                        // version.
                        if (output.StartsWith("ver", StringComparison.InvariantCultureIgnoreCase) && output.Length > 3)

                        {

                            string version = output.Substring(3, output.Length - 3);

                            StringWriter sw = new StringWriter();

                            // Exact string match. Only this value gets the note; any other value
                            // is logged and followed by the detailed dump in GetSynapticsDPInfo.
                            if (version.Equals("0.00.000"))

                            {

                                sw.WriteLine("Note: Firmware version 0.00.000 indicates no DisplayPort monitor is attached when ImageDiags was run.  A DisplayPort monitor is");

                                sw.WriteLine("required to be attached in order to determine the firmware version on the DisplayPort hub on this dock.");
                                sw.WriteLine("");

                                Log.Write(sw.ToString());

                            }

                            else

                            {

                                Log.Write($"Synaptics DP FW version = {version}");

                                //Collect more detailed info
                                GetSynapticsDPInfo();

                            }

                        }
                    }

                    //Archive and delete the existing log
                    try
                    {
                        // The log is copied into toolPath for archiving and the working-directory
                        // copy is deleted, so the next run's File.Exists check sees only fresh
                        // output. File.Copy without overwrite throws if toolPath already holds
                        // update.log; the catch logs this, and the working copy is then not
                        // deleted.
                        if (File.Exists("update.log"))
                        {
                            string logpath = Path.Combine(toolPath, "update.log");
                            File.Copy("update.log", logpath);
                            Archive.AddFile(logpath,commandName);
                            File.Delete("update.log");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }

                return true;

            }

            catch (Exception ex)

            {

                Log.Write(ex);

                return false;

            }

        }

        /// <summary>
        /// Has the same updater dump its details to VmmUpdater.log in toolPath and archives that
        /// file. Returns false when the file is absent after the wait or when anything throws.
        /// </summary>
        private bool GetSynapticsDPInfo()
        {

            try
            {

                string filepath = Path.Combine(toolPath, "VmmUpdater.log");

                Process process = new Process();

                process.StartInfo.UseShellExecute = false;

                process.StartInfo.FileName = Path.Combine(toolPath, "VmmUpdater_v.8.1.3.0.exe");

                // The quoted path follows -d with no space, e.g. -d"C:\Tools\VmmUpdater.log" -s.
                process.StartInfo.Arguments = string.Format("-d\"{0}\" -s",filepath);

                process.StartInfo.CreateNoWindow = true;

                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                process.StartInfo.RedirectStandardOutput = false;

                process.Start();

                process.WaitForExit();
                System.Threading.Thread.Sleep(5000); //wait for output file to be written

                if (!File.Exists(filepath))
                {
                    Log.Write($"{filepath} not found.");
                    return false;
                }
                Archive.AddFile(Path.Combine(toolPath, "VmmUpdater.log"), commandName);

                return true;

            }

            catch (Exception ex)

            {

                Log.Write(ex);

                return false;

            }

        }

        /// <summary>

        /// Collect these specific details from Trump, an model with an embedded FW version
        /// </summary>

        private void GetTrumpDockInfo()

        {

            // The first chip query doubles as the connection check. It returns false when its tool
            // fails to run or prints no usable version line, and then the other three tools are
            // skipped.
            if (!GetTrumpASM1042AInfo())
            {
                //No point in the rest of these results, they all show FW=FF.FF.FF
                Log.Write("(HP Elite Thunderbolt 3 Dock G1 not fully connected)");
                return;
            }
            // These three return nothing and log their own failures, so one failing does not stop
            // the next.
            GetTrumpASM1074Info();
            GetTrumpConexantAudioInfo();
            GetTrumpIntelT3Info();
        }

        /// <summary>
        /// Captures the tool's console output in Tw and takes the version from the first line
        /// beginning "Version--&gt;" in any case. Splitting on '&gt;' gives exactly two items when
        /// that arrow is the line's only '&gt;': "Version--&gt;12_34_56" becomes "12.34.56" after
        /// underscores turn into dots and letters go upper case. Any other split leaves fwVersion
        /// empty, and the method returns false.
        /// </summary>
        public bool GetTrumpASM1042AInfo()

        {
            string fwVersion = string.Empty;

            int exitCode = 0;

            TextWriter Tw = new StringWriter();
            string ASM1042APath = Path.Combine(Path.Combine(toolPath, @"Trump\ASM1042A"), "ASM104_MPTool.exe");
            if (!Util.ExecuteProcess(ASM1042APath, "/d", Tw))

            {

                Log.Write($"ASM104_MPTool.exe failed to execute.");
                return false;
            }

            // Splitting on both CR and LF and dropping empty entries treats CRLF and LF output
            // alike.
            string[] lines = Tw.ToString().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in lines)

            {

                if (line.StartsWith("Version-->", StringComparison.InvariantCultureIgnoreCase))

                {

                    string[] items = line.Split('>');

                    if (items.Length == 2) fwVersion = items[1].Replace('_', '.').ToUpper();

                    break;

                }

            }

            if (exitCode != 0)

            {

                Log.Write($"ASM104_MPTool.exe error. Exit code = {exitCode}");
                return false;
            }

            if (fwVersion.Equals(string.Empty))
                return false;

            Log.Write($"ASM1042A version = {fwVersion}");
            return true;
        }

        /// <summary>
        /// Runs the chip tool with its options, then reads the version from ASM107xVersion.txt in
        /// the tool's folder, trimmed. Failures are logged and copied into the inherited exitCode
        /// field instead of being thrown.
        /// </summary>
        private void GetTrumpASM1074Info()

        {

            int exitCode = 0;

            string ASM1074Path = Path.Combine(Path.Combine(toolPath, @"Trump\ASM1074"), "HP_107xFWWriter2415_Config140415030000V10.exe");

            string ASM1074LogPath = Path.Combine(Path.Combine(toolPath, @"Trump\ASM1074"), "ASM107xVersion.txt");

            if (!Util.ExecuteProcess(ASM1074Path, "/VID 103C /O /SILENT"))

            {

                Log.Write($"{"HP_107xFWWriter2415_Config140415030000V10.exe"} failed to execute. Exit code {exitCode}");

                this.exitCode = exitCode;

            }

            else

                if (exitCode != 0)

            {

                Log.Write($"{"HP_107xFWWriter2415_Config140415030000V10.exe"} failed to execute. Exit code {exitCode}");

                this.exitCode = exitCode;

            }

            else

            {

                if (!File.Exists(ASM1074LogPath))

                {

                    Log.Write($@"The log file ""{ASM1074LogPath}"" was not found.");

                }

                else

                {

                    string ASM1074Ver = File.ReadAllText(ASM1074LogPath).Trim();

                    Log.Write($"ASM1074 version = {ASM1074Ver}");

                }

            }


        }

        /// <summary>
        /// Runs the audio chip tool in check mode and logs the value of each line in its log that
        /// starts with "CURRENT_VERSION". Any exception, including one from the file deletion, is
        /// logged and ends the method.
        /// </summary>
        private void GetTrumpConexantAudioInfo()

        {

            try

            {

                string conexantPath = Path.Combine(Path.Combine(toolPath, @"Trump\ConexantAudio"), "FWUpdate006.exe");

                string conexantLogPath = Path.Combine(Path.Combine(toolPath, @"Trump\ConexantAudio"), "FWUpdate006.log");

                // Removing the earlier log first ensures that a file found after the run was
                // written by this run.
                if (File.Exists(conexantLogPath)) File.Delete(conexantLogPath);
                if (!Util.ExecuteProcess(conexantPath, "-check_version"))

                {

                    Log.Write($"FWUpdate006.exe failed to execute.");

                    return;

                }

                if (!File.Exists(conexantLogPath))

                {

                    Log.Write($"FWUpdate006.log was not found.");

                    return;

                }

                string[] lines = File.ReadAllLines(conexantLogPath);

                foreach (string line in lines)

                {

                    if (line.StartsWith("CURRENT_VERSION", StringComparison.InvariantCultureIgnoreCase))

                    {

                        // Each matching line is split on '=', so "CURRENT_VERSION=1.2.3" logs
                        // "1.2.3". A line with more than one '=' ends the whole scan rather than
                        // skipping just that line, and several matching lines each log a version.
                        string[] items = line.Split('=');

                        if (items.Length != 2) return;

                        Log.Write($"Conexant Audio version = {items[1]}");

                    }

                }

            }

            catch (Exception ex)

            {

                Log.Write(ex);

            }

        }

        /// <summary>
        /// The tool runs with toolPath as its working directory, and its output is read from
        /// version.txt there; the caller's current directory is saved and put back afterwards.
        /// </summary>
        private void GetTrumpIntelT3Info()

        {

            string intelPath = Path.Combine(Path.Combine(toolPath, @"Trump\IntelT3"), "ThunderboltUpdaterDevice.CMD.exe");

            string intelLogPath = Path.Combine(toolPath, "version.txt");
            // Stale output is removed so that only this run's file is parsed.
            if (File.Exists(intelLogPath)) File.Delete(intelLogPath);

            string currentDir = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(toolPath);
            bool succeeded = Util.ExecuteProcess(intelPath, "-d");
            // Restored before any result handling, so the early returns below leave the caller's
            // working directory unchanged.
            Directory.SetCurrentDirectory(currentDir);

            if (!succeeded)
            {
                return;
            }

            string[] lines = new string[0];

            if (File.Exists(intelLogPath))

                lines = File.ReadAllLines(intelLogPath);

            else
                return;

            try

            {

                foreach (string line in lines)

                {

                    // Case-insensitive substring match. For "Firmware Version: 12.34" the split on
                    // ':' gives items[1] " 12.34", which is logged with its leading space; a line
                    // with more colons logs only the text between the first two.
                    if (line.IndexOf("Firmware Version", StringComparison.InvariantCultureIgnoreCase) > -1)

                    {

                        string[] items = line.Split(':');

                        if (items.Length > 1)

                        {

                            Log.Write($"Intel Thunderbolt3 version = {items[1]}");

                            return;

                        }

                        //The file content format changed for the Intel T3 HBR3 FW on Charlie, so this won't match.

                        Log.Write($"Intel Thunderbolt3 version = {line}");

                        return;

                    }

                }

            }

            catch (Exception ex)

            {

                Log.Write(ex);

            }

        }
        private void GetETagInfo()
        {
            //Manually check if WMI provider applies here, since WRT service may not be up

            string nsDefaultRoot = @"root/HP/InstrumentedServices/v1";
            // The path is split on '/' into a queue. The first segment is dequeued and passed as
            // the root, and the queue passed with it then holds the remaining three segments.
            Queue<string> nsParts = new Queue<string>(nsDefaultRoot.Split('/'));
            bool WMIProviderInstalled = Util.WMINamespaceExists(nsParts.Dequeue(), nsParts);
            if (!WMIProviderInstalled)
            {
                //ETag WMI provider needs to be installed and a reboot is required
                if (!InstallETagWMIProvider())
                {
                    Log.Write("Failed to install ETag WMI provider. Try installing manually.");
                }
                else
                {
                    Log.Write("The ETag WMI provider was installed. Please reboot to complete installation.");
                }
                return;
            }
            // Reached only when the namespace exists; the class can still be missing, which leads
            // to the same install path.
            WMIProviderInstalled = Util.WMIClassExists(nsDefaultRoot, "HP_DockAccessory");
            if (!WMIProviderInstalled)
            {
                //ETag WMI provider needs to be installed and a reboot is required
                if (!InstallETagWMIProvider())
                {
                    Log.Write("Failed to install ETag WMI provider. Try installing manually.");
                }
                else
                {
                    Log.Write("The ETag WMI provider was installed. Please reboot to complete installation.");
                }
                return;
            }

            IDictionary<string, string> props = Util.QueryWMITable(@"root/HP/InstrumentedServices/v1", "SELECT * FROM HP_DockAccessory");
            // An empty result is logged, and the loop below then writes nothing.
            if (props.Count == 0)
            {
                Log.Write("No ETag information was found. Try installing the latest dock firmware.");
            }

            foreach (var prop in props)
            {
                // Names are left-aligned in 25 characters and values in 40, so a 10-character name
                // is followed by 15 spaces before "= ".
                Log.Write($"{prop.Key,-25}= {prop.Value,-40}");
            }
        }

        /// <summary>
        /// Extracts the embedded MSI into toolPath and installs it silently with msiexec, logging
        /// verbosely to a file in the application folder. Returns true only for exit code 0. The
        /// log is deleted on success and kept on failure, so the path given in the message can be
        /// opened.
        /// </summary>
        private bool InstallETagWMIProvider()
        {
            //Extract the MSI and run it with msiexec

            string msiPath = Path.Combine(toolPath, "HP_DockAccessoryWMIProvider.msi");
            Util.ExtractEmbeddedResource("ImageDiags.Tools.Dock.HP_DockAccessoryWMIProvider.msi", msiPath);
            if (!File.Exists(msiPath))
            {
                Log.Write("Failed to extract ETag provider installation HPDockWMIProvider.exe. Try installing manually.");
                return false;
            }

            string logPath = Path.Combine(Util.ApplicationPath, "HP_DockAccessoryWMIProvider.log");

            // /qn suppresses all installer UI, and /lv* writes a verbose log with every logging
            // option to logPath.
            int exitCode = Util.ExecuteProcessExitCode("msiexec.exe", $"/i \"{msiPath}\" /qn /lv* \"{logPath}\"");

            if (exitCode != 0)
            {
                Log.Write($"Failed to execute ETag provider installation HPDockWMIProvider.exe. See \"{logPath}\" for details.");
                return false;
            }
            File.Delete(logPath);
            return true;
        }


        /// <summary>
        /// After the base cleanup, removes VmmUpdater.log from both the current working directory
        /// and the application folder when present.
        /// </summary>
        public override void Cleanup()

        {

            base.Cleanup();

            if (File.Exists("VmmUpdater.log")) File.Delete("VmmUpdater.log");

            string tempFilePath = Path.Combine(Util.ApplicationPath, "VmmUpdater.log");

            if (File.Exists(tempFilePath)) File.Delete(tempFilePath);

        }

    }

}
