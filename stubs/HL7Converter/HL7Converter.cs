// STAND-IN: a small replacement for the outside HL7Converter library, which can't be had here.
// It does the real conversion the drivers rely on: HL7 v2 / ASTM LIS2-A2 text to an XML tree
// (<HL7Message>, one element per segment, fields SEG.n, components SEG.n.m) and back, and builds
// that tree element by element.
using System.Text;
using System.Xml;

namespace HL7Converter
{
    /// <summary>
    /// Separators of one message, taken from its first header segment
    /// </summary>
    internal class Delimiters
    {
        public char Field = '|';
        public char Component = '^';
        public char? Subcomponent = '&';

        public static readonly string[] HeaderIds = { "MSH", "FHS", "BHS", "H" };

        public static bool IsHeader(string _SegmentId)
        {
            return Array.IndexOf(HeaderIds, _SegmentId) >= 0;
        }

        /// <summary>
        /// Separators of a header segment: field separator and its encoding characters
        /// </summary>
        public static Delimiters FromHeader(string _SegmentId, char _Field, string _Encoding)
        {
            Delimiters result = new Delimiters { Field = _Field };
            if (_SegmentId == "H")
            {
                result.Component = _Encoding.Length > 1 ? _Encoding[1] : '^';
                result.Subcomponent = null;
            }
            else
            {
                if (_Encoding.Length > 0)
                    result.Component = _Encoding[0];
                if (_Encoding.Length > 3)
                    result.Subcomponent = _Encoding[3];
            }
            return result;
        }
    }

    /// <summary>
    /// Conversion between HL7 (or ASTM) text and its XML tree
    /// </summary>
    public static class HL7Convert
    {
        /// <summary>
        /// Converts HL7 text to the XML tree text, with a declaration of _Encoding when one is given
        /// </summary>
        public static string HL7_to_XML(string _HL7, string _Encoding)
        {
            if (_HL7 == null)
                throw new ArgumentNullException(nameof(_HL7));
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("HL7Message");
            document.AppendChild(root);
            Delimiters delimiters = new Delimiters();
            bool delimitersSet = false;

            foreach (string rawLine in _HL7.Split('\r', '\n'))
            {
                string line = CleanLine(rawLine).TrimStart();
                if (line.Length == 0)
                    continue;
                string segmentId = GetSegmentId(line, delimiters.Field);
                if (!delimitersSet && Delimiters.IsHeader(segmentId))
                {
                    char field = segmentId.Length < line.Length ? line[segmentId.Length] : '|';
                    string rest = segmentId.Length < line.Length ? line.Substring(segmentId.Length + 1) : "";
                    int end = rest.IndexOf(field);
                    delimiters = Delimiters.FromHeader(segmentId, field, end < 0 ? rest : rest.Substring(0, end));
                    delimitersSet = true;
                    segmentId = GetSegmentId(line, delimiters.Field);
                }
                if (segmentId.Length == 0)
                    continue;
                try
                {
                    XmlConvert.VerifyName(segmentId);
                }
                catch (XmlException)
                {
                    continue;
                }

                XmlElement segment = document.CreateElement(segmentId);
                root.AppendChild(segment);
                string[] fields = line.Split(delimiters.Field);
                if (Delimiters.IsHeader(segmentId))
                {
                    AppendText(segment, segmentId + ".1", delimiters.Field.ToString());
                    if (fields.Length > 1)
                        AppendText(segment, segmentId + ".2", fields[1]);
                    for (int i = 2; i < fields.Length; i++)
                        AppendField(segment, $"{segmentId}.{i + 1}", fields[i], delimiters);
                }
                else
                {
                    for (int i = 1; i < fields.Length; i++)
                        AppendField(segment, $"{segmentId}.{i}", fields[i], delimiters);
                }
            }

            if (string.IsNullOrEmpty(_Encoding))
                return root.OuterXml;
            return $"<?xml version=\"1.0\" encoding=\"{_Encoding}\"?>" + root.OuterXml;
        }

