/*
 * Hosts a page wizard. The constructor builds four pages, chains them through PreviousPage and
 * NextPage, and indexes them by title in Pages. ShowPage swaps a page into the panel and resets
 * the buttons, and each page's PageComplete event then enables Next or moves on by itself. The
 * problem areas' NextPage is the progress page; the options page links back to the problem areas,
 * but no page built here names it as NextPage. While the progress page is unfinished, Cancel is
 * disabled and closing is refused.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ImageDiags.UI.Pages;

namespace ImageDiags.UI
{
    /// <summary>
    /// The wizard: the licence page, the problem areas, the options (when "Select specific
    /// options..." is ticked) and the progress of the collection.
    /// </summary>
    public class FormMain : Form
    {
        private Panel panelHeader;
        private Label labelTitle;
        private Panel panelPage;
        private Label labelStatus;
        private Button buttonBack;
        private Button buttonNext;
        private Button buttonCancel;
        /// <summary>
        /// Null only until the constructor's first ShowPage.
        /// </summary>
        private PageControl currentPage = null;

        /// <summary>
        /// The pages keyed by their titles, e.g. "Options" and "Progress".
        /// </summary>
        public IDictionary<string, PageControl> Pages { get; private set; }

        public FormMain()
        {
            InitializeComponent();

            PageControl licensePage = new TestPage();
            PageControl problemAreasPage = new ProblemAreasPage();
            PageControl optionsPage = new OptionsPage();
            PageControl progressPage = new ProgressPage();

            licensePage.NextPage = problemAreasPage;
            problemAreasPage.PreviousPage = licensePage;
            problemAreasPage.NextPage = progressPage;
            optionsPage.PreviousPage = problemAreasPage;
            optionsPage.NextPage = progressPage;

            Pages = new Dictionary<string, PageControl>();
            // Pages.Add throws on a repeated key, so every page's Title must be distinct.
            foreach (PageControl page in new PageControl[] { licensePage, problemAreasPage, optionsPage, progressPage })
            {
                page.Dock = DockStyle.Fill;
                page.PageStatusUpdate += Page_PageStatusUpdate;
                page.PageComplete += Page_PageComplete;
                Pages.Add(page.Title, page);
            }

            ShowPage(licensePage);
        }

        /// <summary>
        /// Unloads the page shown, then shows, loads and runs the next one.
        /// </summary>
        private void ShowPage(PageControl page)
        {
            if (currentPage != null)
            {
                currentPage.UnloadPage();
                panelPage.Controls.Remove(currentPage);
            }

            currentPage = page;
            labelTitle.Text = page.Title;
            labelStatus.Text = string.Empty;
            buttonBack.Enabled = page.SupportsMovePrevious && page.PreviousPage != null;
            // Next stays disabled until the page raises PageComplete with Complete set.
            buttonNext.Enabled = false;
            // A page with no NextPage shows "Finish", and buttonNext_Click then closes the form.
            buttonNext.Text = page.NextPage == null ? "Finish" : "Next >";
            buttonCancel.Enabled = !(page is ProgressPage);

            panelPage.Controls.Add(page);
            page.LoadPage();
            page.Run();
        }

        private void Page_PageStatusUpdate(object sender, PageStatusUpdateEventArgs e)
        {
            labelStatus.Text = e.StatusText;
        }

        private void Page_PageComplete(object sender, PageCompleteEventArgs e)
        {
            PageControl page = (PageControl)sender;
            // Every page's events reach this handler, so events from a page that is no longer
            // shown are ignored and cannot change the buttons or jump pages.
            if (page != currentPage)
                return;

            buttonNext.Enabled = e.Complete;
            if (page is ProgressPage)
                buttonCancel.Enabled = e.Complete;
            // Advances when the event asks for it (MoveNext) or when the page always advances
            // (AutoAdvance), but never past a page with no NextPage.
            if (e.Complete && (e.MoveNext || page.AutoAdvance) && page.NextPage != null)
                ShowPage(page.NextPage);
        }

        private void buttonBack_Click(object sender, EventArgs e)
        {
            ShowPage(currentPage.PreviousPage);
        }

        private void buttonNext_Click(object sender, EventArgs e)
        {
            if (currentPage.NextPage == null)
                Close();
            else
                ShowPage(currentPage.NextPage);
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closing is refused while the collection runs.
        /// </summary>
        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // This also covers the title-bar close; once the progress page reports Complete,
            // closing goes ahead.
            if (currentPage is ProgressPage && !currentPage.Complete)
                e.Cancel = true;
        }

        private void InitializeComponent()
        {
            this.panelHeader = new Panel();
            this.labelTitle = new Label();
            this.panelPage = new Panel();
            this.labelStatus = new Label();
            this.buttonBack = new Button();
            this.buttonNext = new Button();
            this.buttonCancel = new Button();
            this.panelHeader.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelHeader
            // 
            this.panelHeader.BackColor = Util.HPBlue;
            this.panelHeader.Controls.Add(this.labelTitle);
            this.panelHeader.Dock = DockStyle.Top;
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new Size(700, 48);
            // 
            // labelTitle
            // 
            this.labelTitle.Font = new Font("Microsoft Sans Serif", 14F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.labelTitle.ForeColor = Color.White;
            this.labelTitle.Location = new Point(12, 9);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new Size(676, 30);
            // 
            // panelPage
            // 
            this.panelPage.Location = new Point(12, 60);
            this.panelPage.Name = "panelPage";
            this.panelPage.Size = new Size(676, 392);
            // 
            // labelStatus
            // 
            this.labelStatus.Location = new Point(12, 462);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new Size(415, 23);
            this.labelStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // buttonBack
            // 
            this.buttonBack.Location = new Point(433, 462);
            this.buttonBack.Name = "buttonBack";
            this.buttonBack.Size = new Size(80, 23);
            this.buttonBack.TabIndex = 1;
            this.buttonBack.Text = "< Back";
            this.buttonBack.Click += new EventHandler(this.buttonBack_Click);
            // 
            // buttonNext
            // 
            this.buttonNext.Location = new Point(519, 462);
            this.buttonNext.Name = "buttonNext";
            this.buttonNext.Size = new Size(80, 23);
            this.buttonNext.TabIndex = 0;
            this.buttonNext.Text = "Next >";
            this.buttonNext.Click += new EventHandler(this.buttonNext_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new Point(608, 462);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(80, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Window;
            this.ClientSize = new Size(700, 497);
            this.Controls.Add(this.panelHeader);
            this.Controls.Add(this.panelPage);
            this.Controls.Add(this.labelStatus);
            this.Controls.Add(this.buttonBack);
            this.Controls.Add(this.buttonNext);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "FormMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "ImageDiags";
            this.FormClosing += new FormClosingEventHandler(this.FormMain_FormClosing);
            this.panelHeader.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
