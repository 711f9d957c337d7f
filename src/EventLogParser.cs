/*
 * Gathers selected entries from Windows event logs into one text report and writes it to Log. Run
 * builds titled sections in a fixed order and registers each title as a subheading. Each section's
 * getter gets a newest-first reader from QueryEventLog, using an XPath filter over a log name or
 * an .evtx file path. It then formats the records as plain table rows, as rows with full
 * description blocks between long-section markers, or as rows with the description on the same
 * line. The formatting loops stop after a record limit and put an exception's message into the
 * text instead of throwing.
 */
using System.Diagnostics.Eventing.Reader;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System;

namespace ImageDiags
{
    class EventLogParser : ToolBase
    {
        /// <summary>
        /// Upper bound on records per section. The readers run in reverse order, so these are the
        /// newest matching entries. It is also the default for the limit parameters below.
        /// </summary>
        const int EVENTS_LIMIT = 50;
        public EventLogParser() : base("EVENTLOGS", "Event Logs Significant Entries")
        {
            enabled = true;
            description = "Filters out significant entries from Event Logs";
            Subheadings = new List<string>();
        }

        /// <summary>
        /// Sections appear in the report in call order. Each AddSubheading title is repeated word
        /// for word in the text, so renaming a section means changing both lines.
        /// </summary>
        public override void Run()
        {
            StringWriter sw = new StringWriter();

            // The note holds for every section: GetEventsFromReader and the crash and error-file
            // loops use EVENTS_LIMIT directly, and the description formatters receive it as limit.
            sw.WriteLine("\n*NOTE: All collections limited to last {0} entries.", EVENTS_LIMIT);

            AddSubheading("[Unexpected Reboots]");
            sw.WriteLine("\n[Unexpected Reboots]\n");
            sw.WriteLine("Note: 41 indicates system rebooted without clean shutdown; 6008 indicates that a shutdown was unexpected\n");
            sw.WriteLine(GetUnexpectedReboots());

            AddSubheading("[Netwtw08 5002 errors]");
            sw.WriteLine("\n[Netwtw08 5002 errors]\n");
            sw.WriteLine(GetWirelessDriverErrors());
            
            AddSubheading("[Application Errors]");
            sw.WriteLine("\n[Application Errors]\n");
            sw.WriteLine(GetApplicationCrashes());
                       

            AddSubheading("[HP SureRun Errors]");
            sw.WriteLine("\n[HP SureRun Errors]\n");
            sw.WriteLine(GetSureRunErrors());

            AddSubheading("[System Log Errors]");
            sw.WriteLine("[System Log Errors]");
            sw.WriteLine(GetSystemLogErrors());

            AddSubheading("[WER Errors]");
            sw.WriteLine("[WER Errors]");
            sw.WriteLine(GetWERErrors());

            AddSubheading("[Event Log Service Info]");
            sw.WriteLine("[Event Log Service Info]");
            sw.WriteLine("Note: 6006 indicates event log sevice was stopped.\n");
            sw.WriteLine(GetEventLogServiceInfo());

            AddSubheading("[Setup evtx]");
            sw.WriteLine("[Setup evtx]");
            sw.WriteLine(GetWindowsSetupEvents());

            // The whole report reaches the log in this single write, after every section has been
            // built.
            Log.Write(sw.ToString());
        }        

        /// <summary>
        /// Uses the inline format: each record is one row followed by its description, under a
        /// header that has a Description column.
        /// </summary>
        public string GetWindowsSetupEvents()
        {
            EventLogReader logReader = QueryEventLog("Setup", "*[System/Provider/@Name=\"Microsoft-Windows-Servicing\"]");
            return GetEventsFromReaderWithInlineDescription(logReader, EVENTS_LIMIT);
        }

        private string GetEventLogServiceInfo()
        {
            // Only event 6006 is selected. The rows carry no description.
            EventLogReader logReader = QueryEventLog("System", "*[System/EventID=6006]");
            return GetEventsFromReader(logReader);
        }

        private string GetSystemLogErrors()
        {
            // Level 2 is the Error level in the Windows event schema, so this returns System-log
            // errors of any ID, each with a full description block.
            EventLogReader logReader = QueryEventLog("System", "*[System/Level=2]");
            return GetEventsFromReaderWithDescription(logReader, EVENTS_LIMIT);
        }

        private string GetWERErrors()
        {
            EventLogReader logReader = QueryEventLog("Application", "*[System/EventID=1001]");
            return GetEventsFromReaderWithDescription(logReader, EVENTS_LIMIT);
        }

