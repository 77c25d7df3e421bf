/*
 * Builds maps and arrays in code and queries them. A missing key or an out-of-range index gives
 * null, while an accessor of the wrong kind throws. AsNumber and AsString return null instead of
 * converting across kinds. Containers see later changes to the dictionary or list they were built
 * from.
 */
using BymlSharp;

public class TreeTests
{
    [Fact]
    public void BuildsAndQueriesTreesInCode()
    {
        var entries = new Dictionary<string, Byml> { ["a"] = 1 };
        var items = new List<Byml> { "x" };
        var map = Byml.Map(entries);
        var array = Byml.Array(items);

        Assert.Null(map["missing"]);
        Assert.False(map.TryGet("missing", out _));
        Assert.Null(array[1]);
        Assert.Null(array[-1]);
        // Storing null keeps the key, with a null node as its value.
        map["none"] = null;
        Assert.True(map.TryGet("none", out var none) && none.IsNull);

        Assert.Throws<InvalidOperationException>(() => map["a"]!.String);
        Assert.Throws<InvalidOperationException>(() => array[0]!.Int);
        Assert.Throws<InvalidOperationException>(() => array.AsMap);
        Assert.Throws<InvalidOperationException>(() => map.AsHashMap);

        Assert.Equal(1d, Byml.From(true).AsNumber());
        Assert.Equal(4294967295d, Byml.From(uint.MaxValue).AsNumber());
        Assert.Equal(18446744073709551615d, Byml.From(ulong.MaxValue).AsNumber());
        Assert.Null(Byml.From("1").AsNumber());
        Assert.Equal("x", array[0]!.AsString());
        Assert.Null(map["a"]!.AsString());

        entries["b"] = 2;
        items.Add("y");
        Assert.Equal(2, map["b"]!.Int);
        Assert.Equal("y", array[1]!.String);
        // The count is 3: "a", plus "none" from the indexer, plus "b" added later to the source
        // dictionary.
        Assert.Equal("Map(3)", map.ToString());
    }
}
