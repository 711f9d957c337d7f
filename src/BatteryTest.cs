/*
 * Runs a vendor battery test executable and copies the XML report it leaves in a fixed ProgramData
 * folder into the tool folder. The report becomes a table of named readings. RunHPBatteryTest
 * returns the text instead of logging it, and does not run the tool when neither support framework
 * is installed. ParseBatteryTestResults stores every r and p element's text keyed by its i
 * attribute, then prints only keys listed in rpvValuesMap. Values for r keys are first translated
 * by GetResultString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ImageDiags
{
    class BatteryTest : CommandLineExe
    {
        public static string exeName = "BatteryTest.exe";
        /// <summary>
        /// Read after the run; when present it is copied into the tool folder as Battery.xml before
        /// parsing.
        /// </summary>
        public static string xmlOutputLocation = @"C:\ProgramData\Hewlett-Packard\HP Support Framework\Resources\Temp\Battery.xml";
        public static string debugLogLocation = @"C:\ProgramData\Hewlett-Packard\HP Support Framework\Resources\Temp\Debug.log";
        public static string exeArgs = "";
        public static List<string> supportingFiles = new List<string>() { "BatteryTest.exe.hpsign", "HpBatteryCdm.dll", "HpBatteryChargeSubTest.dll", "HpBatteryStateSubTest.dll", "HpBlogic.dll", "HpBwcDecode.dll" };

        /// <summary>
        /// Keys are the element name plus its i attribute, e.g. &lt;p i="2"&gt; becomes p2. r
        /// entries are decoded as status codes, p entries are printed as read.
        /// </summary>
        public static Dictionary<string, string> rpvValuesMap = new Dictionary<string, string>()
        {
            {"r6", "TestResultCode"},
            {"r8", "BatteryIndividualLogicStateResult"},
            {"r9", "BatteryIndividualChargeResult"},
            {"p1", "DesignCapacity (mAh)"},
            {"p2", "FullChargeCapacity (mAh)"},
            {"p3", "RemainingCapacity (mAh)"},
            {"p5", "CycleCount"},
            {"p6", "Temperature (C)"},
            {"p8", "Current (mA)"},
            {"p9", "Design Voltage (mV)"},
            {"p11", "CellVoltage1 (mV)"},
            {"p12", "CellVoltage2 (mV)"},
            {"p13", "CellVoltage3 (mV)"},
            {"p14", "CellVoltage4 (mV)"},
            {"p15", "SerialNumber + Date"},
            {"p17", "BatteryCTNumber"}
        };

        /// <summary>
        /// Static and never cleared, so values persist across runs in the same process, and a later
        /// report overwrites only the keys it contains.
        /// </summary>
        public static Dictionary<string, string> ResultsFromXML = new Dictionary<string, string>();

        public BatteryTest() : base("BatteryTest", "HP Battery Test")
        {
            enabled = false;
            estimatedTimeRequired = 16.5; 
        }

        public string RunHPBatteryTest()
        {
            StringWriter sw = new StringWriter();
            // Returns a one-line notice without running the tool when neither framework is
            // detected.
            if (!HPFramework.isCASLInstalled() && !HPFramework.isFusionInstalled())
            {
                sw.WriteLine("Both CASL and Fusion not detected; BatteryTest will not run.");
                return sw.ToString();
            }

            try
            {
                string toolName = "BatteryTest.exe";
                filePath = Path.Combine(toolPath, toolName);

                // The local copy is overwritten on each run because File.Copy is called with
                // overwrite true.
                string batteryTestXMLPath = Path.Combine(Util.ToolPath, "Battery.xml");
                // filePath must be set before base.Run.
                base.Run();

                //Examine the contents of the xml file for the pertinent battery info
                if(File.Exists(xmlOutputLocation))
                {
                    File.Copy(xmlOutputLocation, batteryTestXMLPath, true);
                    sw.WriteLine(ParseBatteryTestResults(batteryTestXMLPath));
                }
                else
                {
                    sw.WriteLine("[HP Battery Test]");
                    sw.WriteLine("-No test results returned. This may be because no battery was detected in this device.");
                    sw.WriteLine("-See BatteryTest_Debug.log for more information.");
                }

                // copy BatteryTest_debug.log and Battery.xml to archive folder.
                Archive.AddFile(debugLogLocation, @"Power");
                Archive.AddFile(batteryTestXMLPath, @"Power\BatteryTest");

            }
            catch (Exception ex) { sw.WriteLine(ex); }

            return sw.ToString();
        }

        private string ParseBatteryTestResults(String xmlFileName)
        {
            FileStream inFile = null;
            StringWriter sw = new StringWriter();
            try
            {

                // Opened read-only with FileShare.Read and closed in the finally block even when
                // parsing throws; a parse error adds its message to the output.
                inFile = new FileStream(xmlFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                XmlReader xmlReader = XmlReader.Create(inFile);
                while (xmlReader.Read())
                {

                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "r")
                    {
                        // A missing i attribute gives null, and the key becomes just "r".
                        string key = string.Format("r{0}", xmlReader.GetAttribute("i"));
                        // ReadString stops on the end tag, so the next Read reaches an adjacent
                        // r or p element.
                        string val = xmlReader.ReadString();
                        ResultsFromXML[key] = val;
                    }
                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "p")
                    {
                        string key = string.Format("p{0}", xmlReader.GetAttribute("i"));
                        string val = xmlReader.ReadString();
                        ResultsFromXML[key] = val;
                    }
                }

                sw.WriteLine("");
                sw.WriteLine("[HP Battery Test Results]");
                sw.WriteLine("-------------------------");
                sw.WriteLine(string.Format("{0, -7} {1, -36} {2, -15}", "Node", "Name", "Value"));
                sw.WriteLine(string.Format("{0, -7} {1, -36} {2, -15}", "----", "---------------------------------", "----------"));

                // Walks the map, not the parsed results, so unlisted nodes are never printed and
                // rows follow the map's enumeration order.
                foreach (KeyValuePair<string, string> item in rpvValuesMap)
                {
                    
                    string val = string.Empty;
                    // A node the tool did not write, e.g. a fourth cell voltage, has no row.
                    if (!ResultsFromXML.ContainsKey(item.Key))
                        continue;
                    if (item.Key.StartsWith("r"))
                        val = GetResultString(ResultsFromXML[item.Key]);
                    else
                        val = ResultsFromXML[item.Key];
                    sw.WriteLine(string.Format("{0, -7} {1, -36} {2, -15}", item.Key, item.Value, val));
                }
                sw.WriteLine();

            }
            catch (Exception ex)
            {
                sw.WriteLine(ex.Message);
            }
            finally { if (inFile != null) inFile.Close(); }
            return sw.ToString();
        }

        /// <summary>
        /// Parses the code as a decimal integer; when parsing fails, TryParse leaves 0, which falls
        /// in the first range. Ranges map to status text. For example, 69 is 0x45 and gives
        /// "Status: Replace - NOT CHARGING", while 67 (0x43) lies in the replace range but has no
        /// inner case, so it stays "Status: Replace".
        /// </summary>
        private String GetResultString(string resultCode)
        {
            string resultString = string.Empty;
            int value;
            int.TryParse(resultCode, out value);

            switch (value)
            {
                // ok
                // Check https://www.anythingtechpro.com/wp-content/uploads/2018/04/BatteryTest-User-Guide.pdf for codes
                case int n when (n >= 0 && n <= 4): //(byte)0x00-0x04
                    resultString = "Status: OK";
                    break;

                // calibrate
                case int n when (n >= 32 && n <= 36): // (byte) 0x20-0x24
                    resultString = "Status: Calibrate";
                    break;

                // weak
                case int n when (n >= 48 && n <= 52): // (byte) 0x30-0x34
                    resultString = "Status: Weak";
                    break;

                // replace
                case int n when (n >= 64 && n <= 73): // (byte) 0x40-0x49
                    resultString = "Status: Replace";
                    switch (value)
                    {
                        case 64: // (byte)0x40
                            resultString = string.Format("{0} - BAD CELL", resultString);
                            break;
                        case 65: // (byte)0x41
                            resultString = string.Format("{0} - TEMPERATURE ALARM", resultString);
                            break;
                        case 66: // (byte)0x42
                            resultString = string.Format("{0} - BLOWN FUSE", resultString);
                            break;
                        case 68: // (byte)0x44
                            resultString = string.Format("{0} - BAD DESIGN VOLTAGE", resultString);
                            break;
                        case 69: // (byte)0x45
                            resultString = string.Format("{0} - NOT CHARGING", resultString);
                            break;
                        case 70: // (byte)0x46
                            resultString = string.Format("{0} - VOLTAGE OUT OF SPEC", resultString);
                            break;
                        case 71: // (byte)0x47
                            resultString = string.Format("{0} - CORRUPT CAPACITY", resultString);
                            break;
                        case 72: // (byte)0x48
                            resultString = string.Format("{0} - TRICKLE OVERCHARGE", resultString);
                            break;
                        case 73: // (byte)0x49
                            resultString = string.Format("{0} - LOW VOLTAGE DISABLE", resultString);
                            break;
                    }
                    break;

                // no battery
                case int n when (n == 96): //(byte)0x60
                    resultString = "Status: No Battery Detected";
                    break;

                // very weak
                case int n when (n >= 112 && n <= 116): //(byte)0x70-0x74
                    resultString = "Status: Very weak";
                    break;

                // unknown/failure
                case 144: // (byte) 0x90
                    resultString = "Status: Unknown - Invalid data returned";
                    break;
                case 145: // (byte) 0x91
                    resultString = "Status: Unknown - Battery not communicating";
                    break;
                case 146: // (byte) 0x92
                    resultString = "Status: Unknown - Battery busy";
                    break;
                case 147: // (byte) 0x93
                    resultString = "Status: Unknown - Battery test failure";
                    break;
                case 148: // (byte) 0x94
                    resultString = "Status: Unknown - Battery Check failure";
                    break;
                case 149: // (byte) 0x95
                    resultString = "Status: Unknown - BIOS failure";
                    break;

                // not available
                case 255:
                    resultString = "Status: Not Available";
                    break;

                // reserved
                default:
                    // Unmatched numbers, e.g. 100, echo the original text rather than the parsed
                    // value.
                    resultString = string.Format("{0} - reserved or undefined result code", resultCode);
                    break;
            }
            return resultString;
        }
    }
}
