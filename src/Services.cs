/*
 * Lists every Windows service found through WMI, one block per service, adding dependency names
 * drawn from the Win32_DependentService association. Run first turns the association rows into two
 * lookup tables keyed by service name, then walks the service rows and writes each block to the
 * shared Log. ReadServicePropertyValue turns missing or null properties into empty text, so one
 * incomplete row does not stop the listing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ImageDiags{
    public class Services : ToolBase{
        public Services() : base("Services", "Services Info"){
            enabled = true;
            description = "Collects Windows service information using the Win32_Services & Win32_DependentService WMI classes. ";
        }

        public override void Run(){
            string query1 = "SELECT * FROM Win32_Service";
            // Rows come back keyed by the named column, here DisplayName, and each row maps
            // property names to string values.
            var serviceTable = Util.QueryWMITable("root\\CIMV2", query1, "DisplayName");

            string query2 = "SELECT * FROM Win32_DependentService";
            var dependentServiceTable = Util.QueryWMITable("root\\CIMV2", query2, "Antecedent");
            // Maps a dependent service name to every antecedent name listed for it.
            IDictionary<string, IList<string>> dependentServs = new Dictionary<string, IList<string>>();

            // Maps an antecedent name to the first dependent seen for it; later dependents of the
            // same antecedent are not recorded here.
            IDictionary<string, string> dictionary2 = new Dictionary<string, string>();

            foreach (var key in dependentServiceTable.Keys) {
                IDictionary<string, string> servProperties = dependentServiceTable[key];

                string text = servProperties["Antecedent"];
                string text2 = servProperties["Dependent"];

                // Antecedent and Dependent are WMI object paths ending in Name="..."; splitting on
                // '=' and keeping the second part yields the quoted service name.
                string[] array = text.Split(new char[] {
                '='
                });

                string[] array2 = text2.Split(new char[] {
                '='
                });

                // Rows whose paths do not split into exactly two parts, such as a name containing
                // '=', are skipped. For example, Antecedent ...Name="A" and Dependent ...Name="B"
                // give text3 A and text4 B, so dependentServs[B] gains A, and dictionary2[A]
                // becomes B unless A already has an entry.
                if (array2.Length == 2 && array.Length == 2) {
                    string text3 = array[1].Trim(new char[] {
                    '"'
                    });

                    string text4 = array2[1].Trim(new char[] {
                    '"'
                    });

                    if (!dependentServs.ContainsKey(text4)) {
                        IList<string> list = new List<string>();
                        list.Add(text3);

                        dependentServs.Add(text4, list);
                    } else {
                        dependentServs[text4].Add(text3);
                    }

                    if (!dictionary2.ContainsKey(text3)) {
                        dictionary2.Add(text3, text4);
                    }
                }
            }

            foreach (var key in serviceTable.Keys) {
                IDictionary<string, string> servProperties = serviceTable[key];

                StringWriter servDetails = new StringWriter();
                servDetails.WriteLine(String.Format("Display Name       = {0}", ReadServicePropertyValue(servProperties, "DisplayName")));
                servDetails.WriteLine(String.Format("Name               = {0}", ReadServicePropertyValue(servProperties, "Name")));
                servDetails.WriteLine(String.Format("Description        = {0}", ReadServicePropertyValue(servProperties, "Description")));
                servDetails.WriteLine(String.Format("Path Name          = {0}", ReadServicePropertyValue(servProperties, "PathName")));
                servDetails.WriteLine(String.Format("Started            = {0}", ReadServicePropertyValue(servProperties, "Started")));
                servDetails.WriteLine(String.Format("State              = {0}", ReadServicePropertyValue(servProperties, "State")));        
                servDetails.WriteLine(String.Format("Exit Code          = {0}", ReadServicePropertyValue(servProperties, "ExitCode")));
                servDetails.WriteLine(String.Format("Service Exit Code  = {0}", ReadServicePropertyValue(servProperties, "ServiceSpecificExitCode")));
                servDetails.WriteLine(String.Format("Accepts Pause      = {0}", ReadServicePropertyValue(servProperties, "AcceptPause")));
                servDetails.WriteLine(String.Format("Accepts Stop       = {0}", ReadServicePropertyValue(servProperties, "AcceptStop")));
                servDetails.WriteLine(String.Format("Delayed Auto Start = {0}", ReadServicePropertyValue(servProperties, "DelayedAutoStart")));
                servDetails.WriteLine(String.Format("Desktop Interact   = {0}", ReadServicePropertyValue(servProperties, "DesktopInteract")));
                servDetails.WriteLine(String.Format("Error Control      = {0}", ReadServicePropertyValue(servProperties, "ErrorControl")));
                servDetails.WriteLine(String.Format("Process Id         = {0}", ReadServicePropertyValue(servProperties, "ProcessId")));
                servDetails.WriteLine(String.Format("Service Type       = {0}", ReadServicePropertyValue(servProperties, "ServiceType")));
                servDetails.WriteLine(String.Format("Start Mode         = {0}", ReadServicePropertyValue(servProperties, "StartMode")));
                servDetails.WriteLine(String.Format("Startup As         = {0}", ReadServicePropertyValue(servProperties, "StartName")));

                // Read directly rather than through ReadServicePropertyValue, so each row must
                // carry a Name property.
                string servName = servProperties["Name"];
                if (dictionary2.ContainsKey(servName)) {
                    // Printed under the Dependency label: the one recorded service that depends on
                    // this one.
                    servDetails.WriteLine(String.Format("Dependency         = {0}", dictionary2[servName]));
                }
                
                // Names are joined with a trailing comma that TrimEnd removes, so A and C become
                // "A,C"; an empty string means no entry, and the line is then omitted.
                string dependentServName = String.Empty;
                if (dependentServs.ContainsKey(servName)) {
                    foreach (string name in dependentServs[servName]) {
                        dependentServName += name + ",";
                    }
                }
                if (!dependentServName.Equals(String.Empty))
                    servDetails.WriteLine(String.Format("Dependent On       = {0}", dependentServName.TrimEnd(new char[] {','})));

                // The extra empty Log line separates one service block from the next.
                Log.Write(servDetails.ToString());
                Log.Write();
            }
        }

        /// <summary>
        /// A missing key throws inside the indexer and is caught, so both a missing and a null
        /// property read back as an empty string.
        /// </summary>
        private string ReadServicePropertyValue(IDictionary<string, string> serviceProperties, string name){
            try {
                if (serviceProperties[name] != null) {
                    return serviceProperties[name];
                }
                return String.Empty;
            } catch (Exception) {
                return String.Empty;
            }
        }
    }
}