        /// <summary>
        /// Converts the XML tree text back to HL7 text: segments joined by CR, no CR after the last one
        /// </summary>
        public static string XML_to_HL7(string _Xml)
        {
            if (_Xml == null)
                throw new ArgumentNullException(nameof(_Xml));
            XmlDocument document = new XmlDocument();
            document.LoadXml(_Xml.TrimStart('\uFEFF').TrimStart());

            List<XmlElement> segments = document.DocumentElement.ChildNodes.OfType<XmlElement>().ToList();
            Delimiters delimiters = new Delimiters();
            XmlElement header = segments.FirstOrDefault(x => Delimiters.IsHeader(x.Name));
            if (header != null)
            {
                Dictionary<int, XmlElement> headerFields = GetChildren(header);
                string field = headerFields.TryGetValue(1, out XmlElement fieldElement) ? fieldElement.InnerText : "";
                delimiters = Delimiters.FromHeader(header.Name, field.Length == 1 ? field[0] : '|', headerFields.TryGetValue(2, out XmlElement encoding) ? encoding.InnerText : "");
            }
            string subcomponent = (delimiters.Subcomponent ?? '&').ToString();

            List<string> lines = new List<string>();
            foreach (XmlElement segment in segments)
            {
                Dictionary<int, XmlElement> fields = GetChildren(segment);
                int max = fields.Count == 0 ? 0 : fields.Keys.Max();
                StringBuilder line = new StringBuilder(segment.Name);
                int first = 1;
                if (Delimiters.IsHeader(segment.Name) && max >= 1)
                {
                    line.Append(delimiters.Field).Append(fields.TryGetValue(2, out XmlElement encodingElement) ? encodingElement.InnerText : "");
                    first = 3;
                }
                for (int n = first; n <= max; n++)
                {
                    line.Append(delimiters.Field);
                    if (fields.TryGetValue(n, out XmlElement field))
                        line.Append(GetValue(field, delimiters.Component.ToString(), subcomponent));
                }
                lines.Add(line.ToString());
            }
            return string.Join("\r", lines);
        }

        // value of a field: its text, or its components joined (a component: its text or its subcomponents joined)
        private static string GetValue(XmlElement _Element, string _Separator, string? _NextSeparator)
        {
            Dictionary<int, XmlElement> parts = GetChildren(_Element);
            if (parts.Count == 0)
                return _Element.InnerText;
            return string.Join(_Separator, Enumerable.Range(1, parts.Keys.Max()).Select(m =>
                !parts.TryGetValue(m, out XmlElement part) ? ""
                : _NextSeparator == null ? part.InnerText
                : GetValue(part, _NextSeparator, null)));
        }

        // child elements named Parent.n (n a positive number) by n; the first of a repeated n counts
        private static Dictionary<int, XmlElement> GetChildren(XmlElement _Parent)
        {
            Dictionary<int, XmlElement> result = new Dictionary<int, XmlElement>();
            string prefix = _Parent.Name + ".";
            foreach (XmlElement child in _Parent.ChildNodes.OfType<XmlElement>())
            {
                if (!child.Name.StartsWith(prefix, StringComparison.Ordinal))
                    continue;
                string index = child.Name.Substring(prefix.Length);
                if (index.Length > 0 && index.All(c => c >= '0' && c <= '9') && int.TryParse(index, out int n) && n > 0 && !result.ContainsKey(n))
                    result[n] = child;
            }
            return result;
        }

        private static string GetSegmentId(string _Line, char _Field)
        {
            int end = _Line.IndexOf(_Field);
            return (end < 0 ? _Line : _Line.Substring(0, end)).Trim();
        }

