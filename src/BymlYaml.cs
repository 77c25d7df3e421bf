using System.Text.RegularExpressions;

namespace BymlSharp;

/// <summary>
/// YAML reader and writer for BYML nodes.
/// </summary>
internal static partial class BymlYaml
{
    /// <summary>
    /// Accepts YAML 1.2 core floats: optional sign, digits with an optional fraction or a
    /// leading-dot fraction, an optional exponent, and the inf or nan spellings in three cases.
    /// </summary>
    [GeneratedRegex(@"^([-+]?(\.[0-9]+|[0-9]+(\.[0-9]*)?)([eE][-+]?[0-9]+)?|[-+]?\.(inf|Inf|INF)|\.(nan|NaN|NAN))$")]
    public static partial Regex FloatPattern { get; }

}
