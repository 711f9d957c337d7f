/*
 * Shows a dialog with a text box for each string setting and a check box for each flag, filled
 * from the current settings. Controls are built in the order of the two key arrays, so control i
 * belongs to key i. OK writes every value back into the in-memory settings and closes; Cancel
 * closes without writing.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace ImageDiags.UI
{
    /// <summary>
    /// Edits the settings that can also be given on the command line. OK stores them.
    /// </summary>
    public class FormSettings : Form
    {
        private static readonly string[] stringSettings = { "LOGPATH", "DUMPPATH" };
        private static readonly string[] boolSettings = { "DC", "SKIPUPDATE", "SKIP_CLEANUP", "SKIP_BDE_PROTECTORS", "LEAVERWE" };

        private TextBox[] textBoxes;
        private CheckBox[] checkBoxes;
        private Button buttonOK;
        private Button buttonCancel;

        public FormSettings()
        {
            // Util is called here before OK writes straight to AppSettings, so its static setup of
            // the writable settings store has already run.
            InitializeComponent();
            for (int i = 0; i < stringSettings.Length; i++)
                textBoxes[i].Text = Util.GetStringConfigSetting(stringSettings[i]) ?? string.Empty;
            for (int i = 0; i < boolSettings.Length; i++)
                checkBoxes[i].Checked = Util.GetBoolConfigSetting(boolSettings[i]);
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < stringSettings.Length; i++)
                ConfigurationManager.AppSettings[stringSettings[i]] = textBoxes[i].Text.Trim();
            for (int i = 0; i < boolSettings.Length; i++)
                Util.SetBoolConfigSetting(boolSettings[i], checkBoxes[i].Checked);
            Close();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            int top = 12;
            this.textBoxes = new TextBox[stringSettings.Length];
            for (int i = 0; i < stringSettings.Length; i++)
            {
                Label label = new Label();
                label.Location = new Point(12, top + 3);
                label.Size = new Size(90, 20);
                label.Text = stringSettings[i] + ":";
                this.textBoxes[i] = new TextBox();
                this.textBoxes[i].Location = new Point(108, top);
                this.textBoxes[i].Name = "textBox" + stringSettings[i];
                this.textBoxes[i].Size = new Size(300, 20);
                this.Controls.Add(label);
                this.Controls.Add(this.textBoxes[i]);
                top += 28;
            }
            this.checkBoxes = new CheckBox[boolSettings.Length];
            for (int i = 0; i < boolSettings.Length; i++)
            {
                this.checkBoxes[i] = new CheckBox();
                this.checkBoxes[i].Location = new Point(12, top);
                this.checkBoxes[i].Name = "checkBox" + boolSettings[i];
                this.checkBoxes[i].Size = new Size(396, 22);
                this.checkBoxes[i].Text = boolSettings[i];
                this.Controls.Add(this.checkBoxes[i]);
                top += 24;
            }
            // 
            // buttonOK
            // 
            this.buttonOK = new Button();
            this.buttonOK.Location = new Point(242, top + 8);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(80, 23);
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel = new Button();
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(328, top + 8);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(80, 23);
            this.buttonCancel.Text = "Cancel";
            // 
            // FormSettings
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(420, top + 43);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSettings";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Settings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
