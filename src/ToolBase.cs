using System;
using System.Collections.Generic;
using System.IO;

namespace ImageDiags
{
    /// <summary>
    /// Base for tools. Files live under Util.ToolPath\&lt;commandName&gt;, and embedded resources
    /// under ImageDiags.Tools.&lt;COMMANDNAME&gt;.
    /// </summary>
    public class ToolBase : ITool
    {
        protected string commandName = string.Empty;
        protected string displayName = string.Empty;
        protected string description = string.Empty;
        protected string toolPath = string.Empty;
        protected bool extracted = false;
        protected bool enabled = false;
        protected ToolPriority priority = ToolPriority.NotSpecified;
        protected int timeout = 10000;
        protected int exitCode = 0;
        protected string errorMessage = string.Empty;
        protected double estimatedTimeRequired = 1;
        protected bool isHPSpecific = false;

        /// <summary>
        /// The list of tool that this tool requires.
        /// </summary>
        protected List<ITool> tools = new List<ITool>();

        protected ToolBase(string commandName, string displayName)
        {
            // CommandName and resource names use upper case, but the folder uses the name as
            // passed. For example, "diskinfo" gives CommandName "DISKINFO" and folder
            // ...\diskinfo.
            this.commandName = commandName.ToUpper();
            this.displayName = displayName;
            this.toolPath = Path.Combine(Util.ToolPath, commandName);
        }

        protected ToolBase(string commandName, string displayName, ToolPriority priority)
        {
            this.commandName = commandName.ToUpper();
            this.displayName = displayName;
            this.toolPath = Path.Combine(Util.ToolPath, commandName);
            this.priority = priority;
        }

        protected ToolBase(string commandName, string displayName, string description, int timeout)
        {
            this.commandName = commandName.ToUpper();
            this.displayName = displayName;
            this.description = description;
            this.timeout = timeout;
            this.toolPath = Path.Combine(Util.ToolPath, commandName);
        }

        protected ToolBase(string commandName, string displayName, int timeout)
        {
            this.commandName = commandName.ToUpper();
            this.displayName = displayName;
            this.timeout = timeout;
            this.toolPath = Path.Combine(Util.ToolPath, commandName);
        }

        protected ToolBase(string commandName, string displayName, int timeout, ToolPriority priority)
        {
            this.commandName = commandName.ToUpper();
            this.displayName = displayName;
            this.timeout = timeout;
            this.priority = priority;
            this.toolPath = Path.Combine(Util.ToolPath, commandName);
        }

        protected ToolBase(string commandName, string displayName, string description)
        {
            this.commandName = commandName.ToUpper();
            this.displayName = displayName;
            this.description  = description;
            this.toolPath = Path.Combine(Util.ToolPath, commandName);
        }

        /// <summary>
        /// Gets the command name of the tool.
        /// </summary>
        public string CommandName
        {
            get { return commandName; }
        }

        /// <summary>
        /// Gets the display name of the tool.
        /// </summary>
        public string DisplayName
        {
            get { return displayName; }
            set { displayName = value; }
        }

        /// <summary>
        /// Gets/Sets a multi-line description of the tool that will appear in the tool.
        /// If the description is not specified, then the method will look for an embedded
        /// file called [commandName].txt. The contents of this file will be used as the
        /// description.
        /// </summary>
        public string Description
        {
            get
            {
                // Loaded lazily. For "DISKINFO", resource ImageDiags.Tools.DISKINFO.DISKINFO.txt
                // is extracted to <toolPath>\DISKINFO.txt and read. Without the resource the value
                // stays empty and the lookup repeats on every get.
                if (description.Equals(string.Empty))
                {
                    string p = Path.Combine(toolPath, string.Format("{0}.txt", commandName));
                    string resource = string.Format("ImageDiags.Tools.{0}.{0}.txt", commandName);

                    if (description.Equals(string.Empty))
                    {
                        string resourceName = string.Empty;

                        if (Util.ResourceNameExists(resource, out resourceName))
                        {
                            if (!Directory.Exists(toolPath))
                                Directory.CreateDirectory(toolPath);

                            Util.ExtractEmbeddedResource(resourceName, p);

                            if (File.Exists(p))
                                description = File.ReadAllText(p);
                        }
                    }
                }
                return description;
            }
            set { description = value; }
        }

