using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Xml.Linq;
using System.Management;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Globalization;

namespace ImageDiags
{  
    /// <summary>
    /// Collects Windows device and driver details through WMI, registry reads and devcon, and
    /// writes them to the diagnostic log as tables and text sections. Throughout this class a
    /// single space " " marks a value that was missing or not reported. Compare against " ", not
    /// against null or an empty string.
    /// </summary>
    public class Device : ToolBase
    {
        #region Variables

        // Field name constants - these are used in the dictionaries that hold the field names for each hardware device.
        private const string NAME = "Name";
        private const string DESCRIPTION = "Description";
        private const string DRIVER_VERSION = "DriverVersion";
        private const string DRIVER_DATE = "DriverDate";
        private const string INSTALL_DATE = "InstallDate";
        private const string DRIVER_FILE_VERSION = "DriverFileVersion";
        private const string DEVICE_ID = "DeviceID";
        private const string CONFIG_MGR_ERR_CODE = "ConfigManagerErrorCode";
        private const string STATUS = "Status";
        private const string SERVICE = "Service";
        private const string FILEPATH = "FilePath";
        private const string MANUFACTURER = "Manufacturer";
        private const string INF_NAME = "InfName";
        private const string ERROR_STRING = "ErrorString";
        private const string AVAILABILITY = "Availability";

        // Dictionary that uses the Device Service as the key, and the Device Name as the value. 
        // Used as a reference to avoid a second loop through the device name list. 
        Dictionary<string, string> serviceAndNameMergeMap = new Dictionary<string, string>();

        // Dictionary that uses the Device Description as the key, and the Device Name as the value. 
        // Used as a reference to avoid a second loop through the device name list. 
        Dictionary<string, string> descriptionMergeMap = new Dictionary<string, string>();

        /// <summary>
        /// Keyed by device Name, so two devices with the same name share one entry, and the last
        /// one enumerated wins. Values are DeviceObj instances, which WriteDeviceProblems relies on
        /// when it iterates.
        /// </summary>
        public Dictionary<string, CollectionObjectBase> DeviceDriverCollection = new Dictionary<string, CollectionObjectBase>();

        /// <summary>
        /// These field names are passed as strings to setPropertyValue and to the table writer, so
        /// each must match a DeviceObj property name exactly.
        /// </summary>
        private string[] basicTableFields = new string[] { NAME, DRIVER_VERSION, DRIVER_DATE, INSTALL_DATE };
        private string[] detailedTableFields = new string[] { NAME, DRIVER_FILE_VERSION, DEVICE_ID, CONFIG_MGR_ERR_CODE, STATUS, SERVICE, FILEPATH, MANUFACTURER };
        private string[] errorTableFields = new string[] { NAME, STATUS, CONFIG_MGR_ERR_CODE, ERROR_STRING };

        #endregion // Variables

        #region Constructor

        public Device()
            : base("DEVICE", "Windows devices and drivers", ToolPriority.MinimumRecommended)
        {
            // The estimated time is in the same units the ToolBase scheduler uses for every tool.
            enabled = true;
            Subheadings=new List<string>(); //Needs to be overridden for each tool
            base.estimatedTimeRequired = 30;
        }
        #endregion // Constructor

        #region Methods

