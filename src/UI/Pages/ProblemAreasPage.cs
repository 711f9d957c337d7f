/*
 * Offers problem areas read from an embedded XML resource as checkable items, shows the selected
 * area's description and tool list, and on leaving turns the checks into tool Enabled flags. The
 * constructor snapshots every tool's Enabled flag, and LoadPage restores that snapshot before
 * rebuilding the list, so each visit starts from the same tool state. UnloadPage then disables
 * every tool, enables the full-collection tool, or enables just the tools of the checked areas. It
 * then clears the list and area collection that LoadPage appends to. The two checkboxes choose
 * whether the Options page follows and whether every tool is switched off on leaving.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using ImageDiags.UI.Controls;
namespace ImageDiags.UI.Pages {
    public class ProblemAreasPage : PageControl   {
        private ImageDiags.UI.Controls.CheckedListBox checkedListBox;
        private System.Windows.Forms.CheckBox checkBoxSpecificOptions;
        private System.Windows.Forms.Label labelDescription;
        private System.Windows.Forms.Label labelTools;
        private CustomListBox customListBoxTools;
        private System.Windows.Forms.TextBox textBoxDescription;
        private System.Windows.Forms.CheckBox checkBoxDefaultOptionsOFF;
        /// <summary>
        /// Areas parsed for the current visit; LoadPage fills this list and UnloadPage empties it.
        /// </summary>
        private System.Collections.Generic.IList<IProblemArea> problemAreas = new System.Collections.Generic.List<IProblemArea> ();
        /// <summary>
        /// Set by the full-collection item's check handler and read only by UnloadPage.
        /// </summary>
        private bool fullCollection = false;
        /// <summary>
        /// Maps each tool key to its Enabled flag as captured once at construction. LoadPage writes
        /// these back, so choices applied by a previous UnloadPage or made on the Options page are
        /// undone when the user returns here.
        /// </summary>
        private System.Collections.Generic.IDictionary<string, bool> toolStates = new System.Collections.Generic.Dictionary<string, bool> ();
        private System.ComponentModel.IContainer components = null;
        public ProblemAreasPage () :
            base ("ProblemAreasPage", "Problem Areas", true)   {
            // This call is required by the Windows Form Designer.
            InitializeComponent ();
            // Setup tool states so we can back out of selections properly
            foreach (System.Collections.Generic.KeyValuePair<string, ITool> keyValuePair in ToolsCollection.Tools) {
                // The snapshot covers the tools present at construction, and LoadPage later
                // indexes Tools by exactly these keys.
                toolStates.Add (keyValuePair.Key, keyValuePair.Value.Enabled);
            }
        }
        public override void Run () {
            // Update page status
            OnPageStatusUpdate (new PageStatusUpdateEventArgs ("Select a problem area to view the description and tools."));
            // Posts the hint first, then lets the base raise PageComplete.
            base.Run ();
        }
        public override void LoadPage ()  {
            // Any failure, such as a missing resource or malformed XML, is caught and logged and
            // leaves the page without items. Areas parsed before the failure stay in problemAreas
            // until UnloadPage clears them, because the list control is only filled after parsing
            // finishes.
            try {
                // Restore tool states
                foreach (System.Collections.Generic.KeyValuePair<string, bool> keyValuePair in toolStates) {
                    // Restoring first means that tools switched off here by the last UnloadPage
                    // get their original state back before new choices are made.
                    ToolsCollection.Tools [keyValuePair.Key].Enabled = keyValuePair.Value;
                }
                // Expected shape: a ProblemAreas root holding ProblemArea elements with Name,
                // Description and Required attributes, and an optional Tools child of Tool
                // elements that carry CommandName.
                XmlDocument xmlDocument = new XmlDocument ();
                // A null resolver keeps the loader from fetching any external DTD or entity that
                // the XML refers to.
                xmlDocument.XmlResolver = null;
                // Reads ImageDiags.UI.ProblemAreas.xml from this assembly's resources and closes
                // the stream as soon as the document is loaded.
                using (System.IO.Stream problemAreasStream = System.Reflection.Assembly.GetExecutingAssembly ().GetManifestResourceStream ("ImageDiags.UI.ProblemAreas.xml"))
                    xmlDocument.Load (problemAreasStream);
                // Get root node
                XmlNode problemAreasNode = xmlDocument.SelectSingleNode ("ProblemAreas");
                if (problemAreasNode == null) {
                    throw new Exception ("ProblemAreas node not found.");
                }
                // Get problem area nodes
                XmlNodeList problemAreaNodes = problemAreasNode.SelectNodes ("ProblemArea");
                // Loop through problem areas
                foreach (XmlNode problemAreaNode in problemAreaNodes) {
                    // Create a new problem area
                    bool required = Util.ConvertBoolString (ReadAttibuteValue (problemAreaNode, "Required"));
                    // Required is passed only to the ProblemArea constructor. Missing attributes
                    // come through as empty strings via ReadAttibuteValue.
                    IProblemArea problemArea = new ProblemArea (required);
                    problemArea.Name = ReadAttibuteValue (problemAreaNode, "Name");
                    problemArea.Description = ReadAttibuteValue (problemAreaNode, "Description");
                    // Add tools to problem area
                    XmlNode toolsNode = problemAreaNode.SelectSingleNode ("Tools");
                    // An area without a Tools element keeps an empty tool list. Checking it
                    // enables no tool, yet it still counts as a selected area in UnloadPage.
                    if (toolsNode != null) {
                        // Get list of tool entries
                        XmlNodeList toolNodes = toolsNode.SelectNodes ("./Tool");
                        // Add tools to problem area
                        foreach (XmlNode toolNode in toolNodes) {
                            string toolCommandName = ReadAttibuteValue (toolNode, "CommandName");
                            ITool tool = null;
                            // Command names that GetTool does not resolve are skipped without
                            // error, so the XML may list tools that ToolsCollection lacks.
                            if (ToolsCollection.GetTool (toolCommandName, out tool))
                                problemArea.Tools.Add (tool);
                        }
                    }
                    // Add problem area to list
                    problemAreas.Add (problemArea);
                }
                // Add problem areas to check listbox
                foreach (IProblemArea problemArea in problemAreas) {
                    // Each item's Tag carries its area object so the handlers can cast it back.
                    CheckedListBoxItem item = checkedListBox.AddItem (problemArea.Name);
                    item.Tag = problemArea;
                }
                // Select first item
                if (checkedListBox.Items.Count > 0)   {
                    // Selection here goes through the item's Selected flag. The guard covers an
                    // empty resource or one that failed to load.
                    checkedListBox.Items [0].Selected = true;
                }
            }
            catch (Exception ex) {
                Log.Write (ex);
            }
        }
        /// <summary>
        /// Returns the attribute's value, or an empty string when the node lacks it, so callers
        /// never receive null.
        /// </summary>
        private string ReadAttibuteValue (XmlNode node, string attributeName)   {
            string retVal = string.Empty;
            XmlAttribute xmlAttribute = node.Attributes [attributeName];
            if (xmlAttribute != null)
                retVal = xmlAttribute.Value;
            return retVal;
        }
        public override void UnloadPage ()  {
            // Three outcomes, in priority order: default options OFF disables every tool;
            // otherwise a checked full-collection item enables that tool; otherwise, if any area
            // is checked, only the union of the checked areas' tools is enabled. If none applies,
            // the tools keep the states LoadPage restored and COLLECTION_TYPE_MSG is not written.
            if (checkBoxDefaultOptionsOFF.Checked) {
                foreach (System.Collections.Generic.KeyValuePair<string, ITool> keyValuePair in ToolsCollection.Tools) {
                    // This box can be checked only while "Select specific options" is checked, and
                    // that checkbox's handler also points NextPage at the Options page.
                    keyValuePair.Value.Enabled = false;
                }
            }
            else {
                // Looks for at least one checked area. The full-collection area counts too, but
                // its branch below is tested first.
                bool problemAreasSelected = false;
                foreach (IProblemArea problemArea in problemAreas) {
                    if (problemArea.Enabled) {
                        problemAreasSelected = true;
                        break;
                    }
                }
                if (fullCollection) {
                    // Only the full-collection tool is forced on here; the other tools keep the
                    // flags restored in LoadPage.
                    ToolsCollection.FullCollectionTool.Enabled = true;
                    System.Configuration.ConfigurationManager.AppSettings ["COLLECTION_TYPE_MSG"] = "Collection Type: Full Collection";
                }
                else {
                    if (problemAreasSelected) {
                        // Example: areas X {T1, T2} and Y {T2, T3} checked and Z unchecked. Every
                        // tool is first switched off, then T1, T2 and T3 are switched on; T2
                        // appearing in both areas just sets the same flag twice.
                        foreach (System.Collections.Generic.KeyValuePair<string, ITool> keyValuePair in ToolsCollection.Tools)
                            keyValuePair.Value.Enabled = false;
                        foreach (IProblemArea problemArea in problemAreas) {
                            if (problemArea.Enabled) {
                                foreach (ITool tool in problemArea.Tools) {
                                    tool.Enabled = true;
                                }
                            }
                        }
                        System.Configuration.ConfigurationManager.AppSettings ["COLLECTION_TYPE_MSG"] = "Collection Type: By Problem Area";
                    }
                }
            }
            // LoadPage appends to both without clearing them. They are emptied here, whichever
            // options were chosen, to avoid duplicates on the next visit.
            checkedListBox.ClearItems ();
            problemAreas.Clear ();
        }
        private void checkedListBox_ItemCheckChanged (object sender, System.EventArgs e)  {
            CheckedListBoxItem item = sender as CheckedListBoxItem;
            // CR #2695 when user click on the disabled item
            if (!item.Enabled)
                return;
            // The Tag set in LoadPage links the item back to its area.
            IProblemArea problemArea = item.Tag as IProblemArea;
            problemArea.Enabled = item.Checked;
            // The full-collection area is matched by Name against the full-collection tool's
            // DisplayName, using an exact, case-sensitive comparison.
            if (problemArea.Name.Equals (ToolsCollection.FullCollectionTool.DisplayName)) {
                fullCollection = problemArea.Enabled;
                // Checking it disables every other item and shows it checked while leaving those
                // areas' Enabled flags alone. Because Enabled is set false before Checked, a
                // re-raised event for that item stops at the guard above. Unchecking re-enables
                // the items and restores each check from its area's own flag.
                foreach (CheckedListBoxItem subItem in checkedListBox.Items) {
                    if (!subItem.Equals (item)) {
                        subItem.Enabled = !item.Checked;
                        //CR #2692 - Make sure other checkboxes reflect correct state
                        if (fullCollection)
                            subItem.Checked = true;
                        else {
                            IProblemArea problemArea2 = subItem.Tag as IProblemArea;
                            subItem.Checked = problemArea2.Enabled;
                        }
                    }
                }
            }
            else {
                // Ordinary areas map directly onto their Enabled flag, which UnloadPage reads.
                problemArea.Enabled = item.Checked;
            }
        }
        private void checkedListBox_ItemSelected (object sender, System.EventArgs e)   {
            // Selection changes in either direction redraw the right-hand panes.
            DisplayItemInfo (sender as CheckedListBoxItem);
        }
        private void DisplayItemInfo (CheckedListBoxItem item)   {
            // The tool list is cleared on every call, so a deselected item leaves it empty along
            // with the description.
            customListBoxTools.ClearItems ();
            if (item.Selected) {
                IProblemArea problemArea = item.Tag as IProblemArea;
                textBoxDescription.Text = problemArea.Description;
                // This comparison ignores case under the current culture. A match shows a single
                // summary line instead of the area's own tools.
                if (problemArea.Name.Equals (ToolsCollection.FullCollectionTool.DisplayName,
                        System.StringComparison.CurrentCultureIgnoreCase)) {
                    customListBoxTools.AddItem ("All tools will be run");
                }
                else {
                    foreach (ITool tool in problemArea.Tools) {
                        customListBoxTools.AddItem (tool.DisplayName);
                    }
                }
            }
            else
                textBoxDescription.Text = string.Empty;
        }
        private void checkBoxSpecificOptions_CheckedChanged(object sender, System.EventArgs e) {
            if (((System.Windows.Forms.CheckBox)sender).Checked) {
                // Chooses the wizard's next page by key from the main form's page table: Options
                // when checked, Progress otherwise.
                NextPage = Program.MainForm.Pages ["Options"];
            }
            else {
                NextPage = Program.MainForm.Pages ["Progress"];
            }
            // Default options OFF is offered only alongside specific options.
            checkBoxDefaultOptionsOFF.Enabled = ((System.Windows.Forms.CheckBox)sender).Checked;
            // Without the Options page, default options OFF would leave no tool to run.
            if (!((System.Windows.Forms.CheckBox)sender).Checked)
                checkBoxDefaultOptionsOFF.Checked = false;
        }
        private void checkBoxDefaultOptionsOFF_CheckedChanged(object sender, System.EventArgs e) {
            // While every tool is to be switched off, problem-area checks have no effect in
            // UnloadPage, so the list is disabled to match.
            checkedListBox.Enabled = !((System.Windows.Forms.CheckBox)sender).Checked;
        }
        protected override void Dispose (bool disposing)   {
            if (disposing && (components != null))   {
                components.Dispose ();
            }
            base.Dispose (disposing);
        }
        /// <summary>
        /// Lays out the area list on the left, the description box and tool list to its right, and
        /// the two checkboxes along the bottom.
        /// </summary>
        private void InitializeComponent ()  {
            this.checkBoxSpecificOptions = new System.Windows.Forms.CheckBox();
            this.labelDescription = new System.Windows.Forms.Label();
            this.labelTools = new System.Windows.Forms.Label();
            this.checkedListBox = new ImageDiags.UI.Controls.CheckedListBox();
            this.customListBoxTools = new ImageDiags.UI.Controls.CustomListBox();
            this.textBoxDescription = new System.Windows.Forms.TextBox();
            this.checkBoxDefaultOptionsOFF = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // checkBoxSpecificOptions
            // 
            this.checkBoxSpecificOptions.AutoSize = true;
            this.checkBoxSpecificOptions.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.875F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,((byte)(0)));
            this.checkBoxSpecificOptions.Location = new System.Drawing.Point(789, 798);
            this.checkBoxSpecificOptions.Margin = new System.Windows.Forms.Padding(5);
            this.checkBoxSpecificOptions.Name = "checkBoxSpecificOptions";
            this.checkBoxSpecificOptions.Size = new System.Drawing.Size(330, 33);
            this.checkBoxSpecificOptions.TabIndex = 6;
            this.checkBoxSpecificOptions.Text = "Select specific options...";
            this.checkBoxSpecificOptions.UseVisualStyleBackColor = true;
            // This handler sets NextPage and controls whether checkBoxDefaultOptionsOFF is
            // enabled.
            this.checkBoxSpecificOptions.CheckedChanged += new System.EventHandler(this.checkBoxSpecificOptions_CheckedChanged);
            // 
            // labelDescription
            // 
            this.labelDescription.AutoSize = true;
            this.labelDescription.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.875F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,((byte)(0)));
            this.labelDescription.Location = new System.Drawing.Point(784, 5);
            this.labelDescription.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new System.Drawing.Size(153, 29);
            this.labelDescription.TabIndex = 7;
            this.labelDescription.Text = "Description:";
            // 
            // labelTools
            // 
            this.labelTools.AutoSize = true;
            this.labelTools.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.875F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,((byte)(0)));
            this.labelTools.Location = new System.Drawing.Point(784, 182);
            this.labelTools.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.labelTools.Name = "labelTools";
            this.labelTools.Size = new System.Drawing.Size(87, 29);
            this.labelTools.TabIndex = 8;
            this.labelTools.Text = "Tools:";
            // 
            // checkedListBox
            // 
            this.checkedListBox.AutoScroll = true;
            this.checkedListBox.BackColor = System.Drawing.SystemColors.Window;
            this.checkedListBox.Location = new System.Drawing.Point(0, 5);
            this.checkedListBox.Margin = new System.Windows.Forms.Padding(5);
            this.checkedListBox.Name = "checkedListBox";
            this.checkedListBox.SelectedItem = null;
            this.checkedListBox.Size = new System.Drawing.Size(723, 836);
            this.checkedListBox.TabIndex = 2;
            this.checkedListBox.ItemSelected += new System.EventHandler(this.checkedListBox_ItemSelected);
            this.checkedListBox.ItemCheckChanged += new System.EventHandler(this.checkedListBox_ItemCheckChanged);
            // 
            // customListBoxTools
            // 
            this.customListBoxTools.AutoScroll = true;
            this.customListBoxTools.BackColor = System.Drawing.SystemColors.Window;
            this.customListBoxTools.ItemHeight = 30;
            this.customListBoxTools.Location = new System.Drawing.Point(812, 232);
            this.customListBoxTools.Margin = new System.Windows.Forms.Padding(5);
            this.customListBoxTools.Name = "customListBoxTools";
            this.customListBoxTools.Size = new System.Drawing.Size(733, 543);
            this.customListBoxTools.TabIndex = 9;
            // 
            // textBoxDescription
            // 
            this.textBoxDescription.BackColor = System.Drawing.SystemColors.Window;
            this.textBoxDescription.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBoxDescription.Location = new System.Drawing.Point(812, 51);
            this.textBoxDescription.Margin = new System.Windows.Forms.Padding(5);
            this.textBoxDescription.Multiline = true;
            this.textBoxDescription.Name = "textBoxDescription";
            this.textBoxDescription.ReadOnly = true;
            this.textBoxDescription.Size = new System.Drawing.Size(733, 107);
            this.textBoxDescription.TabIndex = 10;
            // 
            // checkBoxDefaultOptionsOFF
            // 
            this.checkBoxDefaultOptionsOFF.AutoSize = true;
            // Starts disabled, matching the initially unchecked checkBoxSpecificOptions.
            this.checkBoxDefaultOptionsOFF.Enabled = false;
            this.checkBoxDefaultOptionsOFF.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.875F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point,((byte)(0)));
            this.checkBoxDefaultOptionsOFF.Location = new System.Drawing.Point(1159, 798);
            this.checkBoxDefaultOptionsOFF.Margin = new System.Windows.Forms.Padding(5);
            this.checkBoxDefaultOptionsOFF.Name = "checkBoxDefaultOptionsOFF";
            this.checkBoxDefaultOptionsOFF.Size = new System.Drawing.Size(344, 33);
            this.checkBoxDefaultOptionsOFF.TabIndex = 11;
            this.checkBoxDefaultOptionsOFF.Text = "Turn default options OFF ";
            this.checkBoxDefaultOptionsOFF.UseVisualStyleBackColor = true;
            this.checkBoxDefaultOptionsOFF.CheckedChanged += new System.EventHandler(this.checkBoxDefaultOptionsOFF_CheckedChanged);
            // 
            // ProblemAreasPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(14F, 29F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.checkBoxDefaultOptionsOFF);
            this.Controls.Add(this.textBoxDescription);
            this.Controls.Add(this.customListBoxTools);
            this.Controls.Add(this.labelTools);
            this.Controls.Add(this.labelDescription);
            this.Controls.Add(this.checkBoxSpecificOptions);
            this.Controls.Add(this.checkedListBox);
            this.Name = "ProblemAreasPage";
            this.ResumeLayout(false);
            // Applies the layout that was deferred while the AutoSize controls were being
            // configured.
            this.PerformLayout();

        }      
    }
}
