/*
 * A scrolling list of plain labels laid out at one fixed row height. AddItem places each label one
 * row below the last, ItemHeight re-lays every label from the top, and ClearItems disposes them
 * all.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ImageDiags.UI.Controls
{
    public partial class CustomListBox : UserControl
    {
        private static int REQUIRED_MARGIN_PREVENTS_HSCROLL = 42; //14 seems to be the actual number needed, but just in case

        private int itemHeight = 24;

        public int ItemHeight
        {
            get { return this.itemHeight; }
            set 
            { 
                this.itemHeight = value;
                int loc = 0;
                // Every child must be a Label, since the foreach casts each one. With ItemHeight
                // 30, three labels move to 0, 30 and 60.
                foreach(Label l in this.Controls)
                {
                    l.Height = this.itemHeight;
                    l.Location = new Point(0, loc);
                    loc += this.itemHeight;
                }
            }
        }

        private Label lastItem = null;

        public CustomListBox()
        {
            InitializeComponent();
        }

        public Label AddItem(string text)
        {
            Label item = new Label();
            item.Text = text;
            item.Height = this.itemHeight;
            item.Width = this.Width - REQUIRED_MARGIN_PREVENTS_HSCROLL; // also seems to be needed to prevent the internal y scrollbar from showing
            item.AutoEllipsis = true;
            item.AutoSize = false;
            item.Font = this.Font;
            item.BackColor = this.BackColor;
            this.AddItem(item);
            return item;
        }

        public void AddItem(Label labelItem)
        {
            labelItem.TextAlign = ContentAlignment.MiddleLeft;
            if (this.Controls.Count == 0)
            {
                labelItem.Location = new Point(0, 0);
            }
            else
            {
                // The next row starts itemHeight below the previous one, whatever that label's own
                // height is.
                labelItem.Location = new Point(0, lastItem.Location.Y + this.itemHeight);
            }
            this.Controls.Add(labelItem);
            this.lastItem = labelItem;
        }

        public void ClearItems()
        {
            while (this.Controls.Count > 0)
                this.Controls[0].Dispose();
            this.lastItem = null;
        }
    }
}
