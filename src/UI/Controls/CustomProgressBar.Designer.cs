namespace ImageDiags.UI.Controls {
    partial class CustomProgressBar {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel panelProgress;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.panelProgress = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // panelProgress
            // 
            this.panelProgress.BackColor = System.Drawing.SystemColors.ScrollBar;
            this.panelProgress.Location = new System.Drawing.Point(0, 0);
            this.panelProgress.Margin = new System.Windows.Forms.Padding(0);
            this.panelProgress.Name = "panelProgress";
            this.panelProgress.Size = new System.Drawing.Size(30, 30);
            this.panelProgress.TabIndex = 0;
            this.panelProgress.Visible = false;
            // 
            // CustomProgressBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.panelProgress);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "CustomProgressBar";
            this.Size = new System.Drawing.Size(1000, 30);
            this.Load += new System.EventHandler(this.CustomProgressBar_Load);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
