using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace BymlSharp;

/// <summary>
/// Owns a portable BYML/BYAML object graph and caches dictionary lookups for native containers.
/// </summary>
public sealed class Byml
{
    private readonly object? _ref;
    private readonly long _bits;

    /// <summary>The reader's replay stamps each container it walks; 0 means not yet walked.</summary>
    internal int VisitStamp;


    private Byml(BymlType type, object? value, long bits = 0)
    {
        Type = type;
        // A single long holds every scalar payload, its bit pattern, or a string table index, so
        // scalar nodes allocate nothing beyond the node itself.
        _ref = value;
        _bits = bits;
    }

    /// <summary>The node's typed category.</summary>
    public BymlType Type { get; }


    internal static Byml Of(BymlType type, object value) => new(type, value);

    internal static Byml OfString(string value, int tableIndex) =>
        new(BymlType.String, value, tableIndex);

    /// <summary>
    /// Only meaningful for nodes built by OfString; strings made through From(string) carry 0 here.
    /// </summary>
    internal int StringIndexHint => (int)_bits;
    internal static Byml OfInt(int value) => new(BymlType.Int, null, value);

    internal static Byml OfUInt(uint value) => new(BymlType.UInt, null, value);

    /// <summary>
    /// Float and double are stored as raw bit patterns, so NaN payloads and negative zero survive a
    /// round trip exactly.
    /// </summary>
    internal static Byml OfFloat(float value) =>
        new(BymlType.Float, null, BitConverter.SingleToInt32Bits(value));

    internal static Byml OfBool(bool value) =>
        new(BymlType.Bool, null, value ? 1 : 0);

    internal static Byml OfInt64(long value) => new(BymlType.Int64, null, value);

    /// <summary>
    /// Reinterprets the bits without range checks, so values above long.MaxValue are stored as
    /// negative longs and read back unchanged through UInt64.
    /// </summary>
    internal static Byml OfUInt64(ulong value) =>
        new(BymlType.UInt64, null, unchecked((long)value));

    internal static Byml OfDouble(double value) =>
        new(BymlType.Double, null, BitConverter.DoubleToInt64Bits(value));

    internal static Byml OfAligned(byte[] value, int alignment) =>
        new(BymlType.BinaryAligned, value, alignment);

    /// <summary>
    /// Boxes scalar payloads on each call, so hot paths should use the typed accessors.
    /// </summary>
    internal object? Value => Type switch
    {
        BymlType.Int => Int,
        BymlType.UInt => UInt,
        BymlType.Float => Float,
        BymlType.Bool => Bool,
        BymlType.Int64 => Int64,
        BymlType.UInt64 => UInt64,
        BymlType.Double => Double,
        _ => _ref
    };

    /// <summary>Parses a BYML byte array and returns its root node.</summary>
    public static Byml FromBinary(ReadOnlySpan<byte> data) => BymlFile.FromBinary(data).Root;


    /// <summary>Reads a BYML file from disk and returns its root node.</summary>
    public static Byml FromFile(string path) => FromBinary(System.IO.File.ReadAllBytes(path));


    /// <summary>
    /// Serializes this node (as root) to binary BYML.
    /// </summary>
    /// <param name="version">BYML version for writing (see <see cref="BymlVersion"/>).</param>
    /// <param name="bigEndian">Use big-endian byte order.</param>
    public byte[] ToBinary(int version = BymlVersion.Default, bool bigEndian = false) =>
        new BymlFile(this, version, bigEndian).Write();


    /// <summary>
    /// Serializes this node (as root) to a BYML file on disk.
    /// </summary>
    /// <param name="path">Destination file path.</param>
    /// <param name="version">BYML version for writing (see <see cref="BymlVersion"/>).</param>
    /// <param name="bigEndian">Use big-endian byte order.</param>
    public void ToFile(string path, int version = BymlVersion.Default, bool bigEndian = false) =>
        System.IO.File.WriteAllBytes(path, ToBinary(version, bigEndian));


    /// <summary>Parses YAML text and returns its root node.</summary>
    public static Byml FromYaml(string yaml) => BymlYaml.Read(yaml);


