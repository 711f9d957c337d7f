/*
 * One list row: a check box beside a text label. A label click toggles the row's selection and a
 * check box click toggles its check mark, and each is reported through its own event. Selection,
 * enabling and the disabled-look option all feed DisplayState, which restyles only the label.
 * ReadOnlyCheckBox at the end is the check box used here; it drops clicks while read-only or while
 * switched off through its own Enabled flag.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ImageDiags.UI.Controls
{
    public partial class CheckedListBoxItem : UserControl
    {
        public CheckedListBoxItem()
        {
            InitializeComponent();
        }

        public CheckedListBoxItem(string text)
        {
            InitializeComponent();
            this.label.Text = text;
        }

        /// <summary>
        /// Raised on every assignment to Selected, for true and false alike, even when the value
        /// does not change.
        /// </summary>
        public event EventHandler ItemSelected;
        public event EventHandler ItemCheckChanged;

        /// <summary>
        /// Only gates label clicks; assigning Selected in code still works when this is false.
        /// </summary>
        public bool CanSelect { get; set; } = true;
        public bool ShowAsEnabled { get; set; } = false;

        public string Text
        {
            get { return this.label.Text; }
            set { this.label.Text = value; }
        }

        /// <summary>
        /// Assigning this raises the check box's CheckedChanged, so ItemCheckChanged follows unless
        /// the row is read-only.
        /// </summary>
        public bool Checked
        {
            get { return this.checkBox.Checked; }
            set { this.checkBox.Checked = value; }
        }

        private bool selected = false;

        public bool Selected
        {
            get { return this.selected; }
            set
            {
                this.selected = value;
                DisplayState();
                if (this.ItemSelected != null) this.ItemSelected(this, new EventArgs());
            }
        }

        private bool enabled = true;

        /// <summary>
        /// Hides Control.Enabled. Because checkBox is typed as ReadOnlyCheckBox, the assignment
        /// below reaches that class's own flag, which only blocks clicks.
        /// </summary>
        public bool Enabled
        {
            get { return this.enabled; }
            set
            {
                this.enabled = value;
                this.checkBox.Enabled = this.enabled;
                DisplayState();
            }
        }

        public bool ReadOnly
        {
            get { return this.checkBox.ReadOnly; }
            set
            {
                this.checkBox.ReadOnly = value;
                DisplayState();
            }
        }

        private void label_Click(object sender, EventArgs e)
        {
            if (this.CanSelect) this.Selected = !this.selected;
        }

        private void checkBox_CheckedChanged(object sender, EventArgs e)
        {
            if (!this.ReadOnly) if (this.ItemCheckChanged != null) this.ItemCheckChanged(this, e);
        }

        /// <summary>
        /// Enabled rows get a blue fill, window-colored text and a border when selected, and look
        /// plain otherwise. Disabled rows look plain if ShowAsEnabled is set; otherwise they get
        /// gray text, with a border only when selected.
        /// </summary>
        private void DisplayState()
        {
            if (this.enabled)
            {
                if (this.selected)
                {
                    this.label.BorderStyle = BorderStyle.FixedSingle;
                    this.label.ForeColor = SystemColors.Window;
                    this.label.BackColor = Color.FromArgb(0, 150, 214);
                }
                else
                {
                    this.label.BorderStyle = BorderStyle.None;
                    this.label.ForeColor = SystemColors.ControlText;
                    this.label.BackColor = SystemColors.Window;
                }
            }
            else
            {
                if (this.ShowAsEnabled)
                {
                    this.label.BorderStyle = BorderStyle.None;
                    this.label.ForeColor = SystemColors.ControlText;
                    this.label.BackColor = SystemColors.Window;
                }
                else
                {
                    if (this.selected) this.label.BorderStyle = BorderStyle.FixedSingle;
                    else this.label.BorderStyle = BorderStyle.None;
                    this.label.ForeColor = SystemColors.GrayText;
                    this.label.BackColor = SystemColors.Window;
                }
            }
        }

        private void CheckedListBoxItem_Resize(object sender, EventArgs e)
        {
            // Stretches the label to the right edge: a 458-pixel row with the label at 40 gives a
            // 418-pixel label.
            this.label.Width = this.Width - this.label.Left;
        }
    }

    internal class ReadOnlyCheckBox : CheckBox
    {
        public bool ReadOnly { get; set; } = false;

        public bool Enabled { get; set;} = true;

        protected override void OnClick(EventArgs e)
        {
            // CheckBox toggles its check state in OnClick, so skipping the base call leaves
            // Checked unchanged and raises no CheckedChanged.
            if (this.Enabled) if (!this.ReadOnly) base.OnClick(e);
        }
    }
}
