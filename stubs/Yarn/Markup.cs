// Stand-in for Yarn Spinner's markup (Yarn.Markup): a line's text without its [markers], the attributes with their
// positions in that text, and the "Name: " prefix as the `character` attribute.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Yarn.Markup
{
    internal enum MarkupValueType { Integer, Float, String, Bool }

    /// <summary>
    /// Only StringValue is public here; Yarn's MarkupValue also exposes its type and integer, float
    /// and bool values. A float keeps only its truncated integer in IntegerValue.
    /// </summary>
    public struct MarkupValue
    {
        internal MarkupValueType Type;
        internal int IntegerValue;
        public string StringValue { get; internal set; }

        internal static MarkupValue Parse(string text)
        {
            if (text.Length >= 2 && text[0] == '"' && text[^1] == '"') text = text[1..^1];
            else if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                return new MarkupValue { Type = MarkupValueType.Integer, IntegerValue = i, StringValue = text };
            else if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                return new MarkupValue { Type = MarkupValueType.Float, IntegerValue = (int)f, StringValue = text };
            else if (text == "true" || text == "false")
                return new MarkupValue { Type = MarkupValueType.Bool, StringValue = text };
            return new MarkupValue { Type = MarkupValueType.String, StringValue = text };
        }
    }

    public struct MarkupAttribute
    {
        public string Name { get; internal set; }
        public int Position { get; internal set; }
        public int Length { get; internal set; }
        public IReadOnlyDictionary<string, MarkupValue> Properties { get; internal set; }

        public bool TryGetProperty(string name, out string value)
        {
            value = null;
            if (Properties == null || !Properties.TryGetValue(name, out var v)) return false;
            value = v.StringValue;
            return true;
        }
        internal bool TryGetProperty(string name, out int value)
        {
            value = 0;
            if (Properties == null || !Properties.TryGetValue(name, out var v) || v.Type is not (MarkupValueType.Integer or MarkupValueType.Float)) return false;
            value = v.IntegerValue;
            return true;
        }
    }

    public struct MarkupParseResult
    {
        public string Text { get; internal set; }
        public List<MarkupAttribute> Attributes { get; internal set; }

        internal MarkupParseResult(string text, List<MarkupAttribute> attributes)
        {
            Text = text;
            Attributes = attributes;
        }

        public bool TryGetAttributeWithName(string name, out MarkupAttribute attribute)
        {
            foreach (var a in Attributes ?? new List<MarkupAttribute>())
                if (a.Name == name) { attribute = a; return true; }
            attribute = default;
            return false;
        }

        /// <summary>The text and attributes with the attribute's range removed (the way the runner drops the "Name: " prefix).</summary>
        internal MarkupParseResult DeleteRange(MarkupAttribute range)
        {
            int start = range.Position, end = range.Position + range.Length;
            var kept = new List<MarkupAttribute>();
            foreach (var a in Attributes)
            {
                if (a.Name == range.Name && a.Position == range.Position && a.Length == range.Length) continue;
                var b = a;
                int aEnd = a.Position + a.Length;
                if (a.Position >= end) b.Position = a.Position - range.Length;
                else if (a.Position >= start) { b.Position = start; b.Length = System.Math.Max(0, aEnd - end); }
                else if (aEnd > start) b.Length = a.Length - (System.Math.Min(aEnd, end) - start);
                kept.Add(b);
            }
            return new MarkupParseResult(Text.Remove(start, range.Length), kept);
        }
    }

    internal static class LineParser
    {
        /// <summary>Parses `[name prop=value]...[/name]`, `[name=value/]`, `[/]` and `\[` escapes, then the "Name: " prefix.</summary>
        internal static MarkupParseResult Parse(string input)
        {
            // Only [/] is treated specially. Yarn's nomarkup, select, plural and ordinal markers
            // stay ordinary attributes here, and their text is never replaced.
            var text = new StringBuilder();
            var attributes = new List<MarkupAttribute>();
            var open = new List<(string name, int start, Dictionary<string, MarkupValue> props)>();
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (c == '\\' && i + 1 < input.Length && (input[i + 1] == '[' || input[i + 1] == ']')) { text.Append(input[++i]); continue; }
                int close = c == '[' ? input.IndexOf(']', i) : -1;
                if (close < 0) { text.Append(c); continue; }
                string tag = input.Substring(i + 1, close - i - 1).Trim();
                i = close;
                if (tag == "/")
                {
                    foreach (var o in open) attributes.Add(Make(o.name, o.start, text.Length - o.start, o.props));
                    open.Clear();
                }
                else if (tag.StartsWith("/"))
                {
                    string name = tag[1..].Trim();
                    int at = open.FindLastIndex(o => o.name == name);
                    if (at < 0) continue;
                    attributes.Add(Make(name, open[at].start, text.Length - open[at].start, open[at].props));
                    open.RemoveAt(at);
                }
                else
                {
                    bool selfClosing = tag.EndsWith("/");
                    var (name, props) = ParseTag(selfClosing ? tag[..^1].Trim() : tag);
                    if (!selfClosing) { open.Add((name, text.Length, props)); continue; }
                    attributes.Add(Make(name, text.Length, 0, props));
                    bool afterSpace = text.Length == 0 || char.IsWhiteSpace(text[^1]);
                    if (afterSpace && i + 1 < input.Length && char.IsWhiteSpace(input[i + 1])) i++;
                }
            }
            foreach (var o in open) attributes.Add(Make(o.name, o.start, text.Length - o.start, o.props));

            string plain = text.ToString();
            int colon = plain.IndexOf(':');
            if (colon > 0)
            {
                int end = colon + 1;
                while (end < plain.Length && char.IsWhiteSpace(plain[end])) end++;
                var name = new Dictionary<string, MarkupValue> { ["name"] = new MarkupValue { Type = MarkupValueType.String, StringValue = plain[..colon] } };
                attributes.Insert(0, Make("character", 0, end, name));
            }
            return new MarkupParseResult(plain, attributes.OrderBy(a => a.Position).ToList());
        }

        static MarkupAttribute Make(string name, int position, int length, Dictionary<string, MarkupValue> props) =>
            new MarkupAttribute { Name = name, Position = position, Length = length, Properties = props };

        static (string name, Dictionary<string, MarkupValue> props) ParseTag(string tag)
        {
            var props = new Dictionary<string, MarkupValue>();
            var parts = Tokens(tag);
            string name = parts.Count > 0 ? parts[0] : "";
            int eq = name.IndexOf('=');
            if (eq > 0)
            {
                props[name[..eq]] = MarkupValue.Parse(name[(eq + 1)..]);
                name = name[..eq];
            }
            foreach (var p in parts.Skip(1))
            {
                int e = p.IndexOf('=');
                if (e > 0) props[p[..e]] = MarkupValue.Parse(p[(e + 1)..]);
            }
            return (name, props);
        }

        static List<string> Tokens(string s)
        {
            var list = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            foreach (char c in s)
            {
                if (c == '"') quoted = !quoted;
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (current.Length > 0) list.Add(current.ToString());
                    current.Clear();
                }
                else current.Append(c);
            }
            if (current.Length > 0) list.Add(current.ToString());
            return list;
        }
    }
}
