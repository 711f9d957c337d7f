/*
 * Runs the Windows System File Checker in verify-only mode through cmd.exe, then scans the
 * component-servicing log under the Windows logs folder for lines that report repairs. The
 * constructor fills the inherited command settings, and Run lets the base class run the command
 * before parsing. The kept lines go to the shared Log and to RepairLines, and the log file itself
 * is added to the Archive.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ImageDiags {
    public class SFC : CommandLineExe {
        string cbsLogsPath = Path.Combine(Environment.GetEnvironmentVariable("windir"), "logs\\cbs\\");
        List<string> repairLines = new List<string>();

        public SFC()
            : base("SFC", "System File Checker") {
            timeout = 1800000; // 30 minutes
            filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
            // /c makes cmd.exe exit when sfc.exe finishes; /VERIFYONLY scans without replacing
            // files.
            arguments = string.Format(@"/c sfc.exe /VERIFYONLY");
            description = "Search for system file corruption using Microsoft SFC (System File Checker)";
            estimatedTimeRequired = 600;
        }

        public override void Run() {
            // Called first so the configured scan runs before its log is read.
            base.Run();

            string sfcLogFile = Path.Combine(cbsLogsPath, "cbs.log");
            if (File.Exists(sfcLogFile)) {
                FileStream fileStream = null;
                StreamReader streamReader = null;
                int lineNumber = 0;

                // Parse cbs.log to extract SFC results. This is a layer of indirection that could be avoided in this case;
                // however the code is architected with this process in mind so that we can implement some intelligence
                // when identifying important SFC results.
                if (File.Exists(sfcLogFile)) {
                    try {
                        // FileShare.ReadWrite lets the log open while another process still holds
                        // it for writing; a stricter share mode would make the open fail in that
                        // case.
                        fileStream = new FileStream(sfcLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        streamReader = new StreamReader(fileStream);

                        while (streamReader.Peek() >= 0) {
                            string line = streamReader.ReadLine();

                            int srIndex = line.IndexOf("[SR]", StringComparison.InvariantCultureIgnoreCase);
                            // Each phrase search starts at srIndex, and the tag itself occupies
                            // that position, so any hit lies after the tag and the > 0 tests
                            // accept every one. For example "[SR] Cannot repair member file" is
                            // kept, while "[SR] Verify complete" is dropped.
                            if (srIndex >= 0) {
                                // Keep the [SR] lines that report repair results
                                if (line.IndexOf("Cannot repair", srIndex, StringComparison.InvariantCultureIgnoreCase) > 0 ||
                                    line.IndexOf("Repaired", srIndex, StringComparison.InvariantCultureIgnoreCase) > 0 ||
                                    line.IndexOf("Repairing", srIndex, StringComparison.InvariantCultureIgnoreCase) > 0) {
                                    repairLines.Add(line);
                                }
                            }
                            lineNumber++;
                        }

                        // Print the results
                        Log.Write("\nSFC Errors:");
                        // This branch is also taken when the log has no [SR] lines at all.
                        if (repairLines.Count > 0) {
                            foreach (string repairLine in repairLines) {
                                Log.Write(repairLine);
                            }
                        } else {
                            Log.Write("No errors found");
                        }
                        Log.Write();

                        // Archive the logfile that was generated
                        if (File.Exists(sfcLogFile)) {
                            // The whole log is archived, not only the filtered lines.
                            Archive.AddFile(sfcLogFile, commandName);
                        } else {
                            Log.Write("sfc.log file not found.");
                        }
                    } catch (Exception objEx) {
                        // Read and archive errors are logged rather than thrown, and finally still
                        // closes both streams.
                        Log.Write(objEx);
                    } finally {
                        if (streamReader != null) {
                            streamReader.Close();
                        }
                        if (fileStream != null) {
                            fileStream.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public IList<string> RepairLines {
            get { return repairLines; }
        }

        public void Stop() {
        }

        public override void Cleanup() {
        }
    }
}
