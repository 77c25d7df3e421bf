/*
 * Converts a Byml tree to YAML text, writing it straight into a pooled char buffer, and returns
 * null when some string has no single-line form. When anchors are requested, TryWrite first builds
 * Names, which walks the whole tree to find out-of-line nodes reached more than once. During
 * writing, the first visit to such a node gives it a numbered anchor and each later visit becomes
 * an alias, so write order decides which occurrence holds the content. Writer.Value picks an
 * alias, scalar, flow or block form for each node; Block and FlowText recurse back through Value
 * and FlowValue. Any Unsupported thrown on the way aborts the whole write.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.Concurrent;
using System.IO;

namespace BymlSharp;

/// <summary>Direct native YAML emitter. Returns null when a value cannot be written this way.</summary>
internal static class BymlYamlWriter
{
    /// <summary>
    /// Thrown by Text and Quote when a string cannot be written as expected; TryWrite catches it
    /// and throws away the partial output.
    /// </summary>
    private sealed class Unsupported : Exception;
    /// <summary>
    /// Holds output in a rented char array, with _length counting the chars written so far; every
    /// write goes through Reserve, so capacity grows before chars are copied, and Dispose must run
    /// to return the array.
    /// </summary>
    private sealed class Writer : IDisposable
    {
        /// <summary>
        /// Platform-dependent, so lines end in "\r\n" on Windows; Quote trims both characters from
        /// emitter output.
        /// </summary>
        private static readonly string NewLine = Environment.NewLine;
        // Flow strings have different quote rules, and this keeps shared string pools from becoming unbounded.
        private static readonly ConcurrentDictionary<(string Value, bool IsKey, bool Flow), string> s_quoted = new();

        /// <summary>
        /// Null when anchors are off; then Claim is never called, and shared nodes are written in
        /// full at each occurrence.
        /// </summary>
        private Names? _names;
        private char[] _buffer;
        private int _length;

        public Writer(Names? names)
        {
            _names = names;
            _buffer = ArrayPool<char>.Shared.Rent(16 * 1024);
        }

        public void Dispose() => ArrayPool<char>.Shared.Return(_buffer);
        /// <summary>
        /// Copies the written chars into a new string, so the result stays valid after Dispose
        /// returns the buffer.
        /// </summary>
        public override string ToString() => new(_buffer, 0, _length);

        /// <summary>
        /// Makes room for count more chars past _length and returns that span without advancing
        /// _length; callers advance by what they actually wrote. Growth at least doubles: with a
        /// 16384-char buffer holding 16380 chars, Reserve(10) rents at least 32768, copies the
        /// 16380 chars across and returns the old array. Because the buffer can be replaced, a span
        /// from an earlier call must not be used after another write.
        /// </summary>
        private Span<char> Reserve(int count)
        {
            if (_length + count > _buffer.Length) {
                var grown = ArrayPool<char>.Shared.Rent(Math.Max(_buffer.Length * 2, _length + count));
                _buffer.AsSpan(0, _length).CopyTo(grown);
                ArrayPool<char>.Shared.Return(_buffer);
                _buffer = grown;
            }

            return _buffer.AsSpan(_length, count);
        }

        /// <summary>
        /// Calls Reserve only when the buffer is exactly full, so most single chars are stored
        /// directly.
        /// </summary>
        private void Add(char c)
        {
            if (_length == _buffer.Length)
                Reserve(1);
            _buffer[_length++] = c;
        }

        private void Add(ReadOnlySpan<char> text)
        {
            text.CopyTo(Reserve(text.Length));
            _length += text.Length;
        }

        private void Add(string text) => Add(text.AsSpan());

        private void Spaces(int count)
        {
            Reserve(count).Fill(' ');
            _length += count;
        }

        private void EndLine() => Add(NewLine);

        /// <summary>
        /// Starts at Place.Root so nothing precedes the first value and a plain block collection
        /// begins at column 0.
        /// </summary>
        public void Document(Byml root) => Value(root, 0, Place.Root);

        /// <summary>
        /// For MapValue and SeqItem the caller has already written "key:" or "-", and Lead adds the
        /// separating space. The alias check comes first because an alias replaces the node
        /// entirely; Claim is called once per visit, so the first visit of a shared node receives
        /// its anchor here.
        /// </summary>
        private void Value(Byml node, int indent, Place place)
        {
            string? anchor = null;
            string? alias;

            // Inline values are copied by equality; giving them anchors adds noise and
            // changes which nodes the shared traversal counts.
            if (_names != null && !BymlWriter.IsInline(node.Type) && _names.Claim(node, out anchor, out alias) && alias != null) {
                Lead(place);
                Add('*');
                Add(alias);
                EndLine();
                return;
            }

            // Scalars end their own line; an anchor, if any, is passed on so Scalar can put it
            // before the tag.
            if (!node.IsContainer) {
                Lead(place);
                Scalar(node, anchor);
                EndLine();
                return;
            }

            // Only the two hash map kinds carry a tag; arrays and string-keyed maps are written
            // untagged.
            string? tag = node.Type is BymlType.HashMap32 ? "!h32" : node.Type is BymlType.HashMap64 ? "!h64" : null;
            bool small = IsFlow(node);

            // Small leaf containers are always flow; broad generated maps and arrays stay block.
            if (small) {
                Lead(place);
                Properties(anchor, tag);
                if (anchor != null || tag != null)
                    Add(' ');
                FlowText(node);
                EndLine();
                return;
            }

            // An anchor or tag must sit on the line that introduces the collection, so a decorated
            // block always starts its children on a fresh line.
            bool decorated = anchor != null || tag != null;

            // A block collection after `key: ` or `- ` is valid, and keeps its children at
            // the same indentation as every other top-level value.
            if (place == Place.Root && !decorated) {
                Block(node, 0, false);
                return;
            }

            // Writes "- " and lets Block put the first child on the same line at indent + 2, e.g.
            // "- a: 1" followed by "  b: 2".
            if (place == Place.SeqItem && !decorated) {
                Add(' ');
                Block(node, indent + 2, true);
                return;
            }

            if (decorated) {
                Lead(place);
                Properties(anchor, tag);
            }

            // For an undecorated map value this ends the "key:" line, and the children follow on
            // their own lines.
            EndLine();
            // Under a map key, an array's dashes stay at the key's own indent while a map's keys
            // move in by 2; e.g. for a key at indent 2, a nested map's keys go to 4 and a nested
            // array's dashes stay at 2.
            Block(node, place switch { Place.Root => indent, Place.SeqItem => indent + 2, _ => node.Type == BymlType.Array ? indent : indent + 2 }, false);
        }

        /// <summary>
        /// A container is written in flow style only if it has at most BymlYamlLegacy.FlowLimit
        /// entries and every child passes FlowItem. An empty container passes, so it is written as
        /// [] or {}. Any type other than Array or Map is read here as a hash map.
        /// </summary>
        private static bool IsFlow(Byml node)
        {
            if (node.Type == BymlType.Array) {
                var items = node.ArrayItems;
                if (items.Count > BymlYamlLegacy.FlowLimit)
                    return false;
                foreach (Byml child in items) {
                    if (!FlowItem(child))
                        return false;
                }

                return true;
            }

            if (node.Type == BymlType.Map) {
                var entries = node.MapEntries;
                if (entries.Count > BymlYamlLegacy.FlowLimit)
                    return false;
                foreach (Byml child in entries.Values) {
                    if (!FlowItem(child))
                        return false;
                }

                return true;
            }

            var hashEntries = node.HashEntries;
            if (hashEntries.Count > BymlYamlLegacy.FlowLimit)
                return false;
            foreach (Byml child in hashEntries.Values) {
                if (!FlowItem(child))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts only non-container scalars other than strings and the two binary kinds.
        /// </summary>
        private static bool FlowItem(Byml child) => !child.IsContainer && child.Type is not (BymlType.String or BymlType.Binary or BymlType.BinaryAligned);

        /// <summary>
        /// The root has nothing before it; every other place follows a "-" or ":" and needs one
        /// space.
        /// </summary>
        private void Lead(Place place)
        {
            if (place != Place.Root)
                Add(' ');
        }

        private void Properties(string? anchor, string? tag)
        {
            if (anchor != null) {
                Add('&');
                Add(anchor);
            }

            if (tag != null) {
                if (anchor != null)
                    Add(' ');
                Add(tag);
            }
        }

        /// <summary>
        /// Each entry starts with indent spaces, except the first when firstOnLine is set, because
        /// the caller has already placed it after "- ". Children receive the same indent, and Value
        /// adds 2 where nesting requires it.
        /// </summary>
        private void Block(Byml node, int indent, bool firstOnLine)
        {
            bool first = true;
            switch (node.Type) {
                case BymlType.Array:
                    foreach (Byml item in node.ArrayItems) {
                        if (!(first && firstOnLine))
                            Spaces(indent);
                        first = false;
                        Add('-');
                        Value(item, indent, Place.SeqItem);
                    }
                    break;
                case BymlType.Map:
                    foreach (var (key, item) in node.MapEntries) {
                        if (!(first && firstOnLine))
                            Spaces(indent);
                        first = false;
                        // Block keys use block quoting rules; any key that needs more than one
                        // line makes the whole write fail.
                        Text(key, true, false);
                        Add(':');
                        Value(item, indent, Place.MapValue);
                    }
                    break;
                default:
                    foreach (var (key, item) in node.HashEntries) {
                        if (!(first && firstOnLine))
                            Spaces(indent);
                        first = false;
                        HashKey(key);
                        Add(':');
                        Value(item, indent, Place.MapValue);
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes an uppercase hex key with no padding, e.g. 31 becomes 0x1F; 16 chars hold any
        /// 64-bit value.
        /// </summary>
        private void HashKey(ulong key)
        {
            Add("0x");
            key.TryFormat(Reserve(16), out int written, "X", CultureInfo.InvariantCulture);
            _length += written;
        }

        /// <summary>
        /// Writes the container on one line with entries separated by ", "; map keys are quoted
        /// using flow rules.
        /// </summary>
        private void FlowText(Byml node)
        {
            bool first = true;
            switch (node.Type) {
                case BymlType.Array:
                    Add('[');
                    foreach (Byml item in node.ArrayItems) {
                        if (!first)
                            Add(", ");
                        first = false;
                        FlowValue(item);
                    }

                    Add(']');
                    break;
                case BymlType.Map:
                    Add('{');
                    foreach (var (key, item) in node.MapEntries) {
                        if (!first)
                            Add(", ");
                        first = false;
                        Text(key, true, true);
                        Add(": ");
                        FlowValue(item);
                    }

                    Add('}');
                    break;
                default:
                    Add('{');
                    foreach (var (key, item) in node.HashEntries) {
                        if (!first)
                            Add(", ");
                        first = false;
                        HashKey(key);
                        Add(": ");
                        FlowValue(item);
                    }

                    Add('}');
                    break;
            }
        }

        /// <summary>
        /// The flow form of Value: an alias or a scalar only, with no Lead or EndLine, since IsFlow
        /// admits no containers here.
        /// </summary>
        private void FlowValue(Byml node)
        {
            string? anchor = null;
            string? alias;

            if (_names != null && !BymlWriter.IsInline(node.Type) && _names.Claim(node, out anchor, out alias) && alias != null)
                Add("*" + alias);
            else
                Scalar(node, anchor);
        }

        // A scalar in the forms of BymlYamlLegacy.Emit; only an out-of-line node carries an anchor.
        private void Scalar(Byml node, string? anchor)
        {
            // Strings, null, bool and Int carry no tag; every other scalar kind writes its tag
            // through Tagged, preceded by the anchor when there is one.
            switch (node.Type) {
                case BymlType.String:
                    Text(node.String, false, false);
                    break;
                case BymlType.Null:
                    Add("null");
                    break;
                case BymlType.Bool:
                    Add(node.Bool ? "true" : "false");
                    break;
                case BymlType.Int:
                    Add(node.Int.ToString(CultureInfo.InvariantCulture));
                    break;
                case BymlType.UInt:
                    // Unsigned values are written as hex, e.g. 255 becomes "!u 0xFF".
                    Tagged("!u", anchor);
                    Hex(node.UInt, "X");
                    break;
                case BymlType.Int64:
                    Tagged("!l", anchor);
                    Add(node.Int64.ToString(CultureInfo.InvariantCulture));
                    break;
                case BymlType.UInt64:
                    Tagged("!ul", anchor);
                    Hex(node.UInt64, "X");
                    break;
                case BymlType.Float:
                    uint bits = BitConverter.SingleToUInt32Bits(node.Float);
                    // A NaN whose bits differ from BymlYamlLegacy.QuietNaN keeps its exact bits as
                    // an 8-digit hex payload; any other float, including that NaN, goes through
                    // Real.
                    if (float.IsNaN(node.Float) && bits != BymlYamlLegacy.QuietNaN) {
                        Tagged("!nan", anchor);
                        Hex(bits, "X8");
                    }
                    else
                        Real(node.Float.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case BymlType.Double:
                    ulong bits64 = BitConverter.DoubleToUInt64Bits(node.Double);
                    if (double.IsNaN(node.Double) && bits64 != BymlYamlLegacy.QuietNaN64) {
                        Tagged("!nan64", anchor);
                        Hex(bits64, "X16");
                    }
                    else {
                        // Doubles always carry !f64, which tells them apart from Float, which is
                        // written untagged.
                        Tagged("!f64", anchor);
                        Real(node.Double.ToString("R", CultureInfo.InvariantCulture));
                    }
                    break;
                case BymlType.Binary:
                    Tagged("!!binary", anchor);
                    Base64(node.Binary);
                    break;
                case BymlType.BinaryAligned:
                    Tagged("!binary_aligned", anchor);
                    Add("{Alignment: ");
                    // E.g. an alignment of 16 gives "!binary_aligned {Alignment: 0x10, Data:
                    // !!binary ...}".
                    Hex((uint)node.BinaryAlignment, "X");
                    Add(", Data: !!binary ");
                    Base64(node.Binary);
                    Add('}');
                    break;
                default:
                    throw new InvalidOperationException($"{node.Type} has no YAML form.");
            }
        }

        /// <summary>
        /// Writes "&amp;anchor tag " or "tag ", with the anchor placed before the tag.
        /// </summary>
        private void Tagged(string tag, string? anchor)
        {
            Properties(anchor, tag);
            Add(' ');
        }

        private void Hex(ulong value, string format)
        {
            Add("0x");
            // 16 chars is enough for the widest format used here, X16, and for any 64-bit value in
            // X.
            value.TryFormat(Reserve(16), out int written, format, CultureInfo.InvariantCulture);
            _length += written;
        }

        /// <summary>
        /// Writes unbroken base64 on the tag's line; Base64FormattingOptions.None inserts no line
        /// breaks.
        /// </summary>
        private void Base64(byte[] data)
        {
            if (data.Length == 0) {
                // A literal block scalar with no content cannot carry the following mapping item.
                Add("''");
                return;
            }

            // Base64 length is ceil(n / 3) * 4; e.g. 5 bytes give (5 + 2) / 3 * 4 = 8 chars.
            int chars = (data.Length + 2) / 3 * 4;
            Convert.TryToBase64Chars(data, Reserve(chars), out int written, Base64FormattingOptions.None);
            _length += written;
        }

        private void Real(ReadOnlySpan<char> text)
        {
            // Without a decimal point, `7` would read back as an integer and `7E-06` as a string.
            if (text.SequenceEqual("NaN"))
                Add(".nan");
            else if (text.SequenceEqual("Infinity"))
                Add(".inf");
            else if (text.SequenceEqual("-Infinity"))
                Add("-.inf");
            else if (text.Contains('.'))
                Add(text);
            else {
                // E.g. "7" becomes "7.0" and "7E-06" becomes "7.0E-06"; "1.5" is copied as is by
                // the branch above.
                int exponent = text.IndexOf('E');
                if (exponent >= 0) {
                    Add(text[..exponent]);
                    Add(".0");
                    Add(text[exponent..]);
                }
                else {
                    Add(text);
                    Add(".0");
                }
            }
        }

        /// <summary>
        /// Keys longer than SimpleKeyLimit fail the whole write. Empty strings are written as "".
        /// Strings that pass Plain are written bare, or wrapped in double quotes when they would
        /// read back as a non-string. The quotes need no escaping, because Plain admits only
        /// letters, digits, '-', '.', '/', '_' and inner spaces. Everything else goes through
        /// Quote.
        /// </summary>
        private void Text(string value, bool isKey, bool flow)
        {
            if (isKey && value.Length > SimpleKeyLimit)
                throw new Unsupported();
            if (value.Length == 0) {
                Add("\"\"");
                return;
            }

            if (Plain(value, out bool resolvesToString)) {
                if (resolvesToString) {
                    Add(value);
                    return;
                }

                Add('"');
                Add(value);
                Add('"');
                return;
            }

            Add(Quote(value, isKey, flow));
        }

        private const int SimpleKeyLimit = 128;

        /// <summary>
        /// Plain requires the first char to be a letter, digit or '_'. Later chars must be letters,
        /// digits, '-', '.', '/' or '_', or a space that is not the last char. E.g. "a b" passes,
        /// while "a " and "a:b" fail. resolvesToString is then false for digit-led text that
        /// BymlYamlLegacy.Resolve does not type as a string, and for the nine listed null and bool
        /// spellings.
        /// </summary>
        private static bool Plain(string value, out bool resolvesToString)
        {
            resolvesToString = true;
            char first = value[0];
            if (!char.IsAsciiLetterOrDigit(first) && first != '_')
                return false;

            for (int i = 1; i < value.Length; i++) {
                char c = value[i];
                if (!char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '/' and not '_') {
                    if (c != ' ' || i >= value.Length - 1)
                        return false;
                }
            }

            if (char.IsAsciiDigit(first))
                resolvesToString = BymlYamlLegacy.Resolve(value).Type == BymlType.String;
            else if (value.Length <= 5 && value is "null" or "Null" or "NULL" or "true" or "True" or "TRUE" or "false" or "False" or "FALSE")
                resolvesToString = false;

            return true;
        }

        /// <summary>
        /// Quote runs YamlDotNet's emitter on a one-pair mapping, with the value in the key or
        /// value slot and a fixed partner ("v" or "k") in the other. Text that Resolve types as a
        /// string may take any style; anything else is forced into double quotes. Results are
        /// cached per value, key role and flow mode.
        /// </summary>
        private static string Quote(string value, bool isKey, bool flow)
        {
            var key = (value, isKey, flow);
            if (s_quoted.TryGetValue(key, out string? text))
                return text;

            bool preserveString = value.Length > 0 && BymlYamlLegacy.Resolve(value) is { Type: BymlType.String };
            var scalar = new YamlDotNet.Core.Events.Scalar(YamlDotNet.Core.AnchorName.Empty, YamlDotNet.Core.TagName.Empty, value, preserveString ? YamlDotNet.Core.ScalarStyle.Any : YamlDotNet.Core.ScalarStyle.DoubleQuoted, preserveString, !preserveString);
            var fixedScalar = new YamlDotNet.Core.Events.Scalar(YamlDotNet.Core.AnchorName.Empty, YamlDotNet.Core.TagName.Empty, isKey ? "v" : "k", YamlDotNet.Core.ScalarStyle.Plain, true, false);
            var sink = new StringWriter();
            // The unlimited width keeps the emitter from folding long scalars across lines.
            var emitter = new YamlDotNet.Core.Emitter(sink, new YamlDotNet.Core.EmitterSettings().WithBestWidth(int.MaxValue));
            emitter.Emit(new YamlDotNet.Core.Events.StreamStart());
            emitter.Emit(new YamlDotNet.Core.Events.DocumentStart());
            emitter.Emit(new YamlDotNet.Core.Events.MappingStart(YamlDotNet.Core.AnchorName.Empty, YamlDotNet.Core.TagName.Empty, true, flow ? YamlDotNet.Core.Events.MappingStyle.Flow : YamlDotNet.Core.Events.MappingStyle.Block));
            emitter.Emit(isKey ? scalar : fixedScalar);
            emitter.Emit(isKey ? fixedScalar : scalar);
            emitter.Emit(new YamlDotNet.Core.Events.MappingEnd());
            emitter.Emit(new YamlDotNet.Core.Events.DocumentEnd(true));
            emitter.Emit(new YamlDotNet.Core.Events.StreamEnd());
            // Strips the wrapping to leave only the scalar. In flow mode the outer braces are
            // dropped, e.g. "{k: x}" becomes "k: x". The partner then goes: a trailing ": v" for
            // keys, a leading "k: " for values. Output of any other shape fails the write.
            string whole = sink.ToString().TrimEnd('\r', '\n');
            if (flow)
                whole = whole[1..^1];
            string result = isKey
                ? whole.EndsWith(": v", StringComparison.Ordinal) ? whole[..^3] : throw new Unsupported()
                : whole.StartsWith("k: ", StringComparison.Ordinal) ? whole[3..] : throw new Unsupported();
            // Multi-line output or an explicit "? " key has no place in a single line after "-" or
            // before ":", so the write fails.
            if (result.Contains('\n') || result.Contains('\r') || result.StartsWith("? ", StringComparison.Ordinal))
                throw new Unsupported();
            // Once 8192 entries are stored, later results are still returned but no longer stored.
            if (s_quoted.Count < 8192)
                s_quoted[key] = result;
            return result;
        }
    }
    /// <summary>
    /// _shared holds the out-of-line nodes reached more than once during Count; _names maps each
    /// shared node already written to its anchor name. Both compare by reference, so equal but
    /// distinct nodes are never merged.
    /// </summary>
    private sealed class Names
    {
        private readonly HashSet<Byml> _shared = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<Byml, string> _names = new(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// The visited set lives only for this walk; only _shared is kept.
        /// </summary>
        public Names(Byml root) => Count(root, new HashSet<Byml>(ReferenceEqualityComparer.Instance));

        private void Count(Byml node, HashSet<Byml> seen)
        {
            // Inline types are skipped, matching the IsInline checks in Value and FlowValue, so an
            // inline value never becomes shared.
            if (BymlWriter.IsInline(node.Type))
                return;
            // A node reached a second time is shared and gets an anchor; its children were already visited.
            if (!seen.Add(node)) {
                _shared.Add(node);
                return;
            }
            switch (node.Type) {
                case BymlType.Array:
                    foreach (var item in node.ArrayItems)
                        Count(item, seen);
                    break;
                case BymlType.HashMap32:
                case BymlType.HashMap64:
                    foreach (var item in node.HashEntries.Values)
                        Count(item, seen);
                    break;
                case BymlType.Map:
                    foreach (var item in node.MapEntries.Values)
                        Count(item, seen);
                    break;
            }
        }

        /// <summary>
        /// Claim returns false for nodes that are not shared. The first call for a shared node
        /// returns true with a new anchor and a null alias; later calls return true with that name
        /// as the alias. Names are numbered by first write: the first shared node written becomes
        /// "&amp;1", and its repeats become "*1".
        /// </summary>
        public bool Claim(Byml node, out string? anchor, out string? alias)
        {
            anchor = alias = null;
            if (!_shared.Contains(node)) {
                return false;
            }
            if (_names.TryGetValue(node, out string? written)) {
                alias = written;
                return true;
            }
            _names[node] = anchor = (_names.Count + 1).ToString(CultureInfo.InvariantCulture);
            return true;
        }
    }
    /// <summary>
    /// Where a value lands: Root at the document start, MapValue after "key:", SeqItem after "-".
    /// </summary>
    private enum Place
    {
        Root,
        MapValue,
        SeqItem,
    }
    /// <summary>
    /// Names is built over the whole tree before any writing, because Claim needs the complete
    /// shared set on the first visit. Only Unsupported becomes null; other exceptions, such as
    /// Scalar's InvalidOperationException, propagate. The finally block returns the buffer after
    /// ToString has copied the text.
    /// </summary>
    public static string? TryWrite(Byml root, bool anchors)
    {
        var writer = new Writer(anchors ? new Names(root) : null);
        try {
            writer.Document(root);
            return writer.ToString();
        }
        catch (Unsupported) {
            return null;
        }
        finally {
            writer.Dispose();
        }
    }
}
