// Stand-in for the Windows host's WMI: the stand-in machine's namespaces, classes and
// instances, read from the file STANDIN_WMI names, and a small WQL evaluator over them.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    internal class StandInClass
    {
        internal StandInClass(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; private set; }

        internal string Name
        {
            get { return (string)Element.Attribute("Name"); }
        }

        /// <summary>
        /// Every instance has every property of its class, the properties any of its instances
        /// names; those it leaves out are null.
        /// </summary>
        internal IEnumerable<List<PropertyData>> Instances
        {
            get
            {
                List<string> names = Element.Elements("Instance").Elements("P").Select(p => (string)p.Attribute("Name")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                return Element.Elements("Instance").Select(i => names.Select(name =>
                {
                    XElement p = i.Elements("P").FirstOrDefault(e => ((string)e.Attribute("Name")).Equals(name, StringComparison.OrdinalIgnoreCase));
                    return new PropertyData(name, p == null ? null : StandInMachine.ParseValue(p));
                }).ToList());
            }
        }

        /// <summary>
        /// Finds the recorded call whose attributes match the in parameters, e.g.
        /// &lt;Method Name="Execute" Parameters="Command,InData,OutData"&gt;
        /// &lt;Call Command="1" InData="01 00" Return="0"&gt;&lt;P Name="OutData" Type="Byte[]"&gt;...
        /// </summary>
        internal object InvokeMethod(string methodName, object[] args)
        {
            XElement method = Element.Elements("Method").FirstOrDefault(m => ((string)m.Attribute("Name")).Equals(methodName, StringComparison.OrdinalIgnoreCase));
            if (method == null)
                throw new ManagementException("Method not found");
            string[] parameters = ((string)method.Attribute("Parameters") ?? string.Empty).Split(',').Select(p => p.Trim()).ToArray();

            foreach (XElement call in method.Elements("Call"))
            {
                bool matches = true;
                for (int i = 0; i < parameters.Length && i < args.Length; i++)
                {
                    string recorded = (string)call.Attribute(parameters[i]);
                    // A parameter the call element does not record matches any argument. Recorded
                    // ones are compared as text, so a byte array {1, 0} must be written "01 00".
                    if (recorded != null && !recorded.Equals(StandInMachine.FormatValue(args[i]), StringComparison.OrdinalIgnoreCase))
                        matches = false;
                }
                if (!matches)
                    continue;

                foreach (XElement output in call.Elements("P"))
                    args[Array.IndexOf(parameters, (string)output.Attribute("Name"))] = StandInMachine.ParseValue(output);
                return Convert.ToUInt32((string)call.Attribute("Return"));
            }
            throw new ManagementException("Invalid method Parameter(s)");
        }
    }

    internal class StandInMachine
    {
        private static StandInMachine loaded;
        private readonly string dataFile;
        private readonly Dictionary<string, XElement> namespaces = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);

        private StandInMachine(string dataFile)
        {
            this.dataFile = dataFile;
            foreach (XElement ns in XElement.Load(dataFile).Elements("Namespace"))
                namespaces[NormalizeNamespace((string)ns.Attribute("Name"))] = ns;
        }

        /// <summary>
        /// The machine of the file STANDIN_WMI names, read again when the variable changes.
        /// </summary>
        internal static StandInMachine Load()
        {
            string dataFile = Environment.GetEnvironmentVariable("STANDIN_WMI");
            if (string.IsNullOrEmpty(dataFile))
                throw new ManagementException("No stand-in machine: STANDIN_WMI names no WMI data file");
            // The file is read once per name: edits to it are seen only after STANDIN_WMI names a
            // different file, whereas WMI answers from the live system on each query.
            if (loaded == null || loaded.dataFile != dataFile)
                loaded = new StandInMachine(dataFile);
            return loaded;
        }

        internal ManagementObjectCollection Query(string scope, string query)
        {
            // Only a plain SELECT list FROM one class, with an optional WHERE, is understood.
            // Other WQL forms, such as ASSOCIATORS OF, throw Invalid query.
            Match match = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
                throw new ManagementException("Invalid query");
            string ns = NormalizeNamespace(scope);
            string className = match.Groups[2].Value;
            if (!NamespaceExists(ns))
                throw new ManagementException("Invalid namespace");

            StandInClass wmiClass;
            IEnumerable<List<PropertyData>> instances;
            if (className.Equals("__NAMESPACE", StringComparison.OrdinalIgnoreCase))
            {
                wmiClass = null;
                instances = ChildNamespaces(ns).Select(name => new List<PropertyData> { new PropertyData("Name", name) });
            }
            else
            {
                XElement classElement = namespaces.ContainsKey(ns) ? namespaces[ns].Elements("Class").FirstOrDefault(c => ((string)c.Attribute("Name")).Equals(className, StringComparison.OrdinalIgnoreCase)) : null;
                if (classElement == null)
                    throw new ManagementException("Invalid class");
                wmiClass = new StandInClass(classElement);
                instances = wmiClass.Instances;
            }

            Condition where = match.Groups[3].Success ? new WqlParser(match.Groups[3].Value).Parse() : null;
            string[] selected = match.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
            List<ManagementObject> results = new List<ManagementObject>();
            foreach (List<PropertyData> instance in instances)
            {
                if (where != null && !where(instance))
                    continue;
                List<PropertyData> properties = selected.Length == 1 && selected[0] == "*"
                    ? instance
                    : selected.Select(name => new PropertyData(name, Find(instance, name))).ToList();
                results.Add(new ManagementObject(wmiClass, properties));
            }
            return new ManagementObjectCollection(results);
        }

        internal static object Find(List<PropertyData> instance, string name)
        {
            PropertyData property = instance.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return property == null ? null : property.Value;
        }

        private bool NamespaceExists(string ns)
        {
            return namespaces.Keys.Any(n => n.Equals(ns, StringComparison.OrdinalIgnoreCase) || n.StartsWith(ns + "\\", StringComparison.OrdinalIgnoreCase));
        }

        private IEnumerable<string> ChildNamespaces(string ns)
        {
            return namespaces.Keys.Where(n => n.StartsWith(ns + "\\", StringComparison.OrdinalIgnoreCase))
                .Select(n => n.Substring(ns.Length + 1).Split('\\')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "\\.\root\wmi", "root/HP/v1" and "ROOT\WMI" name the same namespaces as "root\wmi" and
        /// "root\HP\v1".
        /// </summary>
        private static string NormalizeNamespace(string scope)
        {
            string ns = scope.Replace('/', '\\');
            // Any server name, not only the dot, is stripped, so \\host\root\wmi answers from the
            // same local data instead of a remote machine.
            Match server = Regex.Match(ns, @"^\\\\[^\\]+\\");
            return server.Success ? ns.Substring(server.Length) : ns;
        }

        /// <summary>
        /// A typed value: &lt;P Name="Size" Type="UInt32"&gt;42&lt;/P&gt;; arrays hold &lt;V&gt;
        /// items, except Byte[] which is hex text; Null="true" is a null value.
        /// </summary>
        internal static object ParseValue(XElement p)
        {
            if ((string)p.Attribute("Null") == "true")
                return null;
            string type = (string)p.Attribute("Type") ?? "String";
            if (type == "Byte[]")
                return p.Value.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
            if (type.EndsWith("[]"))
            {
                Type itemType = Type.GetType("System." + type.Substring(0, type.Length - 2));
                object[] items = p.Elements("V").Select(v => Convert.ChangeType(v.Value, itemType, CultureInfo.InvariantCulture)).ToArray();
                Array array = Array.CreateInstance(itemType, items.Length);
                Array.Copy(items, array, items.Length);
                return array;
            }
            return Convert.ChangeType(p.Value, Type.GetType("System." + type), CultureInfo.InvariantCulture);
        }

        internal static string FormatValue(object value)
        {
            byte[] bytes = value as byte[];
            return bytes != null ? BitConverter.ToString(bytes).Replace('-', ' ') : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    internal delegate bool Condition(List<PropertyData> instance);

    /// <summary>
    /// WHERE clauses: comparisons (=, &lt;&gt;, !=, &lt;, &gt;, &lt;=, &gt;=, LIKE with % and _,
    /// IS [NOT] NULL) joined by AND, OR, NOT and parentheses.
    /// </summary>
    internal class WqlParser
    {
        private readonly List<string> tokens = new List<string>();
        private int position = 0;

        internal WqlParser(string where)
        {
            foreach (Match token in Regex.Matches(where, @"\s*('(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*""|<>|!=|<=|>=|[=<>()]|[^\s=<>!()]+)"))
                tokens.Add(token.Groups[1].Value);
        }

        internal Condition Parse()
        {
            Condition condition = ParseOr();
            if (position != tokens.Count)
                throw new ManagementException("Invalid query");
            return condition;
        }

        private string Peek()
        {
            return position < tokens.Count ? tokens[position] : null;
        }

        private bool Accept(string keyword)
        {
            if (Peek() == null || !Peek().Equals(keyword, StringComparison.OrdinalIgnoreCase))
                return false;
            position++;
            return true;
        }

        private string Next()
        {
            if (Peek() == null)
                throw new ManagementException("Invalid query");
            return tokens[position++];
        }

        private Condition ParseOr()
        {
            Condition left = ParseAnd();
            while (Accept("OR"))
            {
                Condition a = left, b = ParseAnd();
                left = i => a(i) || b(i);
            }
            return left;
        }

        private Condition ParseAnd()
        {
            Condition left = ParseNot();
            while (Accept("AND"))
            {
                Condition a = left, b = ParseNot();
                left = i => a(i) && b(i);
            }
            return left;
        }

        private Condition ParseNot()
        {
            if (Accept("NOT"))
            {
                Condition c = ParseNot();
                return i => !c(i);
            }
            if (Accept("("))
            {
                Condition c = ParseOr();
                if (!Accept(")"))
                    throw new ManagementException("Invalid query");
                return c;
            }
            return ParseComparison();
        }

        private Condition ParseComparison()
        {
            string property = Next();
            if (Accept("IS"))
            {
                bool not = Accept("NOT");
                if (!Accept("NULL"))
                    throw new ManagementException("Invalid query");
                return i => (StandInMachine.Find(i, property) == null) != not;
            }
            string op = Next().ToUpper();
            string literal = Literal(Next());
            Func<object, bool> test;
            switch (op)
            {
                case "LIKE":
                    // Only % and _ are wildcards here. WQL's [ ] character sets and ^ are matched
                    // as literal text.
                    Regex pattern = new Regex("^" + Regex.Escape(literal).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    test = v => pattern.IsMatch(StandInMachine.FormatValue(v));
                    break;
                case "=": test = v => Compare(v, literal) == 0; break;
                case "<>":
                case "!=": test = v => Compare(v, literal) != 0; break;
                case "<": test = v => Compare(v, literal) < 0; break;
                case ">": test = v => Compare(v, literal) > 0; break;
                case "<=": test = v => Compare(v, literal) <= 0; break;
                case ">=": test = v => Compare(v, literal) >= 0; break;
                default: throw new ManagementException("Invalid query");
            }
            // A null value matches no comparison.
            return i => StandInMachine.Find(i, property) != null && test(StandInMachine.Find(i, property));
        }

        /// <summary>
        /// The text of a literal: quotes removed and backslash escapes undone.
        /// </summary>
        private static string Literal(string token)
        {
            if (token.Length >= 2 && (token[0] == '\'' || token[0] == '"'))
                return Regex.Replace(token.Substring(1, token.Length - 2), @"\\(.)", "$1");
            return token;
        }

        /// <summary>
        /// Numbers compare as numbers, everything else as text without regard to case.
        /// </summary>
        private static int Compare(object value, string literal)
        {
            double number, other;
            string text = StandInMachine.FormatValue(value);
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) &&
                double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out other))
                return number.CompareTo(other);
            return string.Compare(text, literal, StringComparison.OrdinalIgnoreCase);
        }
    }
}
