/*
 * Renders a big-endian Switch document with a shared map and 0x40-aligned binary as YAML without
 * anchors. Reading that YAML back against the original BymlFile must restore the exact bytes and,
 * after an edit, still keep sharing and alignment. A plain YAML read does not restore the layout.
 */
using BymlSharp;

public class LayoutTests
{
    [Fact]
    public void YamlReadBackKeepsTheOriginalsLayout()
    {
        var shared = Byml.Map(new Dictionary<string, Byml> { ["name"] = "shared", ["size"] = 3L });
        var bytes = Byml.Map(new Dictionary<string, Byml>
        {
            ["first"] = shared,
            ["blob"] = Byml.From(new byte[] { 1, 2, 3 }, 0x40),
            ["list"] = Byml.Array([1, shared]),
        }).ToBinary(BymlVersion.Switch, bigEndian: true);
        var original = BymlFile.FromBinary(bytes);
        var yaml = original.Root.ToYaml(anchors: false);

        Assert.Equal(bytes, BymlFile.FromYaml(yaml, original).Write());
        // Without the original, the shared map is written twice and the bytes differ.
        Assert.NotEqual(bytes, Byml.FromYaml(yaml).ToBinary(BymlVersion.Switch, bigEndian: true));

        var edited = BymlFile.FromBinary(BymlFile.FromYaml(yaml.Replace("name: shared", "name: edited"), original).Write());
        Assert.Equal("edited", edited.Root["first"]!["name"]!.String);
        Assert.Same(edited.Root["first"], edited.Root["list"]![1]);
        Assert.Equal(0x40, edited.Root["blob"]!.BinaryAlignment);
    }
}
