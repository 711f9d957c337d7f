using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace ImageDiags.Tests
{
    /// <summary>
    /// Softpaq Analysis (SP) against the stand-in softpaq catalog of stubs/catalog, served on
    /// 127.0.0.1.
    /// </summary>
    [Collection("Full run")]
    public class SoftpaqAnalysisTests
    {
        private readonly FullRun run;

        public SoftpaqAnalysisTests(FullRun run)
        {
            this.run = run;
        }

        private static string Row(string section, string softpaqId)
        {
            return section.Split('\n').Single(line => line.Contains(" " + softpaqId + " "));
        }

        [Fact]
        public void Sp_ListsTheBoardsSoftpaqsByInstalledStatusAndArchivesTheirCvaFiles()
        {
            string section = run.Section("Softpaq Analysis");

            // BIOS 01.12.00 against the machine's 01.10.00; the driver file is not on the
            // machine; chrome.exe has the version of the .cva file.
            Assert.StartsWith("out of date", Row(section, "sp140001"));
            Assert.StartsWith("not installed", Row(section, "sp140002"));
            Assert.StartsWith("up to date", Row(section, "sp140003"));
            Assert.Contains("6.0.8960.1", Row(section, "sp140002"));
            // sp99000 has the name of the newer sp140002; sp140004 may not be distributed.
            Assert.DoesNotContain(" sp99000 ", section);
            Assert.DoesNotContain(" sp140004 ", section);
            Assert.Contains("Softpaq Analysis/sp140002.cva", run.Entries);
            Assert.Contains("Softpaq Analysis/71234.xml", run.Entries);
        }

        [Fact]
        public void Sp_WithTheServerDown_LogsTheFailedDownloadAndTheRunGoesOn()
        {
            string url = string.Format("http://127.0.0.1:{0}/ProductCatalog.zip", UpdateServer.FreePort());
            ProgramRun sp = new ProgramRun().Run(ConsoleModeTests.QuickConsole("-YESAGREE", "-SP", "-PRODUCTCATALOGURL:" + url));

            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(sp.AppDir, sp.Files("IDR_*.zip").Single())))
            {
                string log = new StreamReader(zip.Entries.Single(e => e.Name.EndsWith(".log")).Open()).ReadToEnd();
                Assert.Contains("AcquireProductCatalog failed to download catalog file " + url, log);
                Assert.Contains("Tools completed:", log);
            }
        }
    }
}
