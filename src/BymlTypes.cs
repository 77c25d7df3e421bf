using System;

namespace BymlSharp;

/// <summary>
/// Identifies the format-level variants of Nintendo BYML.
/// </summary>
public static class BymlVersion
{
    /// <summary>Wii U BYML version.</summary>
    public const int WiiU = 2;

    /// <summary>Switch BYML version.</summary>
    public const int Switch = 3;

    /// <summary>Latest supported BYML version.</summary>
    public const int Latest = 7;

    /// <summary>
    /// Writers default to the newest version unless a file carries its own.
    /// </summary>
    public const int Default = Latest;
    public const int Minimum = 1;
    /// <summary>
    /// Kept equal to Latest so IsSupported accepts every version up to the newest one.
    /// </summary>
    public const int Maximum = Latest;

    /// <summary>Returns whether the serializer can write <paramref name="version"/>.</summary>
    public static bool IsSupported(int version) =>
        version is >= Minimum and <= Maximum;
}

/// <summary>
/// Represents a complete BYML file: a root node and the file-level version metadata.
/// </summary>
public sealed class BymlFile
{
    /// <summary>
    /// The version is not checked here; an unsupported value only fails later in Write.
    /// </summary>
    public BymlFile(Byml root, int version = BymlVersion.Default, bool bigEndian = false)
    {
        Root = root;
        Version = version;
        BigEndian = bigEndian;
    }

    /// <summary>The document root.</summary>
    public Byml Root { get; set; }

    /// <summary>Numeric BYML version; default <see cref="BymlVersion.Default"/>.</summary>
    public int Version { get; set; }

    /// <summary>Whether the file uses big-endian byte order.</summary>
    public bool BigEndian { get; set; }

    /// <summary>Whether identical containers are shared when writing.</summary>
    public bool ShareIdenticalContainers { get; set; }

    /// <summary>Reads a complete BYML file from a byte span.</summary>
    public static BymlFile FromBinary(ReadOnlySpan<byte> data) => BymlReader.Read(data);

    /// <summary>Reads a complete BYML file from a disk path.</summary>
    public static BymlFile FromFile(string path) => FromBinary(System.IO.File.ReadAllBytes(path));

    /// <summary>Reads a YAML document into a BYML file.</summary>
    public static BymlFile FromYaml(string yaml, BymlFile? original = null)
    {
        BymlFile file = new(Byml.FromYaml(yaml));
        if (original is not null)
        {
            // Layout settings and sharing are copied after the YAML parse, so the new tree is
            // written like the original.
            file.AdoptLayoutFrom(original);
        }

        return file;
    }

    /// <summary>Copies the serializer and container-layout settings used by <paramref name="original"/>.</summary>
    public void AdoptLayoutFrom(BymlFile original)
    {
        ArgumentNullException.ThrowIfNull(original);

        Version = original.Version;
        BigEndian = original.BigEndian;
        ShareIdenticalContainers = original.ShareIdenticalContainers;
        // Runs last, after the plain settings are copied, and works against the new Root;
        // replacing Root afterwards drops the adopted layout.
        BymlSharing.Adopt(Root, original.Root);
    }

    /// <summary>Serializes <see cref="Root"/> using these file settings.</summary>
    public byte[] Write() => BymlVersion.IsSupported(Version)
        ? BymlWriter.Write(Root, Version, BigEndian, ShareIdenticalContainers)
        : throw new InvalidOperationException(
            $"BYML version {Version} is outside the supported range {BymlVersion.Minimum}-{BymlVersion.Maximum}.");

    /// <summary>Serializes and writes the file to <paramref name="path"/>.</summary>
    public void WriteTo(string path) => System.IO.File.WriteAllBytes(path, Write());
}
