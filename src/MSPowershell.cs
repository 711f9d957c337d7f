/*
 * Collects a series of system diagnostic reports by starting PowerShell and sc.exe child processes
 * and reading a few registry keys, then writes each report's text to the shared log and copies
 * generated files into the archive. Run drives the whole sequence. It records the machine's
 * execution policy and sets it to RemoteSigned, then runs each command or bundled script from
 * toolPath in turn; its finally block restores the recorded policy and the working directory. The
 * static helpers find powershell.exe through the registry, build its command line and hand it to
 * Util.ExecuteProcess along with the writer that receives the output. Each report section is built
 * in one StringWriter, passed to Log.Write, then cleared so the next section starts empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Reflection;

namespace ImageDiags
{
    /// <summary>
    /// Uses toolPath and commandName from ToolBase: toolPath is the folder holding the scripts,
    /// diskspd.exe and Custom.css, and commandName is passed with every file added to the archive.
    /// </summary>
    public class MSPowershell : ToolBase
    {
        public MSPowershell()
            : base("MSPowershell", "Powershell Reports")
        {
            enabled = true;
            estimatedTimeRequired = 130;
            // Gives each instance its own empty Subheadings list before Run adds section headings
            // through AddSubheading.
            this.Subheadings = new List<String>();
        }

        public override void Run()
        {
            // sw holds the text of the current report section. out_sw receives only the bare
            // Get-ExecutionPolicy output, which the finally block reads back as the policy to
            // restore.
            StringWriter sw = new StringWriter();
            StringWriter out_sw = new StringWriter();
            // Store our current directory; the UEFI information and the scheduled tasks report
            // change it, and the finally block puts it back.
            string oldDir = Environment.CurrentDirectory;
            sw.WriteLine("");

            try
            {
                // Make sure the version of powershell is installed on this system.
                if (!IsInstalled())
                {
                    Console.WriteLine(" Powershell is not installed.");
                    // The finally block still runs after this return. Because out_sw is still
                    // empty, no policy is set; only the directory restore and a Log.Write of the
                    // single blank line happen.
                    return;
                }

                // Get the current execution policies.
                Console.WriteLine(" Checking current ExecutionPolicy Settings.");
                AddSubheading("[ExecutionPolicy Settings]");
                sw.WriteLine("[ExecutionPolicy Settings]");
                sw.WriteLine("--------------------------");
                // PowerShell accepts -l as the -List parameter, so this prints the policy for
                // every scope into the log. The next call prints only the effective policy, and
                // only into out_sw.
                if (!RunPowershellCmd("Get-ExecutionPolicy -l", sw))
                {
                    Console.WriteLine(" Error running Powershell.");
                }
                sw.WriteLine("");

                // If this writes, for example, "Restricted", the finally block later runs
                // "Set-ExecutionPolicy Restricted". If it writes nothing, the restore is skipped.
                if (!RunPowershellCmd("Get-ExecutionPolicy", out_sw))
                {
                    Console.WriteLine(" Error running Powershell.");
                }

                // Set execution policy to allow RemoteSigned.
                if (!RunPowershellCmd("Set-ExecutionPolicy RemoteSigned", sw))
                {
                    Console.WriteLine(" Error running Powershell to Set-ExecutionPolicy settings to RemoteSigned.");
                }
                // The policy listing and any output of Set-ExecutionPolicy are both in sw, so they
                // are logged together here.
                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();

                // Change our current directory for getting UEFI information.
                // The UEFI script's efi.log is collected from toolPath, so the working directory
                // points there while these scripts run. It is put back once efi.log is collected,
                // before the next report.
                Environment.CurrentDirectory = toolPath;

                // The Diskspd, pending-reboot and UEFI output is not logged right away. It stays
                // in sw and is written by the Log.Write after the Modern-UI report, ahead of that
                // report's text.
                sw.WriteLine("[Diskspd Disk Benchmarks]");
                sw.WriteLine("-------------------------");
                RunDiskspdScript(sw);

                // Run the script to determine if there is a pending system restart.
                if (!RunPowershell(Path.Combine(toolPath, "Test-PendingReboot.ps1"), sw))
                {
                    sw.WriteLine(" Error running Powershell and Test-PendingReboot script.");
                }

                // Run the script to collect the UEFI directories.
                if (!RunPowershell(Path.Combine(toolPath, "Get-UEFIDirs.ps1"), sw))
                {
                    sw.WriteLine(" Error running Powershell to Get-UEFIDirs script.");
                }

                // Wait here for efi.log to be created...
                if (Util.WaitForFileExists(Path.Combine(toolPath, "efi.log"), 15))
                    Archive.AddFile(Path.Combine(toolPath, "efi.log"), commandName);
                else
                    sw.WriteLine("Timed out waiting for powershell to exit - efi.log not collected.");

                // If waiting for efi.log timed out, the message was written to sw and is logged
                // with the following section.
                Environment.CurrentDirectory = oldDir;

                // Show what modern UI applications are installed.
                Console.WriteLine(" Running Windows Modern-UI Application report.");
                AddSubheading("[Windows Modern-UI Application Report]");
                sw.WriteLine("[Windows Modern-UI Application Report]");
                sw.WriteLine("--------------------------------------");
                if (!RunPowershellCmd("Get-AppxPackage", sw))
                {
                    Console.WriteLine(" Error running Powershell to Get-AppxPackage to report on Modern-UI Applications.");
                }
                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();

                // The blank line is written after the clear, so it becomes the first line of the
                // SC section.
                sw.WriteLine("");

                // Show what the status of the Windows services.
                AddSubheading("[SC Service Report]");
                sw.WriteLine("[SC Service Report]");
                sw.WriteLine("------------------");
                Process p = new Process();
                string input = "";
                try
                {
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.FileName = "sc.exe";
                    p.StartInfo.Arguments = "query type=all";
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.Start(); // start process
                    // The do-while reads one line before it checks EndOfStream, so empty output
                    // still produces one line holding just a space, because a null string
                    // concatenates as empty. All output is read before WaitForExit, so the child
                    // cannot block on a full output pipe.
                    do
                    {
                        input = p.StandardOutput.ReadLine();
                        sw.WriteLine(" " + input);
                    } while (!p.StandardOutput.EndOfStream);
                    p.WaitForExit();
                }
                catch (Exception ex)
                {
                    // Failures such as sc.exe not starting are caught here and not by the outer
                    // catch, so the reports after this one still run.
                    sw.WriteLine(" sc.exe problem - " + ex.Message);
                }

                sw.WriteLine("");
                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();

                // Show what the status of the Windows services.
                Console.WriteLine(" Running Windows Service Status report.");
                AddSubheading("[Windows Service Status Report]");
                sw.WriteLine("[Windows Service Status Report]");
                sw.WriteLine("----------------------------------");
                sw.WriteLine("");
                // Piping into Format-List prints each service's properties as name: value lines
                // rather than as a table.
                if (!RunPowershellCmd("Get-Service | Format-List", sw))
                {
                    Console.WriteLine(" Error running Powershell to Get-Service to report on running services.");
                }
                sw.WriteLine("");
                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();

                // Show what the Windows drivers are installed.
                Console.WriteLine(" Running Driver report.");
                AddSubheading("[Windows Driver Report]");
                sw.WriteLine("[Windows Driver Report]");
                sw.WriteLine("-----------------------");
                sw.WriteLine("");
                if (!RunPowershellCmd("Get-WindowsDriver -Online -ALL", sw))
                {
                    Console.WriteLine(" Error running Powershell to Get-WindowsDriver report on drivers.");
                }
                sw.WriteLine("");
                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();

                // Show what filter drivers are loaded.
                Console.WriteLine(" Running Filter Driver report.");
                AddSubheading("[Filter Driver Report]");
                sw.WriteLine("[Filter Driver Report]");
                sw.WriteLine("-----------------------");
                sw.WriteLine("");
                // The command text "fltmc" makes PowerShell start the fltmc program, which lists
                // the loaded filters. The second call lists their attached instances.
                if (!RunPowershellCmd("fltmc", sw))
                {
                    Console.WriteLine(" Error running Powershell to fltmc for filter driver report.");
                }
                sw.WriteLine("");
                if (!RunPowershellCmd("fltmc instances", sw))
                {
                    Console.WriteLine(" Error running Powershell to fltmc filters for filter driver report.");
                }
                sw.WriteLine("");
                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();

                // Show what scheduled tasks are defined.
                Console.WriteLine(" Running Scheduled Tasks report.");
                AddSubheading("[Scheduled Tasks Report]");
                sw.WriteLine("[Scheduled Tasks Report]");
                sw.WriteLine("-----------------------");
                sw.WriteLine("");
                if (!RunPowershellCmd("Get-ScheduledTask", sw))
                {
                    Console.WriteLine(" Error running Powershell to Get-ScheduledTask report.");
                }
                sw.WriteLine("");

                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();

                // Create the scheduled tasks HTML report.
                Console.WriteLine(" Running Scheduled Tasks HTML report.");
                string scriptPath_GetScheduledTaskPS1 = Path.Combine(toolPath, "Get-ScheduledTaskv4.ps1");
                // At this point the working directory is oldDir again; it is saved here and put
                // back after the script.
                string oldDir_GetScheduledTaskPS1 = Environment.CurrentDirectory;
                Environment.CurrentDirectory = toolPath;

                // Unlike RunPowershell, this passes -File straight through without
                // -ExecutionPolicy ByPass, so the script runs under whatever policy is then in
                // effect, such as the RemoteSigned set earlier in Run.
                if (!RunPowershellCmd(string.Format("-File \"{0}\"", scriptPath_GetScheduledTaskPS1), sw))
                {
                    Console.WriteLine(" Error running Powershell to Get-ScheduledTaskv4 report.");
                }
                Environment.CurrentDirectory = oldDir_GetScheduledTaskPS1;
                sw.WriteLine("");

                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();

                // Archive the ScheduledTaskInfo.html file for viewing.
                if (File.Exists(Path.Combine(toolPath, "ScheduledTaskInfo.html")))
                    Archive.AddFile(Path.Combine(toolPath, "ScheduledTaskInfo.html"), commandName);
                // Also archive the log file ScheduledTasks.log
                if (File.Exists(Path.Combine(toolPath, "ScheduledTasks.log")))
                    Archive.AddFile(Path.Combine(toolPath, "ScheduledTasks.log"), commandName);

                // Custom.css is added without an existence check, while the two files above are
                // added only when they exist.
                Archive.AddFile(Path.Combine(toolPath, "Custom.css"), commandName);

                // Show what win features are installed / not installed
                Console.WriteLine(" Getting Windows Optional Features Report.");
                AddSubheading("[Get-WindowsOptionalFeature Report]");
                sw.WriteLine("[Get-WindowsOptionalFeature Report]");
                sw.WriteLine("-----------------------------------");
                sw.WriteLine("");
                if (!RunPowershellCmd("Get-WindowsOptionalFeature -Online", sw))
                {
                    Console.WriteLine(" Error running Powershell to Get-WindowsOptionalFeature report.");
                }
                sw.WriteLine("");
                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();

                // Run Speculation Control Powershell script
                Console.WriteLine(" Get Speculation Control Settings using script version 1.0.14 please wait... ");
                AddSubheading("[Get Speculation Control Settings]");
                sw.WriteLine("");
                sw.WriteLine("[Get Speculation Control Settings]");
                sw.WriteLine("----------------------------------");
                sw.WriteLine("For help correcting errors below please refer to IXVEVO Security Bulletin at the link below.");
                sw.WriteLine("https://support.hp.com/us-en/document/c05869091");
                sw.WriteLine("");
                sw.WriteLine("Note:  Results based on SpeculationControl script version 1.0.14.  Refer to this Microsoft link for more details on how to interpret the results.");
                sw.WriteLine("https://support.microsoft.com/en-in/help/4074629/understanding-the-output-of-get-speculationcontrolsettings-powershell");
                sw.WriteLine("       Refer to the below IXVEVO Security Bulletin or below MS advisories for more details.");
                sw.WriteLine("       As additional updates become available to address these derivative methods you will want to ensure you have the latest System BIOS and ");
                sw.WriteLine("       Windows updates installed.");
                sw.WriteLine("https://support.hp.com/us-en/document/c06001626");
                sw.WriteLine("Microsoft’s Security Advisory");
                sw.WriteLine("https://portal.msrc.microsoft.com/en-US/security-guidance/advisory/ADV180012 -Microsoft Guidance for Speculative Store Bypass for CVE - 2018 - 3639");
                sw.WriteLine("https://portal.msrc.microsoft.com/en-us/security-guidance/advisory/ADV180013 -Microsoft Guidance for Rogue System Register Read for CVE - 2018 - 3640");

                // This branch chooses the file to import. Without the version 3 registry entry it
                // loads the .psm1 module file directly; otherwise it loads the .psd1 manifest.
                // Both branches then call Get-SpeculationControlSettings in the same PowerShell
                // process, and the single quotes keep a path that contains spaces as one argument
                // to Import-Module.
                if (!IsPS3Installed())
                {
                    Console.WriteLine(" Newer Powershell versions are not installed.");

                    if (!RunPowershellCmd(string.Format("-command \"Import-Module '{0}'; Get-SpeculationControlSettings\"", Path.Combine(toolPath, "SpeculationControl.psm1")), sw))
                    {
                        Console.WriteLine(" Error running Powershell for Get-SpeculationControlSettings.");
                    }
                    sw.WriteLine("");
                }
                else
                {
                    if (!RunPowershellCmd(string.Format("-command \"Import-Module '{0}'; Get-SpeculationControlSettings\"", Path.Combine(toolPath, "SpeculationControl.psd1")), sw))
                    {
                        Console.WriteLine(" Error running Powershell for Get-SpeculationControlSettings.");
                    }
                    sw.WriteLine("");
                }
                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();

                Console.WriteLine(" Checking FeatureSettingsOverride Keys... ");
                AddSubheading("[FeatureSettingsOverrideKeys]");
                sw.WriteLine("");
                sw.WriteLine("[FeatureSettingsOverrideKeys]");
                sw.WriteLine("----------------------------------------------------------------------------------------------------------");
                sw.WriteLine(@"HKLM\System\CurrentControlSet\Control\Session Manager\Memory Management");

                sw.Flush();
                // OpenSubKey with one argument opens the key read-only and returns null when the
                // key is absent, which the next line handles.
                RegistryKey pKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Session Manager\Memory Management");
                if (pKey == null)
                {
                    sw.WriteLine("FeatureSettingsOverride \\HKLM\\System\\CurrentControlSet\\Control\\Session Manager\\Memory Management\\FeatureSettingsOverride Key not found.");
                }
                else
                {
                    foreach (string valueName in pKey.GetValueNames())
                    {
                        // Only these two value names are printed. A DWORD value prints in decimal,
                        // so data 3 gives "FeatureSettingsOverride: 3". If neither value exists,
                        // nothing is printed and only the note below follows the path line.
                        if ((valueName == "FeatureSettingsOverride") || (valueName == "FeatureSettingsOverrideMask"))
                        {
                            sw.WriteLine("{0}: {1}", valueName, pKey.GetValue(valueName).ToString());
                        }
                    }
                }


                // The key stays open for the whole loop and is closed only after every value name
                // has been checked.
                if (pKey != null)
                    pKey.Close();
                sw.WriteLine("Note:  If FeatureSettingsOverride keys or FeatureSettingsOverrideMask keys are found they will be shown above this line.");
                sw.WriteLine("Refer to the below two MS articles for more details on the proper use of these keys.");
                sw.WriteLine("https://support.microsoft.com/en-us/help/4072699/january-3-2018-windows-security-updates-and-antivirus-software.");
                sw.WriteLine("https://support.microsoft.com/en-us/help/4073119/protect-against-speculative-execution-side-channel-vulnerabilities-in");
                sw.WriteLine("");
                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();


                // Check AVCompatibilityKey...
                AddSubheading("[AntivirusCompatibleKeyCheck]");
                sw.WriteLine("");
                sw.WriteLine("[AntivirusCompatibleKeyCheck]");
                sw.WriteLine("----------------------------------------------------------------------------------------------------------");
                sw.WriteLine(@"HKLM\Software\Microsoft\Windows\CurrentVersion\QualityCompat");
                // The header is logged before the key is read, so the key's values and the note go
                // out in a separate Log.Write.
                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();

                RegistryKey pKeyQComp = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\QualityCompat");
                if (pKeyQComp == null)
                {
                    sw.WriteLine("Antivirus Compatibility Check QualityCompat Key not found.");
                }
                else
                {
                    // Unlike the section above, every value under this key is printed. A value
                    // with data 0, for example, appears as "name: 0".
                    foreach (string valueName in pKeyQComp.GetValueNames())
                    {
                        sw.WriteLine("{0}: {1}", valueName, pKeyQComp.GetValue(valueName).ToString());
                    }
                }
                if (pKeyQComp != null)
                    pKeyQComp.Close();
                sw.WriteLine("Note:  Most Antivirus vendors like McAfee and Symantec have already implemented support so this key should be found in the registry.");
                sw.WriteLine("       If we don't find this key, it is an indicator that most likely that we have an older version of AV or their vendor has not configured this yet.");
                sw.WriteLine("https://kc.mcafee.com/corporate/index?page=content&id=KB90167");
                sw.WriteLine("https://support.symantec.com/en_US/article.INFO4797.html");
                sw.WriteLine("");
                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();

                Console.WriteLine(" Finding Missing Microsoft updates or QFEs, please wait... ");
                AddSubheading("[Missing Microsoft QFEs]");
                sw.WriteLine("");
                sw.WriteLine("[Missing Microsoft QFEs]");
                sw.WriteLine("-------------------");

                string scriptPath_QFEPS1 = Path.Combine(toolPath, "FindAvailableQFEs.ps1");
                // RunPowershell adds -ExecutionPolicy ByPass, so this script does not depend on
                // the policy set earlier.
                if (!RunPowershell(scriptPath_QFEPS1, sw))
                {
                    Console.WriteLine(" Error running Powershell.");
                }

                Log.Write(sw.ToString());
                sw.GetStringBuilder().Clear();
            }
            catch (Exception ex)
            {
                // An exception here ends the remaining reports. Its message goes into sw, which
                // the finally block then logs after restoring the policy and the directory.
                sw.WriteLine("Exception: " + ex.Message);
                sw.Flush();
                sw.Close();
            }
            finally
            {
                // Reset execution policy to default, on every path after it was read. The writer
                // may be closed by now, so the output goes to the console.
                string executionPolicy = out_sw.ToString().Trim();
                // The Length check skips the restore when the policy was never read, for example
                // after the early return. Console.Out is a TextWriter, so this call binds to the
                // TextWriter overload.
                if (executionPolicy.Length > 0 && !RunPowershellCmd(string.Format("Set-ExecutionPolicy {0}", executionPolicy), Console.Out))
                {
                    Console.WriteLine(" Error running Powershell.");
                }
                // Restores the directory even when an exception was thrown while toolPath was the
                // current directory.
                Environment.CurrentDirectory = oldDir;

                // After a normal run sw has just been cleared, so this writes empty text. After an
                // exception it carries the exception line.
                Log.Write(sw.ToString());
            }
        }

        /// <summary>
        /// A missing key gives false. Otherwise the Install value is read with a default of 0, and
        /// Convert.ToBoolean turns any nonzero value, such as 1, into true and 0 into false.
        /// </summary>
        public static bool IsInstalled()
        {
            RegistryKey pKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1");
            if (pKey == null)
                return false;
            int result = (int)pKey.GetValue("Install", 0);
            pKey.Close();
            return Convert.ToBoolean(result);
        }

        public static string PowershellPath()
        {
            // Every helper below calls this method, so the registry is read again for each
            // PowerShell launch. The result is the ApplicationBase folder joined with
            // powershell.exe.
            RegistryKey pKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine");
            string ApplicationBase = (string)pKey.GetValue("ApplicationBase");
            pKey.Close();
            return Path.Combine(ApplicationBase, "powershell.exe");
        }

        // Find out if PowerShell version 3 is installed.
        public static bool IsPS3Installed()
        {
            int result = 0;
            // A missing key leaves result at 0, so the method returns false.
            RegistryKey pKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\3");
            if (pKey != null)
            {
                result = (int)pKey.GetValue("Install");
                pKey.Close();
            }
            return Convert.ToBoolean(result);
        }

        public static bool RunPowershell(string scriptPath, StringWriter sw)
        {
            // The concatenation produces a format string ending in -File "{0}", so a script path
            // such as C:\t\a.ps1 becomes -File "C:\t\a.ps1". ByPass applies only to this child
            // process, and -NonInteractive keeps a prompt from waiting for input that never comes.
            string powershellArguments = string.Format("-InputFormat text -OutputFormat text -WindowStyle Hidden -NonInteractive -NoLogo -ExecutionPolicy ByPass -File " + '"' + "{0}" + '"', scriptPath);
            return Util.ExecuteProcess(PowershellPath(), powershellArguments, sw);
        }

        public static bool RunPowershellWithArguments(string scriptPath, string scriptArgs, StringWriter sw)
        {
            // Text placed after the quoted script path is passed to the script as its own
            // arguments, which is how RunDiskspdScript supplies -drive, -diskspd and
            // -testfilepath.
            string powershellArguments = string.Format("-InputFormat text -OutputFormat text -WindowStyle Hidden -NonInteractive -NoLogo -ExecutionPolicy ByPass -File " + '"' + "{0}" + '"' + " {1}", scriptPath, scriptArgs);
            return Util.ExecuteProcess(PowershellPath(), powershellArguments, sw);
        }

        public static bool RunPowershellCmd(string Commands, StreamWriter sw)
        {
            // The format "{0}" returns Commands unchanged, so the caller's text becomes the whole
            // powershell.exe argument string. Text that starts with -File or -command selects that
            // mode; other text runs as a command.
            string powershellArguments = string.Format("{0}", Commands);
            return Util.ExecuteProcess(PowershellPath(), powershellArguments, sw);
        }

        /// <summary>
        /// Callers passing a StringWriter or Console.Out bind to this overload, because neither is
        /// a StreamWriter.
        /// </summary>
        public static bool RunPowershellCmd(string Commands, TextWriter tw)
        {
            string powershellArguments = string.Format("{0}", Commands);
            return Util.ExecuteProcess(PowershellPath(), powershellArguments, tw);
        }

        public void RunDiskspdScript(StringWriter sw)
        {
            // Takes the drive root of the running executable, so a program under C:\ gives "C:\".
            // The root is passed unquoted, while the diskspd path and toolPath, which may contain
            // spaces, are quoted.
            string driveletter = Path.GetPathRoot(Assembly.GetEntryAssembly().Location);
            string diskspdPath = Path.Combine(toolPath, "diskspd.exe");
            string scriptPath = Path.Combine(toolPath, "BenchmarkDrive.ps1");
            string powershellArguments = string.Format("-drive {0} -diskspd \"{1}\" -testfilepath \"{2}\"", driveletter, diskspdPath, toolPath);
            if (!RunPowershellWithArguments(scriptPath, powershellArguments, sw))
            {
                // The failure message is written into the same writer as the report, so it appears
                // in the log in place of the benchmark output.
                sw.WriteLine("Error running BenchmarkDrive.ps1 script");
            }
        }

    }
}
