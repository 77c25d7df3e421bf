using BymlSharp;

internal static class Trees
{
    /// <summary>
    /// Every node kind: both hash maps, flow and block containers, empty ones, a map and an Int64
    /// instance in two places each, a float NaN with a payload, empty and aligned binary, and
    /// strings that need quotes.
    /// </summary>
    public static Byml EveryKind()
    {
        var shared = Byml.Map(new Dictionary<string, Byml> { ["name"] = "shared", ["count"] = 2 });
        var int64 = Byml.From(-5_000_000_000L);
        return Byml.Map(new Dictionary<string, Byml>
        {
            ["string"] = "plain text",
            ["quoted"] = Byml.Array(["true", "0x10", "", "a: b", "it's: quoted", "escaped\u001B\u0007\U0001F600"]),
            ["null"] = Byml.Null,
            ["bool"] = true,
            ["int"] = -7,
            ["uint"] = 0xBEEFu,
            ["float"] = 1.5f,
            ["nan"] = BitConverter.UInt32BitsToSingle(0x7FC0_0001),
            ["int64"] = int64,
            ["uint64"] = ulong.MaxValue,
            ["double"] = 0.1,
            ["binary"] = Byml.From(new byte[] { 1, 2, 3 }),
            ["empty"] = Byml.From(Array.Empty<byte>()),
            ["aligned"] = Byml.From(new byte[] { 4, 5 }, 0x10),
            ["flow"] = Byml.Array([1, 2u, 3f]),
            ["flowMap"] = Byml.Map(new Dictionary<string, Byml> { ["x"] = 1, ["y"] = false }),
            ["emptyMap"] = Byml.Map(),
            ["emptyArray"] = Byml.Array(),
            ["hash32"] = Byml.HashMap(new Dictionary<ulong, Byml> { [0x1F] = 1, [2] = "two" }, wide: false),
            ["hash64"] = Byml.HashMap(new Dictionary<ulong, Byml> { [0xFF_FFFF_FFFF] = shared, [3] = 4 }),
            ["shared"] = shared,
            ["again"] = int64,
            ["list"] = Byml.Array([shared, Byml.Array(["nested"])]),
        });
    }

    public static bool Same(Byml a, Byml b) => BymlWriter.ContentComparer.Instance.Equals(a, b);
}
