/*
 * Turns a CVA directory variable into the folder path it names, reading the Windows, Program Files
 * and Common Files folders from the environment on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ImageDiags
{
    /// <summary>
    /// Directory variables of CVA files, such as &lt;WINSYSDIR&gt;, and the folders they stand for.
    /// </summary>
    public static class CVAVars
    {
        public static bool ExpandDirectoryVariable(string directoryVariable, out string directoryPath)
        {
            string windows = Environment.GetEnvironmentVariable("windir") ?? string.Empty;
            // With windir unset, windows is empty and this yields the relative "System32", so
            // <winsysdir> and <drivers> then resolve to relative paths.
            string system = Path.Combine(windows, "System32");
            IDictionary<string, string> variables = new Dictionary<string, string>
            {
                { "<windir>", windows },
                { "<winsysdir>", system },
                { "<drivers>", Path.Combine(system, "drivers") },
                { "<progfiles>", Environment.GetEnvironmentVariable("ProgramFiles") ?? string.Empty },
                { "<programfilesdir>", Environment.GetEnvironmentVariable("ProgramFiles") ?? string.Empty },
                { "<commonfilesdir>", Environment.GetEnvironmentVariable("CommonProgramFiles") ?? string.Empty },
            };
            // Keys match case-sensitively, so "<WINSYSDIR>" is not found; an unknown name returns
            // false with directoryPath null.
            return variables.TryGetValue(directoryVariable, out directoryPath);
        }
    }
}
