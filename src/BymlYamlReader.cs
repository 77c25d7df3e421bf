using System.Globalization;
using System.Text;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace BymlSharp;

/// <summary>
/// Direct native YAML reader, the reading twin of BymlYamlWriter: it reads the form that this
/// library writes in one pass over the text, and throws Unsupported for anything outside it, so
/// that BymlYamlLegacy.Read, which reads all YAML, takes over.
/// </summary>
internal static class BymlYamlReader
{
    /// <summary>Thrown where the text leaves the form this reader knows.</summary>
    internal sealed class Unsupported : Exception;

    public static Byml Read(string yaml) => new Reader(yaml).Document();

    private sealed class Reader
    {
        private const string SecondaryTag = "tag:yaml.org,2002:";

        /// <summary>Longer keys are past the event-based reader's limit for a simple key.</summary>
        private const int KeyLimit = 1000;

        private readonly string _text;
        private readonly Dictionary<string, Byml> _anchors = new(StringComparer.Ordinal);
        private readonly StringBuilder _quoted = new();

        // The first error in the document's order. It is thrown once the whole document is known
        // to be in this form: where it is not, YamlDotNet may stop first at a point it scans
        // ahead to, with another error.
        private Exception? _error;

        // The current line runs from _start to _end, before its line break, and _next starts the
        // line after it. _indent is the current line's indentation, or -1 past the last line.
        private int _start, _end, _next, _line = -1, _indent;

