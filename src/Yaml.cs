using System.Globalization;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace BymlSharp;

/// <summary>BYML's YAML form — compatible with `oead-tool yaml2byml` and
/// `byml2yaml`.</summary>
///
/// <remarks>Built on the bare event stream rather than the serializer.
///
/// Tags keep the distinctions the <c>Byml</c> model preserves and a tag-free
/// YAML node throws away: `!u`, `!l`, `!ul`, `!f64`, `!nan`, `!nan64`, `!h32`,
/// `!h64`, the binary tag and `!binary_aligned`.
///
/// Sharing: a container referenced from several places serialises once and is
/// aliased thereafter. Inline nodes never share.
///
/// Layout: a container of at most a few scalar, non-string values prints on one
/// line; everything else is written in block style.</remarks>
static partial class BymlYaml
{
    /// <summary>Falls back to the event-based writer when the direct writer
    /// declines the tree.</summary>
    public static string Write(Byml root, bool anchors) =>
        BymlYamlWriter.TryWrite(root, anchors) ?? BymlYamlLegacy.Write(root, anchors);

    public static Byml Read(string yaml)
    {
        // Any other failure from the direct reader is not caught here and reaches the caller.
        try { return BymlYamlReader.Read(yaml); }
        // YamlDotNet resolves directives, tags, continuation lines. Rare, and
        // its loader understands them all; this form otherwise never sees them.
        catch (BymlYamlReader.Unsupported) { return BymlYamlLegacy.Read(yaml); }
    }
}

static class BymlYamlLegacy
{
    // `oead-tool`'s binary tag; YAML 1.1 would resolve `!!binary` itself.
    internal const string BinaryTag = "tag:yaml.org,2002:binary";

    /// <summary>Arrays and maps up to this many entries print on one line.</summary>
    internal const int FlowLimit = 8;

    // The default quiet NaN bit patterns.
    internal const uint QuietNaN = 0x7FC0_0000;
    internal const ulong QuietNaN64 = 0x7FF8_0000_0000_0000;

    public static string Write(Byml root, bool anchors)
    {
        var text = new StringWriter();
        // An unlimited width keeps long scalars and flow lines from being folded onto several
        // lines.
        var emitter = new Emitter(text, new EmitterSettings().WithBestWidth(int.MaxValue));
        emitter.Emit(new StreamStart());
        emitter.Emit(new DocumentStart());
        Emit(emitter, root, new Anchors(anchors ? root : null));
        // An implicit document end keeps the output free of a trailing `...` marker.
        emitter.Emit(new DocumentEnd(true));
        emitter.Emit(new StreamEnd());
        return text.ToString();
    }

    public static Byml Read(string yaml)
    {
        var parser = new Parser(new StringReader(yaml));
        parser.Consume<StreamStart>();
        // A stream with no document reads as a null root.
        if (parser.TryConsume<StreamEnd>(out _))
            return Byml.Null;
        parser.Consume<DocumentStart>();
        var result = Parse(parser, []);
        parser.Consume<DocumentEnd>();
        return result;
    }

    // --- emit ---------------------------------------------------------------

