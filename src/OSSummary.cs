/*
 * Writes an operating-system summary to the tool log. Run formats WMI query results and a few
 * registry values into aligned "Label = value" lines in one writer, logs them as a block, and then
 * calls GetWindowsBuildDetails to log selected values of the CurrentVersion registry key. An
 * exception in Run's main block is logged and reported through exitCode 1 and errorMessage. The
 * locale lookup and GetWindowsBuildDetails log their own exceptions without changing exitCode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ImageDiags.Properties;

namespace ImageDiags
{
    public class OSSummary : ToolBase
    {
        /// <summary>
        /// Registered as "OS" / "Operating System" with ToolPriority.Required, and enabled.
        /// </summary>
        public OSSummary() : base("OS", "Operating System", ToolPriority.Required) { enabled = true; }

        public IDictionary<string, string> Properties { get; }

        public override void Run()
        {
            try
            {
                StringWriter sw = new StringWriter();
                sw.WriteLine(string.Format("Name          = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT Caption FROM Win32_OperatingSystem")));
                sw.WriteLine(string.Format("Version       = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT Version FROM Win32_OperatingSystem")));

                //Pull OS Release info from the registry
                sw.WriteLine(string.Format("Release       = {0}", Util.GetRegValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", string.Empty)));

                //Get the Build version
                sw.WriteLine(string.Format("Build Version = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT BuildVersion FROM Win32_WMISetting")));

                string spVersion = string.Empty;
                string spMajor = Util.QueryWMISingleValue(@"root\CIMV2", "SELECT ServicePackMajorVersion FROM Win32_OperatingSystem");
                string spMinor = Util.QueryWMISingleValue(@"root\CIMV2", "SELECT ServicePackMinorVersion FROM Win32_OperatingSystem");
                    // The service-pack text is built from the two WMI strings. A major of "0"
                    // gives "n/a" whatever the minor is; major "2" with minor "0" gives "2"; major
                    // "2" with minor "1" gives "2.1".
                    if (!spMajor.Equals("0"))
                        if (!spMinor.Equals("0"))
                            spVersion = string.Format("{0}.{1}", spMajor, spMinor);
                        else
                            spVersion = spMajor;
                    else
                        spVersion = "n/a";
                sw.WriteLine(string.Format("Service Pack  = {0}", spVersion));

                sw.WriteLine(string.Format("Architecture  = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT OSArchitecture FROM Win32_OperatingSystem")));

                string languageName = string.Empty;
                sw.WriteLine(string.Format("Language Id   = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT OSLanguage FROM Win32_OperatingSystem")));

                string cultureName = string.Empty;
                int locale = 0;

                try
                {
                    // Locale is parsed as hexadecimal, so "0409" becomes 1033, which
                    // GetCultureInfo turns into a culture name. If parsing throws, locale stays 0
                    // and "0" is printed. If only the culture lookup throws, the parsed number is
                    // printed in decimal.
                    locale = int.Parse(Util.QueryWMISingleValue(@"root\CIMV2", "SELECT Locale FROM Win32_OperatingSystem"), System.Globalization.NumberStyles.HexNumber);
                    cultureName = CultureInfo.GetCultureInfo(locale).Name;
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }

                if (cultureName.Equals(string.Empty))
                    sw.WriteLine(string.Format("Locale        = {0}", locale));
                else
                    sw.WriteLine(string.Format("Locale        = {0}", cultureName));

                sw.WriteLine(string.Format("Markerfile    = {0}", Crashdump.GetMarkerFile()));
                sw.WriteLine(string.Format("Computer Name = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT DNSHostName FROM Win32_ComputerSystem")));
                sw.WriteLine(string.Format("Domain        = {0}", Util.QueryWMISingleValue(@"root\CIMV2", "SELECT Domain FROM Win32_ComputerSystem")));

                Log.Write(sw.ToString());
                GetWindowsBuildDetails();
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                exitCode = 1;
                errorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Reads each name in cVersionValues from the CurrentVersion key and writes "Name: value"
        /// for each one present, skipping absent ones. The text is logged only after every value
        /// has been read. So an exception, such as a missing key or a missing InstallDate value
        /// whose null ToString throws, logs the exception and drops the whole block.
        /// </summary>
        private void GetWindowsBuildDetails()
        {
            Log.Write("[Windows Specific Build Details]");
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            try
            {
                StringWriter sw = new StringWriter();
                List<string> cVersionValues = new List<string>
                {
                    "Default",
                    "BuildBranch",
                    "BuildGUID",
                    "BuildLab",
                    "BuildLabEx",
                    "CompositionEditionID",
                    "CurrentBuild",                      
                    "CurrentBuildNumber",
                    "CurrentMajorVersionNumber",
                    "CurrentMinorVersionNumber",
                    "CurrentType",
                    "CurrentVersion",
                    "EditionID",
                    "EditionSubstring",
                    "InstallationType",
                    "InstallDate",
                    "PathName",
                    "ProductId",
                    "ProductName",
                    "ProductOrganization",
                    "RegisteredOwner",
                    "ReleaseId",
                    "UBR",
                };

                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

                cVersionValues.ForEach((value) =>
                {
                    // InstallDate is taken as a count of seconds after the epoch above, so 3600
                    // gives one hour past it. An unparsable string leaves the count at 0 and
                    // prints the epoch itself, formatted with the current culture.
                    if (value == "InstallDate")
                    {
                        string installDateStr = key.GetValue(value).ToString();
                        int installDateInSeconds; int.TryParse(installDateStr, out installDateInSeconds);
                        DateTime installDateRead = epoch.AddSeconds(installDateInSeconds);
                        sw.Write(value + ": " + installDateRead.ToString() + "\n" );
                    }
                    else
                    {
                        // "Default" is looked up as a value literally named Default, not as the
                        // key's unnamed default value.
                        sw.Write(key.GetValue(value) != null ? value + ": " + key.GetValue(value).ToString() + "\n" : "");
                    }
                });
                key.Close();
                sw.WriteLine("");
                sw.WriteLine("Note: UBR is the least significant number of the Windows specific build version reported by Winver.  Refer to the link below for build history.");
                sw.WriteLine("Note: https://support.microsoft.com/en-us/help/4464619/windows-10-update-history");
                Log.Write(sw.ToString());

            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        /// <summary>
        /// Returns the SystemSKU value of the BIOS description key. It returns a fallback text when
        /// that value is absent and a not-found text when the key cannot be opened; rk is closed
        /// only when it was opened.
        /// </summary>
        private string SystemSKU
        {
            get
            {
                string retVal = string.Empty;

                string keyName = "HARDWARE\\DESCRIPTION\\System\\" + "\\BIOS";

                // Opening the registry key
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(keyName);

                // Open a subKey as read-only
                if (rk != null)
                {
                    retVal = (string)rk.GetValue("SystemSKU", "Product ID (SKU) not found.");
                    rk.Close();
                }
                else
                {
                    retVal = "HKLM\\HARDWARE\\DESCRIPTION\\System\\BIOS key not found";
                }

                return retVal;
            }
        }
    }
}
