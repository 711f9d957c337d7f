/*
 * Detects unified communications hardware by the baseboard product ID and, when it is found, logs
 * firmware and driver versions of known devices and archives a log bundle. Run gates on
 * UniCommProductIDs, which MSInfo32 also reads to skip its own report on these devices. Device
 * versions come from one enumeration of devices through the WindowsDeviceManager library, searched
 * once per table entry by a substring of the instance ID. Logs come from running a PowerShell
 * provisioning script and archiving the newest SRSv2 zip it leaves in c:\rigel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WindowsDeviceManager;

namespace ImageDiags.Tools
{
    internal class Slice : ToolBase
    {
        /// <summary>
        /// Matched exactly against the Product value of Win32_BaseBoard; List.Contains compares
        /// strings case-sensitively.
        /// </summary>
        public static IList<string> UniCommProductIDs = new List<string> { "81C3", "8396" }; // IXVEVO Konferenz and IXVEVO Slice P4 USB Key respectively

        #region Private members
        /// <summary>
        /// Each key is a substring searched for in device instance IDs, and each value is the label
        /// printed before the version. The CORC_Product_ID label is read differently from the rest
        /// by GetComponentVersionByDevKey.
        /// </summary>
        static IDictionary<string, string> deviceListFW = new Dictionary<string, string>
        {
            {"VID_03F0&PID_0168","Audio DSP FW" },
            {"VID_03F0&PID_0D66","Cap Touch FW" },
            {"VID_03F0&PID_0D67","CORC CCG3 FW" },
            {"VID_04F3&PID_25AD","CORC Touch FW" },
            {"VID_0BDA&PID_5412","CORC Realtek HUB" },
            {"VID_03F0&PID_0E67","IXVEVO Video Ingest" },
            {"DISPLAY\\RTK","CORC_Product_ID" }
        };
        /// <summary>
        /// Same layout as deviceListFW but read through the DriverVersion property; the HPCK_SRS
        /// label gets an extra version filter.
        /// </summary>
        static IDictionary<string, string> deviceListDrivers = new Dictionary<string, string>
        {
            {"VEN_14F1&DEV_50F4","Conextant HD Audio" },
            {"VID_03F0&PID_0D66&COL01","HPCK_SRS" },
            {"VID_17E9&PID_4301","Displaylink Wireless" },
            {"VEN_8086&DEV_24F3","WLAN" }
        };
        #endregion
        public Slice() : base("UNICOMMS", "Unified Communications")
        {
            enabled = true;
            isHPSpecific = true;
        }
        public override void Run()
        {
            // If the product ID is not in the list, only a note is logged and no devices or
            // scripts are touched.
            if (!UniCommProductIDs.Contains(Util.QueryWMISingleValue("root\\CIMV2", "SELECT Product FROM Win32_BaseBoard")))
            {
                Log.Write("\nUnified Communications device not detected.");
            }
            else
            {
                Log.Write(GetDeviceVersionsForSlice());
                Log.Write("[MTR Logs]");
                if (GetMTRLogs())
                {
                    Log.Write("Ran CollectSrsV2Logs.ps1 to get MTR logs. See " + commandName + " folder in IDR zip.");
                }
                else
                {
                    Log.Write("Problem running CollectSrsV2Logs.ps1 to get logs.");
                }
            }
        }
        private bool GetMTRLogs()
        {
            try
            {
                // Runs ScriptLaunch.ps1 from the provisioning folder with CollectSrsV2Logs.ps1 as
                // its argument; whichever SRSv2 zip is newest afterwards is the one archived.
                Util.ExecuteProcess("powershell.exe", "-ExecutionPolicy unrestricted " + @"c:\rigel\x64\scripts\provisioning\" + @"ScriptLaunch.ps1 " + "CollectSrsV2Logs.ps1");
                // Takes the SRSv2*.zip with the latest creation time. With no match FirstOrDefault
                // gives null and reading FullName throws, and a missing c:\rigel folder throws as
                // well; both land in the catch and return false.
                string srsv2Log = new DirectoryInfo(@"c:\rigel").GetFiles("SRSv2*.zip").OrderByDescending(file => file.CreationTime).FirstOrDefault<FileInfo>().FullName;
                if (File.Exists(srsv2Log))
                {
                    Archive.AddFile(srsv2Log, commandName); // the script creates the logs, so we just reference them
                    return true;
                }
            }
            catch
            {
                return false; // The highest folder access level is to /rigel, anything above that and Admin prompt had to have been elevated for tool analyst
            }
            return false;
        }
        /// <summary>
        /// Reads the firmware and driver versions of the unified communications devices without using PowerShell.
        /// </summary>
        public string GetDeviceVersionsForSlice()
        {
            var sbDevVers = new StringWriter();
            // Devices are enumerated once and the same list is searched for both tables.
            var uniCommDevices = DeviceManager.GetDevices().GetDevices();
            sbDevVers.WriteLine("\nFirmware Versions");
            sbDevVers.WriteLine("-----------------");
            sbDevVers.WriteLine(GetDeviceVersByDevPropKey(DevicePropertyKeys.Device.HardwareIds, uniCommDevices)); // FW keys
            sbDevVers.WriteLine("Driver Versions");
            sbDevVers.WriteLine("-----------------");
            sbDevVers.WriteLine(GetDeviceVersByDevPropKey(DevicePropertyKeys.Device.DriverVersion, uniCommDevices)); // Driver keys
            return sbDevVers.ToString();
        }
        private string GetDeviceVersByDevPropKey(DevicePropertyKey devicePropertyKey, IEnumerable<DeviceInfo> deviceInfoList)
        {
            var sbDevVers = new StringWriter();
            // Picks the table by property key; any other key gets an empty table and so an empty
            // result.
            var devicesList = (devicePropertyKey == DevicePropertyKeys.Device.HardwareIds) ? deviceListFW : (devicePropertyKey == DevicePropertyKeys.Device.DriverVersion) ? deviceListDrivers : new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> deviceEntry in devicesList)
            {
                try
                {
                    string firmwareVersion = "not found";
                    sbDevVers.Write(deviceEntry.Value + " : ");
                    // Takes the first device whose instance ID contains the key; Contains is
                    // case-sensitive, and later matching devices are ignored.
                    var deviceRef = deviceInfoList.Where(dev => dev.InstanceId.Contains(deviceEntry.Key)).FirstOrDefault();
                    if (deviceRef != null)
                    {
                        // The ?? operator replaces only null; GetComponentVersionByDevKey returns
                        // an empty string when it fails or filters a version out, and that empty
                        // text is written as is.
                        firmwareVersion = GetComponentVersionByDevKey(deviceEntry.Value, deviceRef, devicePropertyKey) ?? "not found";
                    }
                    sbDevVers.WriteLine(firmwareVersion);
                }
                catch (Exception ex)
                {
                    // An exception for one entry is written after that entry's label, and the loop
                    // goes on to the next entry.
                    sbDevVers.WriteLine(ex);
                }
            }
            return sbDevVers.ToString();
        }

        /// <summary>
        /// Extracts the version part of a component from the given device property.
        /// </summary>
        /// <param name="component">type of device from Collection to further specify the HWID target</param>
        /// <param name="deviceInfo">the device reference in the Device Manager Library</param>
        /// <param name="devKey">we only need HWIDs and DriverVersion for the integration at present</param>
        private string GetComponentVersionByDevKey(string component, DeviceInfo deviceInfo, DevicePropertyKey devKey)
        {
            var firmwareVersionPart = "";
            try
            {
                if (devKey == DevicePropertyKeys.Device.DriverVersion)
                {
                    firmwareVersionPart = deviceInfo.GetProperty(devKey).Value.ToString();
                    if(component.Contains("HPCK_SRS")) firmwareVersionPart = (firmwareVersionPart.Substring(0, 4).Equals("1.0.")) ? firmwareVersionPart : ""; // SRS is on many devs,  limit to 1.0.x+ versions
                }
                else if (devKey == DevicePropertyKeys.Device.HardwareIds)
                {
                    if (component.Contains("CORC_Product_ID"))
                    {
                        var devPropVal = deviceInfo.GetProperty(devKey);
                        var firstVal = ((string[])devPropVal.Value)[0].ToString();
                        // Returns the first hardware ID after its first backslash: DISPLAY\RTK1234
                        // gives RTK1234. With no backslash, IndexOf gives -1 and the whole ID is
                        // kept.
                        firmwareVersionPart = firstVal.Substring(firstVal.IndexOf('\\') + 1);
                    }
                    else
                    {
                        var devPropVal = deviceInfo.GetProperty(DevicePropertyKeys.Device.HardwareIds);
                        // Skips 22 characters, the length of a prefix such as
                        // USB\VID_03F0&PID_0D66&, then takes the four characters after the next
                        // underscore: USB\VID_03F0&PID_0D66&REV_0123 leaves REV_0123, which gives
                        // 0123. Shorter IDs throw, and the catch returns empty.
                        var firstVal = ((string[])devPropVal.Value)[0].ToString().Substring(22);
                        firmwareVersionPart = firstVal.Substring(firstVal.IndexOf('_')+1, 4);
                    }
                }
            }
            catch (Exception)
            {
            }
            return firmwareVersionPart;
        }
    }
}
