namespace ImageDiags.UI.Pages {
    partial class TestPage {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            this.textLicenseAgreement = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // textLicenseAgreement
            // 
            this.textLicenseAgreement.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textLicenseAgreement.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textLicenseAgreement.Location = new System.Drawing.Point(0, 0);
            this.textLicenseAgreement.Multiline = true;
            this.textLicenseAgreement.Name = "textLicenseAgreement";
            this.textLicenseAgreement.Size = new System.Drawing.Size(2095, 418);
            this.textLicenseAgreement.TabIndex = 22;
            // 
            // TestPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(19F, 37F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.textLicenseAgreement);
            this.Name = "TestPage";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox textLicenseAgreement;
    }
}