    public static Byml FromYamlFile(string path) => FromYaml(System.IO.File.ReadAllText(path));


    /// <summary>
    /// Serializes this node (as root) to YAML.
    /// </summary>
    /// <param name="anchors">Whether to write YAML anchors.</param>
    public string ToYaml(bool anchors = false) => BymlYaml.Write(this, anchors);


    public void ToYamlFile(string path, bool anchors = false) =>
        System.IO.File.WriteAllText(path, ToYaml(anchors));

    // Maps and hash maps follow Dictionary semantics: duplicate keys throw and iteration follows key insertion.
    public static Byml Null { get; } = new(BymlType.Null, null);
    public static Byml Map(IDictionary<string, Byml>? entries = null)
    {
        // A caller's Dictionary is adopted as is, keeping its comparer and staying shared with the
        // caller; any other dictionary is copied with an ordinal comparer.
        Dictionary<string, Byml> backing = entries is Dictionary<string, Byml> reusable
            ? reusable
            : new Dictionary<string, Byml>(entries ?? new Dictionary<string, Byml>(), StringComparer.Ordinal);

        return new(BymlType.Map, backing);
    }


    public static Byml Array(IEnumerable<Byml>? entries = null)
    {
        // An existing List is kept by reference, so later changes by the caller show up in this
        // node; other sequences are copied.
        List<Byml> backing = entries is List<Byml> reusable ? reusable : [.. entries ?? System.Array.Empty<Byml>()];
        return new(BymlType.Array, backing);
    }


    public static Byml HashMap(IDictionary<ulong, Byml>? entries = null, bool wide = true)
    {
        BymlType type = wide ? BymlType.HashMap64 : BymlType.HashMap32;
        // As with maps, an existing Dictionary is shared, not copied.
        Dictionary<ulong, Byml> backing = entries is Dictionary<ulong, Byml> reusable
            ? reusable
            : new Dictionary<ulong, Byml>(entries ?? new Dictionary<ulong, Byml>());
        return new(type, backing);
    }


    public static Byml From(string value) => new(BymlType.String, value);
    public static Byml From(bool value) => OfBool(value);
    public static Byml From(int value) => OfInt(value);
    public static Byml From(uint value) => OfUInt(value);
    public static Byml From(long value) => OfInt64(value);
    public static Byml From(ulong value) => OfUInt64(value);
    public static Byml From(float value) => OfFloat(value);
    public static Byml From(double value) => OfDouble(value);
    public static Byml From(byte[] value) => new(BymlType.Binary, value);
    public static Byml From(byte[] value, int alignment) => OfAligned(value, alignment);


    public static implicit operator Byml(string value) => From(value);
    public static implicit operator Byml(bool value) => From(value);
    public static implicit operator Byml(int value) => From(value);
    public static implicit operator Byml(uint value) => From(value);
    public static implicit operator Byml(long value) => From(value);
    public static implicit operator Byml(ulong value) => From(value);
    public static implicit operator Byml(float value) => From(value);
    public static implicit operator Byml(double value) => From(value);

    public bool IsMap => Type == BymlType.Map;
    public bool IsArray => Type == BymlType.Array;
    public bool IsHashMap => Type is BymlType.HashMap32 or BymlType.HashMap64;
    public bool IsContainer => IsMap || IsArray || IsHashMap;
    internal Dictionary<string, Byml> MapEntries => (Dictionary<string, Byml>)_ref!;
    internal List<Byml> ArrayItems => (List<Byml>)_ref!;
    internal Dictionary<ulong, Byml> HashEntries => (Dictionary<ulong, Byml>)_ref!;

    /// <summary>Mutable view of a map.</summary>
    public IDictionary<string, Byml> AsMap => As<Dictionary<string, Byml>>(BymlType.Map);


    public IList<Byml> AsArray => As<List<Byml>>(BymlType.Array);


    /// <summary>
    /// Checks the backing object and not Type, so both HashMap32 and HashMap64 nodes pass; the
    /// error names HashMap64 either way.
    /// </summary>
    public IDictionary<ulong, Byml> AsHashMap =>
        _ref as Dictionary<ulong, Byml> ?? throw Wrong(BymlType.HashMap64);


