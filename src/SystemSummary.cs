/*
 * Builds a plain-text computer summary from WMI queries for product, board, BIOS and memory
 * details and from a firmware POST time in the registry. Vendor-specific fields are filled only
 * when the IS_HP_COMPUTER config setting is true. Every line goes into one StringWriter, which is
 * logged in a single write at the end. GetPostTime returns fallback text on any failure. A failure
 * in Run or in GetBIOSCredentialSet aborts the whole summary and marks the tool as failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace ImageDiags
{
    class SystemSummary : ToolBase
    {
        public SystemSummary() : base("SYSTEM", "Computer", ToolPriority.Required)
        {
            enabled = true;
        }

        public override void Run()
        {
            // The text reaches the log only after every query succeeds, so an exception at any
            // step discards all lines gathered so far. The catch logs the exception instead and
            // sets exitCode 1 with its message.
            try
            {
                StringWriter sw = new StringWriter();

                sw.WriteLine(string.Format("Product Name        = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT Name FROM Win32_ComputerSystemProduct")));
                sw.WriteLine(string.Format("Serial Number       = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct")));
                sw.WriteLine(string.Format("System SKU          = {0}", Util.QueryWMISingleValue("root\\WMI", "SELECT SystemSKU FROM ms_SystemInformation")));
                sw.WriteLine(string.Format("System Id           = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT Product FROM Win32_BaseBoard")));
                sw.WriteLine(string.Format("System Version      = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT Version FROM Win32_BaseBoard")));
                sw.WriteLine(string.Format("Board S/N           = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT SerialNumber FROM Win32_BaseBoard")));
                sw.WriteLine(string.Format("BIOS Version        = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT SMBIOSBIOSVersion FROM Win32_BIOS")));
                sw.WriteLine(string.Format("UUID                = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT UUID FROM Win32_ComputerSystemProduct")));

                string memory, totalMemory;
                // The capacities of all memory modules are summed.
                memory = Util.QueryWMIList("root\\CIMV2", "SELECT Capacity FROM Win32_PhysicalMemory", "Capacity").Sum(capacity => Convert.ToDouble(capacity)).ToString();
                totalMemory = Util.QueryWMISingleValue("root\\CIMV2", "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
                // Both byte counts are divided by 1073741824 to give GB with at most two decimals.
                // For example, modules totalling 17179869184 bytes print as "16", and 16642998272
                // usable bytes print as "15.5".
                memory = (Convert.ToDouble(memory) / 1073741824.0).ToString("0.##");
                totalMemory = (Convert.ToDouble(totalMemory) / 1073741824.0).ToString("0.##");

                sw.WriteLine(string.Format("Total Memory        = {0} GB ({1} GB usable)", memory, totalMemory));

                // These defaults are printed unchanged when the IS_HP_COMPUTER setting is false.
                string featureByte = "None (non-HP device)", swBuild = "Unable to determine on this non-HP device";
                if (Util.GetBoolConfigSetting("IS_HP_COMPUTER"))
                {
                    featureByte = Util.QueryWMISingleValue("root\\HP\\InstrumentedBIOS", "SELECT Value FROM HPBIOS_BIOSString WHERE Name LIKE '%Feature Byte%'");
                    List<string> OemStringArray = new List<string>(Util.QueryWMISingleArrayValue("root\\CIMV2", "SELECT OemStringArray FROM Win32_ComputerSystem"));
                    // Takes the first OEM string that starts with BUILDID and keeps its second
                    // '#'-separated part, so an entry such as BUILDID#X#Y yields X.
                    swBuild = OemStringArray.Where(x => x.StartsWith("BUILDID")).FirstOrDefault().Split('#').ElementAt(1);

                }
                sw.WriteLine(string.Format("Feature Byte        = {0}", featureByte));
                sw.WriteLine(string.Format("SW Build Number     = {0}", swBuild));


                sw.WriteLine(string.Format("Bios Credential Set = {0}", GetBIOSCredentialSet()));
                sw.WriteLine(string.Format("Last BIOS Boot Time = {0}", GetPostTime()));

                // When the setting is true, the serial number is queried again and placed in the
                // tracking address. Otherwise a fixed message is printed instead.
                string url = Util.GetBoolConfigSetting("IS_HP_COMPUTER") ? string.Format("http://tracking.example/tracking/dosearch.asp?SerialNumber={0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct")) : "Link not available for non-HP devices";
                sw.WriteLine(string.Format("SN Tracking         = {0}", url));
                sw.WriteLine("Note: SN tracking is for HP internal use only");
                Log.Write(sw.ToString());

            }
            catch (Exception e)
            {
                Log.Write(e);
                exitCode = 1;
                errorMessage = e.Message;
            }
        }

        /// <summary>
        /// Reads FwPostTIME from the Session Manager Power key, divides it by 1000 and labels it as
        /// seconds, so 4250 becomes "4.25 seconds". A missing value keeps "not found". A missing
        /// key, or a value that is not a 32-bit integer, throws inside the try and also yields "not
        /// found".
        /// </summary>
        private string GetPostTime()
        {
            string result = "not found";
            try
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Power");
                object fwPostTime = registryKey.GetValue("FwPostTIME", null);
                if (fwPostTime != null)
                {
                    result = ((Int32)fwPostTime / 1000.0).ToString() + " seconds";
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Returns a fixed label when IS_HP_COMPUTER is false. Otherwise it checks two BIOS WMI
        /// classes in order and returns at the first hit. It has no try block, so a WMI failure
        /// propagates to the catch in Run.
        /// </summary>
        private string GetBIOSCredentialSet()
        {
            if (!Util.GetBoolConfigSetting("IS_HP_COMPUTER"))
                return "None (non-HP device)";

            // check for HP Sure Admin and Local Access Keys
            ManagementObjectSearcher objPeripheral = new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HPBIOS_BIOSString");
            string sureAdminKeys = string.Empty;
            foreach (ManagementObject wmObj in objPeripheral.Get())
            {
                // Every entry is scanned, so if several carry this name the last non-null Value is
                // kept, and a null Value leaves the earlier result.
                if (wmObj["Name"].ToString() == "Enhanced BIOS authentication Mode Local Access Key 1")
                {
                    if (wmObj["Value"] != null)
                    {
                        sureAdminKeys = wmObj["Value"].ToString();
                    }
                    wmObj.Dispose();
                    objPeripheral.Dispose();
                }
            }

            // Any non-empty value for the local access key is enough to report the key-based mode,
            // and the password check is then skipped.
            if (sureAdminKeys != string.Empty)
            {
                return "SureAdmin";
            }

            // check for Setup Password
            objPeripheral = new ManagementObjectSearcher("root\\HP\\InstrumentedBIOS", "SELECT * FROM HPBIOS_BIOSPassword");
            string setupPassword = string.Empty;
            foreach (ManagementObject wmObj in objPeripheral.Get())
            {
                if (wmObj["Name"].ToString() == "Setup Password")
                {
                    if (wmObj["Value"] != null)
                    {
                        setupPassword = wmObj["Value"].ToString();
                    }
                    wmObj.Dispose();
                    objPeripheral.Dispose();
                }
            }
            // Only a Value of exactly "1" counts as a set password. Any other value, including the
            // empty string left when no entry matched, reports "None".
            if (setupPassword == "1")
            {
                return "Password";
            }
            else
                return "None";
        }
    }
}