        private string GetSureRunErrors()
        {
            // Checking the fixed path here turns a missing file into a one-line message. Without
            // it, QueryEventLog would throw FileNotFoundException, and this method does not catch
            // that.
            string path = @"C:\Windows\System32\winevt\Logs\HP SureRun.evtx";

            if (!File.Exists(path))
            {
                return "SureRun log not found.";
            }

            // Passing true makes QueryEventLog open the .evtx file as a file path rather than as a
            // registered log name.
            EventLogReader logReader = QueryEventLog(path, "*[System/EventID=0]", true);
            StringBuilder sb = new StringBuilder();

            // Unlike GetEventsFromReaderWithDescription, this loop writes no "No events found."
            // line, so an empty log yields only the two markers.
            sb.AppendLine("@StartLongSection");

            try
            {
                int eventCount = 0;
                // The counter is incremented only after a non-null record, so at most EVENTS_LIMIT
                // records are written. With 60 records, the 51st read finds eventCount++ returning
                // 50, and 50 < 50 ends the loop.
                for (EventRecord eventInstance = logReader.ReadEvent(); eventInstance != null && eventCount++ < EVENTS_LIMIT; eventInstance = logReader.ReadEvent())
                {
                    sb.AppendLine(GetEventStringHeader());
                    string eventStr = FormatEventString(eventInstance);
                    // The first event property is used as the text in place of FormatDescription.
                    // A record with no properties throws here, and the catch ends the loop with
                    // the message.
                    string desc = eventInstance.Properties[0].Value.ToString();

                    sb.AppendLine(eventStr);
                    sb.AppendLine("\nEvent Data");
                    sb.AppendLine("----------");
                    sb.AppendLine(desc + "\n");

                    sb.AppendLine(new string('-', 130));
                    sb.AppendLine();
                }
            }
            catch (Exception e)
            {
                // The end marker below is still written after an exception's message.
                sb.AppendLine(e.Message);
            }

            sb.AppendLine("@EndLongSection");

            return sb.ToString();
        }

