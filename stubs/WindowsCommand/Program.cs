// Stand-in for the Windows commands and vendor tools that ImageDiags starts (cmd.exe,
// wmic.exe, powercfg.exe, rw.exe ...). Started under any of their names, it prints the output
// recorded for that name and those arguments in the stand-in machine's data (the file
// STANDIN_COMMANDS names, see ../machine/commands.xml), or a line naming itself and its
// arguments; writes the files that its arguments name where the record says so; and exits 0.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WindowsCommand
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string name = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
            string arguments = string.Join(" ", args);
            XElement record = FindRecord(name, arguments);

            Console.Write(record == null ? string.Format("{0} {1}\r\n", name, arguments) : Text(record.Element("Output")));

            foreach (XElement file in record == null ? Enumerable.Empty<XElement>() : record.Elements("File"))
                WriteFile(args, file, string.Format("{0} {1}\r\n", name, arguments));
            return 0;
        }

        /// <summary>
        /// The first &lt;Command&gt; of that name whose Arguments all appear in the arguments,
        /// compared without case, quotes or backslashes.
        /// </summary>
        private static XElement FindRecord(string name, string arguments)
        {
            string dataFile = Environment.GetEnvironmentVariable("STANDIN_COMMANDS");
            if (string.IsNullOrEmpty(dataFile) || !File.Exists(dataFile))
                return null;
            string given = Plain(arguments);
            return XElement.Load(dataFile).Elements("Command").FirstOrDefault(c =>
                ((string)c.Attribute("Name")).Equals(name, StringComparison.OrdinalIgnoreCase) &&
                ((string)c.Attribute("Arguments") ?? string.Empty).Split('|').All(part => given.Contains(Plain(part))));
        }

        private static string Plain(string text)
        {
            return Regex.Replace(text, "[\"\\\\]", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Writes &lt;File After="/report"&gt; to the path that follows the option, with a Name to
        /// that file in the folder that follows it, and with a Name alone to that file in the
        /// current folder, or the program's own with Folder="program"; an empty element writes a
        /// line naming the command.
        /// </summary>
        private static void WriteFile(string[] args, XElement file, string commandLine)
        {
            string path = file.Attribute("After") != null ? ValueAfter(args, (string)file.Attribute("After"))
                : (string)file.Attribute("Folder") == "program" ? Path.GetDirectoryName(Path.GetFullPath(Environment.GetCommandLineArgs()[0])) : string.Empty;
            if (path == null)
                return;
            Environment.SetEnvironmentVariable("COMPUTERNAME", Environment.MachineName);
            if (file.Attribute("Name") != null)
                path = Path.Combine(path, Environment.ExpandEnvironmentVariables((string)file.Attribute("Name")));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, file.Value.Length == 0 ? commandLine : Text(file));
        }

        /// <summary>
        /// The value that follows an option: "/OUTPUT x", "/get:x", "-dx" or "--out=x".
        /// </summary>
        private static string ValueAfter(string[] args, string option)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals(option, StringComparison.OrdinalIgnoreCase))
                    return i + 1 < args.Length ? args[i + 1] : null;
                if (args[i].StartsWith(option, StringComparison.OrdinalIgnoreCase))
                    return args[i].Substring(option.Length);
            }
            return null;
        }

        /// <summary>
        /// An element's text without its first and last line breaks, with the Windows line ends
        /// the stood-in programs write.
        /// </summary>
        private static string Text(XElement element)
        {
            if (element == null)
                return string.Empty;
            string text = Regex.Replace(element.Value, @"^\r?\n|\r?\n[ \t]*$", string.Empty);
            return text.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n";
        }
    }
}
