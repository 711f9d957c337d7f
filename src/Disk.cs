/*
 * Gathers storage diagnostics into the log: WMI tables of physical drives, logical disks and
 * partitions, a partition alignment check, SMART data read two ways, and the boot configuration
 * listing. Run drives everything in a fixed order inside one try block. A failure in the table or
 * alignment steps therefore skips the SMART and boot steps, while each of those later steps
 * catches its own errors. The smartctl path is shared state: RunSmartmonTools sets it to an
 * architecture-specific file under toolPath before calling RunSmartctl for each scanned device.
 * WmiSmartData decodes WMI SMART byte arrays into a 256-slot table keyed by attribute id and logs
 * it as text.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ImageDiags
{
    /// <summary>
    /// Collect general disk drive information
    /// </summary>
    public class Disk: CommandLineExe
    {
        #region "Defines"

        /// <summary>
        /// Starts as a bare file name. RunSmartmonTools replaces it with a full path under
        /// toolPath, and RunSmartctl both runs and prints this value, so it must be set before any
        /// device is examined.
        /// </summary>
        private string SMARTCTL_FILENAME = "smartctl32.exe";

        /// <summary>
        /// One decoded SMART attribute, kept in a 256-entry array at the position equal to its id,
        /// so every possible id byte has a slot. Index 0 marks an empty slot and is never printed.
        /// </summary>
        public struct Smart
        {
            public byte index;
            public byte value;
            public byte worst;
            public byte threshold;
            /// <summary>
            /// Built from two bytes, low byte first, and stored signed, so raw counts of 32768 or
            /// more print as negative values.
            /// </summary>
            public short raw;
        }

        #endregion

        #region "Public Methods"

        public Disk() : base("DISK", "Storage Devices", ToolPriority.MinimumRecommended)
        {
            enabled = true;
            // Starts empty; EnumBCD later calls AddSubheading with its "[BCD]" heading when Run
            // reaches that step.
            Subheadings = new System.Collections.Generic.List<String>();
        }

        public override void Run()
        {
            try
            {
                //
                // Using DiskPart not available on Win2k3 x64, so we'll improvise
                //

                WMIC w;

                // One WMIC object is reused for all three tables. Path, Fields and Format are set
                // again before each Run, and its Results are logged right after, before the next
                // query replaces them.
                w = new WMIC();
                w.Path = "Win32_DiskDrive";
                w.Fields = "DeviceID, BytesPerSector, Model, FirmwareRevision, SerialNumber, Size, Status";
                w.Format = WMICFormat.TABLE;
                w.Run();
                Log.Write("Win32_DiskDrive");
                Log.Write("---------------");
                Log.Write(w.Results);


                w.Path = "Win32_LogicalDisk";
                w.Fields = "DeviceID, Caption, FileSystem, Size, FreeSpace, Compressed, VolumeName";
                w.Format = WMICFormat.TABLE;
                w.Run();
                Log.Write("Win32_LogicalDisk");
                Log.Write("-----------------");
                Log.Write(w.Results);

                 w.Path = "Win32_DiskPartition";
                 w.Fields = "DeviceID, Description, DiskIndex, Index, Type, Size,  Size, Bootable, BootPartition, StartingOffset";
                 w.Format = WMICFormat.TABLE;
                 w.Run();
                 Log.Write("Win32_DiskPartition");
                 Log.Write("-------------------");
                 Log.Write(w.Results);

                 // The helper returns one string for this query. A non-numeric result makes
                 // Convert.ToInt64 throw, which the outer catch logs and which skips the SMART and
                 // BCD steps. A null string converts to 0, which counts as aligned.
                 String start = Util.QueryWMISingleValue("root\\CIMV2", "SELECT StartingOffset FROM Win32_DiskPartition");
                 Int64 offset = Convert.ToInt64(start);
                 String align4K;
                 String align1M;
              
                 // Worked example: an offset of 1048576 leaves no remainder for either 4096 or
                 // 1048576, so both report yes. An offset of 32256 leaves 3584 against 4096 and
                 // 32256 against 1048576, so both report no.
                 Int64 rem = offset % 4096;
                 if (rem == 0)
                 {
                     align4K = "yes";
                 }
                 else
                 {
                     align4K = "no";
                 }

                 // Reuses rem for the 1 MiB test. Any offset aligned to 1048576 is also aligned to
                 // 4096, since 4096 divides 1048576.
                 if ((rem = offset % 1048576) == 0)
                 {
                     align1M = "yes";
                 }
                 else
                 {
                     align1M = "no";
                 }

                 Log.Write("4K Align: {0}", align4K);
                 Log.Write("1M Align: {0}\n", align1M);

                 // SmartData via WMI only works on WinXP to Win2K3 platforms...
                 WmiSmartData();

                 // ...and for Vista and later use Smart Monitor Tools officially supported by Win7/2008+
                 RunSmartmonTools();

                 // Runs last, after both SMART readers. Each of those catches its own errors, so
                 // this step still runs when they fail.
                 EnumBCD();

              }  
              catch (Exception ex)
                 {
                 // Errors from the WMIC tables or the alignment check end Run here, after whatever
                 // earlier sections were already logged.
                 Log.Write(ex);
              }

        }

        #endregion


        #region "Private Methods"

        private void EnumBCD()
        {
            // Get BCD for analysis
            StringWriter sw = new StringWriter();
            // The header goes into the buffer before bcdedit's output, and the buffer is logged
            // only after the process call returns. If ExecuteProcess throws, only the exception is
            // logged and nothing from this buffer appears.
            try
            {
                AddSubheading("[BCD]");

                sw.WriteLine("[BCD]");
                sw.WriteLine("----------");
                Util.ExecuteProcess("bcdedit.exe", "/enum all", sw);
                Log.Write(sw.ToString());
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }


        /// <summary>
        /// RunSmartmontTools
        /// </summary>
        private bool RunSmartmonTools()
        {
            // The scan output is buffered in full and the scan process is waited on before any
            // device is examined, so smartctl then runs once per device, one device at a time.
            try
            {
                // Use architecture-specific SmarctCtl.exe
                if (Environment.Is64BitOperatingSystem)
                    SMARTCTL_FILENAME = Path.Combine(toolPath, "smartctl64.exe");
                else
                    SMARTCTL_FILENAME = Path.Combine(toolPath, "smartctl32.exe");

                Process smartPP = new Process();
                StringWriter smartStr = new StringWriter();
                smartPP.StartInfo.UseShellExecute = false;
                smartPP.StartInfo.FileName = SMARTCTL_FILENAME;
                smartPP.StartInfo.Arguments = "--scan";
                smartPP.StartInfo.CreateNoWindow = true;
                smartPP.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                smartPP.StartInfo.RedirectStandardOutput = true;

                smartPP.Start();

                string fullline = string.Empty;
                // The loop reads before testing EndOfStream, so it always records at least one
                // line. With empty output, ReadLine yields null and an empty line is written.
                do
                {
                    fullline = smartPP.StandardOutput.ReadLine();
                    smartStr.WriteLine(fullline);

                } while (!smartPP.StandardOutput.EndOfStream);

                // Called only after standard output has been read to its end.
                smartPP.WaitForExit();
                StringReader sr = new StringReader(smartStr.ToString());

                while ((fullline = sr.ReadLine()) != null)
                {

                    // Parse device namespace
                    String[] tokens = fullline.Split(' ');

                    if (tokens.Length > 0)
                    {
                        // Only lines whose first space-separated token begins with /dev/sd or
                        // /dev/csmi, in any case, are treated as devices. Only that token is
                        // passed on, so a line such as "/dev/sda -d ata" yields "/dev/sda".
                        if (tokens[0].StartsWith("/dev/sd", StringComparison.InvariantCultureIgnoreCase) ||
                            tokens[0].StartsWith("/dev/csmi", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // A failed device is noted and the loop moves on, so one bad drive
                            // does not stop the others, and the method still returns true.
                            if (!RunSmartctl(tokens[0]))
                            {
                                Log.Write("Device {0} exception. Continuing...", tokens[0]);
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
                // False is returned when the tool cannot be started or the scan fails, for example
                // when the executable is not present under toolPath. Run ignores the result.
                return false;
            }
               
        }

        /// <summary>
        /// RunSmartctl to examine SMART drive attributes and print to Log
        /// </summary>
        private bool RunSmartctl(String device)
        {
            // The buffer collects a header, the device heading and all tool output. The finally
            // block logs it whether or not the run succeeds, so a partial capture still reaches
            // the log.
            StringWriter ss = new StringWriter();
            ss.WriteLine("[{0}]", SMARTCTL_FILENAME);
            ss.WriteLine("-------------------");

            try
            {

                Process smartPP = new Process();

                smartPP.StartInfo.UseShellExecute = false;
                smartPP.StartInfo.FileName = SMARTCTL_FILENAME;
                // Builds the command line from the scanned device token, for example "-x -T
                // verypermissive /dev/sda".
                smartPP.StartInfo.Arguments = String.Format("-x -T verypermissive {0}", device);
                smartPP.StartInfo.CreateNoWindow = true;
                smartPP.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                smartPP.StartInfo.RedirectStandardOutput = true;

                smartPP.Start();

                string fullline = string.Empty;

                ss.WriteLine("[smartctl - device {0}]", device);
                ss.WriteLine("-------------------");
                do
                {
                    fullline = smartPP.StandardOutput.ReadLine();
                    ss.WriteLine(fullline);

                } while (!smartPP.StandardOutput.EndOfStream);

                smartPP.WaitForExit();

             }
             catch (Exception ex)
             {
                 // The failure reason goes to the console, not the log; the log receives only what
                 // was captured before the error.
                 Console.WriteLine("RunSmartctl Device: {0} Exception: {1}", device, ex.Message);
                 return false;
             }
             finally
             {
                Log.Write(ss.ToString());

                ss.Flush();
                ss.Close();
             }

            // Reached only when no exception occurred; the captured output is not inspected for
            // errors.
            return true;
        }

        /// <summary>
        /// WmiSmartData
        /// </summary>
        private static void WmiSmartData()
        {
            Console.WriteLine(" Analyzing SMART data, please wait... ");
         
            // Static, so it uses no instance state. Everything goes into one buffer that the
            // finally block logs on every exit path, including the early returns when no SMART
            // data exists.
            StringWriter sw = new StringWriter();

            sw.WriteLine("[SMART Data Status]");
            sw.WriteLine("-------------------");
            sw.Flush();

            try
            { 

              // First pass: for each drive reporting failure-prediction status, write its name and
              // a PASS or FAIL line when Active is "True", or an inactive note otherwise. An
              // instance with a null Active value gets only the blank separator.
              System.Management.ManagementClass mcStatus = new System.Management.ManagementClass("\\\\.\\root\\wmi", "MSStorageDriver_FailurePredictStatus", null);
              System.Management.ManagementObjectCollection mocStatus = mcStatus.GetInstances();
              foreach (System.Management.ManagementObject mo in mocStatus)
              {
                 if (mo.Properties["Active"].Value != null)
                 {
                    // Active and PredictFailure are compared through ToString, so a boolean true
                    // becomes "True". Any other Active value takes the inactive branch, and any
                    // PredictFailure other than "False" takes the FAIL branch.
                    if (mo.Properties["Active"].Value.ToString() == "True")
                    {
                       // SMART data is active

                       if (mo.Properties["PredictFailure"].Value != null)
                       {
                          if (mo.Properties["InstanceName"].Value != null)
                          {
                             sw.WriteLine(" Drive name = " + mo.Properties["InstanceName"].Value.ToString());
                          }

                          if (mo.Properties["PredictFailure"].Value.ToString() == "False")
                          {
                             // PredictFailure is False
                             sw.WriteLine(" SMART data is active and PredictFailure is False (no drive failure eminent), PASS");
                             sw.Flush();
                          }
                          else
                          {
                             // PredictFailure is True
                             sw.WriteLine(" SMART data is active and PredictFailure is True (drive failure eminent), FAIL, reason = " + mo.Properties["Reason"].Value.ToString());
                             sw.Flush();
                          }
                       }
                    }
                    else
                    {
                       // SMART data is inactive
                       sw.WriteLine(" SMART data is inactive");
                       sw.Flush();
                    }
                 }
                 sw.WriteLine();
              }
              mocStatus.Dispose();
              mcStatus.Dispose();

              sw.WriteLine("[SMART Data Data]");
              sw.WriteLine("-----------------");
              sw.Flush();
              // Second pass reads the raw attribute data. This class is queried once here to list
              // drives and again for each drive below.
              System.Management.ManagementClass mcData = new System.Management.ManagementClass("\\\\.\\root\\wmi", "MSStorageDriver_FailurePredictData", null);
              System.Management.ManagementObjectCollection mocData = mcData.GetInstances();


              Int32 cnt = 0;

              try
              {
                  // Reading Count is where an unsupported platform fails. A "Not Supported"
                  // message (ignoring case and surrounding spaces) or zero instances ends the
                  // method, leaving only the status section and this heading in the log. Any other
                  // error is rethrown to the outer catch.
                  cnt = mocData.Count;
                  if (cnt == 0)
                  {
                      Console.WriteLine("No SMART data found. Please run HP Advanced Diags.");
                      return;
                  }

              }
              catch (Exception ex)
              {
                  if (ex.Message.Trim().Equals("Not Supported", StringComparison.InvariantCultureIgnoreCase))
                  {
                      Console.WriteLine("No SMART data found. Please run HP Advanced Diags.");
                      return;
                  }
                  else
                  {
                      throw ex;
                  }
              }


              foreach (System.Management.ManagementObject mo in mocData)
              {
                 // Stays null when InstanceName is null; then no instance in the lookups below
                 // matches, and this drive's table prints only its headers.
                 String device = null;

                 if (mo.Properties["InstanceName"].Value != null)
                 {
                    device = mo.Properties["InstanceName"].Value.ToString();
                    sw.WriteLine(" Drive name = " + device);
                    sw.WriteLine("");
                 }

                 mocData.Dispose();
                 mcData.Dispose();

                 // One slot per possible attribute id byte, so SA[id] holds that attribute. A
                 // fresh array per drive keeps one drive's values out of the next drive's table.
                 Smart[] SA = new Smart[256];

                 // initialize the smart array
                 for (int i = 0; i < 256; i++)
                 {
                    SA[i].index = SA[i].value = SA[i].worst = SA[i].threshold = 0;
                    SA[i].raw = 0;
                 }

                 // Queries the data class again and decodes only the instance whose name matches
                 // this drive.
                 mcData = new System.Management.ManagementClass("\\\\.\\root\\wmi", "MSStorageDriver_FailurePredictData", null);
                 mocData = mcData.GetInstances();
                 foreach (System.Management.ManagementObject mo2 in mocData)
                 {
                    if (mo2.Properties["InstanceName"].Value.ToString() == device)
                    {
                       Byte[] array = (Byte[])mo2.Properties["VendorSpecific"].Value;

                       // in the array, there are 30 attributes
                       // each one is 12 bytes wide
                       // the first 2 bytes of the array are revision

                       uint len = (uint)mo2.Properties["Length"].Value;

                       Int32 rev = array[1] * 256 + array[0];

                       Int32 i = 0;
                       // The first slot is always decoded. The loop stops when the id byte of the
                       // next 12-byte slot is 0, so a first slot with id 0 lands in SA[0], which
                       // the listing skips.
                       do
                       {
                          // the following are two bytes of status
                          Int16 start = (Int16)(i * 12 + 2);
                                                    
                          // Worked example: slot i = 1 starts at 1 * 12 + 2 = 14. Byte 14 is the
                          // id, byte 17 the current value, byte 18 the worst value, and bytes 19
                          // and 20 the raw value, low byte first, so 0x10 and 0x02 give 2 * 256 +
                          // 16 = 528.
                          UInt16 index = array[start];
                          SA[index].index = array[start];
                          SA[index].value = array[start + 3];
                          SA[index].worst = array[start + 4];

                          SA[index].raw = (Int16)(array[start+6] * 256 + array[start+5]);

                          i++;

                       } while (array[i * 12 + 2] != 0);
                    }
                 }

                 mocData.Dispose();
                 mcData.Dispose();

                 // Thresholds come from a separate class with the same 12-byte slot layout and are
                 // matched to attributes by id, setting only the threshold field of SA[id].
                 mcData = new System.Management.ManagementClass("\\\\.\\root\\wmi", "MSStorageDriver_FailurePredictThresholds", null);
                 mocData = mcData.GetInstances();
                 foreach (System.Management.ManagementObject mo2 in mocData)
                 {
                    if (mo2.Properties["InstanceName"].Value.ToString() == device)
                    {
                       Byte[] array = (Byte[])mo2.Properties["VendorSpecific"].Value;

                       // in the array, there are 30 attributes
                       // each one is 12 bytes wide
                       // the first 2 bytes of the array are revision

                       Int32 rev = array[1] * 256 + array[0];

                       Int32 i = 0;
                       do
                       {
                          // the following are two bytes of status
                          Int16 start = (Int16)(i * 12 + 2);
                         
                          UInt16 index = array[start];

                     
                          // For id 0xc2 (194) with a zero at offset 1, the threshold is taken from
                          // offset 5 instead. Every other case uses offset 1, for example byte 15
                          // for slot 1.
                          if ((index == 0xc2) && (array[start+1] == 0))

                             SA[index].threshold = array[start + 5];

                          else

                             SA[index].threshold = array[start + 1];

                          i++;

                       } while (array[i * 12 + 2] != 0);
                    }
                 }

                 // Rows are written in ascending id order because the loop walks SA by position,
                 // and only for slots whose stored id is non-zero.
                 sw.WriteLine(" Index  Value    Raw    Thres  Worst   Attribute Name");
                 sw.WriteLine(" -----  -----  -------  -----  -----   --------------");

                 for (int i = 0; i < 256; i++)
                 {
                    if (SA[i].index != 0)
                    {
                       // Fixed-width columns line up under the header: id, value, threshold and
                       // worst are padded to 3 characters and raw to 7.
                       sw.Write("  {0,3}    {1,3}  {2,7}    {3,3}    {4,3} ", SA[i].index, SA[i].value, SA[i].raw, SA[i].threshold, SA[i].worst);

                       // Ids not listed get an empty name, so the row still ends with a newline.
                       switch (SA[i].index)
                       {
                          case 1:
                             sw.WriteLine("  - Raw read error rate");
                             break;

                          case 2:
                             sw.WriteLine("  - Throughput performance");
                             break;

                          case 3:
                             sw.WriteLine("  - Spin up time");
                             break;

                          case 4:
                             sw.WriteLine("  - Start/Stop count");
                             break;

                          case 5:
                             sw.WriteLine("  - Reallocated sector count");
                             break;

                          case 6:
                             sw.WriteLine("  - Read channel margin");
                             break;

                          case 7:
                             sw.WriteLine("  - Seek error rate");
                             break;

                          case 8:
                             sw.WriteLine("  - Seek time performance");
                             break;

                          case 9:
                             sw.WriteLine("  - Power on hours count");
                             break;

                          case 10:
                             sw.WriteLine("  - Spin retry count");
                             break;

                          case 11:
                             sw.WriteLine("  - Calibration retry count");
                             break;

                          case 12:
                             sw.WriteLine("  - Power cycle count");
                             break;

                          case 170:
                             sw.WriteLine("  - Reserve block count (FLASH)");
                             break;

                          case 171:
                             sw.WriteLine("  - Program fail block count (FLASH)");
                             break;

                          case 172:
                             sw.WriteLine("  - Erase fail block count (FLASH)");
                             break;

                          case 173:
                             sw.WriteLine("  - Wear leveling count (FLASH)");
                             break;

                          case 174:
                             sw.WriteLine("  - Unexpected power loss count");
                             break;

                          case 183:
                             sw.WriteLine("  - SATA downshift error count");
                             break;

                          case 184:
                             sw.WriteLine("  - End to end error");
                             break;

                          case 185:
                             sw.WriteLine("  - Head stability");
                             break;

                          case 187:
                             sw.WriteLine("  - Reported uncorrectable errors");
                             break;

                          case 188:
                             sw.WriteLine("  - Command timeout");
                             break;

                          case 189:
                             sw.WriteLine("  - High fly writes");
                             break;

                          case 190:
                             sw.WriteLine("  - Airflow temp");
                             break;

                          case 191:
                             sw.WriteLine("  - G-sense error rate");
                             break;

                          case 192:
                             sw.WriteLine("  - Power-off retract count");
                             break;

                          case 193:
                             sw.WriteLine("  - Load cycle count");
                             break;

                          case 194:
                             sw.WriteLine("  - Temperature");
                             break;

                          case 195:
                             sw.WriteLine("  - Hardware ECC recovered");
                             break;

                          case 196:
                             sw.WriteLine("  - Reallocation event count");
                             break;

                          case 197:
                             sw.WriteLine("  - Current pending sector count");
                             break;

                          case 198:
                             sw.WriteLine("  - Offline scan uncorrectable sector count");
                             break;

                          case 199:
                             sw.WriteLine("  - Ultra DMA CRC error count");
                             break;

                          case 200:
                             sw.WriteLine("  - Multi-Zone Error Rate");
                             break;

                          case 201:
                             sw.WriteLine("  - Soft read error rate");
                             break;

                          case 220:
                             sw.WriteLine("  - Disk shift");
                             break;

                          case 223:
                             sw.WriteLine("  - Load/Unload Retry Count");
                             break;

                          case 254:
                             sw.WriteLine("  - Free fall protection");
                             break;

                          default:
                             sw.WriteLine("");
                             break;
                       }
                       sw.Flush();
                    }
                 }
                 // A blank line separates each drive's table from the next drive's name.
                 sw.WriteLine();
              }
           }
           catch (Exception)
           {
                // Any failure in either pass, including an error rethrown from Count, appends this
                // note after whatever was already buffered; drives not yet reached are not
                // processed.
                sw.WriteLine(" Problem with \\root\\wmi\\MSStorageDriver_ keys on this system");
                sw.WriteLine("  - SMART data not available");
                sw.WriteLine("");
            }
            finally
            {
                // Logging in finally makes the early returns and the error path still record the
                // buffered sections.
                Log.Write(sw.ToString());

                sw.Flush();
                sw.Close();
             }
        }

        #endregion
    }
}