        private string GetUnexpectedReboots()
        {
            try
            {
                // The query is inside the try, so a failure to open or read the System log becomes
                // this section's text instead of escaping Run.
                EventLogReader logReader = QueryEventLog("System", "*[System/EventID=6008 or System/EventID=41]");
                return GetEventsFromReader(logReader);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private string GetWirelessDriverErrors()
        {
            try
            {
                // A record must match both the ID and the provider name.
                EventLogReader logReader = QueryEventLog("System", "*[System/EventID=5002 and System/Provider/@Name=\"Netwtw08\"]");
                return GetEventsFromReader(logReader);
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        private string GetApplicationCrashes()
        {
            // The query is outside the try. The two-line header uses the same widths as the row
            // format at 175, so each title lines up with its column.
            EventLogReader logReader = QueryEventLog("Application", "*[System/EventID=1000]");
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(
                string.Format("{0,-15} {1,-30} {2,-40} {3,-6} {4,-35} {5,-12}\n", "Level", "Date and Time", "Source", "Id", "App Name", "Version") +
                string.Format("{0,-15} {1,-30} {2,-40} {3,-6} {4,-35} {5,-12}", "-----", "-------------", "------", "--", "--------", "-------"));

            int eventCount = 0;
            try
            {
                for (EventRecord eventInstance = logReader.ReadEvent(); eventInstance != null && eventCount++ < EVENTS_LIMIT; eventInstance = logReader.ReadEvent())
                {
                    string pname = "";
                    string pver = "";

                    // The first two event properties fill the App Name and Version columns. A
                    // record with fewer properties throws, and the catch appends the message after
                    // the rows already written.
                    pname = eventInstance.Properties[0].Value.ToString();
                    pver = eventInstance.Properties[1].Value.ToString();

                    string eventStr = string.Format("{0,-15} {1,-30} {2,-40} {3,-6} {4,-35} {5,-12}",
                        eventInstance.LevelDisplayName,
                        eventInstance.TimeCreated, 
                        eventInstance.ProviderName, 
                        eventInstance.Id,
                        pname,
                        pver
                    );

                    sb.AppendLine(eventStr);
                }
            }
            catch (Exception e)
            {
                sb.AppendLine(e.Message);
            }

            return sb.ToString();
        }

        private string GetEventsFromReaderWithDescription(EventLogReader logReader, int limit = EVENTS_LIMIT)
        {
            using (StringWriter eventString = new StringWriter())
            {
                eventString.WriteLine("@StartLongSection");

                try
                {
                    int eventCount = 0;
                    for (EventRecord eventInstance = logReader.ReadEvent(); eventInstance != null && eventCount++ < limit; eventInstance = logReader.ReadEvent())
                    {
                        eventString.WriteLine(GetEventStringHeader());
                        string eventStr = FormatEventString(eventInstance);
                        string desc = eventInstance.FormatDescription();

                        eventString.WriteLine(eventStr);
                        eventString.WriteLine("\nEvent Data");
                        eventString.WriteLine("----------");
                        eventString.WriteLine(desc + "\n");

                        eventString.WriteLine(new string('-', 130));
                        eventString.WriteLine();
                    }
                    // eventCount stays 0 only when the first ReadEvent returns null, because the
                    // increment sits after the null test.
                    if (eventCount == 0)
                    {
                        eventString.WriteLine("No events found.");
                    }
                }
                catch (Exception e)
                {
                    eventString.WriteLine(e.Message);
                }

                // The end marker follows an exception's message too, so the block is always closed.
                eventString.WriteLine("@EndLongSection");

                return eventString.ToString();
            }
        }

        /// <summary>
        /// The single header is written once, before the loop. Each row is FormatEventString's
        /// fixed-width columns followed directly by the description, with no separator.
        /// </summary>
        private string GetEventsFromReaderWithInlineDescription(EventLogReader logReader, int limit = EVENTS_LIMIT)
        {
            using (StringWriter eventString = new StringWriter())
            {
                try
                {
                    int eventCount = 0;
                    eventString.WriteLine(GetEventStringHeaderWithDescription());

                    for (EventRecord eventInstance = logReader.ReadEvent(); eventInstance != null && eventCount++ < limit; eventInstance = logReader.ReadEvent())
                    {
                        string str = FormatEventString(eventInstance) + eventInstance.FormatDescription();

                        eventString.WriteLine(str);
                    }
                    if (eventCount == 0)
                    {
                        eventString.WriteLine("No events found.");
                    }
                }
                catch (Exception e)
                {
                    eventString.WriteLine(e.Message);
                }

                return eventString.ToString();
            }
        }

        /// <summary>
        /// No limit parameter is taken; EVENTS_LIMIT always applies. An empty result leaves just
        /// the header, since no "No events found." line is written.
        /// </summary>
        private string GetEventsFromReader(EventLogReader logReader)
        {
            StringBuilder sb = new StringBuilder();
            int eventCount = 0;

            try
            {
                sb.AppendLine(GetEventStringHeader());
                for (EventRecord eventInstance = logReader.ReadEvent(); eventInstance != null && eventCount++ < EVENTS_LIMIT; eventInstance = logReader.ReadEvent())
                {
                    sb.AppendLine(FormatEventString(eventInstance));
                }
            }
            catch (Exception e)
            {
                sb.AppendLine(e.Message);
            }

            return sb.ToString();
        }

        /// <summary>
        /// If reading LevelDisplayName throws, the Level column shows the text "null" and the row
        /// is still produced. The columns are padded to 15, 30, 40 and 8 characters.
        /// </summary>
        private string FormatEventString(EventRecord eventInstance)
        {
            string level = "null";
            try
            {
                level = eventInstance.LevelDisplayName;
            } catch(Exception)
            {
            }
            return string.Format("{0,-15} {1,-30} {2,-40} {3,-8}",
                level,
                eventInstance.TimeCreated,
                eventInstance.ProviderName,
                eventInstance.Id);
        }

        /// <summary>
        /// Each dash run matches its title's length: "Level" 5, "Date and Time" 13, "Source" 6,
        /// "Id" 2.
        /// </summary>
        private string GetEventStringHeader()
        {
            return string.Format("{0,-15} {1,-30} {2,-40} {3,-6}\n{4,-15} {5,-30} {6,-40} {7,-6}",
                    "Level", "Date and Time", "Source", "Id", new string('-', 5), new string('-', 13), new string('-', 6), new string('-', 2));
        }

        /// <summary>
        /// Same as GetEventStringHeader with an Id width of 8, matching FormatEventString, plus a
        /// Description title and 11 dashes, the length of "Description".
        /// </summary>
        private string GetEventStringHeaderWithDescription()
        {
            return string.Format("{0,-15} {1,-30} {2,-40} {3,-8}{4}\n{5,-15} {6,-30} {7,-40} {8,-8}{9}",
                    "Level", "Date and Time", "Source", "Id", "Description", new string('-', 5), new string('-', 13), new string('-', 6), new string('-', 2), new string('-', 11));
        }

        /// <summary>
        /// With filepath true, logname is a file path and must exist, or FileNotFoundException is
        /// thrown. Otherwise logname names a registered log such as "System".
        /// </summary>
        private EventLogReader QueryEventLog(string logname, string query, bool filepath = false)
        {
            EventLogQuery queryInterface;
            if (filepath)
            {
                if(!File.Exists(logname))
                {
                    throw new FileNotFoundException( logname + " not found on system");
                }
                queryInterface = new EventLogQuery(logname, PathType.FilePath, query);
            }
            else
            {
                queryInterface = new EventLogQuery(logname, PathType.LogName, query);
            }

            // Reading newest first is what makes each limit keep the most recent entries.
            queryInterface.ReverseDirection = true;
            return new EventLogReader(queryInterface);
        }
    }
}