        #region Override
        /// <summary>
        /// run device tool
        /// </summary>
        public override void Run()
        {
            // A single try covers every section. An exception in any step logs the exception and
            // skips all the sections after it, so the order of steps decides what still gets
            // written.
            try
            {
                
                // old chipsetversion
                GetIntelChipsetVersion();

             
                // Machine device information in Win32 format
                ManagementClass m = new ManagementClass(@"Win32_PnPEntity");
                // All three WMI queries run before any merging. The merge loops below depend on
                // both lookup maps being fully built from Win32_PnPEntity first.
                ManagementObjectCollection mc = m.GetInstances();

                // Machine information for signed device drivers
                ManagementClass ms = new ManagementClass("Win32_SystemDriver");
                ManagementObjectCollection drvmc = ms.GetInstances();

                // Machine driver information for show array
                ManagementClass mp = new ManagementClass("Win32_PnPSignedDriver");
                ManagementObjectCollection driverInfmc = mp.GetInstances();

                // Add/Merge all of the Descriptions/Names
                // Loop through the $_.DeviceID from the mc list
                foreach ( ManagementObject mo in mc )
                {
                    // Do not get any $_.DeviceID that are going to look like the following:
                    // DeviceID: ROOT\SCAMDRIVER\0000
                    // DeviceID: STORAGE\VolumeSnapshot\HarddiskVolumeSnapshot3
                    if ( (!mo.GetPropertyValue(DEVICE_ID).ToString().StartsWith("ROOT\\", StringComparison.OrdinalIgnoreCase)) &&
                        (!mo.GetPropertyValue(DEVICE_ID).ToString().StartsWith(@"STORAGE\VOLUMESNAPSHOT\", StringComparison.OrdinalIgnoreCase)) )
                    {
                        // The filter above drops the IDs that begin with those segments, in any
                        // letter case. Only the DeviceID property is read without a null guard.
                        DeviceObj d = new DeviceObj();  // Make a DeviceObj for each valid Device ID

                        // Basic information for show array 
                        d.Name = mo.GetPropertyValue(NAME)?.ToString() ?? " ";   //in case the returned value is null
                        d.DeviceID = mo.GetPropertyValue(DEVICE_ID)?.ToString() ?? " ";   //in case the returned value is null
                        d.Description = mo.GetPropertyValue(DESCRIPTION)?.ToString() ?? " ";   //in case the returned value is null
                        d.Service = mo.GetPropertyValue(SERVICE)?.ToString() ?? " ";   //in case the returned value is null
                        d.Status = mo.GetPropertyValue(STATUS)?.ToString() ?? " ";   //in case the returned value is null
                        d.Manufacturer = mo.GetPropertyValue(MANUFACTURER)?.ToString() ?? " ";   //in case the returned value is null
                        d.ConfigManagerErrorCode = mo.GetPropertyValue(CONFIG_MGR_ERR_CODE)?.ToString() ?? " ";   //in case the returned value is null

                        // Get the Availablity and error string if the device is listed as offline.
                        d.Availability = mo.GetPropertyValue(AVAILABILITY)?.ToString() ?? " ";   //in case the returned value is null

                        // ADD ALL DEVICE DRIVERS TO THE DeviceDriverCollection //
                        DeviceDriverCollection[d.Name] = d; //Using the name as a unique key

                        /* Add additional information for the device drivers */
                        // This collects the install date and other info and assigns it to a matching device based upon the different names.

                        // Add the two Device Names in the correct position to act like a map
                        // d.Service and d.Description are the sources for the keys for these maps
                        if ( d.Service != null )
                            serviceAndNameMergeMap[d.Service] = d.Name;
                        
                        // Because of the ?? " " fallbacks above, Service and Description are never
                        // null here, so both maps always receive an entry. Devices with no service
                        // or description are all keyed under " ", and the last one wins.
                        if ( d.Description != null )
                            descriptionMergeMap[d.Description] = d.Name;
                    }
                }
                
                // Match the Device Service and translate to the Device Names 
                foreach ( ManagementObject driv in drvmc )
                {
                    // Win32_SystemDriver.Name is the service name, which is what
                    // Win32_PnPEntity.Service holds. This is how a driver row is joined to its
                    // device.
                    string drvname = driv.GetPropertyValue(NAME)?.ToString() ?? " ";
                    string finalDriverName = string.Empty;
                    if ( serviceAndNameMergeMap.ContainsKey(drvname) )
                    {
                        finalDriverName = serviceAndNameMergeMap[drvname];
                        string sPath = driv.GetPropertyValue("PathName")?.ToString() ?? " ";
                        // The path is stored even when the file does not exist. The version is
                        // read only when the file is present, otherwise it stays " ".
                        DeviceDriverCollection[finalDriverName].setPropertyValue(FILEPATH, sPath);
                        if ( File.Exists(sPath) )
                            DeviceDriverCollection[finalDriverName].setPropertyValue(DRIVER_FILE_VERSION, Util.GetFileVersionString(sPath));
                    }
                }

                // Match the Device Description and translate to the Device Names 
                foreach ( ManagementObject driverInf in driverInfmc )
                {
                    // Win32_PnPSignedDriver rows are joined to devices by Description text rather
                    // than by ID. Devices whose description appears in no signed-driver row keep "
                    // " for date, version and INF.
                    string drivername = driverInf.GetPropertyValue(DESCRIPTION)?.ToString() ?? " ";
                    string finalDriverName = string.Empty;
                    if ( descriptionMergeMap.ContainsKey(drivername) )
                    {
                        finalDriverName = descriptionMergeMap[drivername];
                        DeviceDriverCollection[finalDriverName].setPropertyValue(DRIVER_DATE, driverInf.GetPropertyValue(DRIVER_DATE)?.ToString() ?? " ");
                        DeviceDriverCollection[finalDriverName].setPropertyValue(DRIVER_VERSION, driverInf.GetPropertyValue(DRIVER_VERSION)?.ToString() ?? " ");
                        DeviceDriverCollection[finalDriverName].setPropertyValue(INF_NAME, driverInf.GetPropertyValue(INF_NAME)?.ToString() ?? " ");

                        //Obtain installdate from Outside sources as Win32 DriverInf does not contain field.
                        if ( !DeviceDriverCollection[finalDriverName].getPropertyValue(DRIVER_VERSION).Equals(" ") )
                        {
                            string infName = driverInf.GetPropertyValue(INF_NAME)?.ToString() ?? " ";
                            string installdate = string.Empty;
                            // Only INF names containing "oem" are looked up under
                            // %SystemRoot%\inf. Any other INF leaves InstallDate as an empty
                            // string, which differs from the " " default.
                            if ( infName.ToLower().Contains("oem") )
                                installdate = GetInfDate(infName);

                            DeviceDriverCollection[finalDriverName].setPropertyValue(INSTALL_DATE, installdate);
                        }

                        //translate/adjust driver date is necessary as it comes back in weird format
                        if ( !DeviceDriverCollection[finalDriverName].getPropertyValue(DRIVER_DATE).Equals(" ") )
                        {
                            // WMI returns DriverDate in CIM datetime form,
                            // "yyyyMMddHHmmss.ffffff+UUU", which is 25 characters. Removing 17
                            // characters from index 8 keeps only the 8-digit date, and that is the
                            // only part parsed below. A value of any other length makes Remove or
                            // ParseExact throw, which ends the whole Run.
                            DeviceDriverCollection[finalDriverName].setPropertyValue(DRIVER_DATE,
                            DeviceDriverCollection[finalDriverName].getPropertyValue(DRIVER_DATE).Remove(8, 17));
                            DateTime myDT = DateTime.ParseExact(DeviceDriverCollection[finalDriverName].getPropertyValue(DRIVER_DATE),
                            "yyyyMMdd", CultureInfo.InvariantCulture);
                            // The date is stored back as "yyyy-MM-dd", the same format GetInfDate
                            // uses, so both date columns read alike.
                            string myDateS = myDT.ToString("yyyy-MM-dd");
                            DeviceDriverCollection[finalDriverName].setPropertyValue(DRIVER_DATE, myDateS);
                        }
                    }
                }

                // Write the BASIC info for the device drivers
                Util.WriteCollectionToTable(DeviceDriverCollection, basicTableFields, "Device Drivers Basic Info", false, NAME);

                // Write the Device Problem Output
                WriteDeviceProblems();

                // Write the DETAILED info for the device drivers
                Util.WriteCollectionToTable(DeviceDriverCollection, detailedTableFields, "Device Drivers Detailed Info", true, NAME);
                
                // Write DriverStore information
                AddSubheading("[DriverStore Info]");
                // The heading goes both to the UI subheading list and to the log, so the section
                // is labelled in each.
                Log.Write("[DriverStore Info]");
                DriverStore.Run();  // DriverStore is a static class
                
                // Write Hidden Devices
                AddSubheading("[Unconnected (hidden) Devices]");
                Log.Write("[Unconnected (hidden) Devices]");
                // Any failure inside GetUnconnectedDevices comes back as text, so it is logged in
                // this section and does not reach Run's catch.
                Log.Write(GetUnconnectedDevices());

                // Write Camera HW IDs
                AddSubheading("[Camera HW IDs]");
                Log.Write("[Camera HW IDs]");
                // GetCameraHwIDs has no outer try, so a WMI failure while enumerating would end
                // Run here.
                Log.Write(GetCameraHwIDs());
                
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

        }

        #endregion // Override
        #region Private
        /// <summary>
        /// returns unconnnected devices
        /// </summary>
        /// <returns></returns>
        private string GetUnconnectedDevices()
        {
            // Returns devcon "findall *" lines minus "find *" lines: present-but-not-connected
            // devices. Any exception message is returned in place of the list.
            try
            {
                const string RESOURCE_PATH = "ImageDiags.Util.Devcon.devcon64.exe";
                // The embedded devcon binary is written into toolPath on every call before it is
                // run.
                var devConPath = Path.Combine(toolPath, "devcon64.exe");
                Util.ExtractEmbeddedResource(RESOURCE_PATH, devConPath);

                // Use devcon to call new method and obtain vector  findall *
                using (var deviceVectorWriter = new StringWriter())
                {
                    Util.ExecuteProcess(devConPath, "findall *", deviceVectorWriter);
                    // Lines are split on Environment.NewLine with empty lines dropped, so the
                    // comparison below is line by line.
                    IList<string> findallVector = new List<string>(deviceVectorWriter.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));

                    // find * 
                    using (var deviceVectorWriter2 = new StringWriter())
                    {
                        Util.ExecuteProcess(devConPath, "find *", deviceVectorWriter2);
                        IList<string> findVector = new List<string>(deviceVectorWriter2.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));

                        // Unconnected devices = findallVector - findVector
                        var unconnectedDevices = findallVector.Except(findVector).Where(device => !device.Contains("matching device(s) found"));

                        return string.Join(Environment.NewLine, unconnectedDevices.ToArray());
                    }
                }
            }
            catch(Exception ex)
            {
                // The message goes to the log in place of the device list.
                return ex.Message;
            }
        }

        /// <summary>
        /// Lists "Name - id1, id2" for every PnP device whose name contains "camera" in any letter
        /// case. If there are none, it returns a fixed message.
        /// </summary>
        private string GetCameraHwIDs()
        {
            StringBuilder sb = new StringBuilder();

            //get all  device instances
            ManagementClass m = new ManagementClass("Win32_PnPEntity");
            ManagementObjectCollection mc = m.GetInstances();
            foreach ( ManagementObject device in mc )
            {
                try
                {
                    // The null-conditional plus ?? "" lets devices with no Name fall through
                    // without throwing.
                    if ( (device.GetPropertyValue(NAME)?.ToString().ToUpper() ?? "").Contains("CAMERA") )
                    {
                        // HardwareID is cast to string[]. A device whose property is null or
                        // unreadable throws here, and the catch below skips just that device.
                        sb.AppendLine(device.GetPropertyValue(NAME).ToString() + " - " + string.Join(", ", (string[])device.GetPropertyValue("HardwareID")));
                    }
                }
                catch(Exception)
                {
                    // Getting hardware id for devices that already failed results in exception
                    // Do not log exception
                }
            }
            // The empty check turns "no matching devices" into an explicit line in the log rather
            // than a blank section.
            if ( sb.ToString().Length == 0 )
            {
                sb.AppendLine("No camera HW IDs found");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns Windows Media Foundation Platform regkey contents
        /// </summary>
        private void GetWindowsMediaFoundationPlatformCheck()
        {
            // Writes the Media Foundation Platform key tree to the log between divider lines, or a
            // not-found line.
            StringWriter path_FoundationCheck = new StringWriter();

            path_FoundationCheck.WriteLine(@"[HKLM\Software\Microsoft\Windows Media Foundation\Platform]");

            path_FoundationCheck.WriteLine("----------------------------------------------------------------------------------------------------------");
            path_FoundationCheck.Flush();

            // Open right subkey
            RegistryKey rkw6432_Foundation = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows Media Foundation\Platform");

            // OpenSubKey returns null when the key is missing or cannot be opened, and the message
            // covers both.
            if ( null == rkw6432_Foundation )
            {
                path_FoundationCheck.WriteLine(@"Path: HKLM\Software\Microsoft\Windows Media Foundation\Platform unable to find key, or key value is NULL.");
            }
            else
            {
                // TraverseRegTree receives the same writer, and its return value is written too.
                // Both end up in the logged text.
                path_FoundationCheck.WriteLine(Util.TraverseRegTree(path_FoundationCheck, rkw6432_Foundation, 0));
                rkw6432_Foundation.Close();
            }

            path_FoundationCheck.WriteLine("----------------------------------------------------------------------------------------------------------");
            path_FoundationCheck.WriteLine("");
            path_FoundationCheck.Flush();

            Log.Write(path_FoundationCheck.ToString());
        }

        /// <summary>
        /// Logs the HKLM\Software\Intel\INFINST tree. A missing key produces one message line
        /// instead of throwing, so Run continues.
        /// </summary>
        private void GetIntelChipsetVersion()
        {
            StringWriter intelChipsetCheck = new StringWriter();

            intelChipsetCheck.WriteLine(@"[Intel Chipset Settings from HKLM\Software\Intel\INFINST]");
            intelChipsetCheck.WriteLine("----------------------------------------------------------------------------------------------------------");
            intelChipsetCheck.Flush();

            // Open right subkey
            RegistryKey rkIntel = Registry.LocalMachine.OpenSubKey(@"Software\Intel\INFINST");
            
            if ( null == rkIntel )
            {
                intelChipsetCheck.WriteLine("Intel Chipset Registry Key not found.");
            }
            else
            {
                // As above, the traversal writes into the writer and its returned string is
                // appended as well.
                intelChipsetCheck.WriteLine(Util.TraverseRegTree(intelChipsetCheck, rkIntel, 0));
                rkIntel.Close();
            }

            intelChipsetCheck.WriteLine("----------------------------------------------------------------------------------------------------------");
            intelChipsetCheck.WriteLine("");
            intelChipsetCheck.Flush();

            Log.Write(intelChipsetCheck.ToString());
        }


        /// <summary>
        /// Gather and write device problems to log
        /// </summary>
        private void WriteDeviceProblems()
        {
            // Selects devices that report any Availability value or a Status of "Error", and
            // writes them as the problem table.
            Dictionary<string, CollectionObjectBase> deviceProblemList = new Dictionary<string, CollectionObjectBase>();

            // For each object in the DeviceDriverCollection, add it to the deviceProblemList collection ONLY if the object has a Problem
            foreach ( DeviceObj device in DeviceDriverCollection.Values)
            {
                
                // If the Availability object is set or the Status is an Error, then set the value for the ErrorString.
                if ( device.Availability != " " )
                {
                    // Get the error string based upon the Win32_PnPEntity.ConfigManagerErrorCode
                    // A missing error code, held as the space marker, reads as 0.
                    int.TryParse(device.ConfigManagerErrorCode, out int errorCode);
                    device.ErrorString = GetDeviceProblemString(errorCode);
                    // Both conditions store the device under the same Name key, so a device
                    // matching both checks appears once.
                    deviceProblemList[device.Name] = device;
                }
                
                if ( device.Status == "Error" )
                {
                    // Get the error string based upon the Win32_PnPEntity.ConfigManagerErrorCode
                    int.TryParse(device.ConfigManagerErrorCode, out int errorCode);
                    device.ErrorString = GetDeviceProblemString(errorCode);
                    deviceProblemList[device.Name] = device;
                }
            }

            // Blank lines separate the problem table from the basic and detailed tables written
            // around it in Run.
            Log.Write();  // Some space before writing the table
            Util.WriteCollectionToTable(deviceProblemList,errorTableFields,"Device Driver Problems", false,NAME); // writes errorTableFields header with values provided by collection
            Log.Write();  // Some space after writing the table
            Log.Write();


        }

        /// <summary>
        /// Gets the Error String associated with the Win32_PnPEntity.ConfigManagerErrorCode
        /// </summary>
        /// <param name="DeviceProblem"></param>
        /// <returns></returns>
        private string GetDeviceProblemString(int DeviceProblem)
        {
            // Maps a ConfigManagerErrorCode to " - CM_PROB_NAME - note". The leading " - " lets
            // the result read as a suffix in the ErrorString column.
            string ReturnString = null;

            switch ( DeviceProblem )
            {
                case 1:
                    {
                        // This value is returned if the device is not configured correctly.
                        ReturnString = " - CM_PROB_NOT_CONFIGURED - no config for device";
                        break;
                    }
                case 2:
                    {
                        // This value is returned if Windows cannot load the driver for this device. 
                        // To address this problem, update the driver for this device.
                        ReturnString = " - CM_PROB_DEVLOADER_FAILED - service load failed";
                        break;
                    }
                case 3:
                    {
                        // This value is returned if the driver for this device might be corrupted,
                        // or the system may be low on memory or other resources. 
                        // To address this problem, update the driver for this device.
                        ReturnString = " - CM_PROB_OUT_OF_MEMORY - out of memory";
                        break;
                    }
                case 4:
                    {
                        // This value is returned if the device is not working correctly. 
                        // One of the drivers for this device may be corrupted, or the system may be low on memory or other resources. 
                        // To address this problem, update the driver for this device.
                        ReturnString = " - CM_PROB_ENTRY_IS_WRONG_TYPE";
                        break;
                    }
                case 5:
                    {
                        // This problem code is not used internally. 
                        // If this value is returned by your device, please contact the device manufacturer for an updated driver.
                        ReturnString = " - CM_PROB_LACKED_ARBITRATOR";
                        break;
                    }
                case 6:
                    {
                        // This value is returned if the device is using a BIOS resource setting 
                        // but cannot gain access to the memory, I/O, IRQ, or DMA that this resource requires. 
                        // Disable the device and then use the Resource tab form its Properties dialog box to change 
                        // the resource settings to those that the device is using. 
                        ReturnString = " - CM_PROB_BOOT_CONFIG_CONFLICT - boot config conflict";
                        break;
                    }
                case 7:
                    {
                        // This problem code is not used internally. 
                        // If this value is returned by your device, please contact the device manufacturer for an updated driver. 
                        ReturnString = " - CM_PROB_FAILED_FILTER";
                        break;
                    }
                case 8:
                    {
                        // This problem code is not used internally. 
                        // If this value is returned by your device, please contact the device manufacturer for an updated driver. 
                        ReturnString = " - CM_PROB_DEVLOADER_NOT_FOUND - Devloader not found";
                        break;
                    }
                case 9:
                    {
                        // This problem code is not used internally. 
                        // If this value is returned by your device, please contact the device manufacturer for an updated driver. 
                        ReturnString = " - CM_PROB_INVALID_DATA - Invalid ID";
                        break;
                    }
                case 10:
                    {
                        // This value is returned if a device driver has a Start value of zero, but there are 
                        // no devices that are using the driver. If this value is returned by your device, 
                        // please contact the device manufacturer for an updated driver. 
                        ReturnString = " - CM_PROB_FAILED_START";
                        break;
                    }
                case 11:
                    {
                        // This value is returned if Windows cannot verify the resources used by this device 
                        // with other devices. To address this problem, update the driver for this device. 
                        ReturnString = " - CM_PROB_LIAR";
                        break;
                    }
                case 12:
                    {
                        // This value is returned if one or more resources used by the device are conflicting 
                        // with other devices. This value is also returned if your computer cannot assign free 
                        // memory or a free IRQ value to this device. To manually address this problem, 
                        // use the resource tab to resolve the resource conflicts with other devices. 
                        ReturnString = " - CM_PROB_NORMAL_CONFLICT - config conflict";
                        break;
                    }
                case 13:
                    {
                        // This problem code is not used internally. If this value is returned by your device, 
                        // please contact the device manufacturer for an updated driver.
                        ReturnString = " - CM_PROB_NOT_VERIFIED";
                        break;
                    }
                case 14:
                    {
                        // This value is returned if the device requires you to restart 
                        // your computer before you can use it. Restart your computer now. 
                        ReturnString = " - CM_PROB_NEED_RESTART - requires restart";
                        break;
                    }
                case 15:
                    {
                        // This value is returned if the device requires a re-enumeration of its bus in which the device appeared.
                        ReturnString = " - CM_PROB_REENUMERATION";
                        break;
                    }
                case 16:
                    {
                        // This value is returned if the device is missing or not ready. If the device has power to 
                        // be ON, Windows cannot gain access to all the basic resources, configuration information, 
                        // or IDs for this device. 
                        ReturnString = " - CM_PROB_PARTIAL_LOG_CONF";
                        break;
                    }
                case 17:
                    {
                        // This problem code is not used internally. 
                        // If this value is returned by your device, please contact the device manufacturer 
                        // for an updated driver.
                        ReturnString = " - CM_PROB_UNKNOWN_RESOURCE - unknown res type";
                        break;
                    }
                case 18:
                    {
                        // This value is returned if the device exists in the registry, but Windows cannot gain 
                        // access to its basic resources or configuration information or its IDs. 
                        // Typically this problem code indicates that the device's drivers have not been reinstalled 
                        // successfully after an upgrade from your previous computer's operating system. 
                        // To manually address this problem, update the drivers for the device. 
                        ReturnString = " - CM_PROB_REINSTALL";
                        break;
                    }
                case 19:
                    {
                        // This problem code is not used internally. 
                        // If this value is returned by your device, please contact the device manufacturer for an updated driver. 
                        ReturnString = " - CM_PROB_REGISTRY";
                        break;
                    }
                case 20:
                    {
                        // This problem code is not supported in Windows 2000 or greater. 
                        // If this value is returned by your device, please contact the device manufacturer for 
                        // an updated driver. 
                        ReturnString = " - CM_PROB_VXDLDR - WINDOWS 95 ONLY";
                        break;
                    }
                case 21:
                    {
                        // This value is returned if the device was removed by calling the 
                        // CM_Query_And_Remove_SubTree function or is being removed as the result of 
                        // a surprise-removal operation. 
                        ReturnString = " - CM_PROB_WILL_BE_REMOVED - devinst will remove";
                        break;
                    }
                case 22:
                    {
                        // This value is returned if the device has been disabled.
                        ReturnString = " - CM_PROB_DISABLED - devinst is disabled";
                        break;
                    }
                case 23:
                    {
                        // This problem code is not used internally. 
                        // If this value is returned by your device, please contact the device 
                        // manufacturer for an updated driver. 
                        ReturnString = " - CM_PROB_DEVLOADER_NOT_READY - Devloader not ready";
                        break;
                    }
                case 24:
                    {
                        // This value is returned if the device is not present, 
                        // is not working properly, or does not have all of its drivers installed.
                        ReturnString = " - CM_PROB_DEVICE_NOT_THERE - device doesn't exist";
                        break;
                    }
                case 25:
                    {
                        // This problem code is not used internally. 
                        // If this value is returned by your device, please contact the device manufacturer 
                        // for an updated driver.
                        ReturnString = " - CM_PROB_MOVED";
                        break;
                    }
                case 26:
                    {
                        // This problem code is not used internally. 
                        // If this value is returned by your device, please contact the device manufacturer 
                        // for an updated driver.
                        ReturnString = " - CM_PROB_TOO_EARLY";
                        break;
                    }
                case 27:
                    {
                        // This problem code is not used internally. 
                        // If this value is returned by your device, please contact the device manufacturer 
                        // for an updated driver.
                        ReturnString = " - CM_PROB_NO_VALID_LOG_CONF - no valid log config";
                        break;
                    }
                case 28:
                    {
                        // This problem code is not used internally. 
                        // If this value is returned by your device, please contact the device manufacturer 
                        // for an updated driver.
                        ReturnString = " - CM_PROB_FAILED_INSTALL - install failed";
                        break;
                    }
                case 29:
                    {
                        // This value is returned if the device is disabled. 
                        // The device has not been configured, or Windows cannot identify the resources required by this device. 
                        // Contact the computer manufacturer to determine the resources required for this device. 
                        ReturnString = " - CM_PROB_HARDWARE_DISABLED - device disabled";
                        break;
                    }
                case 30:
                    {
                        // This problem code is not used internally. 
                        // If this value is returned by your device, please contact the device manufacturer 
                        // for an updated driver.
                        ReturnString = " - CM_PROB_CANT_SHARE_IRQ - can't share IRQ";
                        break;
                    }
                case 31:
                    {
                        // This value is returned if one or more of the drivers for this device are corrupted. 
                        // To manually address this problem, update the drivers for this device. 
                        ReturnString = " - CM_PROB_FAILED_ADD - driver failed add";
                        break;
                    }
                case 32:
                    {
                        // This value is returned if the driver for this device is a disabled service. 
                        // To manually address this problem, you can try using a system restore point 
                        // to restore your computer to a previous state, or you can update the device drivers. 
                        ReturnString = " - CM_PROB_DISABLED_SERVICE - service's Start = 4";
                        break;
                    }
                case 33:
                    {
                        // This value is returned if Windows cannot determine which resources are required for this 
                        // device. To manually address this problem, use the Diagnostics tab from the device's 
                        // Properties dialog box to "Get verbose diagnostics". Then use the Resources tab to manually 
                        // configure the device to match the resources required. 
                        ReturnString = " - CM_PROB_TRANSLATION_FAILED - resource translation failed";
                        break;
                    }
                case 34:
                    {
                        // This value is returned if Windows cannot determine the settings for this device. 
                        // Consult the documentation that came with this device and use the Resource tab to set 
                        // the configuration. 
                        ReturnString = " - CM_PROB_NO_SOFTCONFIG - no soft config";
                        break;
                    }
                case 35:
                    {
                        // This value is returned if your computer's BIOS does not have ACPI support and has not 
                        // specified an IRQ translator for the device. To manually address this problem, 
                        // contact the computer manufacturer to obtain the latest BIOS upgrade 
                        ReturnString = " - CM_PROB_BIOS_TABLE - device missing in BIOS table";
                        break;
                    }
                case 36:
                    {
                        // This value is returned if the device is requesting a PCI interrupt but is configured for 
                        // an ISA interrupt (or vice versa). To manually address this problem, 
                        // contact the computer manufacturer to obtain the latest BIOS upgrade. 
                        ReturnString = " - CM_PROB_IRQ_TRANSLATION_FAILED - IRQ translator failed";
                        break;
                    }
                case 37:
                    {
                        // This value is returned if Windows failed to start the driver for this device.
                        // The problem is most likely caused by a bug in the device driver, which applies to devices with 
                        // Microsoft Windows 2000, Microsoft Windows NT version 4.0, and Microsoft Windows 98 Resource Kit programs. 
                        // To manually address this problem, contact the device manufacturer to obtain the latest drivers.
                        ReturnString = " - CM_PROB_FAILED_DRIVER_ENTRY - DriverEntry() failed.";
                        break;
                    }
                case 38:
                    {
                        // This value is returned if Windows attempted to load the driver for a device and is unable to 
                        // because a previous version of the device driver is still in memory. 
                        // To manually address this problem, try restarting the computer
                        ReturnString = " - CM_PROB_DRIVER_FAILED_PRIOR_UNLOAD - Driver should have unloaded.";
                        break;
                    }
                case 39:
                    {
                        // This value is returned if Windows cannot load the device driver for this device.
                        // The problem is most likely caused by one of the following: the driver may be corrupted, 
                        // the driver may be missing, or there may be a hardware problem with the device.
                        // To manually address this problem, update the driver for this device.
                        ReturnString = " - CM_PROB_DRIVER_FAILED_LOAD - Driver load unsuccessful.";
                        break;
                    }
                case 40:
                    {
                        // This value is returned if Windows cannot access the registry information or threads that it needs 
                        // to load the device driver for this hardware. To manually address this problem, 
                        // update the driver for this device. 
                        ReturnString = " - CM_PROB_DRIVER_SERVICE_KEY_INVALID - Error accessing driver's service key";
                        break;
                    }
                case 41:
                    {
                        // This value is returned if the device's driver file was missing or corrupted. 
                        // To address this problem, update the driver for this device. 
                        ReturnString = " - CM_PROB_LEGACY_SERVICE_NO_DEVICES - Loaded legacy service created no devices";
                        break;
                    }
                case 42:
                    {
                        // This problem code is not used internally. 
                        // If this value is returned by your device, please contact the device manufacturer 
                        // for an updated driver.
                        ReturnString = " - CM_PROB_DUPLICATE_DEVICE - Two devices were discovered with the same name";
                        break;
                    }
                case 43:
                    {
                        // This value is returned if Windows has stopped the device because it reported problems. 
                        // This value is also returned if the drivers for this device are either missing or corrupted.
                        ReturnString = " - CM_PROB_FAILED_POST_START - The drivers set the device state to failed";
                        break;
                    }
                case 44:
                    {
                        // This value is returned if Windows is in the process of shutting down, 
                        // or the device was manually stopped. If this value is returned during normal Windows operation, 
                        // the device cannot be restarted until the user restarts the computer.
                        ReturnString = " - CM_PROB_HALTED - This device was failed post start via usermode";
                        break;
                    }
                case 45:
                    {
                        // This value is returned if the device is offline. 
                        // If it is a removable device, disconnect it from the computer. 
                        ReturnString = " - CM_PROB_PHANTOM - The devinst currently exists only in the registry";
                        break;
                    }
                case 46:
                    {
                        // This value is returned if the device is inaccessible because the computer is shutting down. 
                        // This code applies to devices that do not support surprise removal.
                        ReturnString = " - CM_PROB_SYSTEM_SHUTDOWN - The system is shutting down";
                        break;
                    }
                case 47:
                    {
                        // This value is returned if the device is offline. 
                        // If it is a removable device, disconnect it from the computer. 
                        ReturnString = " - CM_PROB_HELD_FOR_EJECT - The device is offline awaiting removal";
                        break;
                    }
                case 48:
                    {
                        // This value is returned if the driver for this device has blocked it from starting. 
                        // Consult the documentation that came with this device and update the driver, if necessary. 
                        ReturnString = " - CM_PROB_DRIVER_BLOCKED - One or more drivers is blocked from loading";
                        break;
                    }
                case 49:
                    {
                        // This value is returned if a computer has more registry hives than it was built to support. 
                        // Consult the documentation that came with the device.
                        ReturnString = " - CM_PROB_REGISTRY_TOO_LARGE - System hive has grown too large";
                        break;
                    }
                case 50:
                    {
                        // This value is returned if the device's installation stopped because of a setup failure 
                        // while applying registry properties to a device instance or during device installation.
                        ReturnString = " - CM_PROB_SETPROPERTIES_FAILED - Failed to apply one or more registry properties";
                        break;
                    }
                case 51:
                    {
                        // This value is returned if the device is waiting on the another device or on set of devices 
                        // to start before it can start.
                        ReturnString = " - CM_PROB_WAITING_ON_DEPENDENCY - device did not start because it has a dependency on another device that has not started";
                        break;
                    }
                case 52:
                    {
                        // This value is returned if the driver for the device is not digitally signed 
                        // or is signed incorrectly. Try reinstalling the driver or contacting the device manufacturer 
                        // to determine if the driver is valid.
                        ReturnString = " - CM_PROB_UNSIGNED_DRIVER - driver is not digitally signed";
                        break;
                    }
                default:
                    // Code 0 and any code not listed return " ", the same "no value" marker used
                    // everywhere else.
                    ReturnString = " ";
                    break;
            }

            return ReturnString;
        }



        /// <summary>
        /// Approximates a driver's install date by the creation time of
        /// %SystemRoot%\inf\&lt;name&gt;, formatted as "yyyy-MM-dd". Returns " " when the file is
        /// absent or any error occurs.
        /// </summary>
        private string GetInfDate(string sInfFile)
        {
            string date = " ";
            // This is not precise, however it is a best effort at deriving an installation date for drivers.

            try
            {
                string systemroot = Environment.GetEnvironmentVariable("SystemRoot");
                // The path is built by plain concatenation, so sInfFile must be a bare file name
                // such as an oemN.inf name.
                var fullpath = systemroot + "\\inf\\" + sInfFile;
                if ( File.Exists(fullpath) )
                {
                    // File.GetCreationTime reports local time. The creation time reflects when the
                    // file was written to the inf folder, which is only a proxy for installation.
                    date = File.GetCreationTime(fullpath).ToString("yyyy-MM-dd");
                }
            }
            catch
            {

            }

            return date;

        }
        #endregion //

        #endregion // Methods

        #region Nested classes

        /// <summary>
        /// class for all device info
        /// </summary>
        public class DeviceObj : CollectionObjectBase
        {
            /// <summary>
            /// Every property defaults to " " so table output and " " comparisons work even for
            /// fields never set.
            /// </summary>
            public DeviceObj()
                : base()
            {
            }

            public string Name { get; set; } = " ";

            public string Description { get; set; } = " ";

            public string DeviceID { get; set; } = " ";

            public string HardwareID { get; set; } = " ";

            public string DriverVersion { get; set; } = " ";

            public string InstallDate { get; set; } = " ";

            public string DriverDate { get; set; } = " ";

            public string DriverFileVersion { get; set; } = " ";

            public string ConfigManagerErrorCode { get; set; } = " ";

            public string Status { get; set; } = " ";

            public string Service { get; set; } = " ";

            public string FilePath { get; set; } = " ";

            public string InfName { get; set; } = " ";

            public string Manufacturer { get; set; } = " ";

            public string ErrorString { get; set; } = " ";

            public string Availability { get; set; } = " ";

        }

        #endregion // Nested classes
    }
}
