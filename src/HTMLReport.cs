using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Configuration;

namespace ImageDiags
{
    /// <summary>
    /// Turns the log file into an HTML page with a table of contents, per-tool sections and links.
    /// The static lists persist between calls, and GetEnabledTools appends to EnabledTools on every
    /// build.
    /// </summary>
    class HTMLReport
    {
        //DEFINE OPENING AND CLOSING TAGS OF HTML PAGE
        private static string openingTags = "<!DOCTYPE html> <html lang=\"en\"><head><meta charset=\"utf-8\" /><meta name=\"format-detection\" content=\"telephone=no\"/></head><body>";
        private static string closingTags = "</body></html>";

        //CONFIGURE TABLE OF CONTENTS LINK
        private static String TABLE_OF_CONTENTS_LINK = "<a href=\"#toc_container\">Back to top</a><br>";

        //DICTIONARY FOR RELATED FILE LINKS
        static IDictionary<string, List<string>> ArchiveLinks = new Dictionary<string, List<string>>();
        //DICTIONARY FOR SUBHEADING STRINGS
        public static IDictionary<string, List<string>> SubheadingsByDisplayName = new Dictionary<string, List<string>>();
        //TO GET LIST OF TOOLS EXECUTED
        static List<string> EnabledTools = new List<string>();