    private static void Emit(IEmitter e, Byml node, Anchors anchors)
    {
        // A null anchor means an alias was written in place of the node, so nothing more is
        // emitted for it.
        if (anchors.Next(e, node) is not { } anchor) return;

        switch (node.Type)
        {
            case BymlType.Map:
                e.Emit(new MappingStart(anchor, TagName.Empty, isImplicit: true,
                    style: Flow(node) ? MappingStyle.Flow : MappingStyle.Block));
                foreach (var (key, value) in node.AsMap)
                {
                    Text(e, key);
                    Emit(e, value, anchors);
                }
                e.Emit(new MappingEnd());
                break;

            case BymlType.Array:
                e.Emit(new SequenceStart(anchor, TagName.Empty, isImplicit: true,
                    style: Flow(node) ? SequenceStyle.Flow : SequenceStyle.Block));
                foreach (var value in node.AsArray)
                    Emit(e, value, anchors);
                e.Emit(new SequenceEnd());
                break;

            case BymlType.HashMap32 or BymlType.HashMap64:
            {
                // The keys print hexadecimal, like every other unsigned
                // integer here.
                var tag = node.Type == BymlType.HashMap32 ? "!h32" : "!h64";
                e.Emit(new MappingStart(anchor, new TagName(tag), isImplicit: false,
                    style: Flow(node) ? MappingStyle.Flow : MappingStyle.Block));
                foreach (var (key, value) in node.AsHashMap)
                {
                    Plain(e, $"0x{key:X}");
                    Emit(e, value, anchors);
                }
                e.Emit(new MappingEnd());
                break;
            }

            case BymlType.String:
                Text(e, node.String);
                break;

            case BymlType.Null:
                Plain(e, "null");
                break;

            case BymlType.Bool:
                Plain(e, node.Bool ? "true" : "false");
                break;

            case BymlType.Int:
                Plain(e, node.Int.ToString(CultureInfo.InvariantCulture));
                break;

            // Written hexadecimal, the way every unsigned integer here is.
            case BymlType.UInt:
                Tagged(e, "!u", $"0x{node.UInt:X}");
                break;

            case BymlType.Int64:
                // Only the types whose shared instances can carry an anchor pass it on; the other
                // scalars are inline and always get an empty one.
                Tagged(e, "!l", node.Int64.ToString(CultureInfo.InvariantCulture), anchor);
                break;

            case BymlType.UInt64:
                Tagged(e, "!ul", $"0x{node.UInt64:X}", anchor);
                break;

            case BymlType.Float:
                // A NaN other than the default quiet one keeps its bits under a
                // tag; as `.nan` it would read back as the default.
                if (float.IsNaN(node.Float) && BitConverter.SingleToUInt32Bits(node.Float) != QuietNaN)
                    Tagged(e, "!nan", $"0x{BitConverter.SingleToUInt32Bits(node.Float):X8}");
                else
                    Plain(e, FormatReal(node.Float.ToString("R", CultureInfo.InvariantCulture)));
                break;

            case BymlType.Double:
                if (double.IsNaN(node.Double) && BitConverter.DoubleToUInt64Bits(node.Double) != QuietNaN64)
                    Tagged(e, "!nan64", $"0x{BitConverter.DoubleToUInt64Bits(node.Double):X16}", anchor);
                else
                    Tagged(e, "!f64", FormatReal(node.Double.ToString("R", CultureInfo.InvariantCulture)), anchor);
                break;

            // oead receives and emits base64 in a string either way.
            case BymlType.Binary:
                Tagged(e, BinaryTag, Convert.ToBase64String(node.Binary), anchor);
                break;

            // `!binary_aligned` is a mapping of the alignment and the base64 data.
            case BymlType.BinaryAligned:
                e.Emit(new MappingStart(anchor, new TagName("!binary_aligned"), isImplicit: false,
                    style: MappingStyle.Flow));
                Plain(e, "Alignment");
                // Alignment is written hexadecimal, and `Integer` reads it back in either
                // hexadecimal or decimal.
                Plain(e, $"0x{node.BinaryAlignment:X}");
                Plain(e, "Data");
                // The data scalar carries no anchor of its own; the mapping holds it.
                Tagged(e, BinaryTag, Convert.ToBase64String(node.Binary));
                e.Emit(new MappingEnd());
                break;

            default:
                throw new InvalidOperationException($"{node.Type} has no YAML form.");
        }
    }

    // Only short containers whose values are neither containers, strings nor
    // binary data print on one line.
    internal static bool Flow(Byml node) => node.Count <= FlowLimit
        && (node.Type switch
            {
                BymlType.Array => node.AsArray,
                BymlType.Map => node.AsMap.Values,
                _ => node.AsHashMap.Values,
            }).All(v => !v.IsContainer && v.Type is not (BymlType.String or BymlType.Binary or BymlType.BinaryAligned));

    /// <summary>An untagged plain scalar.</summary>
    private static void Plain(IEmitter e, string value) =>
        e.Emit(new Scalar(AnchorName.Empty, TagName.Empty, value, ScalarStyle.Plain, true, false));

