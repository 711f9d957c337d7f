/*
 * Stacks CheckedListBoxItem rows top to bottom inside an inner panel, keeps at most one of them
 * selected, and passes each row's selection and check events on as its own. AddItem places a row
 * just below lastItem, so AddItem, RemoveItem and ClearItems all keep that field matching the last
 * row in the panel. Label clicks and the Up and Down keys both end in the SelectedItem setter,
 * which deselects the old row, marks and focuses the new one and scrolls to it. Items is rebuilt
 * from the panel's children on every read.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace ImageDiags.UI.Controls
{
    public partial class CheckedListBox : Panel
    {
        /// <summary>
        /// Subtracted from the list width for each new row, so a 514-pixel-wide list gives
        /// 472-pixel rows.
        /// </summary>
        private static int REQUIRED_MARGIN_PREVENTS_HSCROLL = 42; //14 seems to be the actual number needed, but just in case

        public event EventHandler ItemSelected;
        public event EventHandler ItemCheckChanged;
        private CheckedListBoxItem selectedItem = null;
        /// <summary>
        /// Row placed last. Whenever the panel holds rows this must be set, because AddItem reads
        /// its position and height.
        /// </summary>
        private CheckedListBoxItem lastItem = null;
        private Panel backPanel;
        private bool enabled = true;

        public CheckedListBox()
        {
            InitializeComponent();
        }

        public CheckedListBoxItem SelectedItem
        {
            get { return this.selectedItem; }
            set
            {
                // Setting Selected on a row raises its ItemSelected, which calls back into this
                // setter through OnItemSelected. This equality check is what ends that loop.
                if (this.selectedItem == value) return;
                if (this.selectedItem != null) this.selectedItem.Selected = false;
                this.selectedItem = value;
                if (this.selectedItem != null)
                {
                    this.selectedItem.Selected = true;
                    this.selectedItem.Focus();
                    this.backPanel.ScrollControlIntoView(this.selectedItem);
                }
            }
        }

        /// <summary>
        /// Only passes the value to each current row and does not change the panel's own enabled
        /// state. Rows added later keep their own value.
        /// </summary>
        public bool Enabled
        {
            get { return this.enabled; }
            set 
            { 
                this.enabled = value;
                foreach (CheckedListBoxItem item in this.Items) item.Enabled = this.enabled;
            }
        }


        public CheckedListBoxItem AddItem(string text)
        {
            CheckedListBoxItem item = new CheckedListBoxItem(text);
            this.AddItem(item);
            return item;
        }

        public void AddItem(CheckedListBoxItem item)
        {
            if (this.backPanel.Controls.Count == 0)
            {
                item.Location = new Point(0, 0);
            }
            else
            {
                // Rows stack without gaps: with 43-pixel rows the first sits at 0, the second at
                // 43 and the third at 86.
                item.Location = new Point(0, lastItem.Location.Y + lastItem.Height);
            }
            item.Width = this.Width - REQUIRED_MARGIN_PREVENTS_HSCROLL; // also seems to be needed to prevent the internal y scrollbar from showing
            this.backPanel.Controls.Add(item);
            // Once a row passes the panel's bottom, the panel grows to the row count times this
            // row's height. With the 345-pixel panel and 43-pixel rows, the ninth row at 344 lifts
            // it to 387. It is never made smaller.
            if (item.Location.Y + item.Height > this.backPanel.Height) this.backPanel.Height = this.backPanel.Controls.Count * item.Height;
            this.lastItem = item;
            item.ItemSelected += OnItemSelected;
            item.ItemCheckChanged += OnItemCheckChanged;
        }

        /// <summary>
        /// Runs for the row being deselected as well as for the one being selected, so the public
        /// ItemSelected fires for both.
        /// </summary>
        private void OnItemSelected(object sender, EventArgs e)
        {
            CheckedListBoxItem item = sender as CheckedListBoxItem;
            this.SelectedItem = item;
            if (this.ItemSelected != null) this.ItemSelected(sender, e);
        }

        private void OnItemCheckChanged(object sender, EventArgs e)
        {
            if (this.ItemCheckChanged != null) this.ItemCheckChanged(sender, e);
        }

        public void ClearItems()
        {
            // Items returns a new list, so removing rows from the panel inside this loop is
            // allowed.
            foreach (CheckedListBoxItem item in this.Items)
            {
                item.ItemSelected -= OnItemSelected;
                item.ItemCheckChanged -= OnItemCheckChanged;
                this.backPanel.Controls.Remove(item);
            }
            this.lastItem = null;
            this.selectedItem = null;
        }

        public void RemoveItem(CheckedListBoxItem item)
        {
            item.ItemSelected -= OnItemSelected;
            item.ItemCheckChanged -= OnItemCheckChanged;
            this.backPanel.Controls.Remove(item);
            if (this.selectedItem == item) this.selectedItem = null;
            IList<CheckedListBoxItem> items = this.Items;
            // Children keep the order they were added in, so the last remaining child becomes the
            // anchor for the next AddItem.
            this.lastItem = items.Count > 0 ? items[items.Count - 1] : null;
        }

        public IList<CheckedListBoxItem> Items
        {
            get
            {
                List<CheckedListBoxItem> items = new List<CheckedListBoxItem>();
                foreach (Control c in this.backPanel.Controls)
                {
                    // The exact type test leaves out any control that is not exactly this type,
                    // including a subclass of CheckedListBoxItem.
                    if (c.GetType() == typeof(CheckedListBoxItem)) items.Add(c as CheckedListBoxItem);
                }
                return items;
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Up)
            {
                // With nothing selected IndexOf returns -1, so Up falls through to the base
                // handler, while Down selects the first row if there is one.
                if (this.backPanel.Controls.IndexOf(this.SelectedItem) > 0)
                {
                    this.SelectedItem = this.backPanel.Controls[this.backPanel.Controls.IndexOf(this.SelectedItem) - 1] as CheckedListBoxItem;
                    return true;
                }
            }
            else if (keyData == Keys.Down)
            {
                if (this.backPanel.Controls.IndexOf(this.SelectedItem) < this.backPanel.Controls.Count - 1)
                {
                    this.SelectedItem = this.backPanel.Controls[this.backPanel.Controls.IndexOf(this.SelectedItem) + 1] as CheckedListBoxItem;
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