        public static void BuildHTMLReport(string fileNameWithoutExtension)
        {
            // The page is written as "<name>.htm" under Util.ApplicationPath.
            string htmlPath = Path.Combine(Util.ApplicationPath, string.Format("{0}.htm", fileNameWithoutExtension));

            // This must run before the table of contents and log conversion, because both match
            // lines against EnabledTools.
            GetEnabledTools();

            FileStream fileStream = null;
            StreamWriter streamWriter = null;

            try
            {
                // Append mode extends an existing file of the same name instead of replacing it.
                fileStream = new FileStream(htmlPath, FileMode.Append, FileAccess.Write, FileShare.Read);
                streamWriter = new StreamWriter(fileStream);

                streamWriter.WriteLine(openingTags);
                //CALL FUNCTION TO WRITE CSS STYLES TO HTML
                WriteStyle(streamWriter);
                streamWriter.Write(Util.ReportHeaderText);
                WriteTableOfContents(streamWriter);

                if (File.Exists(Log.FilePath))
                {
                    WriteLogToHTML(streamWriter);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                if (streamWriter != null)
                {
                    // Written in finally so the page is closed even if building the body fails.
                    // When the FileStream could not be opened, the writer is null and nothing is
                    // written.
                    streamWriter.Write(closingTags);
                    streamWriter.Close();
                }

                if (File.Exists(htmlPath))
                {
                    Archive.AddFile(htmlPath);
                    ConfigurationManager.AppSettings["HTML"] = Path.Combine(Environment.CurrentDirectory, htmlPath);
                }
            }
        }

        private static void WriteTableOfContents(StreamWriter sw)
        {
           sw.Write("<br>");
           sw.WriteLine("<div id=\"toc_container\">");
           sw.WriteLine("<p class=\"toc_title\">Report Contents</p>");
           sw.WriteLine("<ul class=\"toc_list\">");

           foreach (string tool in EnabledTools)
           {
               // Tool names are stored with brackets, and Substring(1, Length - 2) strips them,
               // e.g. "[Disk]" becomes "Disk". This must match the id written by OpenDivTag.
               sw.WriteLine(string.Format("<li><a href=\"#{0}\">{0}</a></li>", tool.Substring(1, (tool.Length - 2))));
           }

           sw.WriteLine("</ul>");
           sw.WriteLine("</div>");
        }

        private static void WriteStyle(StreamWriter sw)
        {
            StreamReader visualStylesStreamReader = null;

            try
            {
                // The embedded CSS is extracted to ToolPath, then copied line by line into the
                // style element.
                string visualStylesFilePath = Path.Combine(Util.ToolPath, "ReportStyles.css");

                sw.WriteLine("<style>");

                //extract style css
                Util.ExtractEmbeddedResource("ImageDiags.Util.ReportStyles.css", visualStylesFilePath);
                visualStylesStreamReader = new StreamReader(visualStylesFilePath);

                string visualStylesLine;
                while ((visualStylesLine = visualStylesStreamReader.ReadLine()) != null)
                {
                    sw.WriteLine(visualStylesLine);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                // Closed in finally, so a failed extraction still leaves a well-formed, empty
                // style element.
                sw.WriteLine("</style>");
                if (visualStylesStreamReader != null)
                    visualStylesStreamReader.Close();
            }
        }

        private static void WriteLogToHTML(StreamWriter sw)
        {
            FileStream fileStream = null;
            StreamReader streamReader = null;

            try
            {
                //open XML log file to read with char Stream Reader
                fileStream = new FileStream(Log.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                streamReader = new StreamReader(fileStream);

                // Counts only tool section divs. They are closed at the next heading and at the
                // end of the file.
                int openDivCount = 0;

                //iterate for each line of the log file, using current line and readline
                string currentLine;
                // Everything before the first tool heading is skipped and does not appear in the
                // report.
                while ((currentLine = streamReader.ReadLine()) != null)
                {
                    if (LineIsAToolHeading(currentLine))
                        break;
                }

                string currentTool = string.Empty;

                // A log with no tool heading leaves nothing to convert; the scripts are still written.
                if (currentLine != null)
                do
                {
                    // Lines starting with "Archived: " are dropped from the page.
                    if (currentLine.StartsWith("Archived: "))
                    {
                        //ignore archived files
                    }
                    else if (LineIsAToolHeading(currentLine))
                    {
                        HandleToolHeading(currentLine, ref currentTool, ref openDivCount, sw);
                    }
                    else
                    {
                        //If currentLine is a subheading, write to table of contents and anchor
                        if (CurrentToolHasSubheadings(currentTool))
                        {
                            // The presence check comes first because LineIsASubheading indexes the
                            // dictionary, which throws for a tool without subheadings.
                            if (LineIsASubheading(currentLine, currentTool))
                            {
                                WriteLinkToToolHeading(currentLine, currentTool, sw);
                                // In a do-while, continue jumps to the loop condition, so the next
                                // line is still read.
                                continue;
                            }
                        }

                        //parse string array looking for "@[tag] -> [tag info]" hyperlink
                        if (LineHasRelatedFileAnnotation(currentLine))
                        {
                            WriteAnnotatedFileLink(currentLine, sw);
                            continue;
                        }

                        // Exact match only. The div opened here is not counted in openDivCount; it
                        // is closed by the "@EndLongSection" line.
                        if (currentLine.Equals("@StartLongSection"))
                        {
                            OpenCollapsibleSectionTag(sw);
                            continue;
                        }

                        //search for URL tokens, convert to HTML code for HYPERLINK
                        string tokenFound = CheckForURLTokens(currentLine);
                        
                        //if line has "<" or ">" escape them and do not add hyperlinks,
                        //so the line shows as text and is not read as markup
                        if (currentLine.Contains("<") || currentLine.Contains(">"))
                        {
                            // Lines with angle brackets are HTML-encoded inside pre, and no links
                            // are added to them.
                            sw.WriteLine(string.Format("<pre>{0}</pre>", System.Net.WebUtility.HtmlEncode(currentLine)));
                        }
                        else
                        {       
                            if (tokenFound != string.Empty)
                            {
                                AddHyperlinksToString(ref currentLine, tokenFound);
                            }

                            //write line to html
                            sw.WriteLine(string.Format("{0}", currentLine));

                            // The end marker itself is written as text first, then the long
                            // section's div is closed.
                            if (currentLine.Equals("@EndLongSection"))
                            {
                                sw.WriteLine("</div>");
                            }
                            
                        }//end of else

                    }

                } while ((currentLine = streamReader.ReadLine()) != null);

                //CLOSE ALL REMAINING DIV TAGS AT THE END OF FILE
                while (openDivCount > 0)
                {
                    // Only tool divs are closed here. Long-section divs opened by markers are not
                    // counted.
                    sw.Write("</div>");
                    openDivCount--;
                }

                //SHOW OR HIDE ALL DIV SECTIONS IN HTML
                WriteJavaScriptToLog(sw);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                if (streamReader != null)
                    streamReader.Close();
            }
        }

        #region methods


        //METHODS USED FOR ESEC ANNOTATIONS WITHIN LOG FILE
        //TO WRITE CURRENT LINE TO COLLAPSIBLE SECTION WITH BUTTON
        private static void OpenCollapsibleSectionTag(StreamWriter sw)
        {
            sw.WriteLine("<button type=\"button\" class=\"collapsible\" onclick=\"toggleSectionButton(this)\">hide section</button>");
            sw.WriteLine("<div class=\"collapsibleContentShownByDefault\" style=\"display:block\">");
        }

        //USED TO FIND ANNOTATION "@RelatedFile" IN LOG FILE
        private static bool LineHasRelatedFileAnnotation(string line)
        {
            return line.StartsWith("@RelatedFile");
        }

        //USED TO CREATE FILE LINKS FROM @RelatedFile ANNOTATIONS
        private static void WriteAnnotatedFileLink(string line, StreamWriter sw)
        {
            // The line must contain "->"; without it, index 1 throws, and the outer catch ends the
            // conversion, so the scripts are not written.
            string link = line.Split(new string[] { "->" }, StringSplitOptions.RemoveEmptyEntries)[1].Trim();
            sw.WriteLine(string.Format("<a href=\"{0}\" target=\"_blank\">  @RelatedFile -> {0}</a>", link));
        }

        //METHODS USED TO PROCESS TOOL HEADINGS
        //METHOD TO FIND TOOL DISPLAYNAME HEADING IN LINE FROM LOG FILE
        //RETURN TRUE IF WE IT STARTS LINE READ WITH TOOL HEADING
        private static bool LineIsAToolHeading(string line)
        {
            // Exact match, brackets included, so a heading line must read "[DisplayName]".
            return EnabledTools.Contains(line);
        }

        private static void HandleToolHeading(string line, ref string currentTool, ref int openDivCount, StreamWriter sw)
        {
            currentTool = line;

            //NO DIV TAGS GET NEST, ALWAYS CLOSE CURRENT BEFORE OPENING NEW ONE
            while (openDivCount > 0)
                sw.Write(CloseDivTag(ref openDivCount));

            // Opens the section with the bracket-free name as id and raises the open count by one.
            sw.WriteLine(OpenDivTag(line, ref openDivCount));//WRITE TOOL DISPLAY NAME

            sw.WriteLine(TABLE_OF_CONTENTS_LINK);//WRITE TABLE OF CONTENTS LINK
            sw.WriteLine(line);//WRITES TOOL DISPLAY NAME

            //IF THE CURRENT TOOL HAS SUBHEADINGS, WRITE LINK TO TOOL
            if (SubheadingsByDisplayName.ContainsKey(currentTool))
                WriteSubheadingMenu(currentTool, sw);

            // ArchiveLinks is keyed by "[DisplayName]", as built in AddArchiveLink.
            if (ArchiveLinks.ContainsKey(line))
                WriteRelatedFileLinks(line, sw);
        }

        public static void WriteLinkToToolHeading(string line, string currentTool, StreamWriter sw)
        {
            //Writes back to table of contents hyperlink
            sw.WriteLine("<a href=\"#{0}\">Back to {0}</a>", currentTool.Substring(1, (currentTool.Length - 2)));
           
            //Creates <div> tag with subheading as ID
            sw.WriteLine(CreateDivWithID(line));
        }

        private static bool CurrentToolHasSubheadings(string currentTool)
        {
            return SubheadingsByDisplayName.ContainsKey(currentTool);
        }

        private static bool LineIsASubheading(string line, string currentTool)
        {
            // Callers must check CurrentToolHasSubheadings first, or the indexer throws.
            return SubheadingsByDisplayName[currentTool].Contains(line);
        }

        //WRITES RELATED FILE LINKS FOR HTML
        private static void WriteRelatedFileLinks(string line, StreamWriter sw)
        {
            sw.WriteLine("\n*NOTE: To use file links, IDR archive must be unzipped and directory structure maintained.");
            foreach (string link in ArchiveLinks[line])
                sw.WriteLine(link);
            sw.WriteLine();
        }

        //Subheading link
        private static void WriteSubheadingMenu(string currentTool, StreamWriter sw)
        {
            sw.WriteLine("<button type=\"button\" class=\"collapsible\" onclick=\"toggleSubsectionLinksButton(this)\">show sub-section links</button>");
            sw.WriteLine("<div class=\"collapsibleContent\">");
            foreach (string subheading in SubheadingsByDisplayName[currentTool])
            {
                sw.WriteLine(CreateLinkByID(subheading));
            }
            sw.WriteLine("</div>");
        }

        //TO CREATE HYPERLINKS FOR URLS IN LOG FILE (RECURSIVE MULTIPLE URLS CAN BE FOUND IN A SINGLE LINE)
        private static void AddHyperlinksToString(ref string inputString, string tokenFound)
        {
            //FIND THE INDEX WHERE THE URL TOKEN STARTS IN THE INPUT STRING
            int startIndex = inputString.IndexOf(tokenFound);

            //SET THE SUBSTRING BEGINNING FROM WHERE THE URL TOKEN STARTS
            string subString = inputString.Substring(startIndex);
            // Counts trailing whitespace after the token start. The value is reused later as the
            // link's right margin.
            int textLengthBeforeSpaces = subString.Length - subString.TrimEnd().Length;

            //IF THE TOKEN HAS SPACES BETWEEN THE CHARACTERS AFTER SKIPPING EMPTY SPACES (FOUND AN URL) IN THE SUBSTRING
            //WE ARE ONLY INTERESTED ON THE 1st NON-EMPTY STRING OR FOUND URL
            string[] tokenSplit = subString.Split(new char[] { ' ' });
            subString = tokenSplit[0];

            int endIndex = startIndex + subString.Length;

            if (tokenSplit.Length > 1)
            {
                //THE INDEX WHERE THE 2nd NON-EMPTY STRING LIVES
                int indexWhere2ndNonEmptyStringLives = subString.IndexOf(tokenSplit[1]);
                //THE DIFFERENCE BETWEEN THE SUBSTRING LENGTH AND THE INDEX WHERE THE 2nd NON-EMPTY STRING LIVES
                //GIVES US THE NUMBER OF EMPTY SPACES BETWEEN THE URL AND THE 2ND NON-EMPTY STRING
                textLengthBeforeSpaces = indexWhere2ndNonEmptyStringLives - endIndex;
            }

            // The rest of the line is converted recursively first. The recursion ends once the
            // remainder holds no token.
            string urlBuffer = inputString.Substring(endIndex);

            string UrlTokenFound;

            if ((UrlTokenFound = CheckForURLTokens(urlBuffer)) != string.Empty)
            {
                AddHyperlinksToString(ref urlBuffer, UrlTokenFound);
            }

            //CHECK IF THE FOUND TOKEN IS CONVERTIBLE TO A HYPERLINK
            if (Uri.IsWellFormedUriString(subString, UriKind.RelativeOrAbsolute))
            {
                //FORMAT THE STRING TO RETURN AS A SINGLE URL BY ENCLOSING IN <a href> </a>
                string tempString = string.Format("<a style=\"margin-right:{0}\" href=\"{1}\" target=\"_blank\">{1}</a>", textLengthBeforeSpaces, subString);
                //CREATE THE RESULT STRING BASED ON THE INPUT STRING PLUS THE NEW URL HYPERLINKS
                StringBuilder resultString = new StringBuilder();
                resultString.Append(inputString.Substring(0, startIndex));

                resultString.Append(tempString);

                resultString.Append(urlBuffer);

                //RESET INPUT STRING WITH TEXT, HYPERLINK AND BUFFER TOGETHER
                inputString = resultString.ToString();
            }
            
        }

        private static string CheckForURLTokens(string line)
        {
            // The first match wins. "http" also covers "https" and any word containing those
            // letters.
            if (line.Contains("http"))
                return "http";
            else if (line.Contains("ftp://"))
                return "ftp://";
            else if (line.Contains("www."))
                return "www.";
            else
                return string.Empty;
        }

        //USED TO CREATE DIV TAGS WHICH DELINEATE TOOL DATA
        private static string OpenDivTag(string toolDisplayName, ref int openDivCount)
        {
            // The name must carry one leading and one trailing bracket; this strips them.
            toolDisplayName = toolDisplayName.Substring(1, (toolDisplayName.Length - 2));

            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format ("<div id=\"{0}\">", toolDisplayName));
            openDivCount += 1;

            return sb.ToString();
        }

        //USED TO CLOSE LAST OPEN DIV TAG WHEN ENCOUNTER ANOTHER TOOL HEADING
        //DECREMENTS OPENDIVCOUNT BY 1
        private static string CloseDivTag(ref int openDivCount)
        {
            openDivCount -= 1;
            return "</div>";
        }

        //Main method to pull enabled tools from ToolsCollection class
        private static void GetEnabledTools()
        {
            // FullCollection includes every tool whether it is enabled or not. "ALL" is never
            // listed.
            foreach (var tool in ToolsCollection.Tools.Values)
            {
                if (ToolsCollection.FullCollection || tool.Enabled)
                {

                    if (!tool.CommandName.Equals("ALL"))
                    {
                        EnabledTools.Add(string.Format("[{0}]", tool.DisplayName));

                        if (tool.Subheadings != null)
                        {
                            // The list is replaced on each call, so subheadings do not pile up the
                            // way EnabledTools entries do.
                            SubheadingsByDisplayName["[" + tool.DisplayName + "]"] = new List<string>();
                            foreach (string subheadingName in tool.Subheadings)
                                SubheadingsByDisplayName["[" + tool.DisplayName + "]"].Add(subheadingName);
                        }
                    }
                }
            }
        }

        //Add each file created by tools to dictionary that will associate them with report later
        public static void AddArchiveLink(string filepath, string commandName)
        {
            // Null or empty arguments are ignored without error.
            if (string.IsNullOrEmpty(commandName) || string.IsNullOrEmpty(filepath)) return;
            // Files whose path starts with the log file's base name get no link.
            if (filepath.StartsWith(Path.GetFileNameWithoutExtension(FileLocations.LogFilePath))) return;
            // Checks are case-insensitive and match by suffix only, so any name ending in "zip" or
            // "dmp" is skipped, dot or not.
            if (filepath.EndsWith("zip", StringComparison.OrdinalIgnoreCase) || filepath.EndsWith("dmp", StringComparison.OrdinalIgnoreCase)) return;

            // This is a path-based override. "CrashDump" is checked second, so it wins when both
            // texts match.
            if (filepath.Contains("System Logs")) commandName = "LOGS";
            if (filepath.Contains("CrashDump")) commandName = "CDB";

            try
            {
                string tool;
                var collectorTool = ToolsCollection.GetTool(commandName);

                if (collectorTool != null)
                {
                    tool = string.Format("[{0}]", collectorTool.DisplayName);
                }
                else
                {
                    // An unknown command name produces no link.
                    return;
                }

                if (!ArchiveLinks.ContainsKey(tool))
                    ArchiveLinks[tool] = new List<string>();

                // The path goes unchanged into both the href and the link text.
                string link = string.Format("<a href=\"{0}\" target=\"_blank\">{0}</a>", filepath);
                ArchiveLinks[tool].Add(link);
            }
            catch (Exception)
            {
            }
        }

        //Helper Methods
        private static string CreateLinkByID(string linkID)
        {
            return string.Format("<a href=\"#{0}\">{0}</a>", linkID);
        }

        private static string CreateDivWithID(string ID)
        {
            return string.Format("<div id=\"{0}\">{0}</div>", ID);
        }

        //WRITE JAVASCRIPT TO LOG
        private static void WriteJavaScriptToLog(StreamWriter sw)
        {
            StreamReader streamReader = null;
            try
            {
                var scriptFile = Path.Combine(Util.ToolPath, "HTMLReportScripts.js");

                Util.ExtractEmbeddedResource("ImageDiags.Util.HTMLReportScripts.js", scriptFile);

                streamReader = new StreamReader(scriptFile);
                
                string currentLine;
                while ((currentLine = streamReader.ReadLine()) != null)
                {
                    sw.WriteLine(currentLine);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            finally
            {
                if (streamReader != null)
                    streamReader.Close();
            }

        }
        #endregion


    }
}
