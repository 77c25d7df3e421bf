/*
 * Parses BYML bytes into a Byml tree. Read checks the magic, which sets the byte order, and the
 * version, loads the key and string tables, then descends from the root offset through ReadNode.
 * ReadNode sends containers to ReadMap, ReadArray or ReadHashMap and leaves to ReadValue. One
 * Tables instance is shared across the whole descent: it caches nodes by offset and type so data
 * referenced twice yields one object, counts nesting depth, and tracks the lowest out-of-line
 * offset each subtree touched, which ReadMap uses to rebuild entry order. After a container root
 * is read, Replay checks the tree against the bytes past the tables and reorders map entries in
 * place to match the document.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;

namespace BymlSharp;

/// <summary>
/// Reads the internal binary form: header, table offsets, then a node at a time.
/// </summary>
internal static class BymlReader
{
    /// <summary>
    /// Counts containers open at once during the descent; going past it throws.
    /// </summary>
    private const int StackLimit = 128;
    /// <summary>
    /// Two magic bytes, a u16 version at 2, then the key table, string table and root offsets as
    /// i32 at 4, 8 and 12.
    /// </summary>
    private const int HeaderSize = 16;
    /// <summary>
    /// A type byte followed by a 24-bit element count, as read by TypeAt and CountAt.
    /// </summary>
    private const int ContainerHeaderSize = 4;

    public static BymlFile Read(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
            throw new InvalidDataException("Too short to be a BYML document.");
        // "BY" selects big-endian reads and "YB" little-endian; any other pair throws before
        // anything else is read.
        bool big = data[0] == 'B' && data[1] == 'Y' ? true
                 : data[0] == 'Y' && data[1] == 'B' ? false
                 : throw new InvalidDataException("Not a BYML document: expected a YB or BY magic.");

        var c = new Cursor(data, big);
        ushort version = c.U16(2);
        if (!BymlVersion.IsSupported(version))
            throw new InvalidDataException($"Unsupported BYML version {version}; this reads 1 to 7.");

        // A zero table offset yields an empty table, and a zero root offset yields a Null root.
        int keysOffset = c.I32(4), stringsOffset = c.I32(8), rootOffset = c.I32(12);
        var tables = new Tables(ReadStringTable(in c, keysOffset),
                               ReadStringTable(in c, stringsOffset),
                               data.Length);
        // The root carries its own type in the first byte at its offset, unlike children, whose
        // types sit in their parent.
        Byml root = rootOffset == 0 ? Byml.Null : ReadNode(in c, tables, rootOffset, TypeAt(in c, rootOffset));

        if (root.IsContainer)
        {
            // Replay starts after the tables, never before the header, rounded up to a multiple of
            // 4: a table end of 0x35 gives (0x35 + 3) & ~3 = 0x38, and no tables give 16.
            int tablesEnd = Math.Max(TableEnd(in c, keysOffset), TableEnd(in c, stringsOffset));
            var replay = new Replay(big);
            // The bool from Walk is not used here; the walk's effect is the reordering it applies
            // to maps inside root.
            replay.Walk(data, root, Math.Max(tablesEnd, HeaderSize) + 3 & ~3);
        }
        return new BymlFile(root, version, big);
    }

    /// <summary>
    /// A string table holds count + 1 offsets relative to its start, and the last one marks where
    /// the final string ends; with count 3 it is read at offset + 4 + 12.
    /// </summary>
    private static int TableEnd(in Cursor c, int offset) =>
        offset == 0 ? 0 : offset + c.I32(offset + ContainerHeaderSize + CountAt(in c, offset) * 4);

    private static bool IsContainerType(BymlType type) =>
        type is BymlType.Map or BymlType.Array or BymlType.HashMap32 or BymlType.HashMap64;

    /// <summary>
    /// The offset fills the upper bits and the type the low byte, so one offset read as two types
    /// gets two keys: offset 0x40 with type 0xC1 gives 0x40C1.
    /// </summary>
    private static long NodeKey(int offset, BymlType type) => ((long)offset << 8) | (byte)type;

    private static BymlType TypeAt(in Cursor c, int offset) => (BymlType)c.U8(offset);
    private static int CountAt(in Cursor c, int offset) => c.U24(offset + 1);

    private static string[] ReadStringTable(in Cursor c, int offset)
    {
        if (offset == 0) return Array.Empty<string>();
        int count = CountAt(in c, offset);
        if (count == 0) return Array.Empty<string>();

        var strings = new string[count];
        for (int i = 0; i < count; i++)
        {
            // String i spans from offset entry i to entry i + 1; a backwards pair is clamped to an
            // empty slice, and the text stops at the first NUL byte.
            int start = offset + c.I32(offset + ContainerHeaderSize + i * 4);
            int end = offset + c.I32(offset + ContainerHeaderSize + (i + 1) * 4);
            var raw = c.Slice(start, Math.Max(end - start, 0));
            int nul = raw.IndexOf((byte)0);
            strings[i] = Encoding.UTF8.GetString(nul < 0 ? raw : raw[..nul]);
        }
        return strings;
    }

    private static Byml ReadArray(in Cursor c, Tables tables, int offset)
    {
        int count = CountAt(in c, offset);
        var items = new List<Byml>(count);
        int types = offset + ContainerHeaderSize;
        // The type bytes are padded to a multiple of 4 before the value slots begin, so 5 elements
        // take 8 type bytes and values start at offset + 12.
        int values = types + (count + 3 & ~3);
        for (int i = 0; i < count; i++)
            items.Add(ReadNode(in c, tables, c.I32(values + i * 4), TypeAt(in c, types + i)));
        return Byml.Of(BymlType.Array, items);
    }

    private static Byml ReadMap(in Cursor c, Tables tables, int offset)
    {
        int count = CountAt(in c, offset);
        var entries = new MapEntry[count];
        // Each slot is a 24-bit key index, a type byte and a 4-byte value; the slots are sorted by key.
        for (int i = 0; i < count; i++)
        {
            int slot = offset + ContainerHeaderSize + i * 8;
            int key = c.U24(slot);
            // Keys index the key table read in Read, so an out-of-range index throws instead of
            // indexing past the array.
            if (key >= tables.Keys.Length)
                throw new InvalidDataException($"BYML map key {key} is past the end of the key table.");
            ref var entry = ref entries[i];
            entry.Key = tables.Keys[key];
            entry.Type = TypeAt(in c, slot + 3);
            entry.Value = c.I32(slot + 4);
            entry.Node = ReadNode(in c, tables, entry.Value, entry.Type);
            // ReadNode has just left the lowest out-of-line offset inside this child here, or
            // int.MaxValue when the child is inline or came from the cache.
            entry.FirstValue = tables.LastNodeFirstValue;
        }

        // The writer lays out a map's out-of-line data and its child containers in entry order,
        // so the entries follow both their first values and their container offsets; inline
        // entries, which the layout doesn't place, keep key order among themselves.
        bool HasData(int i) => entries[i].FirstValue != int.MaxValue;
        bool IsChild(int i) => IsContainerType(entries[i].Type);
        // Entries with out-of-line data, ordered by where their data first appears, and container
        // entries, ordered by their own offsets.
        int[] byData = Enumerable.Range(0, count).Where(HasData).OrderBy(i => entries[i].FirstValue).ToArray();
        int[] byOffset = Enumerable.Range(0, count).Where(IsChild).OrderBy(i => entries[i].Value).ToArray();
        var taken = new bool[count];
        var map = new Dictionary<string, Byml>(count, StringComparer.Ordinal);
        // Three cursors advance over the two orders and over the entries that appear in neither;
        // each step skips entries already taken. Example: A inline, B a leaf at 0x80, C a
        // container at 0x60 whose data starts at 0x70; step 0 picks A as the lowest index, step 1
        // C (heads both orders), step 2 B.
        for (int step = 0, d = 0, o = 0, inline = 0; step < count; step++)
        {
            while (d < byData.Length && taken[byData[d]]) d++;
            while (o < byOffset.Length && taken[byOffset[o]]) o++;
            while (inline < count && (taken[inline] || HasData(inline) || IsChild(inline))) inline++;
            // count stands for an empty head, so Math.Min below ignores an exhausted order.
            int data = d < byData.Length ? byData[d] : count, child = o < byOffset.Length ? byOffset[o] : count;
            // An entry in both orders waits until it heads both; of those ready, the first by key goes.
            int next = Math.Min(inline, Math.Min(
                data < count && (!IsChild(data) || data == child) ? data : count,
                child < count && (!HasData(child) || data == child) ? child : count));
            // Where the two orders disagree, neither head is ready. The container offsets stand: a
            // cache hit leaves a container's first value out of its parent's.
            if (next == count) next = child;
            taken[next] = true;
            // A key seen twice keeps the node picked last; the map receives entries in the order
            // this loop picks them.
            map[entries[next].Key] = entries[next].Node;
        }
        return Byml.Of(BymlType.Map, map);
    }

    private static Byml ReadHashMap(in Cursor c, Tables tables, int offset, bool wide)
    {
        int count = CountAt(in c, offset);
        // A 32-bit hash or a 64-bit hash, each followed by a 4-byte value slot.
        int stride = wide ? 12 : 8;
        var entries = new Dictionary<ulong, Byml>(count);
        int start = offset + ContainerHeaderSize;
        // All type bytes sit together after the last entry rather than beside each entry.
        int types = start + stride * count;
        for (int i = 0; i < count; i++)
        {
            int entry = start + i * stride;
            ulong hash = wide ? unchecked((ulong)c.I64(entry)) : c.U32(entry);
            int value = c.I32(entry + (wide ? 8 : 4));
            // A repeated hash keeps the node read last.
            entries[hash] = ReadNode(in c, tables, value, TypeAt(in c, types + i));
        }
        return Byml.Of(wide ? BymlType.HashMap64 : BymlType.HashMap32, entries);
    }

    private static Byml ReadNode(in Cursor c, Tables tables, int value, BymlType type)
    {
        if (IsContainerType(type))
        {
            // A cached container reports no first value, so its placement, already counted where
            // it was first read, doesn't pull its second parent's first value earlier.
            if (tables.TryGetNode(value, type, out var hit))
            {
                tables.LastNodeFirstValue = int.MaxValue;
                return hit;
            }

            // A container is cached only once its children are read, so a child that points back
            // to an enclosing container is caught by the depth it reaches.
            if (++tables.Depth > StackLimit)
                throw new InvalidDataException($"BYML containers nest deeper than {StackLimit} levels.");
            // The enclosing container's running minimum is saved, and FirstValue restarts so it
            // measures only this subtree; after the read it is reported as LastNodeFirstValue and
            // folded back into the outer one. With an outer 0x100 and a subtree minimum of 0x80,
            // both end as 0x80.
            int outer = tables.FirstValue;
            tables.FirstValue = int.MaxValue;
            var node = ReadValue(in c, tables, value, type);
            tables.Depth--;
            // Caching after the read is what lets the depth check above catch a child that points
            // back to its ancestor.
            tables.SetNode(value, type, node);
            tables.LastNodeFirstValue = tables.FirstValue;
            tables.FirstValue = Math.Min(outer, tables.FirstValue);
            return node;
        }

        // Inline types store no payload at the offset, so caching their value returns the same node
        // for a container-ref and its scalar twin; only containers and out-of-line leaves cache.
        if (BymlWriter.IsInline(type))
        {
            tables.LastNodeFirstValue = int.MaxValue;
            return ReadValue(in c, tables, value, type);
        }
        // For an out-of-line leaf the slot value is its own offset, and it counts toward the first
        // value even on a cache hit, unlike a cached container.
        tables.LastNodeFirstValue = value;
        tables.FirstValue = Math.Min(tables.FirstValue, value);
        // Repeated references to one offset and type return the same node object.
        if (!tables.TryGetNode(value, type, out var leaf))
        {
            leaf = ReadValue(in c, tables, value, type);
            tables.SetNode(value, type, leaf);
        }
        return leaf;
    }

    private static Byml ReadValue(in Cursor c, Tables tables, int value, BymlType type)
    {
        return type switch
        {
            BymlType.Map => ReadMap(in c, tables, value),
            BymlType.Array => ReadArray(in c, tables, value),
            BymlType.HashMap32 => ReadHashMap(in c, tables, value, wide: false),
            BymlType.HashMap64 => ReadHashMap(in c, tables, value, wide: true),
            BymlType.String => value >= 0 && value < tables.Strings.Length
                ? Byml.OfString(tables.Strings[value], value) : Byml.Of(type, string.Empty),
            BymlType.Binary or BymlType.BinaryAligned => ReadBinary(in c, value, type),
            BymlType.Bool => Byml.OfBool(value != 0),
            BymlType.Int => Byml.OfInt(value),
            BymlType.UInt => Byml.OfUInt(unchecked((uint)value)),
            BymlType.Float => Byml.OfFloat(BitConverter.Int32BitsToSingle(value)),
            BymlType.Int64 => Byml.OfInt64(c.I64(value)),
            BymlType.UInt64 => Byml.OfUInt64(unchecked((ulong)c.I64(value))),
            BymlType.Double => Byml.OfDouble(BitConverter.Int64BitsToDouble(c.I64(value))),
            BymlType.None or BymlType.Null => Byml.Null,
            _ => throw new InvalidDataException($"Unsupported BYML node type 0x{(byte)type:X2}."),
        };
    }

    /// <summary>
    /// Binary is an i32 length then the bytes; BinaryAligned adds an i32 alignment between the
    /// length and the bytes. A negative length makes Cursor throw.
    /// </summary>
    private static Byml ReadBinary(in Cursor c, int offset, BymlType type)
    {
        int length = c.I32(offset);
        if (type == BymlType.BinaryAligned)
            return Byml.OfAligned(c.Slice(offset + 8, length).ToArray(), c.I32(offset + 4));
        return Byml.Of(BymlType.Binary, c.Slice(offset + 4, length).ToArray());
    }

    /// <summary>
    /// Value is the raw slot, FirstValue the lowest out-of-line offset in the entry's subtree,
    /// int.MaxValue meaning none.
    /// </summary>
    private struct MapEntry
    {
        public string Key;
        public Byml Node;
        public int Value;
        public int FirstValue;
        public BymlType Type;
    }

    /// <summary>String and container tables, with a cache for nodes shared by reference.</summary>
    private sealed class Tables
    {
        /// <summary>
        /// One cache slot per 4-byte-aligned offset and 256 slots per page, so each page spans 1024
        /// document bytes; offset 0x1234 maps to slot 0x48D, page 4, index 0x8D.
        /// </summary>
        private const int PageBits = 8;
        private const int PageMask = 255;

        private readonly Byml[][] _pages;
        private Dictionary<long, Byml>? _overflow;

        public Tables(string[] keys, string[] strings, int length)
        {
            Keys = keys;
            Strings = strings;
            // length >> 10 plus one page covers every aligned offset in the document; pages are
            // allocated only when first written.
            _pages = new Byml[(length >> 10) + 1][];
            FirstValue = int.MaxValue;
            LastNodeFirstValue = int.MaxValue;
        }

        public string[] Keys { get; }
        public string[] Strings { get; }

        public bool TryGetNode(int offset, BymlType type,
            [NotNullWhen(true)] out Byml? node)
        {
            int slot = offset >> 2;
            // Unaligned or out-of-range offsets, and slots holding a node of another type, are
            // looked up in the overflow dictionary instead.
            if ((offset & 3) == 0 && (uint)(slot >> PageBits) < (uint)_pages.Length)
            {
                var page = _pages[slot >> PageBits];
                if (page != null && page[slot & PageMask] is { } hit && hit.Type == type)
                {
                    node = hit;
                    return true;
                }
            }
            node = null;
            return _overflow != null && _overflow.TryGetValue(NodeKey(offset, type), out node);
        }

        public void SetNode(int offset, BymlType type, Byml node)
        {
            int slot = offset >> 2;
            if ((offset & 3) == 0 && (uint)(slot >> PageBits) < (uint)_pages.Length)
            {
                var page = _pages[slot >> PageBits] ??= new Byml[1 << PageBits];
                // The first node stored for an aligned offset keeps the page slot; a later node at
                // that offset with another type goes to the overflow dictionary.
                if (page[slot & PageMask] == null) { page[slot & PageMask] = node; return; }
            }
            (_overflow ??= new Dictionary<long, Byml>())[NodeKey(offset, type)] = node;
        }

        /// <summary>Lowest source offset read since the property was last cleared.</summary>
        public int FirstValue { get; set; }
        /// <summary>
        /// What the most recent ReadNode call reported for the node it returned; int.MaxValue when
        /// it placed no out-of-line data.
        /// </summary>
        public int LastNodeFirstValue { get; set; }

        /// <summary>How many containers are being read, each inside the one before.</summary>
        public int Depth { get; set; }
    }

    /// <summary>Bounds-checked reads from the document in its byte order.</summary>
    private readonly ref struct Cursor
    {
        private readonly ReadOnlySpan<byte> _data;
        private readonly bool _big;

        public Cursor(ReadOnlySpan<byte> data, bool big)
        {
            _data = data;
            _big = big;
        }

        public byte U8(int at) => At(at, 1)[0];

        public ushort U16(int at) =>
            _big ? BinaryPrimitives.ReadUInt16BigEndian(At(at, 2))
                 : BinaryPrimitives.ReadUInt16LittleEndian(At(at, 2));

        public int I32(int at) =>
            _big ? BinaryPrimitives.ReadInt32BigEndian(At(at, 4))
                 : BinaryPrimitives.ReadInt32LittleEndian(At(at, 4));

        public uint U32(int at) => unchecked((uint)I32(at));

        public int U24(int at)
        {
            var bytes = At(at, 3);
            // Bytes 01 02 03 give 0x010203 big-endian and 0x030201 little-endian.
            return _big ? bytes[0] << 16 | bytes[1] << 8 | bytes[2]
                        : bytes[0] | bytes[1] << 8 | bytes[2] << 16;
        }

        public long I64(int at) =>
            _big ? BinaryPrimitives.ReadInt64BigEndian(At(at, 8))
                 : BinaryPrimitives.ReadInt64LittleEndian(At(at, 8));

        public ReadOnlySpan<byte> Slice(int at, int length) => At(at, length);

        private ReadOnlySpan<byte> At(int at, int length)
        {
            // Comparing length with the remaining bytes avoids computing at + length, which could
            // overflow.
            if (at < 0 || length < 0 || length > _data.Length - at)
                throw new InvalidDataException($"BYML node runs past the end of the document: {length} bytes at 0x{at:X}.");
            return _data.Slice(at, length);
        }
    }

    /// <summary>
    /// Walks a read tree in placement order and checks its out-of-line values against the
    /// document they came from.
    /// </summary>
    private sealed class Replay(bool big)
    {
        /// <summary>
        /// Where the next out-of-line value is expected in the document.
        /// </summary>
        private int _position;

        private bool _big = big;

        /// <summary>
        /// Increasing visit counter stamped on containers; _undone holds stamp ranges that Rewind
        /// rolled back.
        /// </summary>
        private int _stamp;
        private List<(int From, int To)>? _undone;

        private bool IsVisited(Byml node)
        {
            // Stamp 0 means never visited; a stamp inside an undone range (from, to] counts as
            // unvisited, so with (5, 9) stamps 6 to 9 revisit and stamp 5 does not.
            int stamp = node.VisitStamp;
            if (stamp == 0) return false;
            if (_undone == null) return true;
            foreach (var (from, to) in _undone)
                if (stamp > from && stamp <= to) return false;
            return true;
        }

        public bool Walk(ReadOnlySpan<byte> data, Byml root, int start)
        {
            _position = start;
            return Container(data, root);
        }
        private bool Container(ReadOnlySpan<byte> data, Byml node)
        {
            if (IsVisited(node)) return true;
            // A container reached twice is checked only at its first visit, since shared data
            // appears once in the document.
            node.VisitStamp = ++_stamp;

            if (node.IsMap)
            {
                return Map(data, node);
            }
            if (node.IsArray)
            {
                var items = node.AsArray;
                for (int i = 0; i < items.Count; i++)
                    if (!Child(data, items[i])) return false;
                return true;
            }

            // Hash maps are checked in BymlWriter.PlacementOrder rather than in enumeration order.
            foreach (var child in BymlWriter.PlacementOrder(node))
                if (!Child(data, child)) return false;
            return true;
        }

        /// <summary>
        /// Walks the map's entries in order. Where one doesn't match the document, the order that
        /// does is found a step at a time, each step taking the first remaining entry that matches
        /// at the current position, and the map is stored in that order. An entry further on is
        /// taken only where it matches some of the document's values, so that entries with none
        /// keep their places; one that failed is not tried again until the position moves.
        /// </summary>
        private bool Map(ReadOnlySpan<byte> data, Byml node)
        {
            var map = node.MapEntries;
            var entries = map.ToArray();
            // The starting position and stamp let a failed map undo everything it visited before
            // reporting failure.
            int start = _position, startStamp = _stamp;
            var failedAt = new int[entries.Length];
            Array.Fill(failedAt, -1);
            var order = new List<int>(entries.Length);
            var taken = new bool[entries.Length];
            bool reordered = false;
            while (order.Count < entries.Length)
            {
                int i = 0, first = -1;
                for (; i < entries.Length; i++)
                {
                    if (taken[i]) continue;
                    if (first < 0) first = i;
                    // An entry that already failed at this exact position would fail the same way
                    // again.
                    if (failedAt[i] == _position) continue;
                    int at = _position, stamp = _stamp;
                    // An inline entry matches without moving the position, so only the first
                    // remaining entry may be accepted that way; a later one must consume bytes.
                    if (Child(data, entries[i].Value) && (i == first || _position != at)) break;
                    Rewind(at, stamp);
                    failedAt[i] = at;
                }
                // No remaining entry matches here, so the parent is told to try another
                // arrangement.
                if (i == entries.Length)
                {
                    Rewind(start, startStamp);
                    return false;
                }
                // Set once any pick differs from the next index in stored order; picks 0, 2, 1 set
                // it at the second step.
                reordered |= i != order.Count;
                taken[i] = true;
                order.Add(i);
            }
            if (reordered)
            {
                // The map is rewritten only when the found order differs, in the order the entries
                // were matched.
                map.Clear();
                foreach (int i in order) map.Add(entries[i].Key, entries[i].Value);
            }
            return true;
        }

        private void Rewind(int position, int stamp)
        {
            _position = position;
            // Every stamp handed out since the given one is marked undone; when nothing was
            // visited, no range is recorded.
            if (stamp != _stamp) (_undone ??= []).Add((stamp, _stamp));
        }

        private bool Child(ReadOnlySpan<byte> data, Byml child) =>
            child.IsContainer ? Container(data, child) : BymlWriter.IsInline(child.Type) || Value(data, child);
        private bool Value(ReadOnlySpan<byte> data, Byml node)
        {
            int at = _position;
            switch (node.Type)
            {
                case BymlType.Binary or BymlType.BinaryAligned:
                {
                    int prefix = 4;
                    if (node.Type == BymlType.BinaryAligned)
                    {
                        prefix = 8;
                        if (node.BinaryAlignment is var alignment and > 1)
                            // Padding in front of the length lands the data on the alignment, so
                            // the whole prefix moves as one.
                            at = (at + prefix + alignment - 1) / alignment * alignment - prefix;
                    }
                    var value = node.Binary;
                    // The writer's padding is zeros, so a value found past other bytes is not this one.
                    if (at + prefix + value.Length > data.Length || data[_position..at].ContainsAnyExcept((byte)0)) return false;
                    int length = _big ? BinaryPrimitives.ReadInt32BigEndian(data[at..])
                                      : BinaryPrimitives.ReadInt32LittleEndian(data[at..]);
                    if (length != value.Length
                        || !data.Slice(at + prefix, length).SequenceEqual(value)) return false;
                    _position = at + prefix + length;
                    return true;
                }

                case BymlType.Int64 or BymlType.UInt64 or BymlType.Double:
                {
                    // 64-bit values begin on a 4-byte boundary, and the skipped bytes must be
                    // zero.
                    at = at + 3 & ~3;
                    if (at + 8 > data.Length || data[_position..at].ContainsAnyExcept((byte)0)) return false;
                    long actual = _big ? BinaryPrimitives.ReadInt64BigEndian(data[at..])
                                       : BinaryPrimitives.ReadInt64LittleEndian(data[at..]);
                    long wanted = node.Type switch
                    {
                        BymlType.Int64 => node.Int64,
                        BymlType.UInt64 => unchecked((long)node.UInt64),
                        _ => BitConverter.DoubleToInt64Bits(node.Double),
                    };
                    if (actual != wanted) return false;
                    _position = at + 8;
                    return true;
                }

                // Any other out-of-line type has no check here and counts as a mismatch.
                default: return false;
            }
        }
    }
}
