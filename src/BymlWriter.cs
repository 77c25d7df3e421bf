/*
 * Serializes a Byml tree into a BYML byte array in either byte order. Write first walks the tree
 * to gather map key names and string values into two ordinally sorted tables and to count nodes.
 * It then reserves the 16-byte header, writes the key table and string table, writes every 8-byte
 * and binary value out of line, and lays out containers from the root. WriteContainer fills each
 * slot with an inline value, the offset of a value already written, or a placeholder that is
 * patched when a staged child container is placed after its parent. The header's magic, version
 * and three offsets are patched last into the reserved bytes.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace BymlSharp;

internal static class BymlWriter
{
    /// <summary>
    /// Maximum container nesting, checked in Collect. The root counts as the first level, so 128
    /// nested containers pass and a 129th throws.
    /// </summary>
    private const int StackLimit = 128;

    /// <summary>
    /// Two magic bytes, a 2-byte version, then the key table, string table and root offsets at 4
    /// bytes each. Write reserves these as zeros and patches them at the end.
    /// </summary>
    private const int HeaderSize = 16;

    /// <summary>
    /// One type byte followed by a 24-bit count, as written by AddHeader.
    /// </summary>
    private const int ContainerHeaderSize = 4;

    /// <summary>
    /// Growable byte sink over a pooled array. Length is the written size, and bytes past it in the
    /// rented array are stale. Multi-byte values follow the byte order chosen at construction.
    /// </summary>
    private sealed class Buffer : IDisposable
    {
        private byte[] _data;
        private readonly bool _big;
        public Buffer(bool bigEndian)
        {
            // Starts with 64 KiB, and Ensure grows it by doubling.
            _data = ArrayPool<byte>.Shared.Rent(65536);
            _big = bigEndian;
        }

        public int Length { get; private set; }

        public void Dispose()
        {
            ArrayPool<byte>.Shared.Return(_data);
            // Swapped for an empty array so the returned array is no longer referenced here.
            _data = [];
        }

        public void Reserve(int count)
        {
            Ensure(count);
            // Rented arrays may hold earlier data, so reserved bytes are zeroed. The header
            // placeholder and alignment padding rely on this.
            _data.AsSpan(Length, count).Clear(); Length += count;
        }

        public void Align(int to)
        {
            // Rounds Length up to a multiple of `to`. At 13 with to = 4, end is 16 and three zero
            // bytes are added; at 16 nothing is added.
            var end = (Length + to - 1) / to * to; Reserve(end - Length);
        }

        // Aligns the data that follows `skip` bytes of fields, rather than the start of the value.
        public void AlignPayload(int skip, int to)
        {
            if (to <= 1) // An alignment of one byte or less needs no padding
                return;
            // Example: Length 20, skip 8 and to 16 give at = 28 and end = 32, so four bytes are
            // padded and the payload lands at 32.
            var at = Length + skip;
            var end = (at + to - 1) / to * to;
            Reserve(end - at);
        }

        public void AddU8(byte value)
        {
            Ensure(1); _data[Length++] = value;
        }
        public void AddUtf8(string value)
        {
            // Measures the string first so the span handed to GetBytes is exact. No terminator is
            // added here.
            var n = Encoding.UTF8.GetByteCount(value);
            Ensure(n);
            Encoding.UTF8.GetBytes(value.AsSpan(), _data.AsSpan(Length, n));
            Length += n;
        }
        public void AddBytes(ReadOnlySpan<byte> value)
        {
            Ensure(value.Length);
            value.CopyTo(_data.AsSpan(Length)); Length += value.Length;
        }

        public void AddU24(int value)
        {
            // Only the low 24 bits of value are written, in the buffer's byte order.
            Ensure(3); var s = _data.AsSpan(Length, 3);
            if (_big)
            {
                s[0] = (byte)(value >> 16); s[1] = (byte)(value >> 8); s[2] = (byte)value;
            }
            else
            {
                s[0] = (byte)value; s[1] = (byte)(value >> 8); s[2] = (byte)(value >> 16);
            }
            Length += 3;
        }

        public void AddI32(int value)
        {
            Ensure(4); var s = _data.AsSpan(Length, 4);
            if (_big) BinaryPrimitives.WriteInt32BigEndian(s, value); else BinaryPrimitives.WriteInt32LittleEndian(s, value);
            Length += 4;
        }

        public void AddI64(long value)
        {
            Ensure(8); var s = _data.AsSpan(Length, 8);
            if (_big) BinaryPrimitives.WriteInt64BigEndian(s, value); else BinaryPrimitives.WriteInt64LittleEndian(s, value);
            Length += 8;
        }

        /// <summary>
        /// The Set methods patch bytes already written, so `at` must lie inside the written region,
        /// as the header and slot placeholders do.
        /// </summary>
        public void SetU8(int at, byte value) => _data[at] = value;

        public void SetU16(int at, ushort value)
        {
            var s = _data.AsSpan(at, 2);
            if (_big)
                BinaryPrimitives.WriteUInt16BigEndian(s, value);
            else
                BinaryPrimitives.WriteUInt16LittleEndian(s, value);
        }

        public void SetI32(int at, int value)
        {
            var s = _data.AsSpan(at, 4);
            if (_big)
                BinaryPrimitives.WriteInt32BigEndian(s, value);
            else BinaryPrimitives.WriteInt32LittleEndian(s, value);
        }

        /// <summary>
        /// Copies only the written bytes, so the result does not depend on the pooled array that
        /// Dispose returns.
        /// </summary>
        public byte[] ToArray() => _data.AsSpan(0, Length).ToArray();

        private void Ensure(int more)
        {
            if (Length + more <= _data.Length)
                return;
            // Grows to double the capacity, or to exactly what is needed if that is more. It
            // copies the written bytes and returns the old array to the pool.
            var grown = ArrayPool<byte>.Shared.Rent(Math.Max(_data.Length * 2, Length + more));
            _data.AsSpan(0, Length).CopyTo(grown); ArrayPool<byte>.Shared.Return(_data); _data = grown;
        }
    }

    /// <summary>
    /// State shared by the container pass: key and string indexes, the sorted string table, and the
    /// offsets of out-of-line values by reference. It also holds the offsets of placed containers
    /// under the chosen comparer, the slots waiting for a container offset, and scratch for map
    /// layouts.
    /// </summary>
    private sealed record Placement(
        Dictionary<string, int> Keys,
        Dictionary<string, int> Strings,
        string[] StringTable,
        Dictionary<Byml, int> Values,
        Dictionary<Byml, int> Placed,
        List<(int, Byml)> Staged,
        MapLayout Layout);

    /// <summary>
    /// Scratch reused across every map. Current and Children hold the map being written in entry
    /// order. The other arrays describe the slot layout of the last map that needed Reorder, and
    /// SeenKeys holds that map's key names. Count starts at -1 so the first map, even an empty one,
    /// is always laid out.
    /// </summary>
    private sealed class MapLayout
    {
        public int Count = -1;
        public string[] SeenKeys = [];
        public int[] KeyIndexBySlot = [];
        public int[] EntryAtSlot = [];
        public int[] SlotOfEntry = [];
        public string[] Current = [];
        public Byml[] Children = [];

        /// <summary>
        /// Grows both arrays without copying, since each map fills them afresh.
        /// </summary>
        public void EnsureCapacity(int count)
        {
            if (Current.Length >= count)
                return;
            var size = Math.Max(count, Current.Length * 2);
            Current = new string[size];
            Children = new Byml[size];
        }
    }

    /// <summary>
    /// Totals from Collect, used as initial capacities. Depth is the current nesting while walking.
    /// </summary>
    private sealed class Census
    {
        public int Containers;
        public int Values;
        public int Depth;
    }

    public static byte[] Write(Byml root, int version, bool bigEndian, bool shareIdenticalContainers = false)
    {
        // Ordinal sets keep the tables independent of culture. Map key names and string values go
        // to separate tables.
        var keySet = new HashSet<string>(StringComparer.Ordinal);
        var stringSet = new HashSet<string>(StringComparer.Ordinal);
        var census = new Census();
        Collect(root, keySet, stringSet, census);
        var keys = Sorted(keySet);
        var strings = Sorted(stringSet);
        var keyIndex = Index(keys);
        var stringIndex = Index(strings);

        using var buffer = new Buffer(bigEndian);
        // The header bytes stay zero until patched below.
        buffer.Reserve(HeaderSize);
        var keyTable = WriteStringTable(buffer, keys);
        var stringTable = WriteStringTable(buffer, strings);
        // With sharing, a container equal in content to one already placed is written once and
        // referred to by offset. Otherwise, only the same instance is shared.
        IEqualityComparer<Byml> comparer = shareIdenticalContainers ? ContentComparer.Instance : ReferenceEqualityComparer.Instance;
        var rootOffset = 0;
        if (root.IsContainer)
        {
            buffer.Align(4);
            // Out-of-line values are keyed by reference whatever the comparer, since WriteChild
            // looks them up by the child node itself.
            var placed = new Dictionary<Byml, int>(census.Values, ReferenceEqualityComparer.Instance);
            // All out-of-line values are written before the first container, so WriteChild can
            // fill in their offsets directly.
            WriteValues(buffer, root, placed, new HashSet<Byml>(census.Containers, comparer));
            buffer.Align(4);
            // The root starts 4-aligned after the values, and its offset goes into the header.
            rootOffset = buffer.Length;
            var placement = new Placement(
                keyIndex, stringIndex, strings, placed,
                new Dictionary<Byml, int>(census.Containers, comparer),
                [],
                new MapLayout());
            WriteContainer(buffer, root, placement);
        }
        else if (!root.IsNull)
        {
            // A null root leaves rootOffset at 0. Any other non-container root is refused.
            throw new InvalidOperationException($"A BYML document's root must be a container or null, not {root.Type}.");
        }
        // The order of the two magic bytes is swapped between the two byte orders.
        buffer.SetU8(0, (byte)(bigEndian ? 0x42 : 0x59));
        buffer.SetU8(1, (byte)(bigEndian ? 0x59 : 0x42));
        // Only the low 16 bits of version are stored.
        buffer.SetU16(2, (ushort)version);
        // A table offset of 0 marks an empty table, as returned by WriteStringTable.
        buffer.SetI32(4, keyTable);
        buffer.SetI32(8, stringTable);
        buffer.SetI32(12, rootOffset);
        return buffer.ToArray();
    }

    private static Dictionary<string, int> Index(string[] values)
    {
        // Maps each string to its position in the sorted table. The entries come from a set, so no
        // string repeats.
        var indexes = new Dictionary<string, int>(values.Length, StringComparer.Ordinal);
        for (var i = 0; i < values.Length; i++)
            indexes[values[i]] = i;
        return indexes;
    }

    private static string[] Sorted(HashSet<string> set)
    {
        var values = new string[set.Count]; set.CopyTo(values);
        // Ordinal sorting means that the key indexes that map slots are sorted by follow the
        // ordinal order of key names.
        Array.Sort(values, StringComparer.Ordinal);
        return values;
    }

    private static void Collect(Byml node, HashSet<string> keys, HashSet<string> strings, Census census)
    {
        // Containers and out-of-line values are counted, but inline values are not. Each container
        // also raises Depth until its children are done.
        if (node.IsContainer) census.Containers++;
        else if (!IsInline(node.Type)) census.Values++;
        // Nothing deeper is written than the reader takes, and a container holding itself stops here.
        if (node.IsContainer && ++census.Depth > StackLimit)
            throw new InvalidOperationException($"BYML containers can nest at most {StackLimit} levels deep.");
        switch (node.Type)
        {
            case BymlType.Map:
                // Only map key names go to the key table. Hash map keys are numbers written in
                // place.
                foreach (var (name, child) in node.MapEntries)
                {
                    keys.Add(name); Collect(child, keys, strings, census);
                }
                break;
            case BymlType.Array:
                { var items = node.ArrayItems;
                    for (var i = 0; i < items.Count; i++) Collect(items[i], keys, strings, census); } break;
            case BymlType.HashMap32 or BymlType.HashMap64:
                foreach (var child in node.HashEntries.Values)
                    Collect(child, keys, strings, census);
                break;
            case BymlType.String:
                // All string values share one table, so equal strings get one index.
                strings.Add(node.String); break;
        }
        if (node.IsContainer) census.Depth--;
    }

    private static int WriteStringTable(Buffer buffer, string[] values)
    {
        // An empty table is not written, and its header offset stays 0.
        if (values.Length == 0)
            return 0;
        buffer.Align(4);
        var tableOffset = buffer.Length;
        AddHeader(buffer, BymlType.StringTable, values.Length);
        // Layout: the header, count + 1 offsets from the table's start, then each string
        // NUL-terminated, padded to 4. For ["a", "bc"], the first offset is 4 + 3 * 4 = 16,
        // followed by 18 and 21; the last offset marks where the final string ends.
        var stroff = ContainerHeaderSize + (values.Length + 1) * 4;
        buffer.AddI32(stroff);
        foreach (var value in values)
            buffer.AddI32(stroff += Encoding.UTF8.GetByteCount(value) + 1);
        foreach (var value in values)
        {
            buffer.AddUtf8(value);
            buffer.AddU8(0);
        }
        buffer.Align(4);
        return tableOffset;
    }

    private static void AddHeader(Buffer buffer, BymlType type, int count)
    {
        buffer.AddU8((byte)type);
        // The count is stored in 24 bits after the type byte.
        buffer.AddU24(count);
    }

    // The order a container's children are visited in:
    // by position for an array, in entry order for a map, by hash for hash maps.
    internal static IEnumerable<Byml> PlacementOrder(Byml node) => node.Type switch
    {
        BymlType.Map => node.AsMap.Values,
        BymlType.Array => node.AsArray,
        _ => node.AsHashMap.OrderBy(e => e.Key).Select(e => e.Value),
    };

    // Writes every out-of-line value reachable from `node`, each after its own alignment, and records the
    // offset it was written at. A container already visited is not visited again.
    private static void WriteValues(Buffer buffer, Byml node, Dictionary<Byml, int> offsets, HashSet<Byml> visited)
    {
        // With sharing, `visited` also skips a container equal in content to one already walked,
        // so its values are written once.
        if (!visited.Add(node))
            return;
        switch (node.Type)
        {
            case BymlType.Map:
                foreach (var child in node.MapEntries.Values)
                    WriteValue(buffer, child, offsets, visited);
                break;
            case BymlType.Array:
                { var items = node.ArrayItems;
                    for (var i = 0; i < items.Count; i++) WriteValue(buffer, items[i], offsets, visited); } break;
            default:
                // Hash maps are walked in key order, matching the order WriteContainer gives their
                // entries.
                foreach (var child in PlacementOrder(node))
                    WriteValue(buffer, child, offsets, visited);
                break;
        }
    }

    private static void WriteValue(Buffer buffer, Byml child, Dictionary<Byml, int> offsets, HashSet<Byml> visited)
    {
        if (child.IsContainer)
        {
            WriteValues(buffer, child, offsets, visited);
        }
        else if (!IsInline(child.Type))
        {
            // BinaryAligned is padded so that its data, which follows 8 bytes of size and
            // alignment, meets the requested alignment. Plain Binary gets no padding, and 8-byte
            // values are aligned to 4.
            if (child.Type == BymlType.BinaryAligned)
                buffer.AlignPayload(8, child.BinaryAlignment);
            else if (child.Type != BymlType.Binary)
                buffer.Align(4);
            // The offset of the value's first field, which any slot referring to this node
            // receives.
            offsets[child] = buffer.Length;
            WriteOutOfLine(buffer, child);
        }
    }

    /// <summary>
    /// These types fit their value into a slot's 4 bytes; a String is stored there as its table
    /// index.
    /// </summary>
    internal static bool IsInline(BymlType type) => type is BymlType.None or BymlType.String or BymlType.Bool
        or BymlType.Int or BymlType.Float or BymlType.UInt or BymlType.Null;

    private static int StringIndex(Byml node, string[] table, Dictionary<string, int> strings)
    {
        // A string read from a BYML keeps its table index as a hint. It is used when the table still holds
        // that very string; otherwise the index is looked up.
        var s = node.String;
        var hint = node.StringIndexHint;
        // Casting to uint makes a negative hint fail the bound check. The reference check requires
        // the very instance the table holds; otherwise the dictionary is used.
        return (uint)hint < (uint)table.Length && ReferenceEquals(table[hint], s) ? hint : strings[s];
    }

    private static bool Inline(Buffer buffer, Byml node, string[] table, Dictionary<string, int> strings, int patchAt)
    {
        switch (node.Type)
        {
            case BymlType.String:
                buffer.SetI32(patchAt, StringIndex(node, table, strings)); return true;
            case BymlType.Bool:
                buffer.SetI32(patchAt, node.Bool ? 1 : 0); return true;
            case BymlType.Int:
                buffer.SetI32(patchAt, node.Int); return true;
            case BymlType.UInt:
                // UInt and Float values are stored bit for bit in the slot.
                buffer.SetI32(patchAt, (int)node.UInt); return true;
            case BymlType.Float:
                buffer.SetI32(patchAt, BitConverter.SingleToInt32Bits(node.Float)); return true;
            case BymlType.None or BymlType.Null:
                buffer.SetI32(patchAt, 0); return true;
            default:
                // Out-of-line values and containers are left to WriteChild.
                return false;
        }
    }

    private static void WriteOutOfLine(Buffer buffer, Byml node)
    {
        // Layouts: 8-byte values are written raw. Binary is a 4-byte length followed by the bytes.
        // BinaryAligned adds its 4-byte alignment before the bytes, which is the 8 passed to
        // AlignPayload in WriteValue.
        switch (node.Type)
        {
            case BymlType.Int64: buffer.AddI64(node.Int64); break;
            case BymlType.UInt64: buffer.AddI64((long)node.UInt64); break;
            case BymlType.Double: buffer.AddI64(BitConverter.DoubleToInt64Bits(node.Double)); break;
            case BymlType.Binary:
                buffer.AddI32(node.Binary.Length); buffer.AddBytes(node.Binary); break;
            case BymlType.BinaryAligned:
                buffer.AddI32(node.Binary.Length);
                buffer.AddI32(node.BinaryAlignment);
                buffer.AddBytes(node.Binary);
                break;
            default: throw new InvalidOperationException($"{node.Type} is not written out of line.");
        }
    }

    // Writes a container's header and slots. Inline children are written into their slots at once;
    // container children are staged and placed after this container, or referenced if an equal one
    // was already placed.
    private static void WriteContainer(Buffer buffer, Byml node, Placement placement)
    {
        // Staged entries at or past floor belong to this call. Those before it belong to callers
        // further up and are left alone.
        int floor = placement.Staged.Count;
        switch (node.Type)
        {
            case BymlType.Map:
                var map = node.MapEntries;
                var n = map.Count;
                placement.Layout.EnsureCapacity(n);
                var order = placement.Layout.Current;
                var children = placement.Layout.Children;

                // A map with the same keys in the same order as the previous one reuses its slot layout.
                var same = n == placement.Layout.Count;
                var at = 0;
                foreach (var (name, value) in map)
                {
                    order[at] = name;
                    // Keys are compared as instances, so equal names held in different string
                    // objects force a Reorder.
                    same &= ReferenceEquals(name, at < placement.Layout.SeenKeys.Length ? placement.Layout.SeenKeys[at] : null);
                    children[at++] = value;
                }
                // When the layout is reused, KeyIndexBySlot and EntryAtSlot still fit, because the
                // keys match position by position.
                if (!same) Reorder(placement, map, n);
                AddHeader(buffer, BymlType.Map, n);
                // Each slot is 8 bytes: a 24-bit key index, a type byte, and a 4-byte value at +4.
                var slots = buffer.Length;
                for (var i = 0; i < n; i++)
                {
                    buffer.AddU24(placement.Layout.KeyIndexBySlot[i]);
                    buffer.AddU8((byte)children[placement.Layout.EntryAtSlot[i]].Type);
                    buffer.AddI32(0);
                }
                for (var i = 0; i < n; i++)
                    WriteChild(buffer, placement, children[i], slots + placement.Layout.SlotOfEntry[i] * 8 + 4);
                // All uses of this scratch in this call are done. Clearing drops the child
                // references before the staged loop, where nested maps reuse the same arrays.
                Array.Clear(children, 0, n);
                break;
            case BymlType.Array:
                var items = node.ArrayItems;
                // Example: three items give a 4-byte header and three type bytes, 7 bytes in all,
                // padded to 8 before the values. The container starts 4-aligned, so this aligns
                // the values too.
                AddHeader(buffer, BymlType.Array, items.Count);
                for (var i = 0; i < items.Count; i++) buffer.AddU8((byte)items[i].Type);
                buffer.Align(4);
                for (var i = 0; i < items.Count; i++)
                {
                    var pos = buffer.Length;
                    buffer.AddI32(0);
                    WriteChild(buffer, placement, items[i], pos);
                }
                break;
            case BymlType.HashMap32 or BymlType.HashMap64:
                var entries = node.HashEntries;
                var keys = new ulong[entries.Count];
                var values = new Byml[entries.Count];
                entries.Keys.CopyTo(keys, 0);
                entries.Values.CopyTo(values, 0);
                // Sorts keys and values together, so entries go in ascending hash order.
                Array.Sort(keys, values);
                AddHeader(buffer, node.Type, keys.Length);
                var wide = node.Type == BymlType.HashMap64;
                for (int i = 0; i < keys.Length; i++)
                {
                    // HashMap32 keeps only the low 32 bits of each key.
                    if (wide) buffer.AddI64((long)keys[i]);
                    else buffer.AddI32((int)keys[i]);
                    int pos = buffer.Length;
                    buffer.AddI32(0);
                    WriteChild(buffer, placement, values[i], pos);
                }
                // Type bytes follow all the entries, then padding to 4.
                foreach (var value in values)
                    buffer.AddU8((byte)value.Type);
                buffer.Align(4);
                break;
            default:
                throw new InvalidOperationException($"{node.Type} is not a container.");
        }

        // Each staged child of this container now gets its offset. An equal container already
        // placed is referred to; otherwise the child is written here depth-first, so its own
        // descendants come before this container's next staged child.
        var staged = placement.Staged;
        var end = staged.Count;
        for (var i = floor; i < end; i++)
        {
            (var at, var child) = staged[i];
            if (placement.Placed.TryGetValue(child, out var shared))
                buffer.SetI32(at, shared);
            else
            {
                // The offset is taken after alignment, so it points at the child's header. It is
                // recorded in Placed before writing, so later equal containers refer to this copy.
                buffer.Align(4); buffer.SetI32(at, buffer.Length); placement.Placed.Add(child, buffer.Length);
                WriteContainer(buffer, child, placement);
            }
        }
        // Nested calls remove their own entries, so indexes below end stay valid and only this
        // call's range is dropped here.
        staged.RemoveRange(floor, end - floor);
    }

    // Lays out the slots of the map whose keys stand in Layout.Current: sorted by key index, with
    // each entry's slot and each slot's entry, kept for the next map with the same keys.
    private static void Reorder(Placement placement, Dictionary<string, Byml> map, int n)
    {
        var layout = placement.Layout;
        // The three arrays grow without copying, since they are all refilled below.
        if (layout.KeyIndexBySlot.Length < n)
        {
            var size = Math.Max(n, layout.KeyIndexBySlot.Length * 2);
            layout.KeyIndexBySlot = new int[size];
            layout.EntryAtSlot = new int[size];
            layout.SlotOfEntry = new int[size];
        }
        for (var i = 0; i < n; i++)
        {
            layout.KeyIndexBySlot[i] = placement.Keys[layout.Current[i]];
            layout.EntryAtSlot[i] = i;
        }
        // Example: entries "b" and "a" with key indexes 1 and 0 give KeyIndexBySlot [1, 0] and
        // EntryAtSlot [0, 1]. Sorting yields [0, 1] and [1, 0], so SlotOfEntry becomes [1, 0] and
        // "b" lands in slot 1.
        Array.Sort(layout.KeyIndexBySlot, layout.EntryAtSlot, 0, n);
        for (var slot = 0; slot < n; slot++)
            layout.SlotOfEntry[layout.EntryAtSlot[slot]] = slot;
        layout.Count = n;
        // SeenKeys is a copy because the next map overwrites Current before the comparison. If the
        // two shared one array, every map of the same size would look like a match.
        layout.SeenKeys = layout.Current[..n];
    }

    // An inline child's 4 bytes are its value, written now.
    // A container child is staged and placed once this container is written;
    // any other child refers to its value, which was already written out of line.
    private static void WriteChild(Buffer buffer, Placement placement, Byml child, int patchAt)
    {
        if (Inline(buffer, child, placement.StringTable, placement.Strings, patchAt))
            return;
        // Every out-of-line value was written before any container, so the lookup finds it by the
        // same node instance.
        if (child.IsContainer)
            placement.Staged.Add((patchAt, child));
        else
            buffer.SetI32(patchAt, placement.Values[child]);
    }

    // A node is hashed and compared in full, deterministically, so two byte-identical containers agree.
    internal sealed class ContentComparer : IEqualityComparer<Byml>
    {
        public bool Equals(Byml? a, Byml? b)
        {
            if (ReferenceEquals(a, b)) return true;
            // Type and count are compared first. With equal counts, finding every key of a in b
            // means both maps hold the same keys.
            if (a is null || b is null || a.Type != b.Type || a.Count != b.Count) return false;
            return a.Type switch
            {
                BymlType.Map => a.AsMap.All(e => b.AsMap.TryGetValue(e.Key, out var other) && Equals(e.Value, other)),
                BymlType.Array => a.AsArray.Zip(b.AsArray).All(p => Equals(p.First, p.Second)),
                BymlType.HashMap32 or BymlType.HashMap64 => a.AsHashMap.All(e => b.AsHashMap.TryGetValue(e.Key, out var other) && Equals(e.Value, other)),
                BymlType.Binary or BymlType.BinaryAligned => a.BinaryAlignment == b.BinaryAlignment && a.Binary.AsSpan().SequenceEqual(b.Binary),
                // Floats compare by their bits, so zeros of both signs and NaNs with other bits differ.
                BymlType.Float => BitConverter.SingleToInt32Bits(a.Float) == BitConverter.SingleToInt32Bits(b.Float),
                BymlType.Double => BitConverter.DoubleToInt64Bits(a.Double) == BitConverter.DoubleToInt64Bits(b.Double),
                _ => Equals(a.Value, b.Value),
            };
        }

        public int GetHashCode(Byml node)
        {
            // Map and hash map entries are hashed in key order, so entry order does not matter, as
            // in Equals. Nodes that Equals accepts hash alike.
            var hash = new HashCode();
            hash.Add(node.Type);
            hash.Add(node.Count);
            switch (node.Type)
            {
                case BymlType.Map:
                    foreach (var (key, value) in node.AsMap.OrderBy(e => e.Key, StringComparer.Ordinal))
                    {
                        hash.Add(key, StringComparer.Ordinal);
                        hash.Add(GetHashCode(value));
                    }
                    break;
                case BymlType.Array:
                    foreach (var item in node.AsArray)
                        hash.Add(GetHashCode(item));
                    break;
                case BymlType.HashMap32 or BymlType.HashMap64:
                    foreach (var (key, value) in node.AsHashMap.OrderBy(e => e.Key))
                    {
                        hash.Add(key);
                        hash.Add(GetHashCode(value));
                    }
                    break;
                case BymlType.Binary or BymlType.BinaryAligned:
                    // Alignment is not hashed, but Equals still tells alignments apart.
                    hash.AddBytes(node.Binary);
                    break;
                default:
                    // Scalars hash their Value. Floats with equal bits have equal values, so they
                    // hash alike.
                    hash.Add(node.Value);
                    break;
            }
            return hash.ToHashCode();
        }

        /// <summary>
        /// The comparer holds no state, so one instance serves every Write.
        /// </summary>
        public static readonly ContentComparer Instance = new();
    }
}
