/*
 * Runs a bundled platform discovery executable and captures its standard output into an XML file
 * in toolPath. It then logs an indented rendering of that XML, followed by the nonblank lines of
 * the text log the tool writes itself. Exceptions in Run are logged rather than thrown, and XML
 * read failures become a line in the rendered text.
 */
using System;


using System.IO;

using System.Xml;

namespace ImageDiags
{
    public class IAMT : ToolBase

    {

        const string PLATFORM_DISCOVERY_FILENAME = "PlatformDiscovery.exe";

        const string PLATFORM_DISCOVERY_LOGFILENAME = "PlatformDiscovery.log";

        const string PLATFORM_DISCOVERY_XMLFILENAME = "PlatformDiscovery.xml";

        const int ERROR_SUCCESS = 0;

        const int ERROR_FILE_NOT_FOUND = 2;

        const int ERROR_GEN_FAILURE = 31;

        const int IAMT_ERROR_WITH_WARNINGS = 32;

        const int IAMT_ERROR_GEN_FAILURE = 33;

        public IAMT() :

            base("IAMT", "Intel AMT")

        {

            enabled = true;

            description = "Collects IAMT (Intel Active Management Technology) chipset information using Intel PlatformDiscovery.exe";

            estimatedTimeRequired = 10;

        }

        public override void Run()

        {

            try

            {

                // WRT is stopped around the discovery run and restarted only if this call reported
                // stopping it, even when ExecuteProcess throws. A service that was already stopped
                // stays stopped.
                bool serviceStopped = Util.StopService("WRT");

                string logFilePath = Path.Combine(toolPath, PLATFORM_DISCOVERY_LOGFILENAME);

                string xmlFilePath = Path.Combine(toolPath, PLATFORM_DISCOVERY_XMLFILENAME);

                // FileMode.Create truncates any earlier file. FileShare.Read lets others read it
                // while it is being written.
                FileStream fs = new FileStream(xmlFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);

                StreamWriter sw = new StreamWriter(fs);

                string imgDiagToolPath = Path.Combine(toolPath, PLATFORM_DISCOVERY_FILENAME);

                string imgDiagToolArguments = string.Format("/Verbose /LogFile \"{0}\"", logFilePath);

                try
                {
                    // Tool output goes into the XML file through sw. The return value is not
                    // checked, so the outcome is judged only by which files exist afterwards.
                    Util.ExecuteProcess(imgDiagToolPath, imgDiagToolArguments, sw, true);
                }
                finally
                {
                    if (serviceStopped) Util.StartService("WRT");

                    // Closing the writer flushes its buffer to disk, which must happen before
                    // ReadPlatformDiscoveryData loads the file.
                    sw.Close();
                }

                // Normally true, since the FileStream above created the file; an empty file then
                // fails to parse, and the catch in ReadPlatformDiscoveryData reports it.
                if (File.Exists(xmlFilePath))

                {

                    StringWriter sw1 = new StringWriter();

                    ReadPlatformDiscoveryData(xmlFilePath, sw1);

                    Log.Write(sw1.ToString());

                }

                else

                    Log.Write($"IAMT PlatformDiscovery xml file \"{xmlFilePath}\" was not found.");

                //Bring in the log results

                if (File.Exists(logFilePath))

                {

                    Log.Write("PlatformDiscovery tool log results:\n");

                    string[] lines = File.ReadAllLines(logFilePath);

                    foreach (string line in lines)

                    {

                        // Lines that are blank after trimming are skipped, but kept lines are
                        // logged untrimmed.
                        if (!line.Trim().Equals(string.Empty))

                            Log.Write(line);

                    }

                }

                else

                    Log.Write($"IAMT PlatformDiscovery log file \"{logFilePath}\" was not found.");

            }

            catch (Exception ex)

            {

                Log.Write(ex);

            }

        }

        private static void ReadPlatformDiscoveryData(string xmlLogFilePath, TextWriter tw)

        {

            //--- produce a nice format print-out

            try

            {

                XmlDocument doc = new XmlDocument();

                // With no resolver, XmlDocument does not fetch external DTDs or entities while
                // loading the tool's output.
                doc.XmlResolver = null;

                doc.Load(xmlLogFilePath);

                // Walks the document's top-level nodes; WriteNode ignores non-element nodes such
                // as the XML declaration, so in practice only the root element is rendered.
                foreach (XmlNode aNode in doc)

                {

                    WriteNode(tw, aNode, 0);

                }

            }

            catch (Exception ex)

            {

                tw.WriteLine(" An error occurred reading the Intel AMT discovery tool data in \"{0}\" - Message:{1}", PLATFORM_DISCOVERY_XMLFILENAME, ex.Message);

            }

        }

        /// <summary>
        /// Renders an element as "Name", or "Name: text" when its first child is a text node,
        /// indented one tab per level. Its attributes follow one level deeper, then its children
        /// recursively; text nodes print nothing. E.g. &lt;a
        /// x="1"&gt;&lt;b&gt;2&lt;/b&gt;&lt;/a&gt; gives "a", "\tx: 1", "\tb: 2".
        /// </summary>
        private static void WriteNode(TextWriter tw, XmlNode node, int level)

        {

            //LET'S CHECK THE BASIC INDENT, NODE TYPE

            if (node.NodeType == XmlNodeType.Element)

            {

                //CHECK INDENTION

                if (level > 0)

                {

                    if (node.FirstChild != null)

                    {

                        // IF THERE IS A NODE

                        if (node.FirstChild.NodeType == XmlNodeType.Text)

                            tw.WriteLine(Tabs(level) + node.Name + ": {0}", node.FirstChild.InnerText);

                        else

                            tw.WriteLine(Tabs(level) + node.Name);

                    }

                    else

                        tw.WriteLine(Tabs(level) + node.Name);

                }

                else if (level == 0)

                {

                    if (node.FirstChild != null && node.FirstChild.NodeType == XmlNodeType.Text)

                        tw.WriteLine(node.Name + ": {0}", node.FirstChild.InnerText);

                    else

                        tw.WriteLine(node.Name);

                }

                //ADD ANY ATTRIBUTES TO OUTPUT

                foreach (XmlAttribute attrib in node.Attributes)

                {

                    tw.WriteLine(Tabs(level + 1) + "{0}: {1}", attrib.Name, attrib.Value);

                }

                // WRITE ANY CHILD NODES

                foreach (XmlNode childNode in node.ChildNodes)

                {

                    WriteNode(tw, childNode, level + 1);

                }

            }

        }

        private static string Tabs(int n)

        {

            return new string('\t', n);

        }

    }

}
