/*
 * Gathers security diagnostics and writes them section by section to the shared Log, registering
 * most section titles through AddSubheading. Run calls the helpers in a fixed order; each helper
 * returns its text as a string, and most catch their own exceptions and report them in that text
 * rather than throwing. Vendor-specific checks run only when a boolean config setting is true.
 * Helpers that launch external tools put their files in toolPath and add them to the Archive under
 * the command name. GetDeviceGuardWMIFields turns numeric WMI codes into text through the lookup
 * table in deviceGuardWMISettings.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace ImageDiags {
	/// <summary>
	/// In deviceGuardWMISettings, each top-level key is a Win32_DeviceGuard property name, and its
	/// inner dictionary maps that property's numeric codes to readable text.
	/// </summary>
	class Security : ToolBase {
		/// <summary>
		/// Retrieved from https://learn.microsoft.com/en-us/windows-hardware/design/device-experiences/oem-hvci-enablement#detecting-that-hvci-is-configured-on-a-device
		/// Sample for the key-value pairs is from PowerShell, but the rest of these are derived from the MSDN documentation
		/// in the link above.
		/// </summary>
		private IDictionary<string, Dictionary<uint, string>> deviceGuardWMISettings = new Dictionary<string, Dictionary<uint, string>>() {
            { 
                "AvailableSecurityProperties",
                new Dictionary<uint,string>() {
					{ 0, "no relevant properties exist on the device" },
                    { 1, "hypervisor support is available" },
                    { 2, "Secure Boot is available" },
                    { 3, "DMA protection is available" },
                    { 4, "Secure Memory Overwrite is available" },
                    { 5, "NX protections are available" },
                    { 6, "SMM mitigations are available" },
                    { 7, "Mode Based Execution Control is available" }
                }
            },
            {
                "RequiredSecurityProperties",
                new Dictionary<uint, string>() {
                    { 0, "Nothing is required" },
					{ 1, "hypervisor support is needed" },
                    { 2, "Secure Boot is needed" },
                    { 3, "DMA protection is needed" },
                    { 4, "Secure Memory Overwrite is needed" },
                    { 5, "NX protections are needed" },
                    { 6, "SMM mitigations are needed" },
                    { 7, "Mode Based Execution Control is needed" }
                }
            },
            {
                "SecurityServicesConfigured",
                new Dictionary<uint, string>() {
                    { 0, "No services configured" },
					{ 1, "Windows Defender Credential Guard is configured" },
                    { 2, "HVCI is configured" },
                    { 3, "System Guard Secure Launch is configured" }
                }
            },
            {
                "SecurityServicesRunning",
                new Dictionary<uint, string>() {
                    { 0, "No services running" },
					{ 1, "Windows Defender Credential Guard is running" },
                    { 2, "HVCI is running" },
                    { 3, "System Guard Secure Launch is running" },
                }
            },
            {
                "VirtualizationBasedSecurityStatus",
                new Dictionary<uint, string>() {
                    { 0, "VBS is not enabled" },
					{ 1, "VBS is enabled but not running" },
                    { 2, "VBS is enabled and running" },
                }
            }
        };

		/// <summary>
		/// Subheadings starts empty, ready for the titles Run registers.
		/// </summary>
		public Security() : base("Security", "Security Info") {
			enabled = true;
			Subheadings = new List<string>();
			estimatedTimeRequired = 230;
		}

		public override void Run() {
			// When this setting is false, every vendor-specific section is skipped and one
			// explanatory line is logged instead.
			bool isHPComputer = Util.GetBoolConfigSetting("IS_HP_COMPUTER");

			if (isHPComputer) {
				Log.Write("\n[HP Wolf Security]");
				Log.Write(CollectSureClickLogs());
				Log.Write(CollectSureClickServiceKeys());

				// This nested block depends on one marker executable under Program Files; without
				// it, neither file versions nor logs are collected.
				if (IsSureSenseInstalled()) {
					Log.Write("\n[Sure Sense]");
					Log.Write(GetSureSenseFileVersions());
					Log.Write(CollectSureSenseLogs());
				} else {
					Log.Write("Sure Sense installation not detected.");
				}
				AddSubheading("[HP SureRun File Versions]");
				Log.Write("[HP SureRun File Versions]");
				Log.Write(GetSureRunFileVersions());
			} else {
				Log.Write("HP device not detected, so HP security diagnostics (HP Wolf Security, Sure Sense) were not run.");
			}

			AddSubheading("[TPM Info]");
			Log.Write("[TPM Info]");
			Log.Write(GetTPMInfo());

			AddSubheading("[PCR Values]");
			Log.Write("[PCR Values]");
			Log.Write(GetPCRDump());

			AddSubheading("[Group Policy Report]");
			Log.Write("[Group Policy Report]");
			Log.Write("---------------------");
			Log.Write(RunGPResults());

			AddSubheading("[BDE Status Check]");
			Log.Write("[BDE Status Check]");
			Log.Write(RunManageBDE());

			// This section has no header or subheading; its text is either the support-tool report
			// or a not-detected line.
			Log.Write(WinMagicSecureDocCheck());
			Log.Write("");
			Log.Write("[CPInfo]");
			AddSubheading("[CPInfo]");
			Log.Write("--------");
			Log.Write(CheckpointInfo());
			Log.Write("[CP UEFI Bootmode]");
			AddSubheading("[CP UEFI Bootmode]");
			Log.Write(RunCpFDEControl());

			AddSubheading("[Winlogon Automatic Restart Sign-On]");
			Log.Write("[Winlogon Automatic Restart Sign-On]");
			Log.Write("------------------------------------");
			Log.Write(ARSOCheck());

			AddSubheading("[SLMGR]");
			Log.Write("[SLMGR]");
			Log.Write(RunSLMGR());

			AddSubheading("[DeviceGuard WMI Settings]");
			Log.Write("[DeviceGuard WMI Settings]");
			Log.Write(GetDeviceGuardWMIFields());
		}

		/// <summary>
		/// Lists matching executables from the 32-bit system folder, then one fixed DLL under
		/// 32-bit Program Files, each as padded name, creation time and file version.
		/// </summary>
		private string GetSureRunFileVersions() {
			StringWriter output = new StringWriter();
			String sys32Path = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
			// Comparing upper-cased full paths makes the HP_SURERUN name-prefix test
			// case-insensitive, narrowing the broader HP*.exe pattern.
			var exeList = Directory.GetFiles(sys32Path, "HP*.exe", SearchOption.TopDirectoryOnly)
								.Where(s => s.ToUpper().StartsWith(Path.Combine(sys32Path.ToUpper(), "HP_SURERUN")))
								.Select(s => s);

			if (exeList.Count() > 0) {
				// Enumerate the identified files and list them alongside all other observed information:
				foreach (var file in exeList) {
					if (File.Exists(file)) {
						FileInfo fileInfo = new FileInfo(file);
						FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(file);
						string foundFileInfo = "{0}{1}";
						// Fixed-width columns: the name is padded to 28 characters and the
						// creation time to 25, so a 20-character name gets 8 trailing spaces.
						// Longer values are not cut and push the next column right.
						foundFileInfo = string.Format(foundFileInfo, fileInfo.Name.PadRight(28), fileInfo.CreationTime.ToString().PadRight(25));
						if (versionInfo != null && versionInfo.FileVersion != null) {
							foundFileInfo += versionInfo.FileVersion.Replace(',', '.');
						} else {
							foundFileInfo += "Could not parse FileVersion";
						}
						output.WriteLine(foundFileInfo);
						output.WriteLine("");
					} else {
						output.WriteLine(string.Format("Could not find: {0}", file));
					}
				}
			} else {
				output.WriteLine("HP SureRun files not detected.");
			}

			try { 
				string hpptFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "HP\\HP Sure Run\\HP.hppt.HEP.dll");
				FileInfo fileInfo = new FileInfo(hpptFile);
				// new FileInfo does not touch the disk, but GetVersionInfo throws
				// FileNotFoundException for a missing file, which lands in the first catch below.
				FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(hpptFile);
				string foundFileInfo = "{0}{1}";
				foundFileInfo = string.Format(foundFileInfo, fileInfo.Name.PadRight(28), fileInfo.CreationTime.ToString().PadRight(25));
				if (versionInfo != null && versionInfo.FileVersion != null) {
					foundFileInfo += versionInfo.FileVersion.Replace(',', '.');
				} else {
					foundFileInfo += "Could not parse FileVersion";
				}
				output.WriteLine(foundFileInfo);
			} catch (FileNotFoundException) {
				output.WriteLine("SureRun significant file not found.");
			} catch {}

			output.WriteLine("");

			var outputToString = output.ToString();
			return outputToString;
		}
		
		

		/// <summary>
		/// Dumps two fixed service keys under HKLM through Util.TraverseRegTree; a missing key is
		/// reported and the loop moves on. An exception ends the remaining keys and only its
		/// message is written.
		/// </summary>
		private string CollectSureClickServiceKeys() {
			StringWriter output = new StringWriter();
			output.WriteLine("\n[SureClick Services Reg Keys]");
			try {
				List<string> keyPaths = new List<string>();
				keyPaths.Add("SYSTEM\\CurrentControlSet\\Services\\BrCow_4_2_2_1946");
				keyPaths.Add("SYSTEM\\CurrentControlSet\\Services\\BrFilter_4_2_2_1946");

				foreach (var key in keyPaths) {
					using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(key)) {
						if (rk == null) {
							output.WriteLine("HKLM\\" + key + " not found");
							continue;
						}
						Util.TraverseRegTree(output, rk, 4);
					}
				}
			} catch (Exception ex) {
				output.WriteLine(ex.Message);
			}

			return output.ToString();
		}

		/// <summary>
		/// Runs the log collector when its executable exists and archives the resulting .7z; the
		/// early return after a launch skips the fallback return at the end.
		/// </summary>
		private string CollectSureClickLogs() {
			StringWriter output = new StringWriter();
			output.WriteLine();
			output.WriteLine("[SureClick Logs]");

			// Installation is judged by a different executable than the collector, so an
			// installation whose collector is missing reaches the "logs not found" branch.
			if (!IsSureClickInstalled()) {
				output.WriteLine("SureClick installation not detected.");
				return output.ToString();
			}

			try {

				string brLogMgr = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"HP\Sure Click\servers\BrLogMgr.exe");
				string outputFilePath = Path.Combine(toolPath, "SureClickLogs");

				if (File.Exists(brLogMgr)) {
					// The output path is given without extension and ".7z" is appended in the
					// argument, which is why the existence check below adds the same suffix.
					Util.ExecuteProcess(brLogMgr, String.Format("zip --output_zip={0}.7z --all_users --no_limits", outputFilePath));

					if (File.Exists(outputFilePath + ".7z")) {
						Archive.AddFile(outputFilePath + ".7z", commandName);
					}
					// Written whether or not the archive appeared; the check above only decides
					// whether it is added.
					output.WriteLine("SureClick logs saved to SECURITY folder in IDR archive");
					return output.ToString();
				} else {
					output.WriteLine("SureClick installation detected but logs not found.");
				}
			} catch (Exception ex) {
				output.WriteLine(ex);
			}



			return output.ToString();
		}

		/// <summary>
		/// Any exception while resolving the path counts as not installed.
		/// </summary>
		private bool IsSureClickInstalled() {
			try {
				return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"HP\Sure Click\servers\BrService.exe"));
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Reports each of five fixed executables on its own line, as name and version or as "not
		/// found"; one failing file does not stop the rest.
		/// </summary>
		private string GetSureSenseFileVersions() {
			List<string> sureSenseFilenames = new List<string> { "DeepETPService.exe", "DeepMgmtService.exe", "DeepNetworkService.exe", "DeepRpcServer.exe", "DeepStaticService.exe" };
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "HP Sure Sense");
			StringWriter output = new StringWriter();

			foreach (string f in sureSenseFilenames) {
				if (!File.Exists($"{dir}\\{f}")) {
					output.WriteLine(f + " not found");
					continue;
				}
				try {
					output.WriteLine(GetFileNameAndVersion($"{dir}\\{f}"));
				} catch (Exception ex) {
					output.WriteLine(ex.Message);
				}
			}
			return output.ToString();
		}

		/// <summary>
		/// Joins the bare file name and FileVersion with five spaces; a null FileVersion leaves
		/// just the name and spaces.
		/// </summary>
		private string GetFileNameAndVersion(string file) {
			FileVersionInfo fv = FileVersionInfo.GetVersionInfo(file);
			return Path.GetFileName(file) + "     " + fv.FileVersion;
		}

		/// <summary>
		/// Runs the CLI to write diagnostic zips into toolPath, archives every DI*.zip found there,
		/// and separately archives the installer text log when present.
		/// </summary>
		private string CollectSureSenseLogs() {
			StringWriter output = new StringWriter();
			output.WriteLine();
			try {
				string deepcli = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"HP Sure Sense\deepcli.exe");

				if (File.Exists(deepcli)) {
					Util.ExecuteProcess(deepcli, $"collect di_logs \"{toolPath}\"");
					// Any DI*.zip already in toolPath matches too, not only those this call
					// produced.
					string[] diLogs = System.IO.Directory.GetFiles(toolPath, "DI*.zip");

					foreach (string log in diLogs) {
						Archive.AddFile(log, commandName);
					}
					output.WriteLine("Collected Deep Instinct logs to SECURITY folder");
				} else {
					output.WriteLine("DeepCLI tool not found, no Deep Instinct scan logs collected.");
				}

				string installerLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"HP Sure Sense\DeepInstinctInstaller.txt");

				if (File.Exists(installerLog)) {
					output.WriteLine("Collected Deep Instinct installer log to SECURITY folder");
					output.WriteLine(Util.CreateRelatedFileAnnotation(@"SECURITY\DeepInstinctInstaller.txt"));
					Archive.AddFile(installerLog, commandName);
				}
			} catch (Exception ex) {
				output.WriteLine(ex);
			}

			return output.ToString();
		}

		/// <summary>
		/// One service executable stands for an installation; any exception counts as absent.
		/// </summary>
		private bool IsSureSenseInstalled() {
			try {
				return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"HP Sure Sense\DeepMgmtService.exe"));
			} catch (Exception) {
				return false;
			}
		}

		/// <summary>
		/// Runs the info tool quietly with output to toolPath\cpinfo.zip and archives the zip if it
		/// was written; a missing tool is reported and nothing runs.
		/// </summary>
		private string CheckpointInfo() {
			StringWriter output = new StringWriter();

			try {
				string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

				string cpinfo = String.Format(@"{0}\CheckPoint\Endpoint Security\Endpoint Common\cpinfo\cpinfo.exe", pf);
				string outPath = Path.Combine(toolPath, "cpinfo.zip");

				if (!File.Exists(cpinfo)) {
					output.WriteLine(string.Format(@"{0} not found", cpinfo));
					return output.ToString();
				}

				Process p = new Process();
				p.StartInfo.FileName = cpinfo;
				p.StartInfo.Arguments = string.Format("-q -a \"{0}\"", outPath);
				p.StartInfo.CreateNoWindow = true;
				p.Start();
				// WaitForExit with no timeout blocks until the tool ends, however long it takes.
				p.WaitForExit();

				if (File.Exists(outPath)) {
					Archive.AddFile(outPath, CommandName);
					output.WriteLine("Added cpinfo.zip to SECURITY directory in archive");
				} else {
					output.WriteLine("Could not find cpinfo.zip");
				}
			} catch (Exception js) {
				output.WriteLine(js.Message);
			} finally {
				// The early not-found return has already evaluated output.ToString() before this
				// runs, so only the other paths end with this blank line.
				output.WriteLine();
			}
			return output.ToString();
		}

		/// <summary>
		/// Runs fdecontrol.exe get-uefi-bootmode from a fixed path and returns its captured output;
		/// a missing tool returns before the trailing blank line.
		/// </summary>
		private string RunCpFDEControl() {
			StringWriter output = new StringWriter();
			string cpinfo = @"C:\Program Files (x86)\CheckPoint\Endpoint Security\Full Disk Encryption\fdecontrol.exe";

			try {
				if (!File.Exists(cpinfo)) {
					// This WriteLine overload formats its arguments, so {0} becomes the tool path.
					output.WriteLine(@"{0} not found", cpinfo);
					return output.ToString();
				}

				TextWriter textWriter = new StringWriter();
				Util.ExecuteProcess(cpinfo, "get-uefi-bootmode", textWriter);
				output.WriteLine(textWriter.ToString());
			} catch (Exception js) {
				output.WriteLine(js.Message);
			}

			output.WriteLine();
			return output.ToString();
		}

		/// <summary>
		/// Runs manage-bde twice on one CommandLineExe: -status, then -protectors -get c: unless
		/// SKIP_BDE_PROTECTORS is set.
		/// </summary>
		private string RunManageBDE() {
			StringWriter output = new StringWriter();
			try {
				output.WriteLine("Note: This check is only intended to determine the status of a drive encrypted with Bitlocker.");
				output.WriteLine("      Please do not use it as a check to determine if the drive is encrypted with other third party encyrption products other than bitlocker,");
				output.WriteLine("      as it will always report the drive as not being encrypted because it only checks for Bitlocker's encryption status.");
				CommandLineExe exe = new CommandLineExe("manage-bde", "Bitlocker Status Check");
				// The same writer stays assigned for both runs and is read once at the end.
				exe.OutputTextWriter = new StringWriter();
				exe.FilePath = "manage-bde.exe";
				exe.Arguments = "-status";
				// Milliseconds, as in the SFC timeout, so each run gets 10 seconds.
				exe.Timeout = 10000;
				exe.Run();
				if (!Util.GetBoolConfigSetting("SKIP_BDE_PROTECTORS")) {
					exe.Arguments = "-protectors -get c:";
					exe.Run();
				}
				output.WriteLine(exe.OutputTextWriter.ToString());
			} catch (Exception e) {
				output.WriteLine(e);
			}
			return output.ToString();
		}

		public string WinMagicSecureDocCheck() {
			if (IsWMSecureDocInstalled()) {
				return RunWinMagicSupportTool();
			} else {
				return "WinMagic SecureDoc installation not detected";
			}
		}

		/// <summary>
		/// Looks for an HKLM\SOFTWARE subkey name containing the vendor string, then opens the
		/// fixed vendor key and looks for a product-named subkey. If the matching name is not
		/// exactly that key, OpenSubKey returns null, and the exception that follows is swallowed,
		/// giving false.
		/// </summary>
		private bool IsWMSecureDocInstalled() {
			try {
				RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE");
				string[] names = key.GetSubKeyNames();

				foreach (var name in names) {
					if (name.Contains("WinMagic")) {
						key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WinMagic");
						string[] subNames = key.GetSubKeyNames();

						foreach (var subName in subNames) {
							if (subName.Contains("SecureDoc")) {
								return true;
							}
						}
					}
				}
			} catch (Exception) { }
			return false;
		}

		/// <summary>
		/// Runs the support batch file through cmd.exe and feeds one empty line to standard input
		/// so a pause prompt can end. It then copies the machine-named zip left in the tool's
		/// folder to the current directory and archives that copy.
		/// </summary>
		private string RunWinMagicSupportTool() {
			StringWriter output = new StringWriter();
			try {
				const string tool = @"C:\Program Files\WinMagic\SecureDoc-NT\Support\collectClientSupportInfo.bat";
				string reportName = Environment.MachineName + "_wmsupportfiles.zip";
				const string collectedDir = @"C:\Program Files\WinMagic\SecureDoc-NT\Support";
				string zipLocation = Path.Combine(collectedDir, reportName);

				Process proc = new Process();
				proc.StartInfo.FileName = "cmd.exe";
				proc.StartInfo.Arguments = string.Format(@"/c ""{0}""", tool);
				proc.StartInfo.UseShellExecute = false;
				proc.StartInfo.CreateNoWindow = true;
				proc.StartInfo.RedirectStandardInput = true;
				proc.Start();
				proc.StandardInput.WriteLine(""); // Simulate pressing Enter to exit
				proc.WaitForExit();

				// If no zip was produced, nothing is written and the section text is empty.
				if (File.Exists(zipLocation)) {
					// A copy from an earlier run in the current directory is overwritten.
					File.Copy(zipLocation, Path.Combine(Environment.CurrentDirectory, reportName), true);
					output.WriteLine(string.Format("WinMagic SecureDoc logs saved as {0}", reportName));

					Archive.AddFile(Path.Combine(Environment.CurrentDirectory, reportName), CommandName);
				}
			} catch (Exception ex) {
				output.WriteLine(ex.Message);
			}
			return output.ToString();
		}

		/// <summary>
		/// Runs slmgr.vbs through cscript.exe twice, /dlv then /dlv all, each under its own
		/// heading; a missing script is reported instead.
		/// </summary>
		private string RunSLMGR() {
			StringWriter output = new StringWriter();

			try {
				string text = Path.Combine(Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "System32"), "slmgr.vbs");
				if (File.Exists(text)) {
					CommandLineExe commandLineExe = new CommandLineExe("SLMGR", "Windows Software Licensing Management Tool (SLMGR.vbs)");
					commandLineExe.OutputTextWriter = new StringWriter();
					commandLineExe.FilePath = "cscript.exe";
					commandLineExe.Arguments = $"{text} /dlv";
					commandLineExe.Timeout = 10000;
					commandLineExe.Run();
					output.WriteLine("OS License - dlv");
					output.WriteLine("----------------");
					output.WriteLine(commandLineExe.OutputTextWriter.ToString());
					// A new output writer, so "dlv all" does not repeat the text of the first run.
					commandLineExe.Arguments = $"{text} /dlv all";
					commandLineExe.OutputTextWriter = new StringWriter();
					commandLineExe.Run();
					output.WriteLine("OS License - dlv all");
					output.WriteLine("----------------");
					output.WriteLine(commandLineExe.OutputTextWriter.ToString());
				} else {
					output.WriteLine("SLMGR=ON but slmgr.vbs was not found in {0}. Skipping SLMGR.", text);
				}
			} catch (Exception ex) {
				output.WriteLine(ex);
			}

			return output.ToString();
		}

		/// <summary>
		/// Runs readpcr.exe from toolPath with no arguments and returns what it wrote; unlike the
		/// other helpers it has no try/catch of its own.
		/// </summary>
		private string GetPCRDump() {
			StringWriter output = new StringWriter();
			Util.ExecuteProcess(Path.Combine(toolPath, "readpcr.exe"), "", output);
			return output.ToString();
		}

		/// <summary>
		/// Lists all fields of Win32_Tpm in the TPM WMI namespace through the WMIC helper; an
		/// exception is written in full into the returned text.
		/// </summary>
		private string GetTPMInfo() {
			StringWriter output = new StringWriter();
			try {
				output.WriteLine();
				WMIC cmd = new WMIC();
				cmd.Namespace = @"\\root\CIMV2\Security\MicrosoftTpm";
				cmd.Path = "Win32_Tpm";
				cmd.Fields = "/ALL";
				cmd.Format = WMICFormat.LIST;
				cmd.Run();
				output.WriteLine(cmd.Results);
			} catch (Exception e) {
				output.WriteLine(e);
			}
			return output.ToString();
		}

		/// <summary>
		/// Reads one value from the machine policy key; -1 is the default meaning absent, so a
		/// value actually stored as -1 also prints the not-found message.
		/// </summary>
		public string ARSOCheck() {
			StringWriter output = new StringWriter();
			string argSetting = @"DisableAutomaticRestartSignOn";
			try {
				int num = Util.GetRegValue(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Policies\System", argSetting, -1);
				output.WriteLine(@"Path: HKLM\Software\Microsoft\Windows\CurrentVersion\Policies\System");

				if (num == -1) {
					output.WriteLine();
					output.WriteLine(string.Format("\t{0} : unable to find key, or key value is NULL.", argSetting));
					return output.ToString();
				}

				output.WriteLine();
				output.WriteLine(string.Format("\t{0} : {1}", argSetting, num));
			} catch (Exception ex2) {
				output.WriteLine(ex2.Message);
				output.WriteLine(ex2.StackTrace);
			}
			return output.ToString();
		}

		/// <summary>
		/// Runs gpresult twice on one Process object: /r with standard output copied line by line
		/// behind a leading space, then /h to write an HTML report into toolPath, which is archived
		/// and referenced by a related-file line.
		/// </summary>
		public string RunGPResults() {
			StringWriter gpResult = new StringWriter();
			Process p = new Process();

			// GP result /R
			try {
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.FileName = "gpresult.exe";
				p.StartInfo.Arguments = "/r";
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				p.StartInfo.RedirectStandardOutput = true;
				p.Start();

				// A line is read before EndOfStream is checked, so at least one line is written
				// even when gpresult prints nothing.
				do {
					String aLine = p.StandardOutput.ReadLine();
					gpResult.WriteLine(" " + aLine);
				} while (!p.StandardOutput.EndOfStream);

				p.WaitForExit();
			} catch (Exception ex) {
				gpResult.WriteLine(" GPResult /R problem - " + ex.Message);
			}

			gpResult.WriteLine();
			gpResult.Flush();

			// GP /H
			try {
				string fileName = Path.Combine(toolPath, "GroupPolicyReport.html");
				// Only Arguments changes, so the second start reuses the hidden, redirected
				// settings of the first; /f lets gpresult overwrite an existing report file.
				p.StartInfo.Arguments = "/h \"" + fileName + "\" /f";
				p.Start();
				p.WaitForExit();

				if (File.Exists(fileName)) {
					Archive.AddFile(fileName, CommandName);
					gpResult.WriteLine("@RelatedFile -> SECURITY\\GroupPolicyReport.html");
				}
			} catch (Exception ex) {
				gpResult.WriteLine("  Group Policy Report error = " + ex.Message);
			}

			gpResult.WriteLine();
			return gpResult.ToString();
		}

		/// <summary>
		/// For every Win32_DeviceGuard instance and every table key, writes the property name, a
		/// dashed underline of equal length, and one "- text" line per code.
		/// </summary>
		private string GetDeviceGuardWMIFields() {
			StringBuilder results = new StringBuilder();
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\DeviceGuard", "SELECT * FROM Win32_DeviceGuard");
			results.AppendLine();
			foreach (ManagementObject instance in searcher.Get()) {
				foreach (string field in deviceGuardWMISettings.Keys) { 
					try {
						results.AppendLine(field);
						results.AppendLine(new String('-', field.Length));
						// This property holds a single code while the others hold arrays, hence
						// the separate cast; a status of 2 prints "- VBS is enabled and running".
						if (field.Equals("VirtualizationBasedSecurityStatus")) {
							results.AppendLine("- " + deviceGuardWMISettings[field][(uint)instance[field]]);
							results.AppendLine();
							continue;
						}
						// An array {1, 2} under AvailableSecurityProperties prints the hypervisor
						// and Secure Boot lines.
						foreach (uint statusByte in (uint[])instance[field])
							results.AppendLine("- " + deviceGuardWMISettings[field][statusByte]);
						results.AppendLine();
					} catch {
						continue;
					}
				}
			}
			return results.ToString();
		}
	}
}
