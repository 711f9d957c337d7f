namespace ImageDiags.UI.Controls
{
    partial class CheckedListBoxItem
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            this.label = new System.Windows.Forms.Label();
            this.checkBox = new ImageDiags.UI.Controls.ReadOnlyCheckBox();
            this.SuspendLayout();
            // 
            // label
            // 
            this.label.BackColor = System.Drawing.SystemColors.Window;
            this.label.Location = new System.Drawing.Point(40, 0);
            this.label.Name = "label";
            this.label.Size = new System.Drawing.Size(415, 43);
            this.label.TabIndex = 1;
            this.label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label.Click += new System.EventHandler(this.label_Click);
            // 
            // checkBox
            // 
            this.checkBox.BackColor = System.Drawing.SystemColors.Window;
            this.checkBox.Location = new System.Drawing.Point(0, 0);
            this.checkBox.Name = "checkBox";
            this.checkBox.Size = new System.Drawing.Size(34, 43);
            this.checkBox.TabIndex = 0;
            this.checkBox.UseVisualStyleBackColor = false;
            this.checkBox.CheckedChanged += new System.EventHandler(this.checkBox_CheckedChanged);
            // 
            // CheckedListBoxItem
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.checkBox);
            this.Controls.Add(this.label);
            this.Name = "CheckedListBoxItem";
            this.Size = new System.Drawing.Size(458, 43);
            this.Resize += new System.EventHandler(this.CheckedListBoxItem_Resize);
            this.ResumeLayout(false);

        }

        #endregion

        private ReadOnlyCheckBox checkBox;
        private System.Windows.Forms.Label label;
    }
}