    /// <summary>
    /// A tagged scalar must not be implicit, or the emitter would leave the tag off.
    /// </summary>
    private static void Tagged(IEmitter e, string tag, string value, AnchorName anchor = default) =>
        e.Emit(new Scalar(anchor, new TagName(tag), value, ScalarStyle.Plain, false, false));

    /// <summary>A string's literal value: left to the emitter where it would
    /// read back as a string, double-quoted otherwise.</summary>
    private static void Text(IEmitter e, string value)
    {
        // An empty string would resolve to null and a string like `true` or `0x10` to another
        // type, so those are double-quoted to read back as strings.
        var plain = value.Length > 0 && Resolve(value) is { Type: BymlType.String };
        e.Emit(new Scalar(AnchorName.Empty, TagName.Empty, value,
            plain ? ScalarStyle.Any : ScalarStyle.DoubleQuoted, plain, !plain));
    }

    /// <summary>Finds the nodes referenced from more than one place and names
    /// them as they are written.</summary>
    private sealed class Anchors
    {
        private readonly HashSet<Byml> _seen = new(ReferenceEqualityComparer.Instance);
        private readonly HashSet<Byml> _shared = new(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<Byml, string> _names = new(ReferenceEqualityComparer.Instance);

        public Anchors(Byml? root)
        {
            if (root != null) Count(root);
        }

        private void Count(Byml node)
        {
            // Inline nodes never take part in sharing, so they never get an anchor even when the
            // same instance appears twice.
            if (BymlWriter.IsInline(node.Type)) return;

            // The second sighting marks the node shared, and its children are not walked again, so
            // each subtree is counted once and cycles stop here.
            if (!_seen.Add(node))
            {
                _shared.Add(node);
                return;
            }

            if (!node.IsContainer) return;
            // The walk follows the binary writer's placement order.
            foreach (var child in BymlWriter.PlacementOrder(node)) Count(child);
        }

        /// <summary>Emits an alias if this node already appeared, or an anchor if
        /// it is the first occurrence of one shared between places.
        /// `null` once the alias is written.</summary>
        public AnchorName? Next(IEmitter e, Byml node)
        {
            // An unshared node writes with no anchor at all; this is also every node when anchors
            // are off, since the constructor then counts nothing.
            if (!_shared.Contains(node))
                return AnchorName.Empty;
            if (_names.TryGetValue(node, out var name))
            {
                e.Emit(new AnchorAlias(new AnchorName(name)));
                return null;
            }
            // Numbered in order of appearance, so the output stays stable.
            _names[node] = name = (_names.Count + 1).ToString(CultureInfo.InvariantCulture);
            return new AnchorName(name);
        }
    }

    // --- parse --------------------------------------------------------------

    private static Byml Parse(IParser p, Dictionary<string, Byml> anchors)
    {
        if (p.TryConsume<AnchorAlias>(out var alias))
            return anchors.TryGetValue(alias.Value.Value, out var got)
                ? got : throw Error(alias, "unknown alias " + alias.Value.Value);

        // An anchored node is recorded under its name for later aliases.
        var name = p.Accept<NodeEvent>(out var start) ? start.Anchor : AnchorName.Empty;
        var node = ParseNode(p, anchors);
        // The name is recorded only after the whole node is parsed, so an alias to it from inside
        // itself fails as unknown.
        if (!name.IsEmpty) anchors[name.Value] = node;
        return node;
    }