    /// <summary>Number of child items; 0 for scalar, null, and binary nodes.</summary>
    public int Count => _ref switch
    {
        Dictionary<string, Byml> map => map.Count,
        List<Byml> array => array.Count,
        Dictionary<ulong, Byml> hash => hash.Count,
        _ => 0
    };


    /// <summary>Index a map. Returns null for a missing key; assigning null inserts an explicit null node.</summary>
    public Byml? this[string key]
    {
        get => _ref is Dictionary<string, Byml> map && map.TryGetValue(key, out Byml? item) ? item : null;
        // Assigning null stores the shared Null node, so reading the key back gives a node whose
        // IsNull is true and not a C# null.
        set => AsMap[key] = value ?? Null;
    }

    /// <summary>Index an array. Returns null for an out-of-range index on read.</summary>
    public Byml? this[int index]
    {
        // The unsigned cast turns negative indexes into large values, so one comparison rejects
        // both ends of the range.
        get => _ref is List<Byml> array && (uint)index < (uint)array.Count ? array[index] : null;
        set => AsArray[index] = value ?? Null;
    }

    public bool TryGet(string key, [NotNullWhen(true)] out Byml? node)
    {
        node = this[key];
        return node is not null;
    }

    public bool IsNull => Type == BymlType.Null;

    // Typed accessors deliberately throw for wrong node kinds.
    public string String => As<string>(BymlType.String);
    public bool Bool => Type == BymlType.Bool ? _bits != 0 : throw Wrong(BymlType.Bool);
    public int Int => Type == BymlType.Int ? (int)_bits : throw Wrong(BymlType.Int);
    public uint UInt => Type == BymlType.UInt ? (uint)_bits : throw Wrong(BymlType.UInt);
    public long Int64 => Type == BymlType.Int64 ? _bits : throw Wrong(BymlType.Int64);
    public ulong UInt64 => Type == BymlType.UInt64 ? unchecked((ulong)_bits) : throw Wrong(BymlType.UInt64);
    public float Float => Type == BymlType.Float ? BitConverter.Int32BitsToSingle((int)_bits)
        : throw Wrong(BymlType.Float);
    public double Double => Type == BymlType.Double ? BitConverter.Int64BitsToDouble(_bits) : throw Wrong(BymlType.Double);
    public byte[] Binary => Type is BymlType.Binary or BymlType.BinaryAligned
        ? (byte[])_ref! : throw Wrong(BymlType.Binary);

    /// <summary>
    /// Plain Binary nodes report 0, the same value as no alignment.
    /// </summary>
    public int BinaryAlignment => Type == BymlType.BinaryAligned ? (int)_bits : 0;

    /// <summary>
    /// UInt64 values above 2^53 lose precision in the conversion to double, and Bool maps to 1 or
    /// 0.
    /// </summary>
    public double? AsNumber() => Type switch
    {
        BymlType.Int => (int)_bits,
        BymlType.UInt => (uint)_bits,
        BymlType.Int64 => _bits,
        BymlType.UInt64 => unchecked((ulong)_bits),
        BymlType.Float => Float,
        BymlType.Double => Double,
        BymlType.Bool => _bits != 0 ? 1d : 0d,
        _ => null
    };

    /// <summary>
    /// Returns null for non-string nodes instead of throwing, unlike String.
    /// </summary>
    public string? AsString() => _ref as string;

    private T As<T>(BymlType expected) => _ref is T value ? value : throw Wrong(expected);

    private InvalidOperationException Wrong(BymlType expected) =>
        new($"Node is {Type}, not {expected}.");

    /// <summary>
    /// Binary nodes show their length, not their bytes; other scalars use their boxed value's
    /// ToString.
    /// </summary>
    public override string ToString() => Type switch
    {
        BymlType.Map => $"Map({Count})",
        BymlType.Array => $"Array({Count})",
        BymlType.HashMap32 or BymlType.HashMap64 => $"HashMap({Count})",
        BymlType.Null => "null",
        BymlType.Binary or BymlType.BinaryAligned => $"Binary({Binary.Length})",
        _ => Value?.ToString() ?? "null"
    };
}
