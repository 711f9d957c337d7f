using System.Collections.Generic;

namespace ImageDiags
{
    public class ProblemArea : IProblemArea
    {
        private List<ITool> tools = new List<ITool>();
        private bool required = false;
        private bool enabled = false;

        /// <summary>
        /// Required areas start enabled and stay so, because the Enabled setter ignores writes.
        /// Optional areas start disabled.
        /// </summary>
        public ProblemArea(bool isRequired)
        {
            this.required = isRequired;

            if (this.required)
                this.enabled = true;
                
            this.Description = string.Empty;
        }
      
        /// <summary>
        /// Gets/Sets a multi-line description of the tool that will appear in the tool.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Gets/Sets the name of this problem area.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets/Sets whether the tool will be included in the report. If the tool is a required
        /// tool then you can't change this property.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { if (!required) enabled = value; }
        }

        /// <summary>
        /// Gets/Sets the list of tools assigned to this task.
        /// </summary>
        public IList<ITool> Tools
        {
            // Returns the live list; tools are assigned by adding to it.
            get { return tools;  }
        }
    }
}
