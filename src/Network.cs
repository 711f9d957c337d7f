/*
 * Collects network diagnostics into the tool log as a fixed sequence of headed sections. The
 * content comes from four kinds of source: registry dumps through Util.TraverseRegTree, version
 * data of files on disk, a WMI device lookup, and the captured output of ipconfig, route, netsh
 * and a batch script. Run fixes the order of the sections, and GetNetworkSettings in turn runs the
 * ipconfig, route and netsh sections between its two registry dumps. Each external command in
 * RunIpconfig and RunNetshMb runs in its own try block, so a failing command adds one problem line
 * and the next command still runs. MBBGather also adds a zip of its batch output folder to the
 * archive when that folder exists.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.Win32;


namespace ImageDiags
{
    /// <summary>
    /// Registered with ToolBase under the name "Network" and the title "Network Settings". Its
    /// methods share the inherited Log, Archive, toolPath and CommandName rather than fields of
    /// their own.
    /// </summary>
    public class Network : ToolBase
    {

        /// <summary>
        /// Sets the inherited timeout, enabled and estimatedTimeRequired fields, and starts
        /// Subheadings as a new empty list before any section runs.
        /// </summary>
        public Network()
            : base("Network", "Network Settings")
        {
            timeout = 30000;
            enabled = true;
            estimatedTimeRequired = 10.0;
            Subheadings = new List<string>();
        }

        /// <summary>
        /// The calls run in sequence and pass no values to each other, so this order is the order
        /// of the sections in the log. An exception that escapes one of them, such as one from the
        /// resource extraction at the start of MBBGather, ends Run before the later calls.
        /// </summary>
        public override void Run()
        {
            GetNetworkSettings();
            GetWWANDllInfo();
            GetFWUpdateDriverVersion();
            MBBGather();
            GetGinaSettings();
        }

        /// <summary>
        /// Scans every WMI Win32_PnPEntity for a DeviceID containing one of two fixed PCI
        /// identifiers and maps the first match to a label: the first identifier gives "850" and
        /// the second gives "860". The DeviceID is upper-cased before the test, so its case in WMI
        /// does not matter. It returns an empty string when nothing matches or the query throws; on
        /// a throw, the message and a blank line go into the caller's writer.
        /// </summary>
        private string MBBHelper(ref StringWriter sw)
        {
            string image = "";
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPEntity");
                foreach (ManagementObject go in searcher.Get())
                {
                    // The loop breaks on the first match, so if both devices are present, the one
                    // WMI enumerates first decides the label.
                    if (go["DeviceID"].ToString().ToUpper().Contains(@"PCI\VEN_8086&DEV_7360"))
                    {
                        image = "850";
                        break;
                    }
                    else if (go["DeviceID"].ToString().ToUpper().Contains(@"PCI\VEN_8086&DEV_7560"))
                    {
                        image = "860";
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                sw.WriteLine(ex.Message);
                sw.WriteLine();
            }
            return image;
        }

        /// <summary>
        /// Runs _MBBLogGatherTool_L&lt;label&gt;.bat from toolPath through cmd.exe and waits for it
        /// to exit. It then zips the MBBLogGatherPackage folder in toolPath and adds the zip to the
        /// archive under CommandName. Messages collected in sw are logged once in the finally
        /// block, so they appear even when a step throws.
        /// </summary>
        private void MBBGather()
        {
            // devcon64.exe is extracted into toolPath before the batch starts. This call sits
            // outside the try, so an exception that escapes it is not caught in this method.
            Util.ExtractEmbeddedResource("ImageDiags.Util.Devcon.devcon64.exe", Path.Combine(toolPath, "devcon64.exe"));
            var sw = new StringWriter();

            try
            {
                AddSubheading("[MBBGather Tool]");
                Log.Write("[MBBGather Tool]");

                string image = MBBHelper(ref sw);
                // With no recognised device the label falls back to "850" and the batch still
                // runs. No match therefore yields _MBBLogGatherTool_L850.bat, while a match on the
                // second identifier yields _MBBLogGatherTool_L860.bat.
                if (image == "")
                {
                    sw.WriteLine("MBBGather - WWAN device not detected.\n");
                    image = "850";
                }

                string batFileName = string.Format("_MBBLogGatherTool_L{0}.bat", image);
                string batFile = Path.Combine(toolPath, batFileName);
                string outPath = Path.Combine(toolPath, "MBBLogGatherPackage");
                string zipFile = Path.Combine(toolPath, "MBBLogGatherPackage.zip");
                Process p = new Process();
                p.StartInfo.FileName = "cmd.exe";
                // The batch path is wrapped in quotes, so a toolPath containing spaces stays a
                // single argument to cmd /c.
                p.StartInfo.Arguments = string.Format("/c \"{0}\"", batFile);
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                // WaitForExit has no timeout, so this method blocks until cmd exits. Output is not
                // redirected, so nothing the script prints reaches sw.
                p.WaitForExit();

                // Only an existing output folder is packaged. ZipFile.CreateFromDirectory throws
                // if the zip file already exists; that message then lands in sw through the catch.
                if (Directory.Exists(outPath))
                {
                    ZipFile.CreateFromDirectory(outPath, zipFile);
                    Archive.AddFile(zipFile, CommandName);
                    sw.WriteLine("Added " + Path.GetFileName(zipFile) + " to archive.");
                }
                else
                {
                    sw.WriteLine(string.Format("Directory {0} not found. Results of MBBGather will not be collected.", outPath));
                }


            }
            catch (Exception ex)
            {
                sw.WriteLine(ex.Message);
            }
            finally
            {
                Log.Write(sw.ToString());
            }
        }


        /// <summary>
        /// Finds the driver-store folders whose full path begins with the fwupdatedriver.inf prefix
        /// and takes the fwupdatedriver.inf inside each one. It picks the newest of those files by
        /// creation time and logs the value of its first DriverVer line. The whole report is built
        /// in sw and written by the finally block, which also runs after the early return when no
        /// folder matches.
        /// </summary>
        private void GetFWUpdateDriverVersion()
        {
            var sw = new StringWriter();
            AddSubheading("[FWUpdateDriver.inf Version]");
            sw.WriteLine("[FWUpdateDriver.inf Version]");
            sw.WriteLine("----------------------------");

            try
            {
                string driverVersion = "";
                string targetDir = @"C:\Windows\System32\DriverStore\FileRepository\fwupdatedriver.inf";
                string[] directories = Directory.GetDirectories(@"C:\Windows\System32\DriverStore\FileRepository");
                // StartsWith is case-sensitive here, so only folders whose names begin with the
                // lower-case prefix are picked up. The file test below compares lower-cased paths
                // instead, so it ignores case.
                var dirList = directories.Where(dir => dir.StartsWith(targetDir));


                if (dirList.Count() < 1)
                {
                    sw.WriteLine(targetDir + " not found\n");
                    return;
                }

                List<FileInfo> fileList = new List<FileInfo>();

                foreach (string dir in dirList)
                {           
                    string[] fl = Directory.GetFiles(dir);
                    string filePath = Path.Combine(dir, "fwupdatedriver.inf");                  
                    // Each folder contributes at most one file: the one whose full path equals
                    // <folder>\fwupdatedriver.inf, ignoring case.
                    var fl2 = fl.Where(file => file.ToLowerInvariant().Equals(filePath.ToLowerInvariant()));
             
                    foreach (string file in fl2)
                    {
                        fileList.Add(new FileInfo(file));
                    }
                }


                // When several driver-store copies exist, the newest CreationTime wins. If
                // matching folders exist but none holds the inf file, fileList is empty,
                // ElementAt(0) throws ArgumentOutOfRangeException, and only that message is
                // logged.
                var orderedList = fileList.OrderByDescending(file => file.CreationTime);
                var latestFile = orderedList.ElementAt(0).FullName;

                using (StreamReader sReader = new StreamReader(latestFile))
                {                 
                    string line;
                    while ((line = sReader.ReadLine()) != null)
                    {
                        // Only a line that begins exactly with "DriverVer" counts (case-sensitive,
                        // no leading blanks), and reading stops at the first one. The text between
                        // the first '=' and any second '=' is trimmed and kept, so "DriverVer =
                        // A,B" gives "A,B". A matching line with no '=' makes tokens[1] throw, and
                        // the catch logs that message.
                        if (line.StartsWith("DriverVer"))
                        {
                            string[] tokens = line.Split('=');
                            driverVersion = tokens[1].Trim();
                            break;
                        }
                    }
                }
                // driverVersion is still empty only when the newest file has no line starting with
                // "DriverVer".
                if (driverVersion == "")
                    sw.WriteLine("fwupdateddriver.inf found but unable to parse version.\n");
                else
                    sw.WriteLine(driverVersion);

                sw.WriteLine();

            }
            catch (Exception ex)
            {
                sw.WriteLine(ex.Message);
            }
            finally
            {
                Log.Write(sw.ToString());
            }
        }

        /// <summary>
        /// Logs one line per candidate file: first the top-level .dll files in C:\Windows that
        /// start with either of two fixed prefixes, then six fixed paths. For each existing file it
        /// logs the path padded to 61 characters, the creation time padded to 25, and then the file
        /// version. A missing file gets a "Could not find" line instead. Exceptions go to the
        /// console, not to Log.
        /// </summary>
        private void GetWWANDllInfo()
        {
            try
            {
                AddSubheading("[WWAN dll Information]");
                Log.Write("[WWAN dll Information]");
                Log.Write("----------------------");
                string rootDir = @"C:\Windows";
                string hpFileStart = Path.Combine(rootDir, "HP_").ToUpper();
                string intelFileStart = Path.Combine(rootDir, "Intel_").ToUpper();
                List<string> knownFiles = new List<string>() { @"C:\Program Files (x86)\Intel_XMM7360\Fibox64\Ude.sys", @"C:\Windows\System32\Drivers\UDE.sys",
                    @"C:\Windows\System32\Drivers\UMDF\ModemControl.dll",
                    @"C:\Windows\System32\Drivers\UMDF\IntelGNSSDriver.dll",
                    @"C:\Windows\System32\Drivers\UMDF\GNSSDriverSUPLInfo-DTD.xml",
                    @"C:\Windows\System32\Drivers\UMDF\FWUpdateDriver.dll"};
                // Both the file paths and the prefixes are upper-cased before comparing, so
                // mixed-case file names still match. TopDirectoryOnly keeps files in subfolders
                // out of the list.
                List<string> allFiles = Directory.GetFiles(rootDir, "*.dll", SearchOption.TopDirectoryOnly).Where(s => s.ToUpper().StartsWith(hpFileStart) || s.ToUpper().StartsWith(intelFileStart)).ToList();
                // The fixed paths are appended after the search results, so they are listed last
                // and go through the same File.Exists check.
                allFiles.AddRange(knownFiles);

                if (allFiles.Count() != 0)
                {
                    foreach (string dllFile in allFiles)
                    {
                        if (File.Exists(dllFile))
                        {
                            FileInfo fileInfo = new FileInfo(dllFile);
                            FileVersionInfo info = FileVersionInfo.GetVersionInfo(dllFile);
                            // PadRight only pads and never cuts, so a path longer than 61
                            // characters is kept whole and pushes the later columns to the right.
                            // CreationTime is local time, formatted with the current culture.
                            string outputLine = string.Format("{0}{1}", dllFile.PadRight(61), fileInfo.CreationTime.ToString().PadRight(25));
                            if (info.FileVersion != null)
                                outputLine += info.FileVersion.Replace(',', '.');
                            else
                                outputLine += "Could not parse FileVersion";
                            Log.Write(outputLine);
                            Log.Write("");
                        }
                        else
                        {
                            Log.Write(string.Format("Could not find: {0}", dllFile));
                        }
                    }
                }
                else
                {
                    Log.Write("No WWAN DLLs found in C:\\Windows directory.");
                }

                Log.Write("");
                Log.Write("Note:  For Intel WWAN, it is expected behavior to see ModemControl.dll, GNSSDriverSUPLInfo-DTD.xml, and FWUpdateDriver.dll to ");
                Log.Write("       say Could not parse FileVersion.   For these files we are really just checking for presence on the system, so this");
                Log.Write("       message is good as it indicates the files are present on the system.");
                Log.Write("");

            }



            catch (Exception ex)
            {
                Console.WriteLine(ex.Message.ToString());
            }



            }
        /// <summary>
        /// Dumps the class key named in the header under HKLM, then runs the ipconfig, route and
        /// netsh sections, then dumps the Tcpip Parameters key. Both keys are opened read-only and
        /// closed after their dump; a missing key logs a not-found line instead. None of this is
        /// inside a try, so an exception from the registry calls here or from DumpRoutePrint leaves
        /// the method.
        /// </summary>
        private void GetNetworkSettings()
        {
            Console.WriteLine(" Analyzing Network settings, please wait... ");
            // The empty replacement fallbacks make this encoding drop any character it cannot
            // encode or decode rather than substitute a replacement character. The writer below is
            // built with it.
            Encoding utf8 = Encoding.GetEncoding("utf-8", new EncoderReplacementFallback(string.Empty), new DecoderReplacementFallback(string.Empty));
            var stringWriter = new CustomEncodedStringWriter(new StringBuilder(), utf8);

            Log.Write("[Network Settings from HKLM\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002bE10318}]");
            Log.Write("----------------------------------------------------------------------------------------------------------");
            RegistryKey regKey = Registry.LocalMachine; 
            RegistryKey nicSubKey = regKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002bE10318}");
            if (nicSubKey == null)
            {
                Log.Write("Network Settings Registry Key not found.");
            }
            else
            {
                // TraverseRegTree receives the writer and a depth of 0, and its returned text is
                // what gets logged.
                Log.Write(Util.TraverseRegTree(stringWriter, nicSubKey, 0));
                stringWriter.Close();
                nicSubKey.Close();
            }
            Log.Write("----------");
            Log.Write("");

            // These three sections run between the two registry dumps, so their output sits
            // between the two dumps in the log.
            RunIpconfig();
            DumpRoutePrint();
            RunNetshMb();


            AddSubheading("[DHCP Parameters]");
            Log.Write("[DHCP Parameters]");
            Log.Write("-----------------");
            Log.Write("[HKEY_Local_Machine\\System\\CurrentControlSet\\Services\\Tcpip\\Parameters]");
            Log.Write("-----------------------------------------------------------------------");
            regKey = Registry.LocalMachine;
            RegistryKey DHCPSubKey = regKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters");
            if (DHCPSubKey == null)
            {
                Log.Write("TCPIP Parameters Registry Key not found.");
            }
            else
            {
                // This dump uses a plain StringWriter rather than the custom-encoded writer used
                // for the first dump.
                var stringWriter2 = new StringWriter();
                Log.Write(Util.TraverseRegTree(stringWriter2, DHCPSubKey, 0));
                stringWriter2.Close();
                DHCPSubKey.Close();
            }

            Log.Write("----------");
            Log.Write("");
        }


        /// <summary>
        /// Hands a writer that already holds the header to Util.ExecuteProcess for "route print",
        /// then logs whatever the writer holds as one block.
        /// </summary>
        private void DumpRoutePrint()
        {
            var stringWriter = new StringWriter();
            AddSubheading("[Route Print Results]");
            stringWriter.WriteLine("[Route Print Results]");
            Util.ExecuteProcess("route", "print", stringWriter);
            Log.Write(stringWriter.ToString());
        }

        /// <summary>
        /// Runs only when the Winlogon key has a Ginadll value. It logs that value, then dumps at
        /// depth 1 each of four fixed keys under HKLM\SOFTWARE that exists. The empty catch
        /// swallows every failure, so a missing Winlogon key (OpenSubKey returns null and GetValue
        /// then throws), or any later error, ends the section without a message.
        /// </summary>
        private void GetGinaSettings()
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon");
                if (key.GetValue("Ginadll") != null)
                {
                    Console.WriteLine(" Analyzing Gina settings, please wait... ");
                    AddSubheading("[GINA Settings]");
                    Log.Write("[GINA Settings]");
                    Log.Write("---------------");
                    StringWriter sw = new StringWriter();
                    sw.WriteLine(Util.TraverseSingleRegItem(sw, key, "Ginadll", 1));
                    Log.Write(sw.ToString());
                    sw = new StringWriter();
                    key.Close();
                    Log.Write();

                    // Each of the four keys is tried on its own; an absent key is skipped and the
                    // next one is still tried.
                    key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Pointsec Mobile Tech");
                    if (key != null)
                    {
                        // Each section is written from a new writer, so no later Log.Write
                        // repeats an earlier section's text.
                        sw.WriteLine(Util.TraverseRegTree(sw, key, 1));
                        Log.Write(sw.ToString());
                        sw = new StringWriter();
                        Log.Write();
                        if (key != null) { key.Close(); }
                    }

                    key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CheckPoint");
                    if (key != null)
                    {
                        sw.WriteLine(Util.TraverseRegTree(sw, key, 1));
                        Log.Write(sw.ToString());
                        sw = new StringWriter();
                        Log.Write();
                        if (key != null) { key.Close(); }
                    }

                    key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Utimaco");
                    if (key != null)
                    {
                        sw.WriteLine(Util.TraverseRegTree(sw, key, 1));
                        Log.Write(sw.ToString());
                        sw = new StringWriter();
                        Log.Write();
                        if (key != null) { key.Close(); }
                    }

                    // The last block closes the writer instead of replacing it, since no further
                    // key is dumped after it.
                    key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Cisco Systems");
                    if (key != null)
                    {
                        sw.WriteLine(Util.TraverseRegTree(sw, key, 1));
                        Log.Write(sw.ToString());
                        sw.Flush();
                        sw.Close();
                        Log.Write();
                        if (key != null) { key.Close(); }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs a series of netsh commands through one Process object, setting every StartInfo
        /// field again before each Start, and logs each output line with a leading space. The
        /// interface name parsed from the first command's output feeds the readyinfo and radio
        /// commands, so the first block must run before them. Between the mobile-broadband and WLAN
        /// commands, the method dumps the WcmSvc group policy key and prints notes on two of its
        /// values.
        /// </summary>
        private void RunNetshMb()
        {
            AddSubheading("[Netsh MB]");
            Log.Write("[Netsh MB]");
            Log.Write("----------");
            Process p = new Process();

            // Stays empty when no output line contains "Name"; the interface-specific commands
            // then run with interface="".
            String sInterfaceName = "";

            try
            {
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = "netsh.exe";
                p.StartInfo.Arguments = "mb show interfaces";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                string ipConfigOut;
                // Output is read to the end of the stream before WaitForExit, so the child cannot
                // stall on a full output pipe. Being a do-while, the loop reads and logs one line
                // before the first EndOfStream check.
                do
                {
                    ipConfigOut = p.StandardOutput.ReadLine();
                    Log.Write(" " + ipConfigOut);
                    
                    // Only the first line containing "Name" (case-sensitive, anywhere in the line)
                    // sets the name. The line is split on ':'. With exactly two parts, the trimmed
                    // right part is kept, so "  Name : Cellular" gives "Cellular". With more
                    // colons, the whole untrimmed line stays as the name.
                    if (ipConfigOut.Contains("Name"))
                    {
                        if (sInterfaceName == "")
                        {
                            sInterfaceName = ipConfigOut;
                            string[] split = ipConfigOut.Split(new Char[] { ':' });
                            if (split.Length == 2)
                                sInterfaceName = split[1].Trim();
                        }
                    }
                } while (!p.StandardOutput.EndOfStream);
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Log.Write(" netsh mb show interfaces problem - " + ex.Message);
            }
            Log.Write();


            try
            {
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = "netsh.exe";
                // The parsed name is wrapped in quotes, so a name containing spaces stays one
                // argument.
                p.StartInfo.Arguments = string.Format("mbn show readyinfo interface=\"{0}\"", sInterfaceName);
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                string ipConfigOut;
                do
                {
                    ipConfigOut = p.StandardOutput.ReadLine();
                    Log.Write(" " + ipConfigOut);
                } while (!p.StandardOutput.EndOfStream);
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Log.Write(" netsh mbn show readyinfo problem - " + ex.Message);
            }
            Log.Write();

            try
            {
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = "netsh.exe";
                p.StartInfo.Arguments = "interface ipv4 show subinterface";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                string ipConfigOut;
                do
                {
                    ipConfigOut = p.StandardOutput.ReadLine();
                    Log.Write(" " + ipConfigOut);
                } while (!p.StandardOutput.EndOfStream);
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Log.Write(" netsh interface IPV4 show subinterface problem - " + ex.Message);
            }
            Log.Write();

            try
            {
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = "netsh.exe";
                p.StartInfo.Arguments = string.Format("mbn show radio interface=\"{0}\"", sInterfaceName);
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                string ipConfigOut;
                do
                {
                    ipConfigOut = p.StandardOutput.ReadLine();
                    Log.Write(" " + ipConfigOut);
                } while (!p.StandardOutput.EndOfStream);
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Log.Write(" netsh show radio interface problem - " + ex.Message);
            }
            Log.Write();


            AddSubheading("[MBB Group Policy Checks]");
            Log.Write("[MBB Group Policy Checks]");
            Log.Write("--------------------------------------------------------------------------------------------");
            Log.Write("[HKEY_Local_Machine\\Software\\Policies\\Microsoft\\Windows\\WcmSvc\\GroupPolicy]");
            Log.Write("--------------------------------------------------------------------------------");
            RegistryKey regKey = Registry.LocalMachine;
            RegistryKey hardeningSubKey = regKey.OpenSubKey(@"Software\Policies\Microsoft\Windows\WcmSvc\GroupPolicy");
            // An absent policy key logs only a not-found line; the explanatory notes below are
            // logged either way.
            if (hardeningSubKey == null)
            {
                Log.Write("WcmSvc Group Policy Registry Key(s) not found.");
            }
            else
            {
                var sw = new StringWriter();
                sw.WriteLine(Util.TraverseRegTree(sw, hardeningSubKey, 0));
                Log.Write(sw.ToString());
                sw.Close();
                hardeningSubKey.Close();
            }
            // These lines are fixed text explaining how to read fBlockNonDomain and fBlockRoaming
            // in the dump above; they do not inspect the values.
            Log.Write("GP MBB Registry keys if they exist will be above this line.");
            Log.Write("GP Check 1:  Prohibit non-domain networks when connected to domain authenticated network  ");
            Log.Write("Note:  This check is for a High CPU utilization specific to RS2.  ");
            Log.Write("Note:  Ideally we want fBlockNonDomain disabled or set to a 0 on RS2.  ");
            Log.Write(" Refer to this URL for more details. https://getadmx.com/?Category=Windows_10_2016&Policy=Microsoft.Policies.WindowsConnectionManager::WCM_BlockNonDomain ");
            Log.Write("GP Check 2:  The second check we want to look for is if MBB Roaming is blocked by group policy.");
            Log.Write("Note:  If fBlockRoaming = 1 clients are not allowed to roam with WWAN.  If disabled or 0 they can roam internationally.");
            Log.Write(" Refer to this URL for more details. https://getadmx.com/?Category=Windows_10_2016&Policy=Microsoft.Policies.WindowsConnectionManager::WCM_DisableRoaming ");
            Log.Write("---------------------------------------------------------------------------------");
            Log.Write("");

            AddSubheading("[Netsh WLAN]");
            Log.Write("[Netsh WLAN]");
            Log.Write("----------");

            try
            {
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = "netsh.exe";
                p.StartInfo.Arguments = "wlan show interfaces";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                string ipConfigOut;
                do
                {
                    ipConfigOut = p.StandardOutput.ReadLine();
                    Log.Write(" " + ipConfigOut);
                } while (!p.StandardOutput.EndOfStream);
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Log.Write(" netsh wlan show interfaces problem - " + ex.Message);
            }
            Log.Write();

            try
            {
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = "netsh.exe";
                p.StartInfo.Arguments = "wlan show all";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                string ipConfigOut;
                do
                {
                    ipConfigOut = p.StandardOutput.ReadLine();
                    Log.Write(" " + ipConfigOut);
                } while (!p.StandardOutput.EndOfStream);
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Log.Write(" netsh wlan show all problem - " + ex.Message);
            }

            try
            {
                AddSubheading("[Netsh TCP]");
                Log.Write("[Netsh TCP]");
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = "netsh.exe";
                p.StartInfo.Arguments = "interface tcp show global";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                string ipConfigOut;
                do
                {
                    ipConfigOut = p.StandardOutput.ReadLine();
                    Log.Write(" " + ipConfigOut);
                } while (!p.StandardOutput.EndOfStream);
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Log.Write(" netsh tcp show global problem - " + ex.Message);
            }
            Log.Write();
        }

        /// <summary>
        /// Uses the same capture pattern as RunNetshMb for a single command. Each line of ipconfig
        /// /all is logged with a leading space until the end of the stream, then the process is
        /// awaited. Any exception becomes one problem line.
        /// </summary>
        private void RunIpconfig()
        {
            AddSubheading("[IPConfig]");
            Log.Write("[IPConfig]");
            Log.Write("----------");
            Process p = new Process();

            try
            {
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.FileName = "ipconfig.exe";
                p.StartInfo.Arguments = "/all";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                string ipConfigOut;
                do
                {
                    ipConfigOut = p.StandardOutput.ReadLine();
                    Log.Write(" " + ipConfigOut);
                } while (!p.StandardOutput.EndOfStream);
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                Log.Write(" ipconfig.exe problem - " + ex.Message);
            }
            Log.Write();
        }
    }

}
