using System;
using System.IO;
using System.Diagnostics;

namespace ImageDiags
{
    /// <summary>
    /// Command line format parameters
    /// </summary>
    public class WMICFormat
    {
        private readonly String value;

        /// <summary>
        /// Private so that only the static instances below exist. ToString yields the text placed
        /// after /FORMAT:.
        /// </summary>
        private WMICFormat(String value)
        {
            this.value = value;
        }

        public static readonly WMICFormat CSV = new WMICFormat("CSV");
        public static readonly WMICFormat HFORM = new WMICFormat("HFORM");
        public static readonly WMICFormat HTABLE = new WMICFormat("HTABLE");
        public static readonly WMICFormat LIST = new WMICFormat("LIST");
        public static readonly WMICFormat MOF = new WMICFormat("MOF");
        public static readonly WMICFormat RAWXML = new WMICFormat("RAWXML");
        public static readonly WMICFormat TABLE = new WMICFormat("TABLE");
        public static readonly WMICFormat VALUE = new WMICFormat("VALUE");
        public static readonly WMICFormat XML = new WMICFormat("XML");

        public override string ToString()
        {
            return value;
        }
    }

    /// <summary>
    /// Uses the Windows WMIC (wmic.exe) tool to retrieve information.
    /// See the wmic help documentation for more information.
    /// </summary>
    public class WMIC : ToolBase
    {
        /// <summary>
        /// WMI enabled namespace
        /// </summary>
        public string Namespace { get; set; } = @"\\root\CIMV2";
        
        /// <summary>
        /// Win32 class path, pass through to CLI
        /// </summary>
        public string Path { get; set; } = string.Empty;

        /// <summary>
        /// Fields to return, pass through to CLI
        /// </summary>
        public string Fields { get; set; } = " / ALL";

        /// <summary>
        /// Will allow command to be run for WMIC verbs with possible conflicting WMIC objects
        /// </summary>
        public bool UseAlias { get; set; } = false;

        /// <summary>
        /// CLI output
        /// </summary>
        public string Results { get; set; } = string.Empty;

        /// <summary>
        /// Output format
        /// </summary>
        public WMICFormat Format { get; set; } = WMICFormat.TABLE;

        /// <summary>
        /// Creates a new instance
        /// </summary>
        public WMIC()
            :
            base("WMIC", "WMI Console")
        {
            // 30000 ms is 30 s.
            timeout = 30000;            
        }

        public WMIC(int timeout)
            :
            base("WMIC", "WMIC Console", timeout)
        { }

        public override void Run()
        {
            ProcessStartInfo processInfo = new ProcessStartInfo();
            processInfo.FileName = "wmic.exe";
            
            
            // Path "QFE", Fields "/ALL", TABLE and UseAlias true give "QFE GET /ALL
            // /FORMAT:TABLE". Without the alias, the same values give "PATH QFE GET /ALL
            // /FORMAT:TABLE".
            if (!UseAlias)
                processInfo.Arguments = string.Format("PATH {0} GET {1} /FORMAT:{2}", Path, Fields, Format.ToString());
            else
                processInfo.Arguments = string.Format("{0} GET {1} /FORMAT:{2}", Path, Fields, Format.ToString());

            // -- specify the namespace
            if (!Namespace.Equals(string.Empty))
                processInfo.Arguments = string.Format("{0} {1}", string.Format("/NAMESPACE:{0}", Namespace), processInfo.Arguments);

            StringWriter writer = new StringWriter();

            // Redirecting output requires UseShellExecute to be false.
            processInfo.RedirectStandardOutput = true;
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;

            Process process = new Process();
            process.StartInfo = processInfo;
            process.Start();
            // The output is read while wmic runs, so a full pipe never stalls it.
            System.Threading.Tasks.Task<string> output = process.StandardOutput.ReadToEndAsync();

            // On timeout the process is killed and Results keeps its previous value, which is
            // empty for a new instance.
            if (!process.WaitForExit(timeout))
            {
                // Integer division truncates, so a 1500 ms timeout reports 1 second.
                int secs = timeout / 1000;                
                Log.Write("wmic.exe timed out after {0} seconds.",secs);
                process.Kill();
            }
            else
            {
                string line = string.Empty;
                StringReader reader = new StringReader(output.Result);

                // Lines that are empty or whitespace-only are dropped. Output made up only of such
                // lines leaves Results as an empty string.
                do
                {
                    line = reader.ReadLine();
                    
                    // Skip empty lines
                    if (line == null)
                        break;
                    else
                        if (line.Trim().Equals(string.Empty))
                            continue;
                    
                    writer.WriteLine(line);                    
                }
                while (reader.Peek() != -1);

                Results = writer.ToString();
            }
            process.Close();
            
        }
                
    }

    
}
