/*
 * Keeps one eagerly built registry of diagnostic tools, keyed by command name, and runs them in a
 * single pass. The static members forward to that one instance, so callers set Priority and the
 * tools' Enabled flags before calling RunTools, and afterwards read ToolsRun or call Cleanup.
 * RunTools filters each tool by its Enabled flag or the ALL full-collection switch and by
 * priority. It raises begin and complete events and logs timing and archive growth for each tool.
 * It ends by writing a benchmark file into the archive and building the HTML report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Configuration;
using ImageDiags.Tools;

namespace ImageDiags
{
    /// <summary>
    /// This class defines the specific tools/commands to run.
    /// </summary>
    public sealed class ToolsCollection
    {
        /// <summary>
        /// Created by the static initializer the first time the class is used, so the constructor
        /// has registered every tool before any static member returns.
        /// </summary>
        private static readonly ToolsCollection instance= new ToolsCollection();

        /// <summary>
        /// Instance field initializers run before this body, so tools already exists here. Two
        /// tools sharing a command name would make Dictionary.Add throw, and the type could not be
        /// initialized.
        /// </summary>
        private ToolsCollection()
        {
            Add(new SystemSummary());
            Add(new OSSummary());                               
            Add(new FullCollectionTool());
            Add(new HPIA());
            Add(new SDM());
            Add(new SoftpaqAnalysis());
            Add(new ApplicationInfo());            
            Add(new Device());
            Add(new CPUInfo());
            Add(new Memory());
            Add(new IntelOptane());
            Add(new Image());
            Add(new Browser());
            Add(new MER());
            Add(new MSInfo32());
            Add(new Services());            
            Add(new CommandLineDebugger());
            Add(new EventLogParser());            
            Add(new MSPowershell());
            Add(new QFE());            
            Add(new Sound());
            Add(new Disk());            
            Add(new SFC());
            Add(new WinSat());            
            Add(new Display());
            Add(new Network());
            Add(new IAMT());
            Add(new RWE());
            Add(new SureStart());
            Add(new Dock());
            Add(new Slice());
            Add(new SMBIOS());
            Add(new Security());
            Add(new Power());
            Add(new Fan());
            Add(new ROIScan());
            Add(new BCU());            
            Add(new EngineeringReportsCollector());
        }
                       
        #region Class methods

        public static ToolsCollection Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Retrieves all the tools
        /// </summary>
        public static IDictionary<string,ITool> Tools
        {
            get
            {                
                // Returns the registry itself, so callers see, and can change, the same dictionary
                // that RunTools iterates.
                return Instance.Tools_Instance;
            }
        }

        /// <summary>
        /// Retrieves a tool by its command name
        /// </summary>
        public static bool GetTool(string commandName, out ITool tool)
        {
            return Instance.GetTool_Instance(commandName, out tool);
        }

        /// <summary>
        /// Returns null when no tool has that command name, because TryGetValue sets the out value
        /// to its default on a miss.
        /// </summary>
        public static ITool GetTool(string commandName)
        {
            ITool tool = null;
            GetTool(commandName, out tool);
            return tool;
        }

        /// <summary>
        /// Gets/Sets the collection tool priority
        /// </summary>
        public static ToolPriority Priority
        {
            get
            {
                return Instance.Priority_Instance;
            }
            // Changes the threshold used by later RunTools and EnabledToolCount calls; a tool
            // whose Priority is greater than this value is skipped.
            set
            {
                Instance.Priority_Instance = value;
            }
        }

        /// <summary>
        /// Runs the enabled tools
        /// </summary>
        public static void RunTools()
        {
            Instance.RunTools_Instance();            
        }

        /// <summary>
        /// List of tools run
        /// </summary>
        public static IList<ITool> ToolsRun
        {
            get
            {
                return Instance.ToolsRun_Instance;
            }
        }

        public static void Cleanup()
        {
            Instance.Cleanup_Instance();
        }

        /// <summary>
        /// If the full collection is enabled user wants to run all the tools
        /// </summary>
        public static bool FullCollection
        {
            get
            {
                // Reads the Enabled flag of the ALL entry registered in the constructor, so
                // turning that entry on makes disabled tools eligible in RunTools.
                return FullCollectionTool.Enabled;
            }
        }

        public static ITool FullCollectionTool
        {
            get
            {
                return GetTool("ALL");
            }
        }

        public static int EnabledToolCount
        {
            get
            {
                return Instance.EnabledToolCount_Instance;
            }
        }

        #endregion

        #region Instance methods

        /// <summary>
        /// Adds a new tool to the list
        /// </summary>
        /// <param name="tool"></param>
        private void Add(ITool tool)
        {           
            // The key is the tool's own CommandName, and the default string comparer makes lookups
            // exact and case-sensitive.
            tools.Add(tool.CommandName, tool);
        }

        private IDictionary<string,ITool> Tools_Instance
        {
            get
            {
                return tools;
            }
        }

        public bool GetTool_Instance(string commandName, out ITool tool)
        {            
            if (!tools.TryGetValue(commandName, out tool))
                return false;
            return true;
        }

        private ToolPriority Priority_Instance
        {
            get
            {
                return toolPriority;
            }
            set
            {
                toolPriority = value;
            }
        }

        private void RunTools_Instance()
        {
            int index= 0;
            // Counted once before the loop and used as the total in the step progress display.
            int totalProgress= EnabledToolCount_Instance;
            DateTime beginTime=DateTime.Now;
            // Cleared so that ToolsRun describes only this pass when RunTools is called again.
            toolsRun.Clear();

            // NOTE: display "customized Solution message if setting is present
            if (ConfigurationManager.AppSettings["COLLECTION_TYPE_MSG"] != null)
            {
                Log.Write(ConfigurationManager.AppSettings["COLLECTION_TYPE_MSG"]);                
            }

            // Collects the estimated time, the measured time and the disk growth of each tool that
            // runs; it is written to ToolBenchmarks.txt after the loop.
            StringWriter benchMarkWriter = new StringWriter();
                                    
            foreach(KeyValuePair<string,ITool> tool in tools)
            {
                ITool runner = tool.Value;

                // Each tool runs inside its own try, so an exception marks only that tool as
                // failed and the loop moves on.
                try
                {
                    // -- Exit if user doesn't want to run all the tools and the
                    // tool is not enabled
                    if (!tool.Value.Enabled && !FullCollection)
                    {
                        continue;
                    }

                    // Compares the enum values, so a tool ranked above the selected threshold is
                    // skipped.
                    if (tool.Value.Priority > toolPriority)
                    {
                        continue;
                    }

                    // The ALL entry only carries the full-collection switch and has nothing to
                    // run.
                    if (runner.CommandName.Equals("ALL"))
                    {
                        continue;
                    }

                    // index counts tools that completed a run, so the first step shown is 1 of the
                    // total.
                    Util.DisplayStepProgress(index + 1, totalProgress);

                    if (ToolsCollection.ToolBeginEvent != null)
                    {
                        ToolBeginEvent(this, new ToolsCollectionEventArgs() { Index = index, Tool = runner });
                    }

                    Log.WriteNotify("[{0}]", runner.DisplayName);

                    // A machine-specific tool is announced but not run unless the matching boolean
                    // config setting is true. Listeners still receive a complete event, and index
                    // stays unchanged.
                    if (runner.IsHPSpecific && !Util.GetBoolConfigSetting("IS_HP_COMPUTER"))
                    {
                        Log.WriteNotify("Skipped {0} because it is IXVEVO-specific.\n", runner.DisplayName);

                        if (ToolsCollection.ToolCompleteEvent != null)
                        {
                            ToolCompleteEvent(this, new ToolsCollectionEventArgs() { Index = index, Tool = runner });
                        }

                        continue;
                    }

                    benchMarkWriter.WriteLine(string.Format("{0} estimated time required: {1}s", runner.DisplayName, runner.EstimatedTimeRequired));

                    DateTime startTime= DateTime.Now;

                    // The snapshot is taken before extraction and the run, so archive growth
                    // during either one counts toward this tool.
                    ulong beginDiskSpace = Archive.UncompressedDiskSpace;

                    // Set up for running tool
                    runner.ExtractFiles();

                    // Track tools run
                    toolsRun.Add(runner);

                    // Run the tool
                    runner.Run();

                    // Check and report on error code - just report, don't raise exception
                    if (runner.ExitCode != 0)
                        Log.WriteNotify("{0} failed. error:{1}, message:{2}", runner.DisplayName, runner.ExitCode, runner.ErrorMessage);

                    // Elapsed seconds use the "0.##" format, so 12.3456 prints as 12.35. The
                    // benchmark line reads the clock again, so its value can differ slightly.
                    Log.WriteNotify("{0} time required: {1}s", runner.DisplayName, DateTime.Now.Subtract(startTime).TotalSeconds.ToString("0.##"));
                    benchMarkWriter.WriteLine("{0} time required: {1}s", runner.DisplayName, DateTime.Now.Subtract(startTime).TotalSeconds.ToString("0.##"));

                    // For example, 10,000 bytes before and 14,096 after gives 4,096. A tool that
                    // adds nothing produces no disk-space line.
                    ulong finalDiskSpace = Archive.UncompressedDiskSpace - beginDiskSpace;

                    if (finalDiskSpace != 0)
                    {
                        // The "0,0" format inserts the current culture's group separator, so 4096
                        // prints as 4,096 in English cultures.
                        benchMarkWriter.WriteLine("{0} disk space required: {1} bytes", runner.DisplayName, finalDiskSpace.ToString("0,0"));
                        Log.WriteNotify("{0} disk space required: {1} bytes", runner.DisplayName, finalDiskSpace.ToString("0,0"));
                    }
                                        
                    Log.WriteNotify();

                    if (ToolsCollection.ToolCompleteEvent != null)
                    {
                        ToolCompleteEvent(this, new ToolsCollectionEventArgs() { Index = index, Tool = runner });
                    }

                    // Advances only after a completed run; skipped and failed tools leave the
                    // count as it is.
                    index++;
                }                
                catch (Exception ex)
                {
                    // A tool that throws after being added to toolsRun appears in the summary with
                    // exit 1; a throw from ExtractFiles keeps it out of the summary.
                    Log.WriteNotify(ex);
                    // Set the error code and error message
                    runner.ExitCode= 1;
                    runner.ErrorMessage = ex.Message;
                }
            }

            // The summary covers only the tools that reached toolsRun, in the order they started.
            Log.Write("Tools completed:");

            // Record the completed tools
            foreach(ITool runner in toolsRun)
            {
                if (runner.ExitCode != 0)
                    Log.Write(string.Format("{0}\t\texit:{1}", runner.DisplayName, runner.ExitCode));
                else
                    Log.Write(runner.DisplayName);
            }

            Log.Write();

            // Total time is measured from beginTime in minutes, so 90 seconds prints as 1.5.
            benchMarkWriter.WriteLine("Tools time required: {0}m", DateTime.Now.Subtract(beginTime).TotalMinutes.ToString("0.##"));
            Log.WriteNotify("Tools time required: {0}m", DateTime.Now.Subtract(beginTime).TotalMinutes.ToString("0.##"));

            
            // Store the benchMarks            
            File.WriteAllText(Path.Combine(Util.ToolPath, "ToolBenchmarks.txt"), benchMarkWriter.ToString());
            
            benchMarkWriter.Close();

            // Adds the benchmark file written just above to the archive under DevLogs, so the
            // write must come first.
            Archive.AddFile(Path.Combine(Util.ToolPath,"ToolBenchmarks.txt"),"DevLogs");

            // Build the HTML report
            HTMLReport.BuildHTMLReport(Path.GetFileNameWithoutExtension(FileLocations.LogFilePath));            
        }

        private IList<ITool> ToolsRun_Instance
        {
            get
            {
                return toolsRun;
            }
        }

        /// <summary>
        /// Calls Cleanup on every registered tool, not only on those in toolsRun. Each exception is
        /// swallowed so one tool's failure cannot stop the rest.
        /// </summary>
        private void Cleanup_Instance()
        {
            foreach (KeyValuePair<string,ITool> tool in tools)
            {
                try
                {
                    tool.Value.Cleanup();
                }
                catch { }
            }
        }

        private int EnabledToolCount_Instance
        {
            get
            {
                int totalProgress= 0;

                // At ErrorOnly or above, the count uses the RunTools filters: enabled or full
                // collection, priority within the threshold, and not ALL. Below ErrorOnly, every
                // tool with a priority under ErrorOnly is counted, whatever its Enabled flag.
                if (toolPriority >= ToolPriority.ErrorOnly)
                {
                    foreach (KeyValuePair<string,ITool> tool in tools)
                    {
                        if ((tool.Value.Enabled || FullCollection) && tool.Value.Priority <= toolPriority && !tool.Value.CommandName.Equals("ALL"))
                            totalProgress++;
                    }
                }
                else
                {
                    foreach (KeyValuePair<string,ITool> tool in tools)
                    {
                        if (tool.Value.Priority < ToolPriority.ErrorOnly)
                            totalProgress++;
                    }
                }
                
                return totalProgress;
            }
        }

        /// <summary>
        /// Static, so subscribers stay attached across runs. It is raised once a tool passes the
        /// filters, before the machine-specific check.
        /// </summary>
        public  static    EventHandler<ToolsCollectionEventArgs> ToolBeginEvent;

        /// <summary>
        /// Raised after a tool runs or is skipped by the machine-specific check, but not when the
        /// tool throws.
        /// </summary>
        public static EventHandler<ToolsCollectionEventArgs> ToolCompleteEvent;

        #endregion

        IDictionary<string, ITool> tools= new Dictionary<string, ITool>();

        /// <summary>
        /// Stays NotSpecified until Priority is set; RunTools compares each tool's priority against
        /// it.
        /// </summary>
        ToolPriority toolPriority= ToolPriority.NotSpecified;

        /// <summary>
        /// Filled in start order during RunTools and read through ToolsRun afterwards.
        /// </summary>
        IList<ITool> toolsRun= new List<ITool>();        
    }

    /// <summary>
    /// These can be handed to listeners when a tool is run.
    /// </summary>
    public class ToolsCollectionEventArgs : EventArgs
    {
        public ITool Tool { get; set; }

        /// <summary>
        /// Index currently running
        /// </summary>
        public int Index { get; set; }
    }

    /// <summary>
    /// This dummy tool is used to specify if Full Collection is to be run.
    /// </summary>
    internal class FullCollectionTool : ToolBase
    {
        /// <summary>
        /// Registered as ALL. RunTools never runs it, and its Enabled flag is what FullCollection
        /// reads.
        /// </summary>
        public FullCollectionTool()
            :
            base("ALL", "Full collection", "Will run all tools if you are unsure which one to pick.")
        { }
    }
}
