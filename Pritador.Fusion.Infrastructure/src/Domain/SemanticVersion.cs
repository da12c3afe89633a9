/*
 * Represents a major.minor.patch version with optional dot-separated prerelease and build labels,
 * as an immutable struct that Orleans can serialize. Parse matches a string against ValueRegex,
 * converts the three numeric groups and passes everything to the constructor. The constructor
 * rejects negative numbers and any label that does not match MetadataRegex. ToString rebuilds the
 * text form, and Encode packs the numbers into one int.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Linq;
using Orleans;

namespace Pritador.Fusion.Infrastructure.Domain;

[GenerateSerializer]
public readonly struct SemanticVersion
{
    /// <summary>
    /// The three numbers land in groups 1 to 3 and the labels in the named groups pre and build;
    /// the anchors require the whole string to match.
    /// </summary>
    private static readonly Regex ValueRegex = new Regex(
        @"^(\d+)\.(\d+)\.(\d+)(?:\-(?<pre>(?:[0-9A-Za-z-]+)(?:\.[0-9A-Za-z-]+)*))?(?:\+(?<build>(?:[0-9A-Za-z-]+)(?:\.[0-9A-Za-z-]+)*))?$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant
    );

    private static readonly Regex MetadataRegex = new Regex(
        @"^(?:[0-9A-Za-z-]+)(?:\.[0-9A-Za-z-]+)*$",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant
    );

    public static readonly SemanticVersion Empty = new SemanticVersion(0, 0, 0);

    [Id(0)] public readonly int Major;
    [Id(1)] public readonly int Minor;
    [Id(2)] public readonly int Patch;
    [Id(3)] public readonly string Prerelease;
    [Id(4)] public readonly string Build;

    public bool IsPrerelease => !string.IsNullOrEmpty(Prerelease);

    public bool IsRelease => !IsPrerelease;

    /// <summary>
    /// Any 0.x.y version counts as experimental, whatever its labels.
    /// </summary>
    public bool IsExperimental => Major < 1;

    public bool HasBuildMetadata => !string.IsNullOrEmpty(Build);

    public static explicit operator int(SemanticVersion rhs) => rhs.Encode();

    public static SemanticVersion Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentNullException(nameof(value));

        var m = ValueRegex.Match(value);

        if (!m.Success)
            throw new ArgumentException("invalid or incompatible version string");

        // A digit run too large for int makes int.Parse throw OverflowException.
        var major = int.Parse(m.Groups[1].Value);
        var minor = int.Parse(m.Groups[2].Value);
        var patch = int.Parse(m.Groups[3].Value);
        // An unmatched optional group gives an empty Value rather than null, so a version without
        // labels stores empty strings, which IsPrerelease and ToString treat as absent.
        var pre = m.Groups["pre"]?.Value;
        var bld = m.Groups["build"]?.Value;

        return new SemanticVersion(major, minor, patch, pre, bld);
    }

    public SemanticVersion(int major, int minor, int patch,
        string prerelease = null, string build = null)
    {
        ValidateVersion(major, nameof(major));
        ValidateVersion(minor, nameof(minor));
        ValidateVersion(patch, nameof(patch));
        ValidateMetadata(prerelease);
        ValidateMetadata(build);

        this.Major = major;
        this.Minor = minor;
        this.Patch = patch;
        this.Prerelease = prerelease;
        this.Build = build;
    }

    public int Encode()
    {
        // Weights each part by powers of 1000, e.g. 1.2.3 gives 1*1000000 + 2*1000 + 3 = 1002003.
        return Major * 1000000 + Minor * 1000 + Patch;
    }

    static void ValidateVersion(int value, string paramName = null)
    {
        if (value < 0)
            throw new ArgumentOutOfRangeException(paramName);
    }

    private static void ValidateMetadata(string prerelease)
    {
        // Null, empty or blank labels are accepted and mean no label.
        if (string.IsNullOrWhiteSpace(prerelease))
            return;

        if (!MetadataRegex.IsMatch(prerelease))
            throw new ArgumentException(
                "prerelease version is not a valid pattern",
                nameof(prerelease)
            );
    }

    public override string ToString()
    {
        // Reserves room for the numbers and separators plus both labels; the builder still grows
        // if the numbers need more.
        var sb = new StringBuilder(12 + (Prerelease?.Length ?? 0) + (Build?.Length ?? 0));
        sb.Append(Major);
        sb.Append('.');
        sb.Append(Minor);
        sb.Append('.');
        sb.Append(Patch);

        if (!string.IsNullOrEmpty(Prerelease))
        {
            sb.Append('-');
            sb.Append(Prerelease);
        }

        if (!string.IsNullOrEmpty(Build))
        {
            sb.Append('+');
            sb.Append(Build);
        }

        return sb.ToString();
    }
}