        /// <summary>
        /// Gets the path the tool is expected to be in.
        /// </summary>
        public string ToolPath
        {
            get { return toolPath; }
        }

        /// <summary>
        /// Gets/Sets whether the tool will be included in the run. NOTE: Will
        /// not apply to those tools where the priority is Required
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                // For required tools the whole setter is ignored, including the cascade. The field
                // starts false, so only a derived class can change it for them.
                if (priority != ToolPriority.Required)
                {
                    enabled = value;

                    // Enabling or disabling cascades to every subordinate tool.
                    foreach (ITool t in tools)
                        t.Enabled = value;
                }
            }
        }

        /// <summary>
        /// Gets the priority of the tool. NOTE: A property of ToolPriority.NotSpecified
        /// indicates that the user should be able to disable and enable the tool at will.
        /// A property of ToolPriority.Required specifies that a tool is required, and the
        /// user will be unable to disable this tool.
        /// </summary>
        public ToolPriority Priority
        {
            get { return priority; }
        }

        /// <summary>
        /// Gets the timeout. Default = 10000 milliseconds.
        /// </summary>
        public int Timeout
        {
            get { return this.timeout; }
        }
        
        /// <summary>
        /// Gets/Sets the tool exit code (0 = success)
        /// </summary>
        public int ExitCode
        {
            get { return exitCode; }
            set { exitCode = value; }
        }

        /// <summary>
        /// Gets/Sets the error message (if any)
        /// </summary>
        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }

        /// <summary>
        /// Gets the estimated time for the tool/subtools to complete
        /// </summary>
        public double EstimatedTimeRequired
        {
            get { return estimatedTimeRequired; }
        }

        public bool IsHPSpecific
        {
            get { return isHPSpecific; }
        }

        public IList<string> Subheadings { get; set; }

        public void AddSubheading(string subheading)
        {
            if (Subheadings == null)
                Subheadings = new List<string>();
            Subheadings.Add(subheading);
        }

        /// <summary>
        /// Runs the tool
        /// </summary>
        public virtual void Run()
        {
            // The base Run only runs subordinate tools, and only when enabled. A failing subtool
            // is logged and the loop continues; the last failure sets exitCode and errorMessage.
            if (enabled)
            {
                // Run any subordinate tools
                foreach (ITool t in tools)
                {
                    try { t.Run(); }
                    catch (Exception ex)
                    {
                        Log.Write(ex);

                        // Takes whatever the subtool recorded, which stays 0 if it never set an
                        // exit code.
                        exitCode = t.ExitCode;

                        if (!t.ErrorMessage.Equals(string.Empty))
                            errorMessage = string.Format("{0}: {1}", t.ErrorMessage,ex.Message);
                        else
                            errorMessage = ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Extracts tool files to the local file system. This method will
        /// only extract files for those tools that specify a commandname
        /// </summary>
        public virtual void ExtractFiles()
        {
            try
            {
                if (!Directory.Exists(toolPath))
                    Directory.CreateDirectory(toolPath);

                Util.ExtractEmbeddedResourcesWithPrefix(string.Format("ImageDiags.Tools.{0}", commandName), toolPath, true);
            }
            catch (Exception ex)
            {
                // Logged rather than thrown, so one tool's extraction failure does not stop the
                // others.
                Log.Write(ex);

                extracted = false;
            }
        }

        /// <summary>
        /// Executed when the program exits. Tools that write anything to disk
        /// should implement this method so that the files the create are deleted
        /// before the program exits.
        /// </summary>
        public virtual void Cleanup()
        {
            // Removes the whole tool folder, including an extracted description file.
            if (Directory.Exists(toolPath))
                Util.DelTree(toolPath);
        }
    }
}
