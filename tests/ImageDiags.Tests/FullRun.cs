using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace ImageDiags.Tests
{
    /// <summary>
    /// One console run of every tool (-ALL) on the stand-in machine, with the stand-in softpaq
    /// catalog served, shared by the tool tests.
    /// </summary>
    public sealed class FullRun
    {
        public FullRun()
        {
            Run = new ProgramRun();
            using (UpdateServer catalog = UpdateServer.Catalog(Run.AppDir + "-catalog"))
                Run.Run(ConsoleModeTests.Console("-YESAGREE", "-ALL", "-PRODUCTCATALOGURL:" + catalog.CatalogUrl));
            ArchiveName = Run.Files("IDR_*.zip").Single();
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(Run.AppDir, ArchiveName)))
            {
                Entries = zip.Entries.Select(e => e.FullName).ToList();
                string name = Path.GetFileNameWithoutExtension(ArchiveName);
                Log = new StreamReader(zip.GetEntry(name + ".log").Open()).ReadToEnd();
                Html = new StreamReader(zip.GetEntry(name + ".htm").Open()).ReadToEnd();
            }
        }

        internal ProgramRun Run { get; private set; }
        public string ArchiveName { get; private set; }
        public IList<string> Entries { get; private set; }
        public string Log { get; private set; }
        public string Html { get; private set; }

        /// <summary>
        /// What a tool logged: from its heading to its "time required" line, or to the next
        /// tool's when it ended in an exception.
        /// </summary>
        public string Section(string displayName)
        {
            int start = Log.IndexOf("[" + displayName + "]");
            Assert.True(start >= 0, "No section " + displayName);
            int end = Log.IndexOf(displayName + " time required:", start);
            return Log.Substring(start, (end < 0 ? Log.IndexOf(" time required:", start) : end) - start);
        }
    }

    [CollectionDefinition("Full run")]
    public class FullRunCollection : ICollectionFixture<FullRun> { }
}
