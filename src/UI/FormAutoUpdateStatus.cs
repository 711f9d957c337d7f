/*
 * Once shown, runs the update on a background thread so the window keeps painting; download
 * progress and the final close are passed back to the UI thread through BeginInvoke.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ImageDiags.UI
{
    /// <summary>
    /// Downloads and starts the newer version, showing the download progress. If the update
    /// fails, the form closes and the current version goes on.
    /// </summary>
    public class FormAutoUpdateStatus : Form
    {
        private readonly string[] args;
        private Label labelStatus;
        private System.Windows.Forms.ProgressBar progressBar;

        public FormAutoUpdateStatus(string[] args)
        {
            this.args = args;
            InitializeComponent();
        }

        private void FormAutoUpdateStatus_Shown(object sender, EventArgs e)
        {
            IdrDownloader downloader = new IdrDownloader("", Util.ApplicationPath, "", "");
            // ProgEvent is raised from the download's callbacks rather than the UI thread, hence
            // BeginInvoke; ProgressPercentage runs from 0 to 100, matching the bar's default
            // range.
            downloader.ProgEvent += (s, progress) => BeginInvoke(new Action(() => progressBar.Value = progress.ProgressPercentage));
            Thread worker = new Thread(() =>
            {
                // PerformUpdate only returns when the update failed.
                AutoUpdate.PerformUpdate(args, downloader);
                BeginInvoke(new Action(Close));
            });
            // As a background thread, it does not keep the process alive once the foreground
            // threads end.
            worker.IsBackground = true;
            worker.Start();
        }

        private void InitializeComponent()
        {
            this.labelStatus = new Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // labelStatus
            // 
            this.labelStatus.Location = new Point(12, 12);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new Size(376, 20);
            this.labelStatus.Text = "ImageDiags is updating, please wait...";
            // 
            // progressBar
            // 
            this.progressBar.Location = new Point(12, 40);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(376, 23);
            // 
            // FormAutoUpdateStatus
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(400, 78);
            this.ControlBox = false;
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.progressBar);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "FormAutoUpdateStatus";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "ImageDiags Update";
            this.Shown += new EventHandler(this.FormAutoUpdateStatus_Shown);
            this.ResumeLayout(false);
        }
    }
}
