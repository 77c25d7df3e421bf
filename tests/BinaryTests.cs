/*
 * Tests the binary form by writing trees with Byml and BymlFile, reading them back, and comparing
 * them with Trees.Same. They check the header bytes, the order of map slots, the limits on root
 * kind, version and depth, byte-identical rewriting with shared nodes, file I/O, and the rejection
 * of damaged documents. Trees.EveryKind supplies the full tree and Trees.Same compares content,
 * not identity.
 */
using System.Buffers.Binary;
using BymlSharp;

public class BinaryTests
{
    [Theory]
    [InlineData(7, false)]
    [InlineData(2, true)]
    public void WritesEveryNodeTypeAndReadsItBack(int version, bool bigEndian)
    {
        var tree = Trees.EveryKind();
        var bytes = tree.ToBinary(version, bigEndian);

        // The magic is "BY" for big-endian and "YB" for little-endian, and the next line reads the
        // version as a 16-bit number at offset 2 in the same byte order.
        Assert.Equal(bigEndian ? "BY"u8.ToArray() : "YB"u8.ToArray(), bytes[..2]);
        Assert.Equal(version, bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(2)) : BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(2)));
        var file = BymlFile.FromBinary(bytes);
        Assert.Equal((version, bigEndian), (file.Version, file.BigEndian));
        Assert.True(Trees.Same(tree, file.Root));
        // A NaN never equals itself, so the payload is checked through its raw bits to show that
        // the float is kept bit for bit.
        Assert.Equal(0x7FC0_0001u, BitConverter.SingleToUInt32Bits(file.Root["nan"]!.Float));
        Assert.Equal(0x10, file.Root["aligned"]!.BinaryAlignment);
    }

    [Fact]
    public void LaysOutMapSlotsInKeyOrder()
    {
        var bytes = Byml.Map(new Dictionary<string, Byml> { ["b"] = 2, ["c"] = 3, ["a"] = 1 }).ToBinary();
        // The root container's offset is the 32-bit value at byte 12 of the header, read here as
        // little-endian, the default byte order of ToBinary.
        int root = BitConverter.ToInt32(bytes, 12);
        for (int slot = 0; slot < 3; slot++)
        {
            // Each entry is 8 bytes after the 4-byte container header. The low three bytes hold
            // the key's index and the next four hold the value. Although the entries were added as
            // b, c, a, slot 0 must read key 0 with value 1, which is "a", so the slots are sorted
            // by key.
            int at = root + 4 + slot * 8;
            Assert.Equal(slot, bytes[at] | bytes[at + 1] << 8 | bytes[at + 2] << 16);
            Assert.Equal(slot + 1, BitConverter.ToInt32(bytes, at + 4));
        }

        // The same keys in the same order reuse a layout; other orders and other keys lay out anew.
        var siblings = Byml.Array([
            Byml.Map(new Dictionary<string, Byml> { ["y"] = 1, ["x"] = 2 }),
            Byml.Map(new Dictionary<string, Byml> { ["y"] = 3, ["x"] = 4 }),
            Byml.Map(new Dictionary<string, Byml> { ["x"] = 5, ["y"] = 6 }),
            Byml.Map(new Dictionary<string, Byml> { ["z"] = 7 }),
            Byml.Map(new Dictionary<string, Byml> { ["y"] = 8, ["x"] = 9, ["z"] = 10 }),
        ]);
        Assert.True(Trees.Same(siblings, Byml.FromBinary(siblings.ToBinary())));
    }

    [Fact]
    public void RefusesWhatItCannotWrite()
    {
        // A scalar root can't be written, and neither can version 0 or version 8.
        Assert.Throws<InvalidOperationException>(() => Byml.From(1).ToBinary());
        Assert.Throws<InvalidOperationException>(() => new BymlFile(Byml.Map(), 0).Write());
        Assert.Throws<InvalidOperationException>(() => new BymlFile(Byml.Map(), 8).Write());

        // As deep as the reader takes, and no deeper.
        var deep = Byml.Array();
        // The array starts one level deep and the loop wraps it 127 more times, giving 128 nested
        // arrays. That depth round-trips, while wrapping it once more, to 129 levels, throws.
        for (int depth = 1; depth < 128; depth++) deep = Byml.Array([deep]);
        Assert.True(Trees.Same(deep, Byml.FromBinary(deep.ToBinary())));
        Assert.Throws<InvalidOperationException>(() => Byml.Array([deep]).ToBinary());
    }

    /// <summary>
    /// Each name picks one tree in the switch of RoundTripKeepsTheLayout.
    /// </summary>
    public static TheoryData<string> RoundTrips => ["out of key order", "shared map", "shared Int64", "identical maps"];

    [Theory]
    [MemberData(nameof(RoundTrips))]
    public void RoundTripKeepsTheLayout(string tree)
    {
        var shared = Byml.Map(new Dictionary<string, Byml> { ["k"] = 1 });
        var int64 = Byml.From(1L << 40);
        var file = new BymlFile(tree switch
        {
            "out of key order" => Byml.Map(new Dictionary<string, Byml>
            {
                ["z"] = -1L, ["y"] = ulong.MaxValue, ["x"] = 2.5, ["w"] = Byml.From(new byte[] { 1, 2, 3 }),
                ["v"] = Byml.From(new byte[] { 4 }, 0x20), ["u"] = "text", ["t"] = 7,
                ["s"] = Byml.Map(new Dictionary<string, Byml> { ["n"] = 3L }),
                ["r"] = Byml.Array(["a", 1]),
                ["q"] = Byml.HashMap(new Dictionary<ulong, Byml> { [5] = 6 }),
                ["p"] = Byml.Map(new Dictionary<string, Byml> { ["plain"] = 1 }),
                ["o"] = Byml.Map(new Dictionary<string, Byml> { ["wide"] = 2L }),
            }),
            "shared map" => Byml.Map(new Dictionary<string, Byml> { ["one"] = shared, ["list"] = Byml.Array([shared, 2L]) }),
            "shared Int64" => Byml.Map(new Dictionary<string, Byml> { ["b"] = int64, ["a"] = 0.5, ["c"] = int64 }),
            _ => Byml.Map(new Dictionary<string, Byml>
            {
                ["a"] = Byml.Map(new Dictionary<string, Byml> { ["k"] = 1L }),
                ["b"] = Byml.Map(new Dictionary<string, Byml> { ["k"] = 1L }),
            }),
        }) { ShareIdenticalContainers = tree == "identical maps" };

        // The same file is written as version 7 little-endian and as version 3 big-endian.
        foreach (var (version, bigEndian) in new[] { (7, false), (3, true) })
        {
            (file.Version, file.BigEndian) = (version, bigEndian);
            var bytes = file.Write();
            var back = Byml.FromBinary(bytes);
            // Re-serializing the tree that was read back must reproduce the bytes exactly. This
            // means key order, sharing and alignment must be recovered from the binary alone.
            Assert.Equal(bytes, back.ToBinary(version, bigEndian));
            if (tree == "shared map")
                Assert.Same(back["one"], back["list"]![0]);
            if (tree == "identical maps")
            {
                Assert.Same(back["a"], back["b"]);
                // Sharing identical maps must make the output smaller than a new BymlFile over the
                // same root, which doesn't set ShareIdenticalContainers.
                Assert.True(bytes.Length < new BymlFile(file.Root, version, bigEndian).Write().Length);
            }
        }
    }

    [Fact]
    public void ReadsFilesFromDisk()
    {
        var path = Path.GetTempFileName();
        try
        {
            // BymlVersion.Switch writes version 3, as the next assertions check.
            Trees.EveryKind().ToFile(path, BymlVersion.Switch, bigEndian: true);
            var file = BymlFile.FromFile(path);
            Assert.Equal((3, true), (file.Version, file.BigEndian));
            Assert.True(Trees.Same(Trees.EveryKind(), file.Root));
            Assert.True(Trees.Same(file.Root, Byml.FromFile(path)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void RejectsMalformedDocuments()
    {
        var good = Byml.Map(new Dictionary<string, Byml> { ["a"] = 1 }).ToBinary();
        // Returns a copy of the good document with the patch bytes written over it at the given
        // offset.
        byte[] With(int at, params byte[] patch)
        {
            var copy = (byte[])good.Clone();
            patch.CopyTo(copy, at);
            return copy;
        }

        // The document is cut to 15 bytes, one short of the header's end after the 4-byte root
        // offset at byte 12.
        Assert.Throws<InvalidDataException>(() => Byml.FromBinary(good[..15]));
        Assert.Throws<InvalidDataException>(() => Byml.FromBinary(With(0, (byte)'X', (byte)'Y')));
        Assert.Throws<InvalidDataException>(() => Byml.FromBinary(With(2, 0, 0)));
        Assert.Throws<InvalidDataException>(() => Byml.FromBinary(With(2, 8, 0)));
        // The root offset becomes 0x100, from the little-endian bytes 00 01 00 00.
        Assert.Throws<InvalidDataException>(() => Byml.FromBinary(With(12, 0, 1, 0, 0)));
        // The map's one entry made a map at the root's own offset.
        Assert.Throws<InvalidDataException>(() => Byml.FromBinary(With(good[12] + 7, 0xC1, good[12], 0, 0, 0)));
    }
}
