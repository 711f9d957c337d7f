/*
 * Gathers the program's static helpers around one settings store. The static constructor makes
 * AppSettings writable in memory; the command line, the executable's name and the settings dialog
 * write into it, and the getters read it back. The WMI helpers share QueryWMIInstances, which
 * turns each result into a case-insensitive name-to-text dictionary, and ValueToString, which also
 * formats registry values. Process helpers run programs hidden with both output streams captured.
 * SingleAppInstance holds a byte lock on a file in the program folder for the process's lifetime,
 * and the table helpers pad columns to their widest cell before the text goes to the log.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using Ionic.Zip;
using Microsoft.Win32;

namespace ImageDiags
{
    /// <summary>
    /// Shared helpers: settings and command line, paths, console and process calls, WMI and
    /// registry reads, embedded resources and table output.
    /// </summary>
    public static class Util
    {
        private const string VENDOR_FTP_SITE = "ftp://ftp.vendor.example/pub/caps-softpaq/";

        static Util()
        {
            // AppSettings is the settings store. .NET Framework keeps one writable copy of it in
            // memory; Mono hands out a new read-only copy on every read, so one writable copy is
            // kept here instead.
            MethodInfo changeConfigSystem = typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static);
            // The method is looked up by name through reflection; when the runtime has none,
            // AppSettings is left as the runtime provides it.
            if (changeConfigSystem != null)
            {
                // The copy is taken before the swap, so the store starts with the values read from
                // the configuration file; from then on the same collection is handed out and every
                // write lands in it.
                InMemoryConfigSystem configSystem = new InMemoryConfigSystem(new NameValueCollection(ConfigurationManager.AppSettings));
                // The value Invoke returns is kept as Inner, and every section other than
                // appSettings is passed to it.
                configSystem.Inner = (IInternalConfigSystem)changeConfigSystem.Invoke(null, new object[] { configSystem });
            }
        }

        #region Settings and command line

        public static void SetBoolConfigSetting(string key, bool value = true)
        {
            // The value is stored as "True" or "False", which ConvertBoolString reads back.
            ConfigurationManager.AppSettings[key] = value.ToString();
        }

        /// <summary>
        /// A missing setting is false.
        /// </summary>
        public static bool GetBoolConfigSetting(string key)
        {
            // Any text other than the accepted true words, such as "false" or "2", is false too.
            return ConvertBoolString(ConfigurationManager.AppSettings[key]);
        }

        public static string GetStringConfigSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// Reads commands from the executable's file name, e.g. "ImageDiags -ALL -YESAGREE.exe".
        /// </summary>
        public static void ReadExeFilenameCommands()
        {
            // For "ImageDiags -ALL -YESAGREE" the name splits on spaces and hyphens into
            // ImageDiags, ALL and YESAGREE; the first part is dropped and the rest are read as
            // arguments.
            string name = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
            string[] parts = name.Split(new char[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            ReadCommandLine(parts.Skip(1).ToArray());
        }

        /// <summary>
        /// Each argument is [-|/]KEY[:value]. A tool's command name switches that tool on, or off
        /// with ":false"; any other key is stored as a setting, "true" when no value is given.
        /// </summary>
        public static void ReadCommandLine(string[] args)
        {
            foreach (string arg in args)
            {
                // Any number of leading dashes or slashes is removed, so "--DC" and "/DC" both
                // give "DC"; an argument made only of dashes is skipped.
                string command = arg.TrimStart('-', '/');
                if (command.Length == 0)
                    continue;

                string key = command;
                string value = bool.TrueString;
                // Only the first colon splits, so "-LOGPATH:C:\logs" gives key LOGPATH and value
                // "C:\logs"; a colon at the very start leaves the whole text as the key with the
                // value true.
                int separator = command.IndexOf(':');
                if (separator > 0)
                {
                    key = command.Substring(0, separator);
                    value = command.Substring(separator + 1);
                }

                ITool tool;
                // Tool names are matched in upper case, while a setting is stored under the key as
                // typed; a tool value that is not a true word switches the tool off.
                if (ToolsCollection.GetTool(key.ToUpper(), out tool))
                    tool.Enabled = ConvertBoolString(value);
                else
                    ConfigurationManager.AppSettings[key] = value;
            }
        }

        public static string HelpMessage
        {
            get
            {
                StringWriter sw = new StringWriter();
                sw.WriteLine("Usage: ImageDiags.exe [-|/]KEY[:value] ...");
                sw.WriteLine();
                sw.WriteLine("Settings:");
                sw.WriteLine("  -UI:false             run in console mode instead of the window");
                sw.WriteLine("  -YESAGREE             accept the license agreement");
                sw.WriteLine("  -SKIPUPDATE           do not check for a newer version");
                sw.WriteLine("  -UPDATEURL:<url>      location of the newer version");
                sw.WriteLine("  -PRODUCTCATALOGURL:<url>  the product catalog (ProductCatalog.zip) of SP");
                sw.WriteLine("  -SKIP_PC_DOWNLOAD     SP reads the catalog already in ImageDiags\\SP");
                sw.WriteLine("  -SKIP_CVA_DOWNLOAD    SP reads the .cva files already in ImageDiags\\SP");
                sw.WriteLine("  -LOGPATH:<folder>     copy the log to this folder");
                sw.WriteLine("  -DUMPPATH:<folder>    also analyze the crash dumps in this folder");
                sw.WriteLine("  -DC:false             do not archive crash dump files");
                sw.WriteLine("  -SKIP_CLEANUP         keep the extracted tools");
                sw.WriteLine("  -SKIP_BDE_PROTECTORS  skip the BitLocker protector query");
                sw.WriteLine("  -LEAVERWE             keep the RWE output files");
                sw.WriteLine("  -?, -H, -HELP         show this help");
                sw.WriteLine();
                sw.WriteLine("Tools (-<command> switches a tool on, -<command>:false off):");
                // Enabled is read when the text is built, so the marks show the state at that
                // moment, including switches already read from the command line.
                foreach (ITool tool in ToolsCollection.Tools.Values)
                    sw.WriteLine("  -{0,-20} {1}{2}", tool.CommandName, tool.DisplayName, tool.Enabled ? " (on by default)" : string.Empty);
                return sw.ToString();
            }
        }

        public static bool ConvertBoolString(string value)
        {
            // Null is false; otherwise the text is trimmed and lower-cased, so " YES " and "On"
            // count as true and anything else as false.
            if (value == null)
                return false;
            string v = value.Trim().ToLower();
            return v == "true" || v == "1" || v == "yes" || v == "on";
        }

        #endregion

        #region Paths and application information

        public static string ApplicationPath
        {
            // The folder of the running assembly file, which also holds the lock file and the tool
            // folder.
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        /// <summary>
        /// Scratch folder of the tools, deleted at the end of a run.
        /// </summary>
        public static string ToolPath
        {
            get { return Path.Combine(ApplicationPath, "ImageDiags"); }
        }

        public static Version ToolVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        public static string ReportHeaderText
        {
            // The time is taken on each read, so two headers built apart can differ.
            get { return string.Format("ImageDiags {0} - {1} - {2}", ToolVersion, DateTime.Now, Environment.MachineName); }
        }

        public static Color HPBlue
        {
            get { return Color.FromArgb(0, 150, 214); }
        }

        public static string ProductCatalogURL
        {
            get
            {
                string url = GetStringConfigSetting("PRODUCTCATALOGURL");
                // A missing or empty PRODUCTCATALOGURL setting falls back to the built-in site
                // followed by ProductCatalogFileName.
                return string.IsNullOrEmpty(url) ? VENDOR_FTP_SITE + ProductCatalogFileName : url;
            }
        }

        public static string ProductCatalogFileName
        {
            get { return "ProductCatalog.zip"; }
        }

        public static string ModelCatalogXMLFileName
        {
            get { return "modelcatalog.xml"; }
        }

        public static bool ApplicationIsRunningFromTemp()
        {
            // Both paths end in exactly one separator before comparing, so an application in
            // C:\Temp2 is not taken to be inside C:\Temp, while one in C:\Temp\x is; case is
            // ignored.
            string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string app = Path.GetFullPath(ApplicationPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return app.StartsWith(temp, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The BIOS serial number, reduced to characters a file name can hold. It has no '_',
        /// which separates the archive numbers.
        /// </summary>
        public static string GetSystemSerialNumber()
        {
            string serialNumber = string.Empty;
            try
            {
                // A failed query is logged and leaves the number empty, which ends as UNKNOWN.
                serialNumber = QueryWMISingleValue("root\\CIMV2", "SELECT SerialNumber FROM Win32_BIOS");
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            // Only letters, digits and '-' stay, so "AB 12/3" becomes "AB123".
            serialNumber = new string(serialNumber.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
            return serialNumber.Length > 0 ? serialNumber : "UNKNOWN";
        }

        public static bool IsHPComputer()
        {
            try
            {
                // The name is trimmed and compared without case, whole for the short name and as a
                // prefix for the long one; any WMI failure counts as not matching.
                string manufacturer = QueryWMISingleValue("root\\CIMV2", "SELECT Manufacturer FROM Win32_ComputerSystem").Trim();
                return manufacturer.Equals("HP", StringComparison.OrdinalIgnoreCase) ||
                    manufacturer.StartsWith("Hewlett-Packard", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                return false;
            }
        }

        public static bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public static bool IsFTPAvailable()
        {
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(VENDOR_FTP_SITE);
                request.Method = WebRequestMethods.Ftp.ListDirectory;
                request.Credentials = new NetworkCredential("anonymous", string.Empty);
                // The request waits at most 10 seconds; any failure, including a timeout or a
                // refused login, gives false, and the response is only opened and closed to prove
                // the listing works.
                request.Timeout = 10000;
                using (request.GetResponse()) { }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Console, instance and process lifecycle

        [DllImport("kernel32.dll", EntryPoint = "AllocConsole")]
        private static extern bool NativeAllocConsole();

        [DllImport("kernel32.dll", EntryPoint = "FreeConsole")]
        private static extern bool NativeFreeConsole();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Runs a native console call; where the Windows DLL is missing it does nothing.
        /// </summary>
        private static void ConsoleCall(Action call)
        {
            try
            {
                call();
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        public static void AllocConsole()
        {
            ConsoleCall(() => NativeAllocConsole());
        }

        public static void FreeConsole()
        {
            ConsoleCall(() => NativeFreeConsole());
        }

        public static void HideConsoleWindow()
        {
            ConsoleCall(() => ShowWindow(GetConsoleWindow(), 0));
        }

        public static void ShowConsoleWindow()
        {
            ConsoleCall(() => ShowWindow(GetConsoleWindow(), 5));
        }

        public static void DisplayStepProgress(int step, int total)
        {
            Console.WriteLine("Step {0} of {1}", step, total);
        }

        public static bool isProcessRunning(int pid)
        {
            // Zero and negative ids are never looked up; an id with no process makes
            // GetProcessById throw, which also gives false.
            if (pid <= 0)
                return false;
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void killProcess(int pid)
        {
            try
            {
                Process process = Process.GetProcessById(pid);
                // Waits up to 10 seconds for the process to end; a missing process or a refused
                // kill is logged, not thrown.
                process.Kill();
                process.WaitForExit(10000);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Returns true only if this call stopped the running service.
        /// </summary>
        public static bool StopService(string name)
        {
            try
            {
                using (ServiceController service = new ServiceController(name))
                {
                    // A service that is stopped, starting or stopping is left untouched and gives
                    // false, so a caller can restart only what this call stopped.
                    if (service.Status != ServiceControllerStatus.Running)
                        return false;
                    service.Stop();
                    // WaitForStatus throws if the service has not stopped within 30 seconds; the
                    // catch then logs and returns false.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Unable to stop service {0}: {1}", name, ex.Message);
                return false;
            }
        }

        public static void StartService(string name)
        {
            try
            {
                using (ServiceController service = new ServiceController(name))
                {
                    // Starting a service that already runs throws; that, a missing service or a
                    // 30-second timeout is only logged.
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception ex)
            {
                Log.Write("Unable to start service {0}: {1}", name, ex.Message);
            }
        }

        public static class SingleAppInstance
        {
            /// <summary>
            /// Holds the locked stream for the rest of the process; while it stays open the lock is
            /// held, and nothing here closes it.
            /// </summary>
            private static FileStream lockStream;

            /// <summary>
            /// True when another instance runs from the same folder. An updated copy started with
            /// "newVersionRunning" waits for the old instance to exit first.
            /// </summary>
            public static bool IsRunning()
            {
                // An ordinary start tries once. A relaunched copy retries every 500 ms for
                // attempts 0 to 60, so it gives up after 60 sleeps, about 30 seconds.
                bool relaunched = Environment.GetCommandLineArgs().Any(a => a.Equals("newVersionRunning", StringComparison.OrdinalIgnoreCase));
                for (int attempt = 0; ; attempt++)
                {
                    if (TryLock())
                        return false;
                    if (!relaunched || attempt >= 60)
                        return true;
                    Thread.Sleep(500);
                }
            }

            private static bool TryLock()
            {
                FileStream stream = null;
                try
                {
                    // FileShare.ReadWrite lets every instance open the file; only the byte lock
                    // conflicts, and locking a byte another process already holds throws
                    // IOException.
                    stream = new FileStream(Path.Combine(ApplicationPath, "ImageDiags.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                    stream.Lock(0, 1);
                    lockStream = stream;
                    return true;
                }
                catch (IOException)
                {
                    // A stream that opened but could not lock is closed so its file handle is not
                    // left open.
                    if (stream != null)
                        stream.Close();
                    return false;
                }
            }
        }

        public static class UACHelper
        {
            public static bool IsAdminEquivalent()
            {
                try
                {
                    // True when the current identity is in the Administrators role; any failure
                    // while checking counts as false.
                    return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        #endregion

        #region Running processes

        public static bool ExecuteProcess(string fileName, string arguments)
        {
            // Runs without passing the output on; the program's output is still read and dropped.
            return ExecuteProcess(fileName, arguments, null);
        }

        /// <summary>
        /// Runs a program hidden and waits for it; its output is written to output one line at a
        /// time, blank lines left out unless keepBlankLines is set. Returns false if it could not
        /// be run.
        /// </summary>
        public static bool ExecuteProcess(string fileName, string arguments, TextWriter output, bool keepBlankLines = false)
        {
            try
            {
                // Only a failure to start or wait counts as failure; a nonzero exit code still
                // returns true.
                StartProcess(fileName, arguments, output, keepBlankLines);
                return true;
            }
            catch (Exception ex)
            {
                Log.Write("Failed to execute {0} {1}: {2}", fileName, arguments, ex.Message);
                return false;
            }
        }

        public static int ExecuteProcessExitCode(string fileName, string arguments)
        {
            try
            {
                // Returns the program's exit code, or -1 when it could not be started or waited
                // on.
                return StartProcess(fileName, arguments, null, false);
            }
            catch (Exception ex)
            {
                Log.Write("Failed to execute {0} {1}: {2}", fileName, arguments, ex.Message);
                return -1;
            }
        }

        private static int StartProcess(string fileName, string arguments, TextWriter output, bool keepBlankLines)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = arguments;
                // Shell execution must be off for the output streams to be redirected.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                // Standard output and standard error arrive on separate threads and share one
                // handler, so the lock keeps their lines from interleaving inside a WriteLine.
                object outputLock = new object();
                DataReceivedEventHandler received = (sender, e) =>
                {
                    // A null Data marks the end of a stream and is skipped; the handler runs even
                    // when output is null, so both pipes are drained and the program cannot stall
                    // on a full buffer.
                    if (output != null && e.Data != null && (keepBlankLines || e.Data.Trim().Length > 0))
                        lock (outputLock)
                            output.WriteLine(e.Data);
                };
                process.OutputDataReceived += received;
                process.ErrorDataReceived += received;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // With asynchronous reading, the parameterless WaitForExit also waits for both
                // streams to reach their end, so every line is written before the exit code is
                // returned.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public static bool WaitForFileExists(string path, int timeoutSeconds)
        {
            // Checks every 500 ms; the file is tested before the deadline, so a timeout of 0 still
            // checks once.
            DateTime end = DateTime.Now.AddSeconds(timeoutSeconds);
            while (!File.Exists(path))
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(500);
            }
            return true;
        }

        #endregion

        #region WMI

        /// <summary>
        /// The selected property of the first instance as text; empty when there is no instance.
        /// </summary>
        public static string QueryWMISingleValue(string wmiNamespace, string query)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiNamespace, query))
            {
                // SelectedProperty picks the name from the query, so "SELECT SerialNumber FROM
                // Win32_BIOS" reads SerialNumber; only the first instance is read and the searcher
                // is disposed on return.
                foreach (ManagementObject wmiObject in searcher.Get())
                    return ValueToString(wmiObject[SelectedProperty(query)]);
            }
            return string.Empty;
        }

        public static IEnumerable<string> QueryWMISingleArrayValue(string wmiNamespace, string query)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiNamespace, query))
            {
                foreach (ManagementObject wmiObject in searcher.Get())
                {
                    // A value that is null or not a string array gives an empty list.
                    string[] values = wmiObject[SelectedProperty(query)] as string[];
                    return values ?? new string[0];
                }
            }
            return new string[0];
        }

        public static IList<string> QueryWMIList(string wmiNamespace, string query, string property)
        {
            List<string> values = new List<string>();
            foreach (IDictionary<string, string> properties in QueryWMIInstances(wmiNamespace, query))
            {
                string value;
                // Instances without the property, or with a null value, are left out, so the list
                // can be shorter than the instance count.
                if (properties.TryGetValue(property, out value) && value != null)
                    values.Add(value);
            }
            return values;
        }

        /// <summary>
        /// Every instance's properties keyed by the value of keyProperty. A key that repeats gets
        /// its number appended ("key #2"), so no instance is lost.
        /// </summary>
        public static IDictionary<string, IDictionary<string, string>> QueryWMITable(string wmiNamespace, string query, string keyProperty)
        {
            IDictionary<string, IDictionary<string, string>> table = new Dictionary<string, IDictionary<string, string>>();
            foreach (IDictionary<string, string> properties in QueryWMIInstances(wmiNamespace, query))
            {
                string value;
                properties.TryGetValue(keyProperty, out value);
                string key = value ?? string.Empty;
                // Two instances keyed "C:" become "C:" and "C: #2", a third "C: #3"; a missing key
                // property starts from the empty key and then " #2".
                for (int n = 2; table.ContainsKey(key); n++)
                    key = string.Format("{0} #{1}", value, n);
                table.Add(key, properties);
            }
            return table;
        }

        /// <summary>
        /// The properties of the first instance; empty when there is none.
        /// </summary>
        public static IDictionary<string, string> QueryWMITable(string wmiNamespace, string query)
        {
            // Runs the full query and keeps the first instance's dictionary, so later instances
            // are read and dropped.
            return QueryWMIInstances(wmiNamespace, query).FirstOrDefault() ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Every instance's properties keyed by its position: "0", "1", ...
        /// </summary>
        public static IDictionary<string, IDictionary<string, string>> QueryWMITable_GenerateKey(string wmiNamespace, string query)
        {
            IDictionary<string, IDictionary<string, string>> table = new Dictionary<string, IDictionary<string, string>>();
            foreach (IDictionary<string, string> properties in QueryWMIInstances(wmiNamespace, query))
                table.Add(table.Count.ToString(), properties);
            return table;
        }

        /// <summary>
        /// Walks the namespace path one __NAMESPACE level at a time, e.g. "root" then "HP".
        /// </summary>
        public static bool WMINamespaceExists(string wmiNamespace, Queue<string> childNamespaces)
        {
            try
            {
                // The queue is emptied as it is checked, so the caller's queue is consumed, and an
                // empty queue returns true without querying. From "root" with "a" then "b", it
                // looks for a under root, then for b under root/a.
                while (childNamespaces.Count > 0)
                {
                    string child = childNamespaces.Dequeue();
                    if (QueryWMIList(wmiNamespace, string.Format("SELECT Name FROM __NAMESPACE WHERE Name = '{0}'", child), "Name").Count == 0)
                        return false;
                    wmiNamespace = string.Format("{0}/{1}", wmiNamespace, child);
                }
                return true;
            }
            catch (ManagementException)
            {
                // A namespace that cannot be opened or queried counts as missing; other exceptions
                // pass to the caller.
                return false;
            }
        }

        public static bool WMIClassExists(string wmiNamespace, string className)
        {
            try
            {
                // Reading all instances is the test: an unknown class makes WMI raise
                // ManagementException, while a class with no instances still returns true.
                QueryWMIInstances(wmiNamespace, string.Format("SELECT * FROM {0}", className));
                return true;
            }
            catch (ManagementException)
            {
                return false;
            }
        }

        private static List<IDictionary<string, string>> QueryWMIInstances(string wmiNamespace, string query)
        {
            List<IDictionary<string, string>> instances = new List<IDictionary<string, string>>();
            // All instances are copied into plain dictionaries before the searcher is disposed, so
            // the results stay usable afterwards; WMI errors are not caught here.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiNamespace, query))
            {
                foreach (ManagementObject wmiObject in searcher.Get())
                {
                    IDictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (PropertyData property in wmiObject.Properties)
                        properties[property.Name] = property.Value == null ? null : ValueToString(property.Value);
                    instances.Add(properties);
                }
            }
            return instances;
        }

        private static string SelectedProperty(string query)
        {
            // Only one property name between SELECT and FROM is taken: "SELECT Name FROM x" gives
            // Name, while a list such as "A, B" does not match and gives an empty name.
            Match match = Regex.Match(query, @"SELECT\s+(\S+)\s+FROM", RegexOptions.IgnoreCase);
            return match.Groups[1].Value;
        }

        private static string ValueToString(object value)
        {
            if (value == null)
                return string.Empty;
            // Byte arrays become spaced hex before the general array case can catch them; other
            // arrays are joined with ", ", so {1, 2} gives "1, 2".
            if (value is byte[])
                return ConvertFormatBinaryByteArray((byte[])value);
            if (value is Array)
                return string.Join(", ", ((Array)value).Cast<object>());
            return value.ToString();
        }

        #endregion

        #region Registry

        /// <summary>
        /// Reads a registry value, or returns defaultValue when it is missing or unreadable.
        /// Environment variables in a string value are expanded.
        /// </summary>
        public static T GetRegValue<T>(RegistryKey hive, string subKey, string valueName, T defaultValue)
        {
            try
            {
                // A missing subkey gives a null key and so the default value; an exception while
                // opening or converting also gives the default.
                using (RegistryKey key = hive.OpenSubKey(subKey))
                {
                    object value = key == null ? null : key.GetValue(valueName);
                    if (value == null)
                        return defaultValue;
                    // Expanding before conversion turns "%SystemRoot%\x" into the full path.
                    if (typeof(T) == typeof(string))
                        value = Environment.ExpandEnvironmentVariables(value.ToString());
                    // A value already of type T, such as the string array of a multi-string value,
                    // is returned as is; otherwise it is converted, so a DWORD read as long works,
                    // while text that is not a number falls back to the default.
                    return (T)Convert.ChangeType(value, typeof(T));
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// A REG_MULTI_SZ value as a list; a missing value gives a list holding defaultValue.
        /// </summary>
        public static List<string> GetRegValueMultiString(RegistryKey hive, string subKey, string valueName, string defaultValue)
        {
            string[] values = GetRegValue<string[]>(hive, subKey, valueName, null);
            // A missing value, or one that is not a multi-string, gives a one-item list holding
            // defaultValue, even when that is null.
            return values == null ? new List<string> { defaultValue } : new List<string>(values);
        }

        /// <summary>
        /// Writes the key, its values and its subkeys to tw, indented by level, and returns the
        /// text written.
        /// </summary>
        public static string TraverseRegTree(TextWriter tw, RegistryKey key, int indent)
        {
            StringWriter tree = new StringWriter();
            // Each level indents two more spaces: the key's own line at indent*2, its values and
            // subkeys one level deeper.
            tree.WriteLine("{0}[{1}]", new string(' ', indent * 2), key.Name);
            foreach (string valueName in key.GetValueNames())
                TraverseSingleRegItem(tree, key, valueName, indent + 1);
            foreach (string subKeyName in key.GetSubKeyNames())
            {
                using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                {
                    if (subKey != null)
                        TraverseRegTree(tree, subKey, indent + 1);
                }
            }
            tw.Write(tree.ToString());
            return tree.ToString();
        }

        /// <summary>
        /// Writes one value as "name = value", indented by level, and returns the line.
        /// </summary>
        public static string TraverseSingleRegItem(TextWriter tw, RegistryKey key, string valueName, int indent)
        {
            // The empty name is the key's default value and is shown as (Default); binary data
            // appears as hex through ValueToString.
            string line = string.Format("{0}{1} = {2}", new string(' ', indent * 2), valueName.Length == 0 ? "(Default)" : valueName, ValueToString(key.GetValue(valueName)));
            tw.WriteLine(line);
            return line;
        }

        public static string ConvertFormatBinaryByteArray(byte[] bytes)
        {
            // BitConverter writes "0A-FF"; the dashes become spaces, giving "0A FF", and an empty
            // array gives an empty string.
            return BitConverter.ToString(bytes).Replace('-', ' ');
        }

        #endregion

        #region Resources, files and zip

        public static string GetManifestResourceText(string resourceName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                // A missing resource gives empty text rather than an error.
                if (stream == null)
                    return string.Empty;
                using (StreamReader reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Finds a resource whatever the case of its name.
        /// </summary>
        public static bool ResourceNameExists(string resourceName, out string actualName)
        {
            // The first name equal without case wins; actualName is null when none matches.
            actualName = Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .FirstOrDefault(n => n.Equals(resourceName, StringComparison.OrdinalIgnoreCase));
            return actualName != null;
        }

        /// <summary>
        /// Writes an embedded resource to destFile, replacing it; a missing resource writes
        /// nothing.
        /// </summary>
        public static void ExtractEmbeddedResource(string resourceName, string destFile)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return;
                // File.Create empties an existing file before the copy.
                using (FileStream file = File.Create(destFile))
                    stream.CopyTo(file);
            }
        }

        /// <summary>
        /// Writes every resource named prefix.&lt;file&gt; to destDir\&lt;file&gt;.
        /// </summary>
        public static void ExtractEmbeddedResourcesWithPrefix(string prefix, string destDir, bool ignoreCase = false)
        {
            StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (string resourceName in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                // The dot after the prefix keeps "Tools" from matching "ToolsX.a"; the rest of the
                // name becomes the file name, dots included, so prefix "P" and resource
                // "P.sub.a.exe" give destDir\sub.a.exe.
                if (resourceName.StartsWith(prefix + ".", comparison))
                    ExtractEmbeddedResource(resourceName, Path.Combine(destDir, resourceName.Substring(prefix.Length + 1)));
            }
        }

        /// <summary>
        /// Extracts one entry of a zip file into destDir, without the entry's folders.
        /// </summary>
        public static bool ExtractZippedFile(string zipFile, string entryName, string destDir)
        {
            try
            {
                using (ZipFile zip = ZipFile.Read(zipFile))
                {
                    // Slashes are made the same and case is ignored, so "bin\tool.exe" finds the
                    // entry "bin/tool.exe", which is written as destDir\tool.exe.
                    ZipEntry entry = zip.FirstOrDefault(e => e.FileName.Replace('\\', '/').Equals(entryName.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                        return false;
                    using (FileStream file = File.Create(Path.Combine(destDir, Path.GetFileName(entry.FileName))))
                        entry.Extract(file);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                // An unreadable zip or a failed write is logged and gives false; a missing entry
                // gives false without logging.
                return false;
            }
        }

        public static void DelTree(string directory)
        {
            // A missing folder is no error; the delete is recursive, and its failures reach the
            // caller.
            if (Directory.Exists(directory))
                Directory.Delete(directory, true);
        }

        public static void DirectoryCopy(string sourceDir, string destDir, bool copySubDirs)
        {
            Directory.CreateDirectory(destDir);
            foreach (string file in Directory.GetFiles(sourceDir))
                File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)), true);
            if (copySubDirs)
            {
                foreach (string dir in Directory.GetDirectories(sourceDir))
                    DirectoryCopy(dir, Path.Combine(destDir, Path.GetFileName(dir)), true);
            }
        }

        public static Version GetFileVersion(string path)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            // Built from the four numeric fields, so the result always has four parts.
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        public static string GetFileVersionString(string path)
        {
            // The version resource's stored text, which can differ from the numeric fields or be
            // null.
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }

        /// <summary>
        /// Reads the machine field of a program's PE header.
        /// </summary>
        public static MachineType GetMachineType(string exePath)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(exePath)))
            {
                // Offset 0x3C of the DOS header holds the position of the PE signature; adding 4
                // skips the signature to land on the machine field.
                reader.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                reader.BaseStream.Seek(reader.ReadInt32() + 4, SeekOrigin.Begin);
                ushort machine = reader.ReadUInt16();
                // A value not named in MachineType becomes Unknown.
                return Enum.IsDefined(typeof(MachineType), machine) ? (MachineType)machine : MachineType.Unknown;
            }
        }

        /// <summary>
        /// Lays out a CSV file as columns padded to their widest value.
        /// </summary>
        public static string CSVToFixedWidthText(string csvPath)
        {
            List<string[]> rows = File.ReadAllLines(csvPath)
                .Where(line => line.Trim().Length > 0)
                .Select(line => Regex.Split(line, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)").Select(cell => cell.Trim().Trim('"')).ToArray())
                .ToList();
            int columns = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
            // Each column's width is its longest cell, with shorter rows counting 0 there, so rows
            // {"ab","c"} and {"xyz"} give widths 3 and 1.
            int[] widths = Enumerable.Range(0, columns).Select(c => rows.Max(r => c < r.Length ? r[c].Length : 0)).ToArray();
            StringWriter sw = new StringWriter();
            foreach (string[] row in rows)
                sw.WriteLine(string.Join(" ", row.Select((cell, c) => cell.PadRight(widths[c]))).TrimEnd());
            return sw.ToString();
        }

        #endregion

        #region Report and table output

        /// <summary>
        /// Logs the items as a table, sorted by keyField, under an optional title. A long table
        /// is marked so the HTML report can collapse it.
        /// </summary>
        public static void WriteCollectionToTable(Dictionary<string, CollectionObjectBase> items, string[] fields, string title, bool longSection, string keyField)
        {
            StringWriter sw = new StringWriter();
            if (!string.IsNullOrEmpty(title))
                sw.WriteLine(title);
            if (longSection)
                sw.WriteLine("@StartLongSection");
            // Rows are sorted by the key field's value without case; the dictionary keys are not
            // used.
            WriteListToTable(sw, items.Values.OrderBy(item => item.getPropertyValue(keyField), StringComparer.OrdinalIgnoreCase).ToList(), fields);
            if (longSection)
                sw.WriteLine("@EndLongSection");
            // The whole table is logged in one write, so it stays together.
            Log.Write(sw.ToString());
        }

        /// <summary>
        /// Writes one row per item with the named properties as columns, padded to their widest
        /// value.
        /// </summary>
        public static void WriteListToTable(TextWriter writer, List<CollectionObjectBase> rows, string[] columns)
        {
            // A null property value becomes an empty cell; cells are trimmed before widths are
            // measured.
            List<string[]> cells = rows.Select(row => columns.Select(c => (row.getPropertyValue(c) ?? string.Empty).Trim()).ToArray()).ToList();
            // A column is as wide as its header or its longest cell: header "Name" over "C:" and
            // "Data" gives 4.
            int[] widths = columns.Select((c, i) => Math.Max(c.Length, cells.Count == 0 ? 0 : cells.Max(r => r[i].Length))).ToArray();
            writer.WriteLine(string.Join(" ", columns.Select((c, i) => c.PadRight(widths[i]))).TrimEnd());
            // The dash line is not trimmed, so it shows the full width of every column.
            writer.WriteLine(string.Join(" ", widths.Select(w => new string('-', w))));
            foreach (string[] row in cells)
                writer.WriteLine(string.Join(" ", row.Select((cell, i) => cell.PadRight(widths[i]))).TrimEnd());
        }

        public static string CreateRelatedFileAnnotation(string archivePath)
        {
            // Produces the line "@RelatedFile -> path" with the path exactly as given.
            return string.Format("@RelatedFile -> {0}", archivePath);
        }

        #endregion

        /// <summary>
        /// Tolerant version parse: the first run of dotted numbers, e.g. "F.10 01.10" gives 1.10.
        /// </summary>
        public static bool ParseVersionString(string text, out Version version)
        {
            version = null;
            // Takes the first number together with any dotted parts after it: "1.2.3 build 7"
            // gives 1.2.3.
            Match match = Regex.Match(text ?? string.Empty, @"\d+(\.\d+)+|\d+");
            if (!match.Success)
                return false;
            // A single number gets ".0", since Version needs two parts, so "7" becomes 7.0; more
            // than four parts, as in "1.2.3.4.5", makes TryParse fail and the call return false.
            string value = match.Value.Contains('.') ? match.Value : match.Value + ".0";
            return Version.TryParse(value, out version);
        }

        /// <summary>
        /// Keeps one writable appSettings section in memory and hands every other section on.
        /// </summary>
        private class InMemoryConfigSystem : IInternalConfigSystem
        {
            /// <summary>
            /// The same collection is returned for every appSettings read, so writes through
            /// ConfigurationManager.AppSettings last for the whole process.
            /// </summary>
            private readonly NameValueCollection appSettings;

            public InMemoryConfigSystem(NameValueCollection appSettings)
            {
                this.appSettings = appSettings;
            }

            public IInternalConfigSystem Inner { get; set; }

            public bool SupportsUserConfig
            {
                get { return Inner.SupportsUserConfig; }
            }

            public object GetSection(string configKey)
            {
                // Only this exact name is answered here; every other section, and every refresh,
                // goes to Inner, and a refresh does not replace the collection held here.
                return configKey == "appSettings" ? appSettings : Inner.GetSection(configKey);
            }

            public void RefreshConfig(string sectionName)
            {
                Inner.RefreshConfig(sectionName);
            }
        }
    }

    /// <summary>
    /// The machine field of a PE header.
    /// </summary>
    public enum MachineType : ushort
    {
        /// <summary>
        /// Unknown is also what GetMachineType returns for any machine value not listed here.
        /// </summary>
        Unknown = 0x0,
        I386 = 0x14c,
        ARM = 0x1c4,
        IA64 = 0x200,
        AMD64 = 0x8664,
        ARM64 = 0xaa64
    }
}
