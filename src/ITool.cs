using System.Collections.Generic;

namespace ImageDiags
{
    /// <summary>
    /// Priority of a tool. The order matters: a tool runs when its priority is at or below the
    /// collection priority, and NotSpecified is the highest value.
    /// </summary>
    public enum ToolPriority
    {
        Required = 0,
        MinimumRecommended,
        ErrorOnly,
        NotSpecified
    }

    /// <summary>
    /// A diagnostic tool run by ToolsCollection.
    /// </summary>
    public interface ITool
    {
        string CommandName { get; }
        string DisplayName { get; }
        string Description { get; }
        bool Enabled { get; set; }
        ToolPriority Priority { get; }
        int ExitCode { get; set; }
        string ErrorMessage { get; set; }
        double EstimatedTimeRequired { get; }
        bool IsHPSpecific { get; }
        IList<string> Subheadings { get; }

        void Run();
        void ExtractFiles();
        void Cleanup();
    }

    /// <summary>
    /// A problem area of the wizard: a named group of tools.
    /// </summary>
    public interface IProblemArea
    {
        string Name { get; set; }
        string Description { get; set; }
        bool Enabled { get; set; }
        IList<ITool> Tools { get; }
    }
}
