/*
 * Runs the rw.exe command-line tool for hardware and firmware reads and gathers its output into
 * one log entry. Run stops before starting the tool when the DeviceGuard registry value is 1.
 * Otherwise it sets filePath to rw.exe under toolPath and calls the base run once per command.
 * Before each call it changes arguments and swaps in a fresh StringWriter, so each section holds
 * only its own output. The parsing helpers set textWriter to their own StringWriter, run the tool,
 * split the text on '\r' and pick values from the ends of lines. Afterwards the driver file is
 * deleted and, unless LEAVERWE is set, CleanupRWE runs.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Collections;


namespace ImageDiags
{
    class RWE : CommandLineExe
    {
        private List<string> rwFiles = new List<string>();
        /// <summary>
        /// Full path of the driver file under the system drivers folder; Run deletes it after the
        /// commands, whether or not they succeeded.
        /// </summary>
        private string RWDriverPath = Path.Combine(Path.Combine(Environment.SystemDirectory, "drivers"), "RwDrv.sys");
        /// <summary>
        /// Argument strings for three platform groups in IsUSDDocked. Each performs one R32 read at
        /// a fixed address and prints to standard output.
        /// </summary>
        private readonly string G5_INTEL_ARGS = @"/command=""R32 0x00000000FDAE04D8"" /stdout";
        private readonly string G5_AMD_ARGS = @"/command=""R32 0x00000000FED8150E"" /stdout";
        private readonly string G6_INTEL_ARGS = @"/command=""R32 0x00000000FD6D0630"" /stdout";
        private string rwPath = string.Empty;
        /// <summary>
        /// Public and kept on the object. IsUSDDocked sets it only when a line matches, and
        /// otherwise returns the value already held.
        /// </summary>
        public Boolean isDocked = false;

        /// <summary>
        /// Keys are "0x" and the last two upper-case hex digits of the parsed EC text. A code that
        /// is not in the table makes its row be skipped.
        /// </summary>
        private IDictionary<string, string> ecShutdownValues = new Dictionary<string, string>()
        {
            {"0x00", "Normal Shutdown by setting Mailbox S5 via BIOS"},
            {"0x01", "Normal Shutdown by setting ECRAM offset 0x81 Sleep State"},
            {"0x02", "Reserved for other normal ID (warmboot)"},
            {"0x03", "Normal power state to enter into S3"},
            {"0x04", "Normal power state to enter into S4"},
            {"0x05", "Unexpected Shutdown by ColdResetHook"},
            {"0x06", "Unexpected Shutdown by Critical Thermal Event"},
            {"0x07", "Unexpected Shutdown by PowerGood fail"},
            {"0x08", "Unexpected Shutdown by chipset is being reset during On state"},
            {"0x09", "Unexpected Shutdown by SLPS4# drop during Sleep State"},
            {"0x0A", "Unexpected Shutdown by programming PMIC timeout"},
            {"0x0B", "Schedule Shutdown by FireBird request reset"},
            {"0x0C", "Schedule Shutdown by FireBird erase Pvt SPI"},
            {"0x0D", "Unexpected Shutdown by WatchDog reset"},
            {"0x0E", "Unexpected Shutdown by force VCC1 reset"},
            {"0x0F", "Record for EC reset"},
            {"0x10", "Force power down by waiting system sleep"},
            {"0x11", "Force power down for RTC reset sequence"},
            {"0x12", "Force power down by no valid BB found"},
            {"0x13", "Force power down by FireBird shutdown event"},
            {"0x14", "Force power down by FireBird cold boot event"},
            {"0x15", "Force power down by FireBird warm Boot"},
            {"0x16", "Record for AMD thermtrip shutdown"},
            {"0x17", "Unexpected Shutdown by SLPS3 drop during S0"},
            {"0xFF", "Marker value for start of buffer (most recent data precedes this value)"}
        };


        /// <summary>
        /// Marks the tool as enabled and vendor-specific. The subheading list starts empty, and
        /// AddSubheading fills it during Run.
        /// </summary>
        public RWE() : base("RWE", "RWE (Read & Write Everything)")
        {
            enabled = true;
            description = "Runs the tool RWE.exe (Read and Write Everything) for various hardware and firmware diagnostic checks. See http://rweverything.com/ for details.";
            Subheadings = new List<string>();
            estimatedTimeRequired = 15;
            isHPSpecific = true;
        }

        
        override public void Run()
        {
            //DeviceGuard results in "No logical device found." on R() read.  Do not attempt to run if set.
            int deviceGuardStatus = Util.GetRegValue(Registry.LocalMachine, @"System\CurrentControlSet\Control\DeviceGuard", @"EnableVirtualizationBasedSecurity", -1);
            StringWriter sw = new StringWriter();

            // The registry read defaults to -1 when the value is missing, so only an explicit 1
            // skips the tool. In that case the cleanup steps below are skipped too.
            if (deviceGuardStatus == 1)
            {
                sw.WriteLine("DeviceGuard is enabled. Unable to run RWE.");
            }
            else
            {
                // filePath is what the base run executes. The helpers also receive it as an
                // argument but run through base.Run.
                filePath = Path.Combine(toolPath, "rw.exe");

                try
                {

                    OutputTextWriter = new StringWriter();

                    // On machines flagged by SystemIDList.isBadWorkstation, the adapter, dock and
                    // PCI tree reads are skipped. PCI resources, SMBIOS, ACPI and EC logs still
                    // run.
                    if (!SystemIDList.isBadWorkstation)
                    {
                        // A result of 0 means no usable reading, and nothing is logged for it.
                        int adaptSize = GetApproximateACAdapterSize(filePath);
                        if (adaptSize > 0)
                        {
                            Log.Write("A\\C adapter size = {0}W", adaptSize);
                        }


                        //Check for ultraslim dock
                        bool usdDocked = IsUSDDocked(filePath);
                        if (usdDocked)
                        {
                            sw.WriteLine("\nUltra-slim dock was detected.\n");
                            // The dock result is also stored as the UltraSlimDockDetected config
                            // setting, so later code can read it without this object.
                            Util.SetBoolConfigSetting("UltraSlimDockDetected");
                        }
                        else
                        {
                            Util.SetBoolConfigSetting("UltraSlimDockDetected", false);
                            sw.WriteLine("Ultra-slim dock not detected.");
                        }

                        sw.WriteLine(" [PCI Tree]");
                        sw.WriteLine(" ----------");

                        arguments = "/command=PCITREE /stdout";
                        base.Run();
                        sw.WriteLine(OutputTextWriter.ToString());

                        // A fresh writer after each captured section makes the next ToString hold
                        // only the next command's output.
                        OutputTextWriter = new StringWriter();

                    }

                    sw.WriteLine(" [PCI Resources]");
                    sw.WriteLine(" ---------------");

                    arguments = "/command=PCIRES /stdout";
                    base.Run();
                    sw.WriteLine(OutputTextWriter.ToString());

                    OutputTextWriter = new StringWriter();

                    //--  SMBIOS info
                    sw.WriteLine(" [SMBIOS]");
                    sw.WriteLine(" --------");

                    arguments = "/command=SMBIOS /stdout";
                    base.Run();
                    sw.WriteLine(OutputTextWriter.ToString());

                    OutputTextWriter = new StringWriter();

                    // The ACPI dump is written to RWE_ACPI.log under toolPath and archived if
                    // present; it is not copied into the text block.
                    logFilePath = Path.Combine(toolPath, "RWE_ACPI.log");
                    arguments = "/command=\"ACPI Dump\" /stdout";
                    base.Run();
                    if (File.Exists(logFilePath))
                    {
                        Archive.AddFile(logFilePath, CommandName);
                    }

                    AddSubheading("[EC Shutdown Logs]");
                    sw.WriteLine("[EC Shutdown Logs]");
                    sw.WriteLine(GetECShutdownLog());


                    Log.Write(sw.ToString());

                }
                catch (Exception e)
                {
                    // Errors here go to the console, not the log, and the sections gathered so far
                    // are not logged.
                    Console.WriteLine(" RWE problem - " + e.Message);
                }



                //Cleanup
                if (File.Exists(RWDriverPath)) File.Delete(RWDriverPath);
                // With the LEAVERWE config setting true, the tool's files stay on disk; the driver
                // file above is deleted either way.
                if (!Util.GetBoolConfigSetting("LEAVERWE")) 
                {
                    CleanupRWE();
                }
            }
        }

        /// <summary>
        /// This deletes all of the rw.exe generated files from the ImageDiagResults directory.
        /// </summary>
        private void CleanupRWE()
        {
            // Deletes each listed file that still exists, plus RWE.log in the current directory,
            // then removes rwPath if that folder exists.
            foreach (string s in rwFiles)
            {
                if (File.Exists(s)) File.Delete(s);
                if (File.Exists("RWE.log")) File.Delete("RWE.log");
            }

            if (Directory.Exists(rwPath)) Directory.Delete(rwPath);
        }


        /// <summary>
        /// Reads EC byte 0xBA and returns it as an integer, which Run logs as the adapter size in
        /// watts. The line containing "Read EC Byte 0xBA" is parsed from its last two characters as
        /// hex: a line ending in "41" gives 0x41 = 65. A line that fails to parse is skipped and
        /// the next matching line is tried. With no parsable line the result is 0.
        /// </summary>
        private int GetApproximateACAdapterSize(string rwExePath)
        {
            int adValue = 0;

            StringWriter sw = new StringWriter();
            arguments = @"/command=""REC 0xBA"" /stdout";
            // textWriter is pointed at the local writer before the run so the output can be parsed
            // here.
            textWriter = sw;
            base.Run();

            // Splitting on '\r' leaves a leading '\n' on later pieces, which does not affect the
            // last two characters read below.
            string[] output = sw.ToString().Split('\r');

            foreach (string s in output)
            {
                if (s.Contains("Read EC Byte 0xBA"))
                {
                    try
                    {
                        adValue = Convert.ToInt32(s.Substring(s.Length - 2, 2), 16);
                        return adValue;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }

            return adValue;
        }


        /// <summary>
        /// Reads the EC shutdown log buffer and returns it as a three-column table. This happens
        /// only on baseboards whose WMI Product string exactly matches a list entry, since
        /// List.Contains compares case-sensitively. For each of the 11 offsets 0xF0 to 0xFA, one
        /// tool run writes the offset to EC 0x80, runs a DELAY 2000 step and reads 0x80 back. Rows
        /// whose code is not in ecShutdownValues, or whose lines cannot be parsed, are dropped
        /// without a message.
        /// </summary>
        private string GetECShutdownLog()
        {
            StringWriter sw = new StringWriter();
            StringBuilder sb = new StringBuilder();
            
            textWriter = sw;

            List<string> supportedPlatforms = new List<string>() { "8780", "8783", "8723", "8724", "8760", "876D", "882C", "882D", "8830", "8725", "860C", "8637", "857F", "854A", "856D", "856E", "8549", "8549", "8589", "85B9", "8548", "853D", "8584", "860F", "842D", "8470", "8438", "83D2", "8416", "844A", "83B2", "845D", "83DA", "8414", "83B3", "861F", "83D5", "842A", "84E9", "8427", "844F" };

            if (supportedPlatforms.Contains(Util.QueryWMISingleValue(@"root\CIMV2", @"SELECT Product FROM Win32_BaseBoard")))
            {
                List<string> offsets = new List<string>() { "0xF0", "0xF1", "0xF2", "0xF3", "0xF4", "0xF5", "0xF6", "0xF7", "0xF8", "0xF9", "0xFA" };
                StringBuilder ecCommands = new StringBuilder();
                
                foreach(string s in offsets)
                {
                    // Three commands per offset, so the output is expected to hold three lines per
                    // offset in the same order: the write, the delay and the read.
                    ecCommands.Append("WEC 0X80 " + s + ";DELAY 2000;REC 0x80;");
                }

                arguments = "/command=\"" + ecCommands.ToString() + "\" /stdout";
                

                // Left-aligned columns of 17 and 7 characters keep the header, dashes and data
                // rows lined up.
                sb.AppendLine(string.Format("{0,-17} {1,-7} {2}", "Buffer Address", "Value", "Decoded Value"));
                sb.AppendLine(string.Format("{0,-17} {1,-7} {2}", new string('-', 14), new string('-', 5), new string('-', 13)));
                base.Run();

                string[] vals = sw.ToString().Split('\r');

                int i = 0;
                // i steps by 3 through the write lines. i = 0 reads vals[0] and vals[2], and i = 3
                // reads vals[3] and vals[5]. The last pass is i = 30, since 11 offsets × 3 = 33
                // ends the loop.
                while (i < offsets.Count * 3)
                {
                    try
                    {
                        // The text after the first '=' on the write line is the buffer address
                        // column. On the read line two lines later it is the value, whose last two
                        // characters, prefixed with "0x", form the lookup key.
                        string bufferValue = vals[i].Split('=')[1].Trim();
                        string bufferData = vals[i+2].Split('=')[1].Trim();

                        // A key not in the table throws KeyNotFoundException, which the empty
                        // catch turns into a skipped row. An index past the end of vals does the
                        // same.
                        sb.AppendLine(string.Format("{0,-17} {1,-7} {2}", bufferValue, bufferData, ecShutdownValues["0x" + bufferData.Substring(bufferData.Length - 2)]));
                    }
                    catch (Exception)
                    {

                    }

                    i = i + 3;
                }
            }
            else
            {
                sb.AppendLine("No results - Only 800 series notebooks G5 and later supported.");
            }

            return sb.ToString();
        }

        //can't get ultraslim dock info via WMI so try to detect with RWE
        private bool IsUSDDocked(string rwExePath)
        {

            StringWriter sw = new StringWriter();
            textWriter = sw;

            try
            {
                if (SystemIDList.isPlatform[SystemIDList.KITKAT])
                {
                    arguments = @"/command=""I 0x0A4b"" /stdout";
                }
                else if (SystemIDList.isPlatform[SystemIDList.COMPUTRON] || SystemIDList.isPlatform[SystemIDList.SKYFIRE])
                {
                    arguments = G5_INTEL_ARGS;
                }
                else if (SystemIDList.isPlatform[SystemIDList.TRYPTICON] || SystemIDList.isPlatform[SystemIDList.LONGHAUL] || SystemIDList.isPlatform[SystemIDList.TENJIN] || SystemIDList.isPlatform[SystemIDList.LLARGA])
                {
                    arguments = G5_AMD_ARGS;
                }
                else if (SystemIDList.isPlatform[SystemIDList.CATALONIA] || SystemIDList.isPlatform[SystemIDList.CRESCENT])
                {
                    arguments = G6_INTEL_ARGS;
                }
                else
                {
                    arguments = @"/command=""I 0x090b"" /stdout";
                }

                base.Run();

                

                string[] output = sw.ToString().Split('\r');

                foreach (string s in output)
                {

                    if (SystemIDList.isPlatform[SystemIDList.COMPUTRON] || SystemIDList.isPlatform[SystemIDList.SKYFIRE]  || SystemIDList.isPlatform[SystemIDList.CATALONIA] || SystemIDList.isPlatform[SystemIDList.CRESCENT])
                    {
                        if (s.EndsWith("00"))
                        {
                            isDocked = true;
                            break;
                        }
                    }
                    if (SystemIDList.isPlatform[SystemIDList.TRYPTICON] || SystemIDList.isPlatform[SystemIDList.LONGHAUL] || SystemIDList.isPlatform[SystemIDList.TENJIN] || SystemIDList.isPlatform[SystemIDList.LLARGA])
                    {
                        if (s.EndsWith("04"))
                        {
                            isDocked = true;
                            break;
                        }
                    }
                    //KITKAT
                    if (s.TrimStart().StartsWith("In Port 0x"))
                    {

                        if (s.EndsWith("0x00"))
                        {
                            isDocked = true;
                            break;
                        }
                        else if (s.EndsWith("0x40"))
                        {
                            isDocked = false;
                            break;
                        }
                    }
                }


            }
            catch (Exception e)
            {
                Log.Write(e);
                return false;
            }
            return isDocked;
        }
    }
}
