/*
 * A fixed dialog that shows the command-line help in a read-only, unwrapped monospace box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ImageDiags.UI
{
    /// <summary>
    /// Shows the command line help.
    /// </summary>
    public class FormHelp : Form
    {
        private TextBox textBoxHelp;
        private Button buttonClose;

        public FormHelp()
        {
            InitializeComponent();
            textBoxHelp.Text = Util.HelpMessage;
            // Puts the caret at the start with nothing selected.
            textBoxHelp.Select(0, 0);
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void InitializeComponent()
        {
            this.textBoxHelp = new TextBox();
            this.buttonClose = new Button();
            this.SuspendLayout();
            // 
            // textBoxHelp
            // 
            this.textBoxHelp.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.textBoxHelp.Location = new Point(12, 12);
            this.textBoxHelp.Multiline = true;
            this.textBoxHelp.Name = "textBoxHelp";
            this.textBoxHelp.ReadOnly = true;
            this.textBoxHelp.ScrollBars = ScrollBars.Both;
            this.textBoxHelp.Size = new Size(576, 400);
            this.textBoxHelp.WordWrap = false;
            // 
            // buttonClose
            // 
            this.buttonClose.DialogResult = DialogResult.OK;
            this.buttonClose.Location = new Point(508, 421);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new Size(80, 23);
            this.buttonClose.Text = "Close";
            this.buttonClose.Click += new EventHandler(this.buttonClose_Click);
            // 
            // FormHelp
            // 
            this.AcceptButton = this.buttonClose;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(600, 456);
            this.Controls.Add(this.textBoxHelp);
            this.Controls.Add(this.buttonClose);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormHelp";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "ImageDiags Help";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