        // drops U+FEFF and every character XML 1.0 does not allow (a valid surrogate pair stays)
        private static string CleanLine(string _Line)
        {
            StringBuilder result = new StringBuilder(_Line.Length);
            for (int i = 0; i < _Line.Length; i++)
            {
                char c = _Line[i];
                if (char.IsHighSurrogate(c) && i + 1 < _Line.Length && char.IsLowSurrogate(_Line[i + 1]))
                {
                    result.Append(c).Append(_Line[++i]);
                    continue;
                }
                if (c != '\uFEFF' && XmlConvert.IsXmlChar(c))
                    result.Append(c);
            }
            return result.ToString();
        }

        private static void AppendText(XmlElement _Parent, string _Name, string _Text)
        {
            XmlElement element = _Parent.OwnerDocument.CreateElement(_Name);
            if (_Text.Length > 0)
                element.InnerText = _Text;
            _Parent.AppendChild(element);
        }

        private static void AppendField(XmlElement _Segment, string _Name, string _Text, Delimiters _Delimiters)
        {
            bool hasSubcomponent = _Delimiters.Subcomponent != null && _Text.IndexOf(_Delimiters.Subcomponent.Value) >= 0;
            if (_Text.IndexOf(_Delimiters.Component) < 0 && !hasSubcomponent)
            {
                AppendText(_Segment, _Name, _Text);
                return;
            }
            XmlElement field = _Segment.OwnerDocument.CreateElement(_Name);
            _Segment.AppendChild(field);
            string[] components = _Text.Split(_Delimiters.Component);
            for (int j = 0; j < components.Length; j++)
            {
                string componentName = $"{_Name}.{j + 1}";
                if (_Delimiters.Subcomponent != null && components[j].IndexOf(_Delimiters.Subcomponent.Value) >= 0)
                {
                    XmlElement component = _Segment.OwnerDocument.CreateElement(componentName);
                    field.AppendChild(component);
                    string[] subcomponents = components[j].Split(_Delimiters.Subcomponent.Value);
                    for (int s = 0; s < subcomponents.Length; s++)
                        AppendText(component, $"{componentName}.{s + 1}", subcomponents[s]);
                }
                else
                    AppendText(field, componentName, components[j]);
            }
        }
    }

    /// <summary>
    /// Builds the XML tree of a message element by element
    /// </summary>
    public static class XmlCreator
    {
        /// <summary>
        /// A new document holding only the root HL7Message
        /// </summary>
        public static XmlDocument CreateXMLDocument()
        {
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateElement("HL7Message"));
            return document;
        }

        /// <summary>
        /// A one-part path appends a new segment; a longer path sets the value of SEG.n or SEG.n.m in the
        /// last segment of that name, reusing elements that are there. A null value leaves the element as it is.
        /// </summary>
        public static void AddToXmlDocument(XmlDocument _Document, string _Path, string? _Value)
        {
            if (_Document == null)
                throw new ArgumentNullException(nameof(_Document));
            if (string.IsNullOrEmpty(_Path))
                throw new ArgumentException("Не задан путь элемента", nameof(_Path));
            if (_Document.DocumentElement == null)
                _Document.AppendChild(_Document.CreateElement("HL7Message"));
            XmlElement root = _Document.DocumentElement;
            string[] parts = _Path.Split('.');

            if (parts.Length == 1)
            {
                root.AppendChild(_Document.CreateElement(parts[0]));
                return;
            }

            XmlElement current = root.ChildNodes.OfType<XmlElement>().LastOrDefault(x => x.Name == parts[0])
                ?? (XmlElement)root.AppendChild(_Document.CreateElement(parts[0]));
            for (int k = 1; k < parts.Length; k++)
            {
                string name = string.Join(".", parts, 0, k + 1);
                current = current.ChildNodes.OfType<XmlElement>().FirstOrDefault(x => x.Name == name)
                    ?? (XmlElement)current.AppendChild(_Document.CreateElement(name));
            }

            if (_Value == null)
                return;
            if (_Value.Length == 0)
            {
                current.RemoveAll();
                current.IsEmpty = true;
            }
            else
                current.InnerText = _Value;
        }
    }
}
