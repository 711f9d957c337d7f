namespace ImageDiags.UI.Pages {
    partial class ProgressPage {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private ImageDiags.UI.Controls.CustomProgressBar overallProgressBar;
        private ImageDiags.UI.Controls.CheckedListBox checkedListBox;
        private ImageDiags.UI.Controls.ProgressOutputTextControl progressOutputTextControl;
        private System.ComponentModel.BackgroundWorker backgroundWorker;
        private System.Windows.Forms.Label labelOverallProgress;
        private System.Windows.Forms.Label labelToolProgress;
        private ImageDiags.UI.Controls.CustomProgressBar toolProgressBar;
        private System.Windows.Forms.Timer timerToolProgress;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.overallProgressBar = new ImageDiags.UI.Controls.CustomProgressBar();
            this.checkedListBox = new ImageDiags.UI.Controls.CheckedListBox();
            this.progressOutputTextControl = new ImageDiags.UI.Controls.ProgressOutputTextControl();
            this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.labelOverallProgress = new System.Windows.Forms.Label();
            this.labelToolProgress = new System.Windows.Forms.Label();
            this.toolProgressBar = new ImageDiags.UI.Controls.CustomProgressBar();
            this.timerToolProgress = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // overallProgressBar
            // 
            this.overallProgressBar.BackColor = System.Drawing.SystemColors.Window;
            this.overallProgressBar.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.overallProgressBar.Location = new System.Drawing.Point(298, 804);
            this.overallProgressBar.Margin = new System.Windows.Forms.Padding(0);
            this.overallProgressBar.Max = 0;
            this.overallProgressBar.Name = "overallProgressBar";
            this.overallProgressBar.Size = new System.Drawing.Size(1229, 34);
            this.overallProgressBar.TabIndex = 0;
            this.overallProgressBar.Value = 0;
            // 
            // checkedListBox
            // 
            this.checkedListBox.AutoScroll = true;
            this.checkedListBox.BackColor = System.Drawing.SystemColors.Window;
            this.checkedListBox.Location = new System.Drawing.Point(17, 0);
            this.checkedListBox.Margin = new System.Windows.Forms.Padding(0);
            this.checkedListBox.Name = "checkedListBox";
            this.checkedListBox.SelectedItem = null;
            this.checkedListBox.Size = new System.Drawing.Size(555, 735);
            this.checkedListBox.TabIndex = 1;
            // 
            // progressOutputTextControl
            // 
            this.progressOutputTextControl.BackColor = System.Drawing.SystemColors.Window;
            this.progressOutputTextControl.Font = new System.Drawing.Font("Consolas", 7.875F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.progressOutputTextControl.LineHeight = 26;
            this.progressOutputTextControl.Location = new System.Drawing.Point(576, 0);
            this.progressOutputTextControl.Name = "progressOutputTextControl";
            this.progressOutputTextControl.Size = new System.Drawing.Size(938, 735);
            this.progressOutputTextControl.TabIndex = 2;
            // 
            // backgroundWorker
            // 
            this.backgroundWorker.WorkerReportsProgress = true;
            this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_DoWork);
            this.backgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker_ProgressChanged);
            this.backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker_RunWorkerCompleted);
            // 
            // labelOverallProgress
            // 
            this.labelOverallProgress.Location = new System.Drawing.Point(12, 804);
            this.labelOverallProgress.Name = "labelOverallProgress";
            this.labelOverallProgress.Size = new System.Drawing.Size(283, 34);
            this.labelOverallProgress.TabIndex = 3;
            this.labelOverallProgress.Text = "Overall progress:";
            this.labelOverallProgress.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // labelToolProgress
            // 
            this.labelToolProgress.Location = new System.Drawing.Point(12, 755);
            this.labelToolProgress.Name = "labelToolProgress";
            this.labelToolProgress.Size = new System.Drawing.Size(283, 34);
            this.labelToolProgress.TabIndex = 4;
            this.labelToolProgress.Text = "Task progress:";
            this.labelToolProgress.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // toolProgressBar
            // 
            this.toolProgressBar.BackColor = System.Drawing.SystemColors.Window;
            this.toolProgressBar.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.toolProgressBar.Location = new System.Drawing.Point(298, 755);
            this.toolProgressBar.Margin = new System.Windows.Forms.Padding(0);
            this.toolProgressBar.Max = 100;
            this.toolProgressBar.Name = "toolProgressBar";
            this.toolProgressBar.Size = new System.Drawing.Size(1229, 34);
            this.toolProgressBar.TabIndex = 5;
            this.toolProgressBar.Value = 0;
            // 
            // timerToolProgress
            // 
            this.timerToolProgress.Interval = 500;
            this.timerToolProgress.Tick += new System.EventHandler(this.timerToolProgress_Tick);
            // 
            // ProgressPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(14F, 29F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.toolProgressBar);
            this.Controls.Add(this.labelToolProgress);
            this.Controls.Add(this.labelOverallProgress);
            this.Controls.Add(this.progressOutputTextControl);
            this.Controls.Add(this.checkedListBox);
            this.Controls.Add(this.overallProgressBar);
            this.DoubleBuffered = true;
            this.Name = "ProgressPage";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
