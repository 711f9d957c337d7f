/*
 * Collects processor details from the WMI class Win32_Processor and logs them as one aligned name
 * = value report. Each property is fetched by its own single-value query through
 * Util.QueryWMISingleValue, and the processor name is reused afterwards to add a vendor hint. All
 * text is built in a StringWriter and written to Log in one call at the end, so a failure part way
 * through logs only the exception and none of the report.
 */
using System;
using System.IO;

namespace ImageDiags.Tools
{
    /// <summary>
    /// Registered under the command name CPUInfo with MinimumRecommended priority, and it sets
    /// enabled in its constructor.
    /// </summary>
    internal class CPUInfo : ToolBase
    {
        public CPUInfo() : base("CPUInfo", "CPU Information", ToolPriority.MinimumRecommended)
        {
            enabled = true;
        }

        public override void Run()
        {
            try
            {
                StringWriter sw = new StringWriter();
                // The name is kept in a variable, not only printed, because the vendor check after
                // the report matches on it.
                string cpuName = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Name FROM Win32_Processor");

                // Labels are padded so every equals sign lines up after the longest label, Second
                // Level Address Translation Extensions; a new line should keep that width to stay
                // aligned.
                sw.WriteLine(string.Format("Name                                        = {0}", cpuName));
                // Each line runs its own query against the same class, so the report costs one WMI
                // query per property.
                sw.WriteLine(string.Format("Version                                     = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  Description FROM Win32_Processor")));
                sw.WriteLine(string.Format("Number of Cores                             = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  NumberOfCores FROM Win32_Processor")));
                sw.WriteLine(string.Format("Number of Enabled Cores                     = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  NumberOfEnabledCore FROM Win32_Processor")));
                sw.WriteLine(string.Format("Number of Logical Processors                = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT NumberOfLogicalProcessors FROM Win32_Processor")));
                sw.WriteLine(string.Format("L2 Cache Size                               = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  L2CacheSize FROM Win32_Processor")));
                sw.WriteLine(string.Format("L3 Cache Size                               = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  L3CacheSize FROM Win32_Processor")));
                sw.WriteLine(string.Format("Address Width                               = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  AddressWidth FROM Win32_Processor")));
                sw.WriteLine(string.Format("Architecture                                = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  Architecture FROM Win32_Processor")));
                sw.WriteLine(string.Format("Characteristics                             = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  Characteristics FROM Win32_Processor")));
                sw.WriteLine(string.Format("Current Clock Speed                         = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  CurrentClockSpeed FROM Win32_Processor")));
                sw.WriteLine(string.Format("Maximum Clock Speed                         = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  MaxClockSpeed FROM Win32_Processor")));
                sw.WriteLine(string.Format("Current Voltage                             = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  CurrentVoltage FROM Win32_Processor")));
                sw.WriteLine(string.Format("Data Width                                  = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  DataWidth FROM Win32_Processor")));
                sw.WriteLine(string.Format("Load Percentage                             = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  LoadPercentage FROM Win32_Processor")));
                sw.WriteLine(string.Format("Processor ID                                = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  ProcessorId FROM Win32_Processor")));
                sw.WriteLine(string.Format("Processor Type                              = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  ProcessorType FROM Win32_Processor")));
                sw.WriteLine(string.Format("Revision                                    = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  Revision FROM Win32_Processor")));
                sw.WriteLine(string.Format("Second Level Address Translation Extensions = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  SecondLevelAddressTranslationExtensions FROM Win32_Processor")));
                sw.WriteLine(string.Format("Stepping                                    = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  Stepping FROM Win32_Processor")));
                sw.WriteLine(string.Format("Virtualization Firmware Enabled             = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  VirtualizationFirmwareEnabled FROM Win32_Processor")));
                sw.WriteLine(string.Format("VM Monitor Mode Extensions                  = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  VMMonitorModeExtensions FROM Win32_Processor")));
                sw.WriteLine(string.Format("Thread Count                                = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  ThreadCount FROM Win32_Processor")));
                sw.WriteLine(string.Format("VoltageCaps                                 = {0}", Util.QueryWMISingleValue("root\\CIMV2", "SELECT  VoltageCaps FROM Win32_Processor")));

                // Contains is case-sensitive, so only names with the vendor text spelled exactly
                // this way get the specification line; any other name gets no extra line. If
                // cpuName is null this call throws and the catch logs the exception instead of the
                // report.
                if (cpuName.Contains("AMD")) {
                    sw.WriteLine("\nAMD CPU Specifications can be found at https://www.amd.com/en/products/specifications/processors");
                } else if (cpuName.Contains("Intel")) {
                    sw.WriteLine("\nIntel CPU Specifications can be found at https://ark.intel.com/#@Processors");
                }

                Log.Write(sw.ToString());
            }
            catch (Exception ex)
            {
                // Any exception, whether from a WMI query or the vendor check, is logged here and
                // Run does not rethrow.
                Log.Write(ex);
            }
        }
    }
}
