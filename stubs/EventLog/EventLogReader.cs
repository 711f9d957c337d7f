// Stand-in for the Windows event log API (System.Diagnostics.Eventing.Reader), which Mono does
// not have: the members EventLogParser calls, compiled into ImageDiags where the OS is not
// Windows. It answers from the stand-in machine's events, the XML file named by the
// STANDIN_EVENTS environment variable (see ../machine/events.xml), evaluating the XPath
// filters the program sends: System/EventID, System/Level and System/Provider/@Name compared
// with =, joined by and / or.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            ThePathType = pathType;
            Query = query;
        }

        internal string Path { get; private set; }
        internal PathType ThePathType { get; private set; }
        internal string Query { get; private set; }

        public bool ReverseDirection { get; set; }
    }

    public class EventProperty
    {
        internal EventProperty(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class EventRecord : IDisposable
    {
        private static readonly string[] levelNames = { "Information", "Critical", "Error", "Warning", "Information", "Verbose" };
        private readonly XElement element;

        internal EventRecord(XElement element)
        {
            this.element = element;
        }

        public int Id
        {
            get { return (int)element.Attribute("Id"); }
        }

        public byte? Level
        {
            get { return (byte?)(int?)element.Attribute("Level"); }
        }

        public string LevelDisplayName
        {
            get { return levelNames[Level ?? 0]; }
        }

        public string ProviderName
        {
            get { return (string)element.Attribute("Provider"); }
        }

        public DateTime? TimeCreated
        {
            get { return DateTime.Parse((string)element.Attribute("TimeCreated"), CultureInfo.InvariantCulture); }
        }

        public IList<EventProperty> Properties
        {
            get { return element.Elements("Data").Select(d => new EventProperty(d.Value)).ToList(); }
        }

        public string FormatDescription()
        {
            // Returns the stored Description text as it stands, unlike Windows, which builds the
            // message from the provider's message resources and the event's data.
            return (string)element.Element("Description");
        }

        public void Dispose() { }
    }

    public class EventLogReader : IDisposable
    {
        private readonly Queue<EventRecord> records;

        public EventLogReader(EventLogQuery eventQuery)
        {
            IEnumerable<XElement> events;
            if (eventQuery.ThePathType == PathType.FilePath)
            {
                if (!File.Exists(eventQuery.Path))
                    throw new EventLogNotFoundException("The system cannot find the file specified.");
                // A file path is read as this same XML form, with Event elements under the root,
                // not as an .evtx log file as on Windows.
                events = XElement.Load(eventQuery.Path).Elements("Event");
            }
            else
            {
                string dataFile = Environment.GetEnvironmentVariable("STANDIN_EVENTS");
                if (string.IsNullOrEmpty(dataFile))
                    throw new EventLogException("No stand-in machine: STANDIN_EVENTS names no events file");
                XElement log = XElement.Load(dataFile).Elements("Log").FirstOrDefault(l => ((string)l.Attribute("Name")).Equals(eventQuery.Path, StringComparison.OrdinalIgnoreCase));
                if (log == null)
                    throw new EventLogNotFoundException("The specified channel could not be found.");
                events = log.Elements("Event");
            }

            Func<XElement, bool> filter = Filter(eventQuery.Query);
            IEnumerable<XElement> matching = events.Where(filter).OrderBy(e => DateTime.Parse((string)e.Attribute("TimeCreated"), CultureInfo.InvariantCulture));
            if (eventQuery.ReverseDirection)
                matching = matching.Reverse();
            records = new Queue<EventRecord>(matching.Select(e => new EventRecord(e)));
        }

        /// <summary>
        /// The next record, or null after the last.
        /// </summary>
        public EventRecord ReadEvent()
        {
            return records.Count > 0 ? records.Dequeue() : null;
        }

        public void Dispose() { }

        /// <summary>
        /// "*[a or b and c]": "and" binds closer than "or".
        /// </summary>
        private static Func<XElement, bool> Filter(string query)
        {
            Match match = Regex.Match(query ?? string.Empty, @"^\s*\*\s*(\[(.*)\])?\s*$", RegexOptions.Singleline);
            if (!match.Success)
                throw new EventLogInvalidDataException("The specified query is invalid.");
            if (!match.Groups[1].Success)
                return e => true;

            List<List<Func<XElement, bool>>> alternatives = Regex.Split(match.Groups[2].Value, @"\s+or\s+")
                .Select(alternative => Regex.Split(alternative, @"\s+and\s+").Select(Condition).ToList()).ToList();
            return e => alternatives.Any(conditions => conditions.All(condition => condition(e)));
        }

        private static Func<XElement, bool> Condition(string condition)
        {
            // Only these three paths compared with = are accepted, and the value is matched as
            // text. Any other condition Windows takes, such as TimeCreated ranges or other
            // operators, throws here.
            Match match = Regex.Match(condition.Trim(), @"^System/(EventID|Level|Provider/@Name)\s*=\s*(?:""([^""]*)""|'([^']*)'|(\d+))$");
            if (!match.Success)
                throw new EventLogInvalidDataException("The specified query is invalid.");
            string attribute = match.Groups[1].Value == "EventID" ? "Id" : match.Groups[1].Value == "Level" ? "Level" : "Provider";
            string value = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value;
            return e => value.Equals((string)e.Attribute(attribute), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message) { }
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException(string message) : base(message) { }
    }

    public class EventLogInvalidDataException : EventLogException
    {
        public EventLogInvalidDataException(string message) : base(message) { }
    }
}