    private static Byml ParseNode(IParser p, Dictionary<string, Byml> anchors)
    {
        if (p.TryConsume<Scalar>(out var scalar))
            return FromScalar(scalar);

        if (p.TryConsume<SequenceStart>(out _))
        {
            var values = new List<Byml>();
            while (!p.TryConsume<SequenceEnd>(out _))
                values.Add(Parse(p, anchors));
            return Byml.Array(values);
        }

        if (p.TryConsume<MappingStart>(out var mapping))
        {
            switch (mapping.Tag.IsEmpty ? "" : mapping.Tag.Value)
            {
                case "":
                {
                    var map = new Dictionary<string, Byml>(StringComparer.Ordinal);
                    while (!p.TryConsume<MappingEnd>(out _))
                        map[p.Consume<Scalar>().Value] = Parse(p, anchors);
                    return Byml.Map(map);
                }

                case "!h32" or "!h64":
                {
                    var map = new Dictionary<ulong, Byml>();
                    while (!p.TryConsume<MappingEnd>(out _))
                    {
                        var key = p.Consume<Scalar>();
                        map[Integer(key.Value) ?? throw Error(key, "hash map keys must be integers")] = Parse(p, anchors);
                    }
                    return Byml.HashMap(map, mapping.Tag.Value == "!h64");
                }

                case "!binary_aligned":
                {
                    byte[]? data = null;
                    var alignment = 0;
                    while (!p.TryConsume<MappingEnd>(out _))
                    {
                        var key = p.Consume<Scalar>();
                        var value = p.Consume<Scalar>();
                        if (key.Value == "Data")
                            data = Convert.FromBase64String(Strip(value.Value));
                        else if (key.Value == "Alignment")
                            alignment = checked((int)(Integer(value.Value)
                                ?? throw Error(value, "alignment must be an integer")));
                        else
                            throw Error(key, "unexpected key " + key.Value);
                    }
                    // A mapping with no `Data` key yields empty data; a missing `Alignment` stays
                    // 0.
                    return Byml.From(data ?? [], alignment);
                }

                default:
                    throw Error(mapping, "unknown mapping tag " + mapping.Tag.Value);
            }
        }

        // Only scalars, sequences and mappings are valid here; any other event is an error at its
        // position.
        throw new YamlException(p.Current.Start, p.Current.End, $"Unexpected {p.Current.GetType().Name}.");
    }

    /// <summary>An untagged plain scalar resolves by the schema below; this
    /// form's own tags map onto the writer's types.</summary>
    internal static Byml FromScalar(Scalar s) => s.Tag.IsEmpty
        ? s.Style == ScalarStyle.Plain ? Resolve(s.Value) : Byml.From(s.Value)
        : s.Tag.Value switch
        {
            "!u" => Byml.From(checked((uint)(Integer(s.Value) ?? throw Error(s, "expected an integer")))),
            "!l" or "!sl" => Byml.From(Signed(s.Value) ?? throw Error(s, "expected an integer")),
            "!ul" => Byml.From(Integer(s.Value) ?? throw Error(s, "expected an integer")),
            "!f64" => Byml.From(Real(s.Value) ?? throw Error(s, "expected a number")),
            "!nan" => Byml.From(BitConverter.UInt32BitsToSingle(checked((uint)(Integer(s.Value)
                ?? throw Error(s, "expected the NaN's bits"))))),
            "!nan64" => Byml.From(BitConverter.UInt64BitsToDouble(Integer(s.Value)
                ?? throw Error(s, "expected the NaN's bits"))),
            BinaryTag => Byml.From(Convert.FromBase64String(Strip(s.Value))),
            "tag:yaml.org,2002:str" or "!" => Byml.From(s.Value),
            "tag:yaml.org,2002:null" => Byml.Null,
            "tag:yaml.org,2002:bool" => Resolve(s.Value) is { Type: BymlType.Bool } b
                ? b : throw Error(s, "expected a bool"),
            "tag:yaml.org,2002:int" => Resolve(s.Value) is { Type: BymlType.Int or BymlType.Int64 or BymlType.UInt64 } i
                ? i : throw Error(s, "expected an integer"),
            "tag:yaml.org,2002:float" => Byml.From(Single(s.Value) ?? throw Error(s, "expected a number")),
            _ => throw Error(s, "unknown tag " + s.Tag.Value),
        };

