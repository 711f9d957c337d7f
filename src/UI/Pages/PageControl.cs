using System;
using System.Windows.Forms;
namespace ImageDiags.UI.Pages {
    /// <summary>
    /// This is a template class for declaring PageControls. We are using PageControl instead
    /// of UserControl since pages can be added or removed on the fly via config and we needed
    /// common event handling for all PageControls.
    /// </summary>
    public class PageControl : System.Windows.Forms.UserControl   {
        /// <summary>
        /// These wizard links can be reassigned at run time. ProblemAreasPage sets NextPage from
        /// its specific options check box.
        /// </summary>
        public PageControl PreviousPage
        {
            get;
            set;
        }
        public PageControl NextPage
        {
            get;
            set;
        }
        public event PageStatusUpdateEventHandler PageStatusUpdate;
        public event PageCompleteEventHandler PageComplete;
        public string Title {
            get {
                return this.title;
            }
        }
        /// <summary>
        /// Updated only inside OnPageComplete, and only when PageComplete has a handler. With no
        /// handler it stays false.
        /// </summary>
        public bool Complete {
            get {
                return this.complete;
            }
        }
        public bool SupportsMovePrevious {
            get {
                return this.supportsMovePrevious;
            }
        }
        /// <summary>
        /// Nothing here sets autoAdvance, so it reads false unless a derived page assigns the
        /// field.
        /// </summary>
        public bool AutoAdvance {
            get {
                return autoAdvance;
            }
        }
        // Data member(s)
        protected string title = string.Empty;
        protected bool complete = false;
        protected bool supportsMovePrevious = false;
        protected bool autoAdvance = false;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Used by the designer. The title stays empty and moving back is not supported.
        /// </summary>
        protected PageControl ()   {
            // Required for Windows Form Designer support
            InitializeComponent ();
        }
        public  PageControl(string name, string title)  {
            // Required for Windows Form Designer support
            InitializeComponent ();
            this.title = title;
        }
        /// <summary>
        /// Only this overload sets supportsMovePrevious; the others leave it false.
        /// </summary>
        public PageControl(string name, string title, bool supportsMovePrevious)  {
            //Required for Windows Form Designer support
            InitializeComponent ();
            this.title = title;
            this.supportsMovePrevious = supportsMovePrevious;
        }
        protected virtual void OnPageStatusUpdate (PageStatusUpdateEventArgs args)   {
            if (this.PageStatusUpdate != null) {
                // Call the event handler(s)
                PageStatusUpdate (this, args);
            }
        }
        /// <summary>
        /// complete is copied after the handlers have run, and only when at least one handler is
        /// attached.
        /// </summary>
        protected virtual void OnPageComplete (PageCompleteEventArgs args)   {
            if (this.PageComplete != null) {
                // Call the event handler(s)
                PageComplete (this, args);
                this.complete = args.Complete;
            }
        }     
        /// <summary>
        /// Allows pages to handle additional logic during startup
        /// </summary>
        public virtual void Run ()   {
            // The default run marks the page complete at once. The single-argument event arguments
            // leave MoveNext false.
            OnPageComplete (new PageCompleteEventArgs (true));
        }
        /// <summary>
        /// Allows pages to handle additional logic after startup
        /// </summary>
        public virtual void LoadPage ()   {
        }
        /// <summary>
        /// Allows pages to handle additional logic when page unloaded
        /// </summary>
        public virtual void UnloadPage ()  {
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose (bool disposing)   {
            if (disposing && (components != null))   {
                components.Dispose ();
            }
            base.Dispose (disposing);
        }        
        private void InitializeComponent ()  {
            this.SuspendLayout();
            // 
            // PageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "PageControl";
            this.Size = new System.Drawing.Size(1325, 725);
            this.ResumeLayout(false);
        }          
    }
    public class PageStatusUpdateEventArgs : System.EventArgs {
        private string statusText = string.Empty;
        public PageStatusUpdateEventArgs (string statusText)   {
            this.statusText = statusText;
        }
        public string StatusText {
            get {
                return this.statusText;
            }
        }
    }
    public class PageCompleteEventArgs : System.EventArgs {
        private bool complete = false;
        private bool moveNext = false;

        /// <summary>
        /// MoveNext stays false with this overload.
        /// </summary>
        public PageCompleteEventArgs (bool complete)   {
            this.complete = complete;
        }

        public PageCompleteEventArgs(bool complete, bool moveNext)  {
            this.complete = complete;
            this.moveNext = moveNext;
        }
        public bool Complete {
            get {
                return this.complete;
            }
        }

        public bool MoveNext {
            get {
                return moveNext;
            }
        }
    }
}
