using BymlSharp;

// Converts a BYML file to YAML, or a YAML file back to BYML, with an original's layout when one
// is given: dotnet run --project example -- IN OUT [ORIGINAL]
if (args.Length is < 2 or > 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- IN OUT [ORIGINAL]");
    return 1;
}

try
{
    string input = args[0], output = args[1];
    if (Path.GetExtension(input).ToLowerInvariant() is ".yml" or ".yaml")
    {
        if (args.Length == 3)
            BymlFile.FromYaml(File.ReadAllText(input), BymlFile.FromFile(args[2])).WriteTo(output);
        else
            Byml.FromYamlFile(input).ToFile(output);
    }
    else
        Byml.FromFile(input).ToYamlFile(output);
    return 0;
}
catch (Exception error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}
