using System;
using System.IO;

namespace ImageDiags.Tests
{
    /// <summary>
    /// Runs one tool in this process as ToolsCollection.RunTools does (ExtractFiles, then Run)
    /// and returns what it logged.
    /// </summary>
    internal static class ToolRun
    {
        public static string Log(string commandName)
        {
            string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
            ImageDiags.Log.Open(log);
            ITool tool = ToolsCollection.GetTool(commandName);
            tool.ExtractFiles();
            tool.Run();
            string text = File.ReadAllText(log);
            ImageDiags.Log.Open(string.Empty);
            File.Delete(log);
            return text;
        }
    }
}
