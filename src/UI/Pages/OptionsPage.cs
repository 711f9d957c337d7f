/*
 * Lists every tool with a nonzero priority as a checkable item and writes each check straight back
 * to that tool's Enabled flag, while showing the selected tool's command name and description.
 * LoadPage fills the list from ToolsCollection and UnloadPage empties it, so each visit rebuilds
 * the items from the tools' current Enabled flags. Checking the full-collection tool's item locks
 * the other items as checked and sets the fullCollection field, which UnloadPage reads to enable
 * that tool and record the collection type. The Settings button opens a modal settings form.
 */
using System;
using System.Windows.Forms;
using ImageDiags.UI.Controls;
namespace ImageDiags.UI.Pages {
    public class OptionsPage : PageControl   {
        private System.Windows.Forms.RichTextBox textBoxDescription;
        private ImageDiags.UI.Controls.CheckedListBox checkedListBox;
        private System.Windows.Forms.Label labelCommand;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.Label labelCommandValue;
        private System.Windows.Forms.Button buttonSettings;
        /// <summary>
        /// Mirrors the check state of the full-collection item. LoadPage does not reset it, so it
        /// carries over between visits until that item is unchecked again.
        /// </summary>
        private bool fullCollection = false;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Gives the page the title "Options" and passes true so that SupportsMovePrevious reports
        /// this page as allowing a move back.
        /// </summary>
        public OptionsPage ():
            base ("OptionsPage", "Options", true)   {
            InitializeComponent ();
        }
        public override void Run ()   {
            // Posts the hint text to status handlers before base.Run raises PageComplete with
            // true. The base marks the page complete only when a PageComplete handler is attached.
            OnPageStatusUpdate (new PageStatusUpdateEventArgs ("Select an option to view the description."));
            base.Run ();
        }
        public override void LoadPage ()  {
            //Iterate through the tools collection
            foreach (System.Collections.Generic.KeyValuePair<string, ITool> keyValuePair in ToolsCollection.Tools) {
                ITool tool = keyValuePair.Value;
                // Tools with Priority 0 get no item, so they never appear here and this page
                // leaves their Enabled flag as it is.
                if (tool.Priority != 0) {
                    CheckedListBoxItem item = new CheckedListBoxItem (tool.DisplayName);
                    // Items start checked exactly when their tool is enabled, and the Tag holds
                    // the ITool so the check and selection handlers can cast it back.
                    item.Checked = tool.Enabled;
                    item.Tag = tool;
                    checkedListBox.AddItem (item);
                }
            }
            //Select the first item in the list
            if (checkedListBox.Items.Count > 0) {
                // Guarded because an empty tool collection yields no item to index.
                checkedListBox.SelectedItem = checkedListBox.Items [0];
            }
        }
        public override void UnloadPage ()   {
            // Both this page and ProblemAreasPage write the COLLECTION_TYPE_MSG key, so whichever
            // page unloads last sets its text; this page writes it on every unload, whichever
            // branch runs. When the flag is false the full-collection tool is not touched here,
            // because the check handler has already applied any change to it.
            if (fullCollection) {
                ToolsCollection.FullCollectionTool.Enabled = true;
                System.Configuration.ConfigurationManager.AppSettings ["COLLECTION_TYPE_MSG"] = "Collection Type: Full Collection";
            }
            else {
                System.Configuration.ConfigurationManager.AppSettings ["COLLECTION_TYPE_MSG"] = "Collection Type: Specific Options";
            }
            // Pairs with LoadPage, which appends without clearing; without this every tool would
            // be listed twice on the next visit.
            checkedListBox.ClearItems ();
        }
        private void checkedListBox_ItemCheckChanged (object sender, System.EventArgs e)   {
            CheckedListBoxItem item = sender as CheckedListBoxItem;
            //Part of #2695 code change, control exception error if user check dsiabled item
            if (!item.Enabled)
                return;
            ITool tool = item.Tag as ITool;
            // The full-collection item is recognized by CommandName, not by position. Example with
            // items F (full), B (tool enabled) and C (tool disabled): checking F disables B and C
            // and shows both checked, yet their tools stay true and false; unchecking F re-enables
            // them and restores B checked and C unchecked from those same flags.
            if (tool.CommandName.Equals (ToolsCollection.FullCollectionTool.CommandName)) {
                tool.Enabled = item.Checked;
                fullCollection = item.Checked;
                foreach (CheckedListBoxItem subItem in checkedListBox.Items) {
                    if (!subItem.Equals (item)) {
                        // Enabled is set before Checked. If setting Checked raises this handler
                        // for subItem while F is checked, the disabled-item guard above then
                        // returns, so that tool's own flag is kept.
                        subItem.Enabled = !item.Checked;
                        if (fullCollection)
                            subItem.Checked = true;
                        else {
                            // Restores the check from the tool itself, which was left unchanged
                            // while the full collection was on.
                            ITool t = subItem.Tag as ITool;
                            subItem.Checked = t.Enabled;
                        }
                    }
                }
            }
            else {
                // Ordinary items map one to one onto their tool's Enabled flag.
                tool.Enabled = item.Checked;
            }
        }
        private void checkedListBox_ItemSelected (object sender, System.EventArgs e)   {
            CheckedListBoxItem item = sender as CheckedListBoxItem;
            // The description is blanked first; DisplayItemInfo then fills both panes, or leaves
            // them empty when the item was deselected.
            textBoxDescription.Text = string.Empty;
            DisplayItemInfo (sender as CheckedListBoxItem);
        }
        /// <summary>
        /// Handles both directions of a selection change: a selected item shows its tool's command
        /// name and description, and a deselected one blanks both.
        /// </summary>
        private void DisplayItemInfo (CheckedListBoxItem item) {
            if (item.Selected) {
                ITool tool = item.Tag as ITool;
                labelCommandValue.Text = tool.CommandName;
                textBoxDescription.Text = tool.Description;
            }
            else {
                labelCommandValue.Text = string.Empty;
                textBoxDescription.Text = string.Empty;
            }
        }
        private void buttonSettings_Click (object sender, System.EventArgs e)   {
            // ShowDialog blocks until the settings form closes. The using block then disposes it,
            // because a form shown modally is not disposed when it is closed.
            using (FormSettings formSettings = new FormSettings ())
                formSettings.ShowDialog ();
        }
        protected override void Dispose (bool disposing)   {
            // Releases the designer container, when there is one, before the base control's own
            // cleanup.
            if (disposing && (components != null))   {
                components.Dispose ();
            }
            base.Dispose (disposing);
        }
        /// <summary>
        /// Builds the child controls: the tool list along the left edge, the command and
        /// description labels and a read-only description box to its right, and the Settings button
        /// at the bottom right.
        /// </summary>
        private void InitializeComponent ()  {
            this.textBoxDescription = new System.Windows.Forms.RichTextBox();
            this.checkedListBox = new ImageDiags.UI.Controls.CheckedListBox();
            this.labelCommand = new System.Windows.Forms.Label();
            this.labelDescription = new System.Windows.Forms.Label();
            this.labelCommandValue = new System.Windows.Forms.Label();
            this.buttonSettings = new System.Windows.Forms.Button();
            // Layout is suspended while properties are set and resumed at the end without forcing
            // an immediate layout pass.
            this.SuspendLayout();
            // 
            // textBoxDescription
            // 
            this.textBoxDescription.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxDescription.BackColor = System.Drawing.Color.White;
            this.textBoxDescription.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxDescription.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBoxDescription.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))),((int)(((byte)(44)))),((int)(((byte)(45)))));
            this.textBoxDescription.Location = new System.Drawing.Point(343, 69);
            this.textBoxDescription.Margin = new System.Windows.Forms.Padding(0);
            this.textBoxDescription.Name = "textBoxDescription";
            this.textBoxDescription.ReadOnly = true;
            this.textBoxDescription.Size = new System.Drawing.Size(309, 266);
            this.textBoxDescription.TabIndex = 4;
            // Keeps tab focus from landing in the read-only description box.
            this.textBoxDescription.TabStop = false;
            this.textBoxDescription.Text = "";
            // 
            // checkedListBox
            // 
            this.checkedListBox.AutoScroll = true;
            this.checkedListBox.BackColor = System.Drawing.SystemColors.Window;
            this.checkedListBox.Location = new System.Drawing.Point(0, 0);
            this.checkedListBox.Margin = new System.Windows.Forms.Padding(2);
            this.checkedListBox.Name = "checkedListBox";
            this.checkedListBox.SelectedItem = null;
            this.checkedListBox.Size = new System.Drawing.Size(310, 377);
            this.checkedListBox.TabIndex = 6;
            // The check event is this page's only path from user clicks to tool Enabled flags; the
            // selection event only refreshes the right-hand panes.
            this.checkedListBox.ItemSelected += new System.EventHandler(this.checkedListBox_ItemSelected);
            this.checkedListBox.ItemCheckChanged += new System.EventHandler(this.checkedListBox_ItemCheckChanged);
            // 
            // labelCommand
            // 
            this.labelCommand.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.875F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,((byte)(0)));
            this.labelCommand.Location = new System.Drawing.Point(340, 12);
            this.labelCommand.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.labelCommand.Name = "labelCommand";
            this.labelCommand.Size = new System.Drawing.Size(81, 20);
            this.labelCommand.TabIndex = 7;
            this.labelCommand.Text = "Command:";
            this.labelCommand.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelDescription
            // 
            this.labelDescription.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.875F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,((byte)(0)));
            this.labelDescription.Location = new System.Drawing.Point(340, 42);
            this.labelDescription.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new System.Drawing.Size(81, 20);
            this.labelDescription.TabIndex = 8;
            this.labelDescription.Text = "Description:";
            this.labelDescription.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // labelCommandValue
            // 
            this.labelCommandValue.Location = new System.Drawing.Point(424, 12);
            this.labelCommandValue.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.labelCommandValue.Name = "labelCommandValue";
            this.labelCommandValue.Size = new System.Drawing.Size(227, 20);
            this.labelCommandValue.TabIndex = 9;
            this.labelCommandValue.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // buttonSettings
            // 
            this.buttonSettings.BackColor = System.Drawing.SystemColors.Control;
            this.buttonSettings.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonSettings.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F);
            this.buttonSettings.ForeColor = System.Drawing.SystemColors.ControlText;
            this.buttonSettings.Location = new System.Drawing.Point(586, 349);
            this.buttonSettings.Margin = new System.Windows.Forms.Padding(4, 3, 4, 3);
            this.buttonSettings.Name = "buttonSettings";
            this.buttonSettings.Size = new System.Drawing.Size(76, 28);
            this.buttonSettings.TabIndex = 20;
            this.buttonSettings.Text = "&Settings...";
            this.buttonSettings.UseVisualStyleBackColor = false;
            // Click opens the settings dialog.
            this.buttonSettings.Click += new System.EventHandler(this.buttonSettings_Click);
            // 
            // OptionsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.buttonSettings);
            this.Controls.Add(this.labelCommandValue);
            this.Controls.Add(this.labelDescription);
            this.Controls.Add(this.textBoxDescription);
            this.Controls.Add(this.labelCommand);
            this.Controls.Add(this.checkedListBox);
            this.Name = "OptionsPage";
            this.ResumeLayout(false);

        }  
    }
}
