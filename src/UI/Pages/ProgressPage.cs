/*
 * Runs every tool on a background worker while showing which tools are done, their log output and
 * two progress bars. LoadPage must come before Run, since tool events find their row through the
 * list filled there. Run hooks the log and tool events and starts the worker. The tool begin and
 * complete handlers use Invoke to update the list and bars, and a timer fills the task bar from
 * elapsed time against the tool's estimate. When the worker ends, the handlers are unhooked and
 * the page reports completion whether or not the work failed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using ImageDiags.UI.Controls;

namespace ImageDiags.UI.Pages
{
    public partial class ProgressPage : PageControl
    {
        /// <summary>
        /// Estimated duration of the running tool, compared with elapsed seconds in the timer.
        /// </summary>
        private double toolTimeRequired = 1.0;
        private DateTime toolStartTime = DateTime.MinValue;

        public ProgressPage()
            : base("ProgressPage", "Progress")
        {
            InitializeComponent();
            this.autoAdvance = true;
        }

        public override void LoadPage()
        {
            // Each completed tool moves the overall bar one step toward this count.
            this.overallProgressBar.Max = ToolsCollection.EnabledToolCount;

            foreach (KeyValuePair<string, ITool> toolEntry in ToolsCollection.Tools)
            {
                ITool tool = toolEntry.Value;
                CheckedListBoxItem cblItem = new CheckedListBoxItem(tool.DisplayName);
                // Read-only rows ignore clicks and stay silent when the page checks them.
                // CanSelect false leaves selection to OnToolBegin.
                cblItem.ReadOnly = true;
                cblItem.CanSelect = false;
                // Tag carries the tool so GetCheckedListBoxItemByTool can find this row later.
                cblItem.Tag = tool;
                // A row is added only if three conditions hold: the tool is enabled or the full
                // collection is on, its priority is within the collection's, and it is not the
                // full-collection tool itself, matched by command name.
                if (tool.Enabled || ToolsCollection.FullCollection)
                {
                    if (toolEntry.Value.Priority <= ToolsCollection.Priority)
                    {
                        if (!tool.CommandName.Equals(ToolsCollection.FullCollectionTool.CommandName))
                            this.checkedListBox.AddItem(cblItem);
                    }
                }
            }
        }

        public override void Run()
        {
            this.OnPageStatusUpdate(new PageStatusUpdateEventArgs("Please wait..."));
            

            // Hook up event-specific text controller
            Log.WriteEvent += progressOutputTextControl.OnWriteLine;

            // Subscribe to tool progress messages
            ToolsCollection.ToolBeginEvent += this.OnToolBegin;
            ToolsCollection.ToolCompleteEvent += this.OnToolComplete;

            // The subscriptions above are made before the worker starts, so events from the first
            // tool reach this page.
            this.backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Resets the task bar, starts timing this tool, selects its row and scrolls it into view.
        /// A tool with no row only updates the bars and status.
        /// </summary>
        public void OnToolBegin(object sender, ToolsCollectionEventArgs args)
        {
            this.Invoke(new Action(() =>
            {
                this.toolProgressBar.Value = 0;
                this.toolTimeRequired = args.Tool.EstimatedTimeRequired;
                this.toolStartTime = DateTime.Now;
                this.timerToolProgress.Start();
                CheckedListBoxItem cblItem = GetCheckedListBoxItemByTool(args.Tool);
                if (cblItem != null)
                {
                    this.checkedListBox.SelectedItem = cblItem;
                    this.checkedListBox.AutoScrollPosition = cblItem.Location;
                }
                this.OnPageStatusUpdate(new PageStatusUpdateEventArgs(
                String.Format("Running {0}. Please wait...", args.Tool.DisplayName)));
            }));
        }

        public void OnToolComplete(object sender, ToolsCollectionEventArgs args)
        {
            this.Invoke(new Action(() =>
            {
                // Index is zero-based, so finishing the tool at index 2 shows 3 on the overall
                // bar.
                this.overallProgressBar.Value = args.Index + 1;
                this.toolProgressBar.Value = 100;
                this.timerToolProgress.Stop();
                CheckedListBoxItem cblItem = GetCheckedListBoxItemByTool(args.Tool);
                if (cblItem != null)
                {
                    // The row is read-only, so this check does not raise the list's
                    // ItemCheckChanged.
                    cblItem.Checked = true;
                    cblItem.Selected = false;
                }
            }));
        }

        /// <summary>
        /// The tools run on the worker thread, and archiving the log and cleanup are then sent to
        /// the UI thread through Invoke. ReportProgress passes only a status string for
        /// ProgressChanged to show; the percentage is always 0.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            ToolsCollection.RunTools();
            worker.ReportProgress(0, "Saving files. Please wait...");
            this.Invoke(new Action(() =>
            {
                Archive.AddFile(FileLocations.LogFilePath); // last output so far should be failures, etc.
                Archive.Save();
                ToolsCollection.Cleanup();
            }));
            worker.ReportProgress(0, "Save files complete!");
        }

        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState must be non-null; DoWork always passes a string.
            this.OnPageStatusUpdate(new PageStatusUpdateEventArgs(e.UserState.ToString()));
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failure on the worker is logged and shown; the page still completes so the
            // user can go on.
            if (e.Error != null)
                Log.Write(e.Error);
            this.OnPageStatusUpdate(new PageStatusUpdateEventArgs(e.Error == null ? "Execution complete!" : "Execution failed: " + e.Error.Message));
            OnPageComplete(new PageCompleteEventArgs(true));
            // Unhooked here so later log writes and tool events no longer reach this page.
            Log.WriteEvent -= progressOutputTextControl.OnWriteLine;
            ToolsCollection.ToolBeginEvent -= this.OnToolBegin;
            ToolsCollection.ToolCompleteEvent -= this.OnToolComplete;
            // Fills the overall bar whatever count the tools reached.
            this.overallProgressBar.Value = this.overallProgressBar.Max;
        }

        private CheckedListBoxItem GetCheckedListBoxItemByTool(ITool tool)
        {
            CheckedListBoxItem result = null;
            foreach (CheckedListBoxItem item in checkedListBox.Items)
            {
                if (item.Tag != null)
                {
                    ITool t = item.Tag as ITool;
                    // Interface references compare by reference, so only the same tool instance
                    // matches. A tool with no row gives null.
                    if (t == tool)
                    {
                        result = item;
                        break;
                    }
                }
            }
            return result;
        }

        private void timerToolProgress_Tick(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;
            TimeSpan elapsed = now.Subtract(toolStartTime);
            double totalSeconds = elapsed.TotalSeconds;
            // Reduces to elapsed over estimate times 100: a 20-second estimate after 5 seconds
            // gives (1 - 15/20) * 100 = 25. Past the estimate the value exceeds 100, and the bar
            // clamps it to its Max of 100.
            double percent = (1.0 - (toolTimeRequired - totalSeconds) / toolTimeRequired) * 100.0;
            this.toolProgressBar.Value = Convert.ToInt32(percent);
        }
    }
}
