/*
 * Logs audio device details in three parts. First come all Win32_SoundDevice fields through the
 * WMIC helper, then a bare listing of .dat files in the system drivers folder taken from a cmd.exe
 * dir command. Last come file versions for specific audio driver files found by further dir
 * commands. GetBlockedAudioDriverFileVersions returns its report as text for Run to log in one
 * call. Exceptions in Run are logged, while those in the driver-file section are swallowed,
 * keeping whatever text was gathered before the failure.
 */
using System;

using System.Diagnostics;

using System.IO;


using System.Management;

namespace ImageDiags

{
    public class Sound : ToolBase

    {

        public Sound() :

            base("AUDIO", "Audio Devices", ToolPriority.MinimumRecommended)

        {

            enabled = true;

            description = "-Collect sounds device information using WMI provider Win32_SoundDevice\n-Collect Realtek and Fortmedia DAT file details\n-Collect audio driver file details for Conextant";

        }

        public override void Run()

        {

            try

            {

                //List sound device WMI info

                WMIC wmic = new WMIC();

                wmic.Path = "Win32_SoundDevice";

                wmic.Fields = "/ALL";

                wmic.Run();

                Log.Write("\n***NOTE: The following table is wide - please scroll right to see all fields.***\n");

                Log.Write(wmic.Results);

                StringWriter sw = new StringWriter();

                sw.WriteLine("Note: This section reports on the DAT files found in C:\\Windows\\Sytem32\\Drivers folder.");
                sw.WriteLine("Note: Normally, you should see 4 different named files that have what looks like a HW ID or System ID in the file name before");
                sw.WriteLine("Note: the file extension. If multiple files with different System IDs are seen this is an indication that the audio tuning maybe");
                sw.WriteLine("Note: incorrect and the internal microphone may not work properly, or in some cases it may not record at all.");
                sw.WriteLine("Note: We only care about the last four characters in the filename before the file extension for this check.");
                sw.WriteLine("Note: Example:  SAMSfppch_103C854A.dat");
                sw.WriteLine("Note:       and SAMSfppch_103C854D.dat should not both be present on the same computer where 854A and 854D are for different models.");

                sw.WriteLine("Reporting on DAT files found in C:\\Windows\\Sytem32\\Drivers folder.");
                // The dir command runs through cmd.exe with standard output redirected, so each
                // file name is read back line by line into sw.
                Process process = new Process();

                ProcessStartInfo startInfo = new ProcessStartInfo();

                startInfo.FileName = "cmd.exe";

                string DirCommand = "dir c:\\windows\\system32\\drivers\\*.dat /b";


                startInfo.Arguments = string.Format("/c \"{0}\"", DirCommand);

                startInfo.UseShellExecute = false;

                startInfo.CreateNoWindow = true;

                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                startInfo.RedirectStandardOutput = true;

                process.StartInfo = startInfo;

                process.Start();

                // The first ReadLine runs before EndOfStream is tested; at end of stream ReadLine
                // returns null, which WriteLine writes as an empty line.
                do
                {
                    sw.WriteLine(process.StandardOutput.ReadLine());
                } while (!process.StandardOutput.EndOfStream);
                Log.Write(sw.ToString());

                Log.Write(GetBlockedAudioDriverFileVersions());

            }

            catch (Exception ex)

            {

                Log.Write(ex);

            }

        }

        private string GetBlockedAudioDriverFileVersions()

        {

            StringWriter sw = new StringWriter();

            sw.WriteLine($"\nConexant Audio Driver File Details");

            sw.WriteLine($"------------------------------------");


            sw.WriteLine($"\nNote: There is a Conexant audio driver block that MS put that blocks migration to Windows 10 20H1 (2004). See the link below for details");
            sw.WriteLine($"\n CX64APO.dll must be version 1.113.0.0 or later.");
            sw.WriteLine($"\n SECOMN64.DLL must be version 2.0.8.43 or later.");
            sw.WriteLine($"\n UCI64a231.DLL must be version 7.231.3.0 or newer for Windows 10 2004.");
            sw.WriteLine($"\n Note: the version number part will change in the filename so the number after UCI64a usually matches the 3 digit number in the version.");
            sw.WriteLine($"https://docs.microsoft.com/en-us/windows/release-information/status-windows-10-2004#417msgdesc");
            sw.WriteLine();

            //Conexant
            try
            {
                //Find files
                StringWriter output = new StringWriter();
                // The three dir commands are chained with '&', so each runs whatever the previous
                // one's result, and a folder with no match does not stop the rest. /s searches
                // subfolders, and with /b each match is printed as a full path.
                Util.ExecuteProcess("cmd.exe", "/c dir /s C:\\Windows\\system32\\drivers\\chdrt*.sys /b & dir /s C:\\Windows\\system32\\DriverStore\\chdrt*.sys /b & dir /s C:\\Windows\\system32\\CX64APO.dll /b & ", output);
                // Splits on CRLF only and drops empty entries; File.Exists below filters out any
                // line that is not a file path.
                string[] files = output.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string file in files)
                {
                    if (File.Exists(file))
                    {
                        FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(file);
                        // Shows the parent folder plus the file name, padded to 55 characters, so
                        // C:\Windows\System32\drivers\x.sys is shown as "drivers\x.sys".
                        sw.WriteLine($"{Path.Combine(Path.GetFileName(Path.GetDirectoryName(file)), Path.GetFileName(file)),-55} {myFileVersionInfo.FileVersion}");
                    }
                }

                sw.WriteLine();
                //list all the UCI files we find in the specific folder

                string[] UCIfiles = Directory.GetFiles(System.Environment.SystemDirectory, "uci*.dll");

                // Unlike the dir searches, this lists only the top level of the system directory.
                foreach (string UCIfile in UCIfiles)
                {

                    // A per-file try lets one unreadable file be reported while the loop
                    // continues.
                    try
                    {

                        FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(UCIfile);

                        sw.WriteLine($"{Path.GetFileName(UCIfile),-20} {myFileVersionInfo.FileVersion}");

                    }

                    catch (System.Exception )
                    {

                        sw.WriteLine($"{Path.GetFileName(UCIfile)} - problem getting info; please check Windows drivers directory.");

                    }

                }

                sw.WriteLine($"\n\nSound Research Effects Driver Details");
                sw.WriteLine($"---------------------------------------");
                output.Flush();
                // Clears the reused writer's buffer so the next split sees only the second
                // command's output; Flush on a StringWriter does not empty it.
                output.GetStringBuilder().Clear();
                Util.ExecuteProcess("cmd.exe", "/c dir /s C:\\Windows\\System32\\SECOMN64.dll /b", output);
                files = output.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string file in files)
                {
                    if (File.Exists(file))
                    {
                        FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(file);
                        sw.WriteLine($"{Path.Combine(Path.GetFileName(Path.GetDirectoryName(file)), Path.GetFileName(file)),-55} {myFileVersionInfo.FileVersion}");
                    }

                }

            }

            catch (System.Exception)
            {

            }

            return sw.ToString();

        }

    }

}
