/*
 * Writes a test's XML to a new temp file and points an environment variable at it until disposal.
 * Dispose then deletes the file and restores the previous value, and a null previous value removes
 * the variable.
 */
using System;
using System.IO;

namespace ImageDiags.Tests
{
    /// <summary>
    /// Points a stand-in at a data file of the test's own for the life of this object.
    /// </summary>
    internal sealed class StandInData : IDisposable
    {
        private readonly string variable;
        private readonly string previous;

        public StandInData(string variable, string content)
        {
            this.variable = variable;
            previous = Environment.GetEnvironmentVariable(variable);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, content);
            Environment.SetEnvironmentVariable(variable, file);
        }

        public void Dispose()
        {
            // The path is read back from the variable, so two nested instances on one variable
            // must be disposed in reverse order.
            File.Delete(Environment.GetEnvironmentVariable(variable));
            Environment.SetEnvironmentVariable(variable, previous);
        }

        public static StandInData Wmi(string namespaces)
        {
            return new StandInData("STANDIN_WMI", "<Machine>" + namespaces + "</Machine>");
        }
    }
}
