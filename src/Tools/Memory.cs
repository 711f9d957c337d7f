/*
 * Reports memory arrays and installed memory modules from WMI, turning numeric codes into readable
 * text. Run queries Win32_PhysicalMemoryArray and then Win32_PhysicalMemory, prints each row as a
 * numbered block, and passes selected fields through the Convert helpers. Each helper parses the
 * WMI text and, when parsing or lookup fails, falls back to the text unchanged, or to Unknown for
 * memory type, so a bad code does not stop the report. Everything is logged in one call at the
 * end; an exception in Run logs the exception instead.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ImageDiags.Tools
{
    internal class Memory : ToolBase
    {
        #region Private Definitions

        /// <summary>
        /// Values follow SMBIOSMemoryType in Win32_PhysicalMemory, the SMBIOS memory type codes.
        /// Codes with no entry, such as 21 to 23, are shown by ConvertMemoryType as the bare number.
        /// </summary>
        private enum MemoryType
        {
            Unknown = 2,
            Other = 1,
            DRAM = 3,
            EDRAM = 4,
            VRAM = 5,
            SRAM = 6,
            RAM = 7,
            ROM = 8,
            Flash = 9,
            EEPROM = 10,
            FEPROM = 11,
            EPROM = 12,
            CDRAM = 13,
            _3DRAM = 14,
            SDRAM = 15,
            SGRAM = 16,
            RDRAM = 17,
            DDR = 18,
            DDR2 = 19,
            DDR2_FB_DIMM = 20,
            DDR3 = 24,
            FBD2 = 25,
            DDR4 = 26,
            LPDDR = 27,
            LPDDR2 = 28,
            LPDDR3 = 29,
            LPDDR4 = 30,
            DDR5 = 34,
            LPDDR5 = 35
        }    
        
        /// <summary>
        /// Each table is indexed by the numeric WMI code, so an entry's position must match its
        /// code: Location 3 gives System board or motherboard, ErrorCorrection 6 gives Multi-bit
        /// ECC, Use 3 gives System memory.
        /// </summary>
        private static string[] MemoryLocation = new string[] { "Reserved", "Other", "Unknown", "System board or motherboard", "ISA add-on card", "EISA add-on card", "PCI add-on card", "MCA add-on card", "PCMCIA add-on card", "Proprietary add-on card", "NuBus", "PC-98/C20 add-on card", "PC-98/C24 add-on card", "PC-98/E add-on card", "PC-98/Local bus add-on card" };
        private static string[] MemoryErrorCorrection = new string[] { "Reserved", "Other", "Unknown", "None", "Parity", "Single-bit ECC", "Multi-bit ECC", "CRC" };
        private static string[] MemoryUse = new string[] { "Reserved", "Other", "Unknown", "System memory", "Video memory", "Flash memory", "Non-volatile RAM", "Cache memory" };
        /// <summary>
        /// Indexed by the FormFactor code of Win32_PhysicalMemory, for example 8 gives DIMM and 12
        /// gives SODIMM; codes past the end fall back to the raw number.
        /// </summary>
        private static string[] FormFactor = new string[] { "Unknown", "OTHER", "SIP", "DIP", "ZIP", "SOJ", "Proprietary", "SIMM", "DIMM", "TSOP", "PGA", "RIMM", "SODIMM", "SRIMM", "SMD", "SSMP", "QFP", "TQFP", "SOIC", "LCC", "PLCC", "BGA", "FPBGA", "LGA" };

        #endregion

        public Memory() : base("Memory", "Memory Information", ToolPriority.Required)
        {
            enabled = true;
        }

        public override void Run()
        {
            try
            {
                StringWriter sw = new StringWriter();

                // Get all memory arrays
                IDictionary<string, IDictionary<string, string>> memoryArrays = Util.QueryWMITable_GenerateKey("root\\CIMV2", "SELECT Description,Location,MaxCapacity,MemoryDevices,MemoryErrorCorrection,Use FROM Win32_PhysicalMemoryArray");
                // keyIndex only numbers the printed blocks; it is not the dictionary key.
                int keyIndex = 0;

                // Print information about all arrays
                sw.WriteLine();
                sw.WriteLine("Memory Arrays:");
                sw.WriteLine();
                foreach (KeyValuePair<string, IDictionary<string, string>> kvp in memoryArrays)
                {
                    IDictionary<string, string> array = kvp.Value;

                    sw.WriteLine("Array {0}:", keyIndex);
                    sw.WriteLine(string.Format("Description       = {0}", array["Description"]));
                    sw.WriteLine(string.Format("Location          = {0}", ConvertMemoryLocation(array["Location"])));
                    sw.WriteLine(string.Format("MaxCapacity       = {0} GB", ConvertMemoryArraySize(array["MaxCapacity"])));
                    sw.WriteLine(string.Format("Number of Devices = {0}", array["MemoryDevices"]));
                    sw.WriteLine(string.Format("Error Correction  = {0}", ConvertMemoryErrorCorrection(array["MemoryErrorCorrection"])));
                    sw.WriteLine(string.Format("Use               = {0}", ConvertMemoryUse(array["Use"])));
                    sw.WriteLine();
                    ++keyIndex;
                }             

                // Passes BankLabel as the key column to QueryWMITable, unlike the array query,
                // which uses QueryWMITable_GenerateKey.
                IDictionary<string, IDictionary<string, string>> memoryModules = Util.QueryWMITable("root\\CIMV2", "SELECT BankLabel,Capacity,ConfiguredClockSpeed,Speed,ConfiguredVoltage,DataWidth,Description,DeviceLocator,FormFactor,Manufacturer,PartNumber,SerialNumber,SMBIOSMemoryType,TotalWidth,TypeDetail FROM Win32_PhysicalMemory", "BankLabel");
                sw.WriteLine("Memory Modules:");
                sw.WriteLine();
                // Reset so module numbering starts at 0 regardless of how many arrays were
                // printed.
                keyIndex = 0;
                foreach (KeyValuePair<string, IDictionary<string, string>> kvp in memoryModules)
                {
                    IDictionary<string, string> module = kvp.Value;
                    sw.WriteLine("Module {0}:", keyIndex);
                    sw.WriteLine(string.Format("Bank                   = {0}", module["BankLabel"]));
                    sw.WriteLine(string.Format("Capacity               = {0} GB", ConvertMemoryModuleSize(module["Capacity"])));
                    sw.WriteLine(string.Format("Configured Clock Speed = {0} MHz", module["ConfiguredClockSpeed"]));
                    sw.WriteLine(string.Format("Speed                  = {0} MHz", module["Speed"]));
                    sw.WriteLine(string.Format("Voltage                = {0} mv", module["ConfiguredVoltage"]));
                    sw.WriteLine(string.Format("Data Width             = {0} bits", module["DataWidth"]));
                    sw.WriteLine(string.Format("Total Width            = {0} bits", module["TotalWidth"]));
                    sw.WriteLine(string.Format("Description            = {0}", module["Description"]));
                    sw.WriteLine(string.Format("Location               = {0}", module["DeviceLocator"]));
                    sw.WriteLine(string.Format("Form Factor            = {0}", ConvertFormFactor(module["FormFactor"])));
                    sw.WriteLine(string.Format("Memory Type            = {0}", ConvertMemoryType(module["SMBIOSMemoryType"])));
                    sw.WriteLine(string.Format("Type Detail            = {0}", module["TypeDetail"]));
                    sw.WriteLine(string.Format("Manufacturer           = {0}", module["Manufacturer"]));
                    sw.WriteLine(string.Format("Part Number            = {0}", module["PartNumber"]));
                    sw.WriteLine(string.Format("Serial Number          = {0}", module["SerialNumber"]));
                    sw.WriteLine();
                    ++keyIndex;
                }

                Log.Write(sw.ToString());
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        private string ConvertMemoryLocation(string sourceString)
        {
            try
            {
                // Convert.ToInt32 throws on non-numeric text, and the indexer throws for codes
                // below 0 or past the last entry; both are caught and the raw text is returned. A
                // null string converts to 0, which maps to Reserved.
                int convert = Convert.ToInt32(sourceString);
                return MemoryLocation[convert];
            }
            catch
            {
            }
            return sourceString;
        }

        private string ConvertMemoryUse(string sourceString)
        {
            try
            {
                // Same parse-then-index pattern as ConvertMemoryLocation; codes above 7 return the
                // raw text.
                int convert = Convert.ToInt32(sourceString);
                return MemoryUse[convert];
            }
            catch
            {
            }
            return sourceString;
        }

        private string ConvertMemoryErrorCorrection(string sourceString)
        {
            try
            {
                // Same pattern again; a code of 3 gives None, and codes above 7 return the raw
                // text.
                int convert = Convert.ToInt32(sourceString);
                return MemoryErrorCorrection[convert];
            }
            catch
            {
            }
            return sourceString;
        }

        private string ConvertMemoryArraySize(string sourceString)
        {
            try
            {
                // The value is treated as kilobytes, so dividing by 1024 squared gives gigabytes:
                // 33554432 becomes 32. The format 0.## keeps up to two decimals and drops trailing
                // zeros.
                double GB = Convert.ToDouble(sourceString) / (1024.0 * 1024.0);
                return GB.ToString("0.##");
            }
            catch
            {
            }
            return sourceString;
        }

        private string ConvertMemoryModuleSize(string sourceString)
        {
            try
            {
                // Capacity is treated as bytes and divided by 1024 cubed: 17179869184 gives 16 and
                // 8053063680 gives 7.5.
                double GB = Convert.ToDouble(sourceString) / (1024.0 * 1024.0 * 1024.0);
                return GB.ToString("0.##");
            }
            catch
            {
            }
            return sourceString;
        }

        private string ConvertFormFactor(string sourceString)
        {
            try
            {
                int convert = Convert.ToInt32(sourceString);
                return FormFactor[convert];
            }
            catch
            {
            }
            return sourceString;
        }

        private string ConvertMemoryType(string sourceString)
        {
            // Default when the text is not a number; a numeric code with no enum member still
            // succeeds and prints the number itself.
            string memoryString = "Unknown";
            try
            {
                MemoryType memory = (MemoryType)Convert.ToInt32(sourceString);
                // Underscores in member names become spaces, so DDR2_FB_DIMM prints as DDR2 FB
                // DIMM and _3DRAM prints as 3DRAM with a leading space.
                memoryString = memory.ToString().Replace('_', ' ');
            }
            catch
            {
            }
            return memoryString;
        }
    }
}
