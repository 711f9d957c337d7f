/*
 * Shows the tail of a text log. OnWriteLine queues each line on the UI thread, drops the oldest
 * beyond maxLines and repaints. The Paint handler then draws the queue top-down in gray text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ImageDiags.UI.Controls
{
    public partial class ProgressOutputTextControl : UserControl
    {
        private Queue<string> lines = new Queue<string>();
        private int maxLines = 23;
        private int lineHeight = 15;

        public ProgressOutputTextControl()
        {
            InitializeComponent();

            //Calculate maxLines
            this.lineHeight = TextRenderer.MeasureText("0", this.Font).Height + 2;
            // Computed once from the size and font present at construction; later size or font
            // changes do not update it. For example, a 510-pixel height with 20-pixel lines gives
            // 25.5, rounded up to 26.
            this.maxLines = Convert.ToInt32(Math.Ceiling((decimal)this.Height / (decimal)this.lineHeight));
        }

        public int MaxLines
        {
            get { return this.maxLines; }
        }

        public int LineHeight
        {
            get { return this.lineHeight; }
            set
            {
                if ((value > 10) || (value <= this.Height)) this.lineHeight = value;
            }
        }

        public void OnWriteLine(object sender, WriteLineEventArgs args)
        {
            // Invoke runs the update on the control's thread and blocks the caller until it has
            // finished.
            this.Invoke(new Action(() =>
            {
                this.lines.Enqueue(args.Line);
                // With 26 as the limit, the 27th line pushes out the first.
                if (this.lines.Count > this.maxLines) this.lines.Dequeue();
                this.Refresh();
            }));
        }

        private void ProgressOutputTextControl_Paint(object sender, PaintEventArgs e)
        {
            Point point = new Point(0, 0);
            TextFormatFlags flags = TextFormatFlags.Bottom;
            // Row height is measured here with Graphics.MeasureString, separately from the
            // constructor's TextRenderer measure.
            SizeF textSize = e.Graphics.MeasureString("0", this.Font);
            int height = Convert.ToInt32(textSize.Height);
            foreach (string line in this.lines)
            {
                TextRenderer.DrawText(e.Graphics, line, this.Font, new Rectangle(0, point.Y, this.Width, height), SystemColors.GrayText, flags);
                point.Y += height;
                // The check comes after the step, so the last row drawn may be cut off at the
                // bottom.
                if (point.Y > this.Height)
                {
                    break;
                }
            }
        }
    }
}
