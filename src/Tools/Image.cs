/*
 * Reports evidence of a factory preinstalled OS image in C:\System.sav and logs it together with
 * listings of that folder and C:\Recovery. It first classifies the image from one folder and one
 * log file, then copies in the text of a fixed set of files. It then lists every path under
 * system.sav, adding a related-file annotation where a path equals one that the engineering
 * reports collector gathers. All output accumulates in one StringWriter that is logged once at the
 * end, so an exception loses the whole report and logs only the exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ImageDiags.Tools
{
    internal class Image : ToolBase
    {
        public Image() : base("Image", "IXVEVO OS Image Information", ToolPriority.MinimumRecommended)
        {
            enabled = true;
            isHPSpecific = true;
        }

        public override void Run()
        {
            try
            {
                // Files whose full text is copied into the report when present; each missing one
                // gets a one-line note instead.
                var WindowsImage = new List<string> { @"C:\SYSTEM.SAV\info.bom", @"C:\SYSTEM.SAV\CTO.TXT", @"C:\SYSTEM.SAV\CTOHW.TXT", @"C:\SYSTEM.SAV\cpqdl.ini" };
                StringWriter sw = new StringWriter();

                // By checking first for the presence of the C:\System.sav folder and then some specific files in that folder, we can better determine
                // whether this is a IXVEVO preinstalled or cloud recovered image
                if (Directory.Exists(@"C:\System.sav\logs\osit"))
                {
                    sw.WriteLine("The folder C:\\System.sav\\logs\\osit exists");
                    // Only checked when the osit log folder exists: with install_fpp.log present
                    // the image counts as preinstalled, without it as cloud recovered.
                    if(File.Exists(@"C:\System.sav\logs\install_fpp.log"))
                    {
                        sw.WriteLine("The file C:\\System.sav\\logs\\install_fpp.log exists");
                        sw.WriteLine("This is an IXVEVO preinstalled image or a Modern Managed Device built from an IXVEVO preinstalled image.");
                    }
                    else
                    {
                        sw.WriteLine("This is an IXVEVO cloud recovered image.");
                    }
                }
                else
                {
                    sw.WriteLine("The folder C:\\System.sav\\logs\\osit was not found, so this is most likley not a IXVEVO preinstalled image, or cloud recovery image.");
                }

                WindowsImage.ForEach(fileToCheck =>
                {
                    sw.WriteLine("Checking for the presence of {0} to determine if this an an IXVEVO OS Image.", fileToCheck);
                    FileInfo fi = new FileInfo(fileToCheck);
                    if (fi.Exists)
                    {
                        sw.WriteLine(File.ReadAllText(fileToCheck));
                    }
                    else
                    {
                        sw.WriteLine("No {0} file found indicating this is an IXVEVO OS Image.", fileToCheck);
                    }
                });

                // FromPath values of the collection table; each listed path is compared against
                // them case-insensitively to decide which lines get an annotation.
                IEnumerable<string> cannedPaths = EngineeringReportsCollector.GetEngineeringReportsCollectionTable().Select(row => row.FromPath);

                // Add a list of all the contents of the c:\system.sav to the report and for those that match cannedPaths above
                // annotate with link to that file.
                sw.WriteLine("Contents of c:\\system.sav:");
                Process p = new Process();
                ProcessStartInfo pStartInfo = new ProcessStartInfo();
                pStartInfo.FileName = "cmd.exe";
                // dir /s /b prints one full path per line, recursively, which is the form the
                // comparison with cannedPaths needs.
                pStartInfo.Arguments = String.Format("/c \"{0}\"", "dir c:\\system.sav /s /b");
                pStartInfo.UseShellExecute = false;
                pStartInfo.CreateNoWindow = true;
                pStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Standard output is redirected so the loop can read the listing line by line into
                // sw.
                pStartInfo.RedirectStandardOutput = true;
                p.StartInfo = pStartInfo;
                p.Start();
                do
                {
                    var strLine = p.StandardOutput.ReadLine();
                    sw.WriteLine(strLine);

                    // Reference a collected file if output line from dir command is a match
                    var foundCollectedPath = cannedPaths.ToList().FindIndex(collectedPath => collectedPath.Equals(strLine, StringComparison.OrdinalIgnoreCase)) != -1;
                    if (foundCollectedPath)
                    {
                        // The annotation target is built from the file name only. For
                        // C:\SYSTEM.SAV\logs\a.log it becomes System Logs\PreinstallLogs\a.log;
                        // for C:\SYSTEM.SAV\CTO.TXT it becomes System Logs\Preinstall\CTO.TXT.
                        string preinstallSubPath = (strLine.IndexOf("system.sav\\logs", StringComparison.OrdinalIgnoreCase) >= 0) ? "Logs" : string.Empty;
                        sw.WriteLine(Util.CreateRelatedFileAnnotation(string.Format(@"System Logs\Preinstall{0}\{1}", preinstallSubPath, Path.GetFileName(strLine))));
                    }
                }
                while (!p.StandardOutput.EndOfStream);

                sw.WriteLine();
                sw.WriteLine("Contents of c:\\Recovery:");
                // Util.ExecuteProcess writes this second listing straight into sw, with no
                // annotation step.
                Util.ExecuteProcess("cmd.exe", "/c dir c:\\recovery /s /b", sw);
                Log.Write(sw.ToString());
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }
    }
}