        public Reader(string text)
        {
            _text = text;
            // Tabs, control characters, a byte order mark and the characters that YAML 1.1 reads
            // as line breaks are left to YamlDotNet, like a carriage return alone.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c is (>= ' ' and <= '~') or '\n' or (>= '\u00A0' and <= '\uD7FF' and not '\u2028' and not '\u2029')
                    or (>= '\uE000' and <= '\uFFFD' and not '\uFEFF'))
                    continue;
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n'
                    || char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[++i]))
                    continue;
                throw new Unsupported();
            }
        }

        public Byml Document()
        {
            NextLine();
            // An empty document reads as a null root, as in the event-based reader.
            if (_indent < 0)
                return Byml.Null;
            if (_indent > 0)
                throw new Unsupported();
            var root = Node(_start, -1, false);
            if (_indent >= 0)
                throw new Unsupported();
            return _error == null ? root : throw _error;
        }

        /// <summary>The character at a position of the current line, or a line break past its end.</summary>
        private char Peek(int at) => at < _end ? _text[at] : '\n';

        private int Spaces(int at)
        {
            while (Peek(at) == ' ')
                at++;
            return at;
        }

        private bool IsDash(int at) => Peek(at) == '-' && Peek(at + 1) is ' ' or '\n';

        private Mark Mark(int at) => new(at, _line + 1, at - _start + 1);

        private YamlException Error(int at, string message) => new(Mark(at), Mark(at), message);

        /// <summary>Moves to the next line that holds more than spaces.</summary>
        private void NextLine()
        {
            while (_next <= _text.Length)
            {
                _start = _next;
                _line++;
                int end = _text.IndexOf('\n', _start);
                _end = end < 0 ? _text.Length : end;
                _next = end < 0 ? _text.Length + 1 : end + 1;
                if (_end > _start && _text[_end - 1] == '\r')
                    _end--;
                int first = Spaces(_start);
                if (first == _end)
                    continue;
                // Document markers, directives and comments.
                if (_text.AsSpan(_start, _end - _start) is ['-', '-', '-', ..] or ['.', '.', '.', ..] or ['%', ..]
                    || _text[first] == '#')
                    throw new Unsupported();
                _indent = first - _start;
                return;
            }
            _indent = -1;
        }

        /// <summary>
        /// Reads the node that starts at <paramref name="at"/> on the current line, in a collection
        /// indented by <paramref name="parent"/> (-1 for the root), and moves to the line after it.
        /// A mapping's value can't be a block collection that starts on the key's line.
        /// </summary>
        private Byml Node(int at, int parent, bool mapValue)
        {
            string? anchor = null, tag = null;
            while (Peek(at) is '&' or '!')
            {
                if (Peek(at) == '&' ? anchor != null : tag != null)
                    throw new Unsupported();
                if (Peek(at) == '&')
                    anchor = Name(ref at);
                else
                    tag = Tag(ref at);
                if (Peek(at) is not (' ' or '\n'))
                    throw new Unsupported();
                at = Spaces(at);
            }

            bool compact = !mapValue && anchor == null && tag == null;
            Byml node;
            if (at == _end)
                // Properties alone on their line, or nothing after `key:` or `-`.
                node = Block(parent, mapValue, tag);
            else if (IsDash(at))
                node = compact ? Sequence(at) : throw new Unsupported();
            else
            {
                int from = at;
                if (Peek(at) == '*' && anchor == null && tag == null)
                    node = Alias(ref at);
                else if (Peek(at) is '[' or '{')
                    node = Flow(ref at, tag);
                else
                {
                    string value = BlockScalar(ref at, out bool plain);
                    // A `:` after it makes it the first key of a mapping.
                    if (at < _end)
                        return compact ? Mapping(from, null) : throw new Unsupported();
                    node = ScalarNode(value, plain, tag, from);
                }
                if (at < _end)
                    throw new Unsupported();
                // A line indented past the collection would continue the node.
                NextLine();
                if (_indent > parent)
                    throw new Unsupported();
            }
            if (anchor != null)
                _anchors[anchor] = node;
            return node;
        }

        /// <summary>The block collection on the lines below properties alone on their line, or below an empty `key:` or `-`.</summary>
        private Byml Block(int parent, bool mapValue, string? tag)
        {
            NextLine();
            int at = _start + _indent;
            bool dash = _indent >= 0 && IsDash(at);
            // A sequence may stand at its key's indentation.
            if (_indent > parent || mapValue && _indent == parent && dash)
                return !dash ? Mapping(at, tag) : tag == null ? Sequence(at) : throw new Unsupported();
            throw new Unsupported();
        }

        private Byml Sequence(int at)
        {
            int indent = at - _start;
            var items = new List<Byml>();
            while (true)
            {
                items.Add(Node(Spaces(at + 1), indent, false));
                // A line at the same indentation that is no item belongs to the enclosing mapping.
                if (_indent < indent || _indent == indent && !IsDash(_start + indent))
                    return Byml.Array(items);
                if (_indent > indent)
                    throw new Unsupported();
                at = _start + indent;
            }
        }

        private Byml Mapping(int at, string? tag)
        {
            int indent = at - _start;
            bool hash = tag is "!h32" or "!h64";
            if (tag != null && !hash)
                throw new Unsupported();
            var map = hash ? null : new Dictionary<string, Byml>(StringComparer.Ordinal);
            var hashed = hash ? new Dictionary<ulong, Byml>() : null;
            while (true)
            {
                int from = at;
                string key = BlockScalar(ref at, out _);
                if (at == _end || at - from > KeyLimit)
                    throw new Unsupported();
                // A later duplicate key replaces the earlier one.
                if (hashed != null)
                    hashed[HashKey(key, from)] = Node(Spaces(at + 1), indent, true);
                else
                    map![key] = Node(Spaces(at + 1), indent, true);
                if (_indent < indent)
                    return hashed != null ? Byml.HashMap(hashed, tag == "!h64") : Byml.Map(map);
                if (_indent > indent || IsDash(_start + indent))
                    throw new Unsupported();
                at = _start + indent;
            }
        }

        /// <summary>
        /// A scalar in block context, quoted or plain, on one line. It stops at a `:` that makes it
        /// a key, else at the line's end.
        /// </summary>
        private string BlockScalar(ref int at, out bool plain)
        {
            int from = at;
            char first = Peek(at);
            plain = first is not ('"' or '\'');
            if (!plain)
            {
                string quoted = Quoted(ref at);
                return Peek(at) == '\n' || Peek(at) == ':' && Peek(at + 1) is ' ' or '\n' ? quoted : throw new Unsupported();
            }
            if ("-?:,[]{}#&*!|>'\"%@`".Contains(first) && !(first is '-' or '?' && Peek(at + 1) is not (' ' or '\n')))
                throw new Unsupported();
            for (; at < _end; at++)
            {
                char c = _text[at];
                if (c == ':' && Peek(at + 1) is ' ' or '\n')
                    break;
                // A comment, and what YamlDotNet doesn't read as part of a key.
                if (c is '#' or '*' && _text[at - 1] == ' ')
                    throw new Unsupported();
            }
            // YAML drops a plain scalar's trailing spaces.
            return _text[at - 1] == ' ' ? throw new Unsupported() : _text[from..at];
        }

        /// <summary>A single- or double-quoted scalar that closes on its line.</summary>
        private string Quoted(ref int at)
        {
            char quote = _text[at];
            _quoted.Clear();
            for (int i = at + 1; i < _end; i++)
            {
                char c = _text[i];
                if (c == quote && quote == '\'' && Peek(i + 1) == '\'')
                    _quoted.Append(_text[i++]);
                else if (c == quote)
                {
                    at = i + 1;
                    return _quoted.ToString();
                }
                else if (c == '\\' && quote == '"')
                    i = Escape(i + 1);
                else
                    _quoted.Append(c);
            }
            throw new Unsupported();
        }

        /// <summary>Appends the character that the escape at <paramref name="at"/> stands for, and returns its last position.</summary>
        private int Escape(int at)
        {
            char e = Peek(at);
            int digits = e switch { 'x' => 2, 'u' => 4, 'U' => 8, _ => 0 };
            if (digits == 0)
            {
                int index = "0abtnvfre \"/\\N_LP".IndexOf(e);
                _quoted.Append(index >= 0 ? "\0\a\b\t\n\v\f\r\u001B \"/\\\u0085\u00A0\u2028\u2029"[index] : throw new Unsupported());
                return at;
            }
            if (at + digits >= _end
                || !uint.TryParse(_text.AsSpan(at + 1, digits), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint code)
                || code > 0x10FFFF || code is >= 0xD800 and <= 0xDFFF)
                throw new Unsupported();
            _quoted.Append(char.ConvertFromUtf32((int)code));
            return at + digits;
        }

        /// <summary>An anchor's or alias's name after its `&amp;` or `*`.</summary>
        private string Name(ref int at)
        {
            int from = ++at;
            at = NameEnd(at);
            return _text[from..at];
        }

        private int NameEnd(int at)
        {
            int from = at;
            while (char.IsAsciiLetterOrDigit(Peek(at)) || Peek(at) is '_' or '-')
                at++;
            return at > from ? at : throw new Unsupported();
        }

        /// <summary>A tag, `!name` or `!!name`, as the event-based reader names it.</summary>
        private string Tag(ref int at)
        {
            bool secondary = Peek(at + 1) == '!';
            int from = at + (secondary ? 2 : 1);
            at = NameEnd(from);
            return (secondary ? SecondaryTag : "!") + _text[from..at];
        }

        private Byml Alias(ref int at)
        {
            int from = at;
            string name = Name(ref at);
            return _anchors.TryGetValue(name, out var node) ? node : Fail(Error(from, "unknown alias " + name));
        }

        private Byml Fail(Exception error)
        {
            _error ??= error;
            return Byml.Null;
        }

        private ulong HashKey(string key, int at)
        {
            if (BymlYamlLegacy.Integer(key) is { } hash)
                return hash;
            Fail(Error(at, "hash map keys must be integers"));
            return 0;
        }

        private Byml ScalarNode(string value, bool plain, string? tag, int at)
        {
            try
            {
                return BymlYamlLegacy.FromScalar(new Scalar(AnchorName.Empty, tag == null ? TagName.Empty : new TagName(tag),
                    value, plain ? ScalarStyle.Plain : ScalarStyle.DoubleQuoted, plain, !plain, Mark(at), Mark(at)));
            }
            catch (Exception error)
            {
                return Fail(error);
            }
        }

        /// <summary>
        /// A flow collection of scalars on one line: a sequence, a mapping, a hash map, or
        /// `!binary_aligned {Alignment: 0x10, Data: !!binary …}`.
        /// </summary>
        private Byml Flow(ref int at, string? tag)
        {
            bool isMap = Peek(at) == '{';
            if (tag != null && !(isMap && tag is "!h32" or "!h64" or "!binary_aligned"))
                throw new Unsupported();
            var items = isMap ? null : new List<Byml>();
            var map = isMap && tag == null ? new Dictionary<string, Byml>(StringComparer.Ordinal) : null;
            var hashed = tag is "!h32" or "!h64" ? new Dictionary<ulong, Byml>() : null;
            byte[]? data = null;
            int alignment = 0;
            char close = isMap ? '}' : ']';
            if (Peek(++at) != close)
                while (true)
                {
                    if (items != null)
                        items.Add(FlowNode(ref at, false));
                    else
                    {
                        int from = at;
                        string key = FlowScalar(ref at, out _, out string? keyTag);
                        if (keyTag != null || Peek(at) != ':' || Peek(at + 1) != ' ')
                            throw new Unsupported();
                        at += 2;
                        if (map != null)
                            map[key] = FlowNode(ref at, true);
                        else if (hashed != null)
                            hashed[HashKey(key, from)] = FlowNode(ref at, true);
                        else
                        {
                            // As in the event-based reader, the value's tag is not looked at.
                            int valueAt = at;
                            string value = FlowScalar(ref at, out _, out _);
                            try
                            {
                                if (key == "Data")
                                    data = Convert.FromBase64String(BymlYamlLegacy.Strip(value));
                                else if (key == "Alignment")
                                    alignment = checked((int)(BymlYamlLegacy.Integer(value)
                                        ?? throw Error(valueAt, "alignment must be an integer")));
                                else
                                    throw Error(from, "unexpected key " + key);
                            }
                            catch (Exception error)
                            {
                                Fail(error);
                            }
                        }
                    }
                    if (Peek(at) == close)
                        break;
                    if (Peek(at) != ',' || Peek(at + 1) != ' ')
                        throw new Unsupported();
                    at += 2;
                }
            at++;
            return items != null ? Byml.Array(items)
                : map != null ? Byml.Map(map)
                : hashed != null ? Byml.HashMap(hashed, tag == "!h64")
                : Byml.From(data ?? [], alignment);
        }

        private Byml FlowNode(ref int at, bool inMap)
        {
            string? anchor = null;
            if (Peek(at) == '&')
            {
                // YamlDotNet loses its place after an anchor in a flow mapping.
                if (inMap)
                    throw new Unsupported();
                anchor = Name(ref at);
                if (Peek(at) != ' ')
                    throw new Unsupported();
                at = Spaces(at);
            }
            int from = at;
            Byml node;
            if (anchor == null && Peek(at) == '*')
                node = Alias(ref at);
            else
            {
                string value = FlowScalar(ref at, out bool plain, out string? tag);
                node = ScalarNode(value, plain, tag, from);
            }
            if (anchor != null)
                _anchors[anchor] = node;
            return node;
        }

        /// <summary>
        /// A scalar in a flow collection, with its tag: quoted, or plain of the characters that
        /// numbers, base64 and simple keys are written with.
        /// </summary>
        private string FlowScalar(ref int at, out bool plain, out string? tag)
        {
            tag = null;
            if (Peek(at) == '!')
            {
                tag = Tag(ref at);
                if (Peek(at) != ' ')
                    throw new Unsupported();
                at = Spaces(at);
            }
            plain = Peek(at) is not ('"' or '\'');
            if (!plain)
                return Quoted(ref at);
            int from = at;
            while (char.IsLetterOrDigit(Peek(at)) || Peek(at) is '.' or '_' or '+' or '-' or '/' or '=' or ' ')
                at++;
            // No space may start or end it, and a `-` starts it only before another character.
            if (at == from || Peek(from) == ' ' || _text[at - 1] == ' ' || Peek(from) == '-' && (at == from + 1 || Peek(from + 1) == ' '))
                throw new Unsupported();
            return _text[from..at];
        }
    }
}
