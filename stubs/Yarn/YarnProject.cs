// Stand-in for Yarn Spinner's YarnProject and DialogueReference (Yarn.Unity) and its compiler: the host makes a project from Yarn source
// text (StandIn.Yarn.Project). Subset: nodes with headers, `---`/`===`, lines with #hashtags, `-> option` with
// indented bodies, <<jump>>, <<set>>, <<if>>/<<else>>/<<endif>>, <<stop>> and commands.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Yarn.Unity
{
    public class YarnProject : ScriptableObject
    {
        internal readonly Dictionary<string, YarnNode> Nodes = new();
    }

    [Serializable]
    public class DialogueReference
    {
        public YarnProject project;
        public string nodeName;
        public DialogueReference() { }
        public DialogueReference(YarnProject project, string nodeName) { this.project = project; this.nodeName = nodeName; }
        public bool IsValid => project != null && !string.IsNullOrEmpty(nodeName) && project.Nodes.ContainsKey(nodeName);
    }

    internal sealed class YarnNode
    {
        public string Title;
        public Dictionary<string, string> Headers;
        public List<Statement> Body;
    }

    internal enum StatementKind { Line, Command, Jump, Set, Stop, If, Options }

    /// <summary>One statement. Line: Text, Id, Tags (an option's line also has Condition and Body). Command: Text.
    /// Jump: Text = target. Set: Text = variable, Condition = expression. If: Condition, Body, Else. Options: Options.</summary>
    internal sealed class Statement
    {
        public StatementKind Kind;
        public int SourceLine;
        public string Text, Id, Condition;
        public string[] Tags;
        public List<Statement> Body, Else, Options;
    }

    internal static class YarnCompiler
    {
        /// <summary>
        /// Unlike Yarn Spinner, whose projects come from its editor importer, this stub builds a
        /// project at run time from raw source text and stops at the first error with a
        /// FormatException.
        /// </summary>
        internal static YarnProject Compile(string source, string name)
        {
            var project = ScriptableObject.CreateInstance<YarnProject>();
            project.name = name;
            var lines = source.Replace("\r\n", "\n").Split('\n');
            int i = 0;
            while (i < lines.Length)
            {
                var headers = new Dictionary<string, string>();
                for (; i < lines.Length && lines[i].Trim() != "---"; i++)
                {
                    string t = lines[i].Trim();
                    if (t.Length == 0 || t.StartsWith("//")) continue;
                    int colon = t.IndexOf(':');
                    if (colon <= 0) throw Error(i + 1, $"expected a header (name: value) or ---, found \"{t}\"");
                    headers[t[..colon].Trim()] = t[(colon + 1)..].Trim();
                }
                if (i >= lines.Length)
                {
                    if (headers.Count > 0) throw Error(i, "node headers without ---");
                    break;
                }
                if (!headers.TryGetValue("title", out var title) || title.Length == 0) throw Error(i + 1, "node without a title header");
                var body = new List<(int number, int indent, string text)>();
                for (i++; i < lines.Length && lines[i].Trim() != "==="; i++)
                {
                    string t = lines[i].Trim();
                    // Only whole-line // comments are skipped, whereas Yarn Spinner also strips a
                    // comment that follows content on the same line; this stub keeps such a
                    // comment as part of the line's text.
                    if (t.Length == 0 || t.StartsWith("//")) continue;
                    int indent = lines[i].TakeWhile(char.IsWhiteSpace).Sum(c => c == '\t' ? 4 : 1);
                    body.Add((i + 1, indent, t));
                }
                if (i >= lines.Length) throw Error(i, $"node \"{title}\" has no ===");
                i++;
                int at = 0, lineCount = 0;
                var node = new YarnNode { Title = title, Headers = headers };
                node.Body = Block(body, ref at, 0, title, ref lineCount);
                if (at < body.Count) throw Error(body[at].number, $"unexpected \"{body[at].text}\"");
                if (project.Nodes.ContainsKey(title)) throw Error(i, $"duplicate node \"{title}\"");
                project.Nodes[title] = node;
            }
            return project;
        }

        static FormatException Error(int line, string message) => new FormatException($"Yarn source line {line}: {message}");

        static List<Statement> Block(List<(int number, int indent, string text)> body, ref int at, int minIndent, string node, ref int lineCount)
        {
            var list = new List<Statement>();
            while (at < body.Count)
            {
                var (number, indent, text) = body[at];
                // Yarn Spinner supports <<elseif>>, but this stub parses it as a plain Command,
                // and an if's branch ends only at <<else>>, <<endif>> or a shallower indent.
                if (indent < minIndent || text == "<<else>>" || text == "<<endif>>") break;
                if (text.StartsWith("->"))
                {
                    var options = new Statement { Kind = StatementKind.Options, SourceLine = number, Options = new() };
                    while (at < body.Count && body[at].indent == indent && body[at].text.StartsWith("->"))
                    {
                        string optionText = body[at].text[2..].Trim();
                        string condition = null;
                        int ifAt = optionText.IndexOf("<<if ", StringComparison.Ordinal);
                        if (ifAt >= 0)
                        {
                            int end = optionText.IndexOf(">>", ifAt, StringComparison.Ordinal);
                            if (end < 0) throw Error(body[at].number, "unterminated <<if>> on an option");
                            condition = optionText[(ifAt + 5)..end].Trim();
                            optionText = (optionText[..ifAt] + optionText[(end + 2)..]).Trim();
                        }
                        var option = Line(optionText, body[at].number, node, ref lineCount);
                        option.Condition = condition;
                        at++;
                        option.Body = Block(body, ref at, indent + 1, node, ref lineCount);
                        options.Options.Add(option);
                    }
                    list.Add(options);
                    continue;
                }
                at++;
                if (!text.StartsWith("<<"))
                {
                    list.Add(Line(text, number, node, ref lineCount));
                    continue;
                }
                if (!text.EndsWith(">>")) throw Error(number, $"unterminated command \"{text}\"");
                string inner = text[2..^2].Trim();
                int space = inner.IndexOfAny(new[] { ' ', '\t' });
                string word = space < 0 ? inner : inner[..space];
                string rest = space < 0 ? "" : inner[(space + 1)..].Trim();
                var s = new Statement { SourceLine = number };
                switch (word)
                {
                    case "if":
                        s.Kind = StatementKind.If;
                        s.Condition = rest;
                        s.Body = Block(body, ref at, minIndent, node, ref lineCount);
                        if (at < body.Count && body[at].text == "<<else>>")
                        {
                            at++;
                            s.Else = Block(body, ref at, minIndent, node, ref lineCount);
                        }
                        if (at >= body.Count || body[at].text != "<<endif>>") throw Error(number, "<<if>> without <<endif>>");
                        at++;
                        break;
                    case "jump":
                        s.Kind = StatementKind.Jump;
                        s.Text = rest;
                        break;
                    case "set":
                        s.Kind = StatementKind.Set;
                        // The right-hand side is kept as unparsed text, whereas Yarn Spinner
                        // parses and type-checks it at compile time, so a malformed expression
                        // still compiles in this stub.
                        var parts = rest.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length < 3 || !parts[0].StartsWith("$") || (parts[1] != "=" && parts[1] != "to"))
                            throw Error(number, $"expected <<set $variable = value>>, found \"{text}\"");
                        s.Text = parts[0];
                        s.Condition = parts[2];
                        break;
                    case "stop" when rest.Length == 0:
                        s.Kind = StatementKind.Stop;
                        break;
                    default:
                        s.Kind = StatementKind.Command;
                        s.Text = inner;
                        break;
                }
                list.Add(s);
            }
            return list;
        }

        static Statement Line(string text, int number, string node, ref int lineCount)
        {
            lineCount++;
            var tags = new List<string>();
            int hash = text.StartsWith("#") ? 0 : text.IndexOf(" #", StringComparison.Ordinal);
            if (hash >= 0)
            {
                tags.AddRange(text[hash..].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(t => t.StartsWith("#")).Select(t => t[1..]));
                text = text[..hash].TrimEnd();
            }
            string id = tags.FirstOrDefault(t => t.StartsWith("line:")) ?? $"line:{node}-{lineCount}";
            return new Statement
            {
                Kind = StatementKind.Line, SourceLine = number, Text = text, Id = id,
                Tags = tags.Where(t => !t.StartsWith("line:")).ToArray(),
            };
        }
    }
}