    /// <summary>A YAML core schema, resolving `~`, `null`, booleans,
    /// and numbers and leaving the rest strings.</summary>
    internal static Byml Resolve(string v) => v switch
    {
        "" or "~" or "null" or "Null" or "NULL" => Byml.Null,
        "true" or "True" or "TRUE" => Byml.From(true),
        "false" or "False" or "FALSE" => Byml.From(false),
        // Before the signed reading below: hexadecimal up to 32 bits reads as
        // an `Int` with its bits kept.
        _ when Hex(v) && Integer(v) is { } n => n > uint.MaxValue ? Byml.From((long)n) : Byml.From((int)n),
        _ when Signed(v) is { } n =>
            n is < int.MinValue or > int.MaxValue ? Byml.From(n) : Byml.From((int)n),
        // Beyond `long`'s range, as an unsigned 64-bit value.
        _ when Integer(v) is { } n => Byml.From(n),
        _ when BymlYaml.FloatPattern.IsMatch(v) && Single(v) is { } n => Byml.From(n),
        _ => Byml.From(v),
    };

    /// <summary>A signed integer, or null if it is none or does not fit a
    /// <c>long</c>.</summary>
    internal static long? Signed(string v)
    {
        var negative = v.StartsWith('-');
        if (negative || v.StartsWith('+')) v = v[1..];
        // `Integer` also strips `+`; a sign must be written only once.
        if (v.StartsWith('-') || v.StartsWith('+')) return null;
        if (Integer(v) is not { } n) return null;
        // A hex literal keeps its bits rather than its magnitude: `0xFFFFFFFFFFFFFFFF` gives -1,
        // where a decimal value past `long.MaxValue` gives null.
        if (!negative && Hex(v)) return (long)n;
        return negative
            ? n > 1UL << 63 ? null : -(long)n
            : n > long.MaxValue ? null : (long)n;
    }

    internal static bool Hex(string v) => v.StartsWith("0x") || v.StartsWith("+0x");

    /// <summary>An unsigned integer in hexadecimal (`0x`), octal (`0o`) or
    /// decimal, or null.</summary>
    internal static ulong? Integer(string v)
    {
        if (v.StartsWith('+')) v = v[1..];
        // A `0x` with digits that do not parse falls through to the decimal check, which rejects
        // it since `x` is not a digit.
        if (v.StartsWith("0x") &&
            ulong.TryParse(v.AsSpan(2), NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out var hex))
            return hex;
        if (v.StartsWith("0o"))
        {
            // A bare `0o` has no digits and is rejected, not read as zero.
            if (v.Length <= 2) return null;
            try { return Convert.ToUInt64(v[2..], 8); }
            catch (Exception ex) when (ex is FormatException or OverflowException) { return null; }
        }
        // Plain ASCII decimal digits only.
        return v.Length > 0 && char.IsAsciiDigit(v[0]) &&
            ulong.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>YAML 1.1's infinity and NaN spellings; anything else is a
    /// decimal real.</summary>
    internal static double? Real(string v) => v switch
    {
        ".nan" or ".NaN" or ".NAN" => BitConverter.UInt64BitsToDouble(QuietNaN64),
        ".inf" or ".Inf" or ".INF" or "+.inf" or "+.Inf" or "+.INF" => double.PositiveInfinity,
        "-.inf" or "-.Inf" or "-.INF" => double.NegativeInfinity,
        _ => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null,
    };

    // A real always carries a point, ahead of any exponent.
    internal static string FormatReal(string text) => text switch
    {
        "NaN" => ".nan",
        "Infinity" => ".inf",
        "-Infinity" => "-.inf",
        _ when text.Contains('.') => text,
        _ when text.IndexOf('E') is var i and >= 0 => text.Insert(i, ".0"),
        _ => text + ".0",
    };

    /// <summary>A real parsed at <c>float</c> precision; any NaN reads as the
    /// default quiet one.</summary>
    internal static float? Single(string v)
    {
        if (Real(v) is not { } d) return null;
        // Any NaN here becomes the default quiet pattern; NaNs with other bits only come through
        // `!nan`.
        if (double.IsNaN(d)) return BitConverter.UInt32BitsToSingle(QuietNaN);
        // An infinity's value is its own, not its spelling's.
        return double.IsFinite(d) ? float.Parse(v, NumberStyles.Float, CultureInfo.InvariantCulture)
            : (float)d;
    }

    internal static string Strip(string base64) =>
        string.Concat(base64.Where(c => !char.IsWhiteSpace(c)));

    private static YamlException Error(ParsingEvent at, string message) =>
        new(at.Start, at.End, message);
}
