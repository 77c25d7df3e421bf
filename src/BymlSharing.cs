/*
 * Copies sharing and binary alignment from a template tree onto another tree of the same shape.
 * Collect first finds the non-inline nodes that the template reaches more than once by reference,
 * then records each path (map keys, array indices, hash values) to those nodes and to every
 * BinaryAligned node. Adopt resolves each path in root: aligned binaries replace plain Binary
 * nodes with the same bytes, and nodes reached by several paths are merged into one object when
 * their contents are equal. Paths that don't resolve in root are skipped.
 */
using System.Collections.Generic;
using System.Linq;

namespace BymlSharp;

/// <summary>
/// Carries a template's sharing and alignment choices into a graph that doesn't have its
/// layout yet.
/// </summary>
internal static class BymlSharing
{
    /// <summary>
    /// Mutating `template` would poison the caller's value, and a Byml's sharing lives in its
    /// identity rather than its data, so this only reads it and writes only `root`.
    /// </summary>
    public static void Adopt(Byml root, Byml template)
    {
        foreach (var (source, paths) in Collect(template))
        {
            // Alignment goes first because it puts a new object at each path; unifying afterwards
            // merges those new objects back into one.
            if (source.Type == BymlType.BinaryAligned)
                AdoptAlignment(root, source, paths);
            if (paths.Count > 1)
                Unify(root, paths);
        }
    }

    private static Dictionary<Byml, List<object[]>> Collect(Byml template)
    {
        // Spot the ones that recur before collecting their paths.
        var seen = new HashSet<Byml>(ReferenceEqualityComparer.Instance);
        var shared = new HashSet<Byml>(ReferenceEqualityComparer.Instance);
        // A node is marked shared on its second sighting and is not descended into again.
        Count(template, seen, shared);
        var groups = new Dictionary<Byml, List<object[]>>(ReferenceEqualityComparer.Instance);
        // Each container is descended into only once.
        var descended = new HashSet<Byml>(ReferenceEqualityComparer.Instance);
        Walk(template, [], shared, groups, descended);
        return groups;
    }
    private static void Count(Byml node, HashSet<Byml> seen, HashSet<Byml> shared)
    {
        // Inline values have no identity to share.
        if (BymlWriter.IsInline(node.Type)) return;
        if (!seen.Add(node)) { shared.Add(node); return; }
        if (node.IsContainer)
            foreach (var child in BymlWriter.PlacementOrder(node)) Count(child, seen, shared);
    }

    private static void Walk(Byml node, List<object> path, HashSet<Byml> shared,
        Dictionary<Byml, List<object[]>> groups, HashSet<Byml> descended)
    {
        if (BymlWriter.IsInline(node.Type)) return;
        // Aligned binaries are recorded even when seen once, so their alignment can be carried
        // over.
        if (shared.Contains(node) || node.Type == BymlType.BinaryAligned)
        {
            if (!groups.TryGetValue(node, out var paths)) groups[node] = paths = [];
            // The path list is mutated as the walk goes on, so each recorded path is a copy.
            paths.Add([.. path]);
        }
        // A shared container's interior is walked only from the first path that reaches it, so
        // nodes inside it get paths through that route only.
        if (!node.IsContainer || !descended.Add(node)) return;
        switch (node.Type)
        {
            case BymlType.Array:
                for (int i = 0; i < node.AsArray.Count; i++)
                {
                    path.Add(i);
                    Walk(node.AsArray[i], path, shared, groups, descended);
                    path.RemoveAt(path.Count - 1);
                }
                break;
            case BymlType.Map:
                foreach (var (key, child) in node.AsMap)
                {
                    path.Add(key);
                    Walk(child, path, shared, groups, descended);
                    path.RemoveAt(path.Count - 1);
                }
                break;
            // Any container other than an array or map is read as a hash map, keyed by ulong.
            default:
                foreach (var (key, child) in node.AsHashMap)
                {
                    path.Add(key);
                    Walk(child, path, shared, groups, descended);
                    path.RemoveAt(path.Count - 1);
                }
                break;
        }
    }

    /// <summary>
    /// Equal references name one node, so the first copy found stands for every later one
    /// with equal content.
    /// </summary>
    private static void Unify(Byml root, List<object[]> paths)
    {
        Byml? canonical = null;
        foreach (var path in paths)
        {
            if (!Resolve(root, path, out var parent, out var key, out var node)) continue;
            // The first path that resolves supplies the node every later equal copy is replaced
            // with.
            if (canonical == null) { canonical = node; continue; }
            if (ReferenceEquals(node, canonical) || !BymlWriter.ContentComparer.Instance.Equals(canonical, node)) continue;
            Replace(parent!, key!, canonical);
        }
    }

    private static void AdoptAlignment(Byml root, Byml original, List<object[]> paths)
    {
        foreach (var path in paths)
        {
            // Only a plain Binary holding exactly the template's bytes takes the alignment;
            // anything else at that path is left unchanged.
            if (Resolve(root, path, out var parent, out var key, out var node)
                && node.Type == BymlType.Binary
                && node.Binary.AsSpan().SequenceEqual(original.Binary))
                Replace(parent!, key!, Byml.From(node.Binary, original.BinaryAlignment));
        }
    }
    private static bool Resolve(Byml root, object[] path, out Byml? parent, out object? key, out Byml node)
    {
        parent = null;
        key = null;
        node = root;
        foreach (var k in path)
        {
            parent = node;
            key = k;
            // Each key must match its parent's kind: a string for maps, an int for arrays, a ulong
            // for hash maps. The path ["a", 2] takes key "a", then index 2; any mismatch or
            // missing element ends the resolve with false.
            node = k switch
            {
                string s when parent.Type == BymlType.Map
                    => parent.AsMap.TryGetValue(s, out var c) ? c : null!,
                int i when parent.Type == BymlType.Array
                    => i < parent.AsArray.Count ? parent.AsArray[i] : null!,
                ulong u when parent.Type is BymlType.HashMap32 or BymlType.HashMap64
                    => parent.AsHashMap.TryGetValue(u, out var hashed) ? hashed : null!,
                _ => null!,
            };
            if (node == null) return false;
        }
        return parent != null;   // an alignment template rooted on a leaf can't be declared anywhere
    }

    private static void Replace(Byml parent, object key, Byml node)
    {
        // The key's runtime type picks which container is written.
        if (key is string k) parent.AsMap[k] = node;
        else if (key is int i) parent.AsArray[i] = node;
        else if (key is ulong u) parent.AsHashMap[u] = node;
    }
}
