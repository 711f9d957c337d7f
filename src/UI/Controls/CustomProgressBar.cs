/*
 * Draws progress as an inner panel whose width is Value over Max of the client width, hidden while
 * either is 0. The panel takes its color from Util on Load.
 */
using System;
using System.Windows.Forms;

namespace ImageDiags.UI.Controls
{
    public partial class CustomProgressBar : UserControl
    {
        public int Max { get; set; } = 0;

        private int progressValue = 0;

        public CustomProgressBar()
        {
            InitializeComponent();
        }

        public int Value
        {
            get { return this.progressValue; }
            set 
            {
                progressValue = value;
                if (progressValue == 0 || this.Max == 0)
                {
                    this.panelProgress.Visible = false;
                }
                else
                {
                    // Values above Max are stored as Max, so Value reads back clamped.
                    if (progressValue > this.Max)
                    {
                        progressValue = this.Max;
                    }
                    this.panelProgress.Visible = true;
                    // Dividing as doubles keeps the fraction: Max 100, Value 25 and a 1000-pixel
                    // client area give a 250-pixel panel.
                    this.panelProgress.Width = Convert.ToInt32(Convert.ToDouble(progressValue) / Max  * this.ClientRectangle.Width);
                }
            }
        }

        private void CustomProgressBar_Load(object sender, EventArgs e)
        {
            this.panelProgress.BackColor = Util.HPBlue;
        }
    }
}
