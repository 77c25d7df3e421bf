/*
 * Compares the direct YAML writer and reader with the event-based BymlYamlLegacy. The direct
 * writer's text must equal the legacy output, and both readers must give the same tree for text
 * from either writer. YAML outside the direct reader's form throws Unsupported there but still
 * loads through Byml.FromYaml, and invalid YAML raises a YamlException.
 */
using BymlSharp;
using YamlDotNet.Core;

public class YamlTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void WritesTheEventBasedWritersText(bool anchors)
    {
        var tree = Trees.EveryKind();
        var text = tree.ToYaml(anchors);

        Assert.NotNull(BymlYamlWriter.TryWrite(tree, anchors));
        Assert.Equal(BymlYamlLegacy.Write(tree, anchors), text);
        Assert.True(Trees.Same(tree, Byml.FromYaml(text)));
    }

    [Fact]
    public void FallsBackForTreesTheDirectWriterDeclines()
    {
        var tree = Byml.Map(new Dictionary<string, Byml> { ["lines"] = "one\ntwo" });

        // A string with a line break makes TryWrite return null, yet ToYaml still gives text that
        // reads back to the same tree.
        Assert.Null(BymlYamlWriter.TryWrite(tree, false));
        Assert.True(Trees.Same(tree, Byml.FromYaml(tree.ToYaml())));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ReadsWhatBothWritersWrite(bool anchors)
    {
        var tree = Trees.EveryKind();
        foreach (var text in new[] { tree.ToYaml(anchors), BymlYamlLegacy.Write(tree, anchors) })
        {
            var direct = BymlYamlReader.Read(text);
            Assert.True(Trees.Same(BymlYamlLegacy.Read(text), direct));
            Assert.True(Trees.Same(tree, direct));
            // With anchors, the shared map reads back as one instance in both places; without
            // them, it reads back as separate copies.
            Assert.Equal(anchors, ReferenceEquals(direct["shared"], direct["list"]![0]));
        }
    }

    [Fact]
    public void ReadsHandWrittenQuotesDirectly()
    {
        const string yaml = "- 'it''s'\n- \"\\x41\\u00e9\\t\\\"\"\n";
        var list = BymlYamlReader.Read(yaml);
        Assert.Equal(["it's", "A\u00e9\t\""], list.AsArray.Select(item => item.String));
        Assert.True(Trees.Same(BymlYamlLegacy.Read(yaml), list));
    }

    [Theory]
    [InlineData("a: 1 # a comment\n", 1)]
    [InlineData("a: >\n  folded\n  text\n", "folded text\n")]
    [InlineData("%YAML 1.1\n---\na: 1\n", 1)]
    public void HandsOverYamlOutsideItsForm(string yaml, object a)
    {
        Assert.Throws<BymlYamlReader.Unsupported>(() => BymlYamlReader.Read(yaml));
        // The expected value of "a" is built as an int or a string; a folded scalar keeps its
        // final line break.
        Assert.True(Trees.Same(Byml.Map(new Dictionary<string, Byml> { ["a"] = a is int i ? i : (string)a }), Byml.FromYaml(yaml)));
    }

    [Fact]
    public void RejectsInvalidYaml()
    {
        // The cases are an alias to an anchor that was never defined, the unknown tag !nope, and
        // the value x under !u.
        Assert.ThrowsAny<YamlException>(() => Byml.FromYaml("a: &x 1\nb: *y\n"));
        Assert.ThrowsAny<YamlException>(() => Byml.FromYaml("a: !nope 1\n"));
        Assert.ThrowsAny<YamlException>(() => Byml.FromYaml("a: !u x\n"));
    }

    [Fact]
    public void ReadsAndWritesYamlFiles()
    {
        var path = Path.GetTempFileName();
        try
        {
            Trees.EveryKind().ToYamlFile(path, anchors: true);
            var back = Byml.FromYamlFile(path);
            Assert.True(Trees.Same(Trees.EveryKind(), back));
            // With anchors, the 0xFF_FFFF_FFFF entry of the hash map and the "shared" key read
            // back as one instance.
            Assert.Same(back["shared"], back["hash64"]!.AsHashMap[0xFF_FFFF_FFFF]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
