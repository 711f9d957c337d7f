/*
 * Each test runs ImageDiags in quick console mode with the update check turned on and points it at
 * a local UpdateServer. That server's folder holds a version text and a copy of the executable
 * under test. Publish builds that folder and Update builds the arguments. Each test then checks
 * standard output and the files left in the app folder. A published version above the running one
 * must be downloaded and relaunched, while an equal version, or a port nothing answers on, must
 * let the run finish with its one report zip.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ImageDiags.Tests
{
    /// <summary>
    /// The update to a newer version published at UPDATEURL, served on 127.0.0.1.
    /// </summary>
    public class AutoUpdateTests
    {
        /// <summary>
        /// The arguments come from ConsoleModeTests.QuickConsole; SKIPUPDATE set to false and
        /// UPDATEURL set to url make the run ask this server for a version.
        /// </summary>
        private static string[] Update(string url)
        {
            return ConsoleModeTests.QuickConsole("-SKIPUPDATE:false", "-YESAGREE", "-UPDATEURL:" + url);
        }

        /// <summary>
        /// The served executable is the same binary as the one under test, so only the version text
        /// decides whether the run treats it as newer; the server folder sits beside the app folder
        /// with "-server" appended.
        /// </summary>
        private static UpdateServer Publish(ProgramRun run, string version)
        {
            UpdateServer server = new UpdateServer(run.AppDir + "-server");
            File.WriteAllText(Path.Combine(server.Folder, "ImageDiagsVersion.txt"), version);
            File.Copy(Path.Combine(run.AppDir, "ImageDiags.exe"), Path.Combine(server.Folder, "ImageDiags.exe"));
            return server;
        }

        [Fact]
        public void NewerVersion_IsDownloadedWithProgressAndRelaunchedInPlaceOfTheOld()
        {
            ProgramRun run = new ProgramRun();
            // The new version is given the original arguments, this one with a space.
            string logPath = run.AppDir + " logs";
            Directory.CreateDirectory(logPath);
            using (UpdateServer server = Publish(run, "99.00.000.00"))
                run.Run(Update(server.Url).Concat(new[] { "-LOGPATH:" + logPath }).ToArray());

            Assert.Contains("ImageDiags is updating, please wait...", run.StandardOutput);
            Assert.Contains("] 100%", run.StandardOutput);
            Assert.Contains("**Running a more current version of ImageDiags in a new instance.**", run.StandardOutput);
            // One zip and no OLD or NEW copy of the executable show that the swap of executables
            // left only the relaunched program and its report.
            Assert.Single(run.Files("IDR_*.zip"));
            Assert.Empty(run.Files("OLDImageDiags.exe"));
            Assert.Empty(run.Files("NEWImageDiags.exe"));
            // One IDR log inside logPath shows that the relaunched instance received the spaced
            // path as a single argument.
            Assert.Single(Directory.GetFiles(logPath, "IDR_*.log"));
        }

        [Fact]
        public void SameVersion_IsNotDownloaded()
        {
            ProgramRun run = new ProgramRun();
            using (UpdateServer server = Publish(run, "01.00.000.00"))
                run.Run(Update(server.Url));

            Assert.DoesNotContain("ImageDiags is updating", run.StandardOutput);
            Assert.Single(run.Files("IDR_*.zip"));
            // When no download follows, the version file read from the server is not left in the
            // app folder.
            Assert.Empty(run.Files("ImageDiagsVersion.txt"));
        }

        [Fact]
        public void ServerDown_LeavesTheRunToGoOn()
        {
            // FreePort gives a port that nothing listens on, so the version request fails, and the
            // run must still produce its zip.
            ProgramRun run = new ProgramRun().Run(Update(string.Format("http://127.0.0.1:{0}/", UpdateServer.FreePort())));

            Assert.DoesNotContain("ImageDiags is updating", run.StandardOutput);
            Assert.Single(run.Files("IDR_*.zip"));
        }
    }
}
