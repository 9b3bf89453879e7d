namespace AlviDex;

using System;

/// <summary>
/// Build identity: <c>MAJOR.MINOR.PATCH[-channel.BUILD]</c> (<c>2.1.0</c> stable,
/// <c>2.1.0-preview.7</c> preview). Parsing is lenient — a leading <c>v</c>, a semver
/// <c>+metadata</c> suffix, and extra prerelease identifiers are all tolerated.
/// </summary>
public readonly record struct BuildVersion(int Major, int Minor, int Patch, string Channel, int Build)
    : IComparable<BuildVersion>
{
    /// <summary>True for prereleases — exactly "has a channel", no second state to drift.</summary>
    public bool IsPreview => Channel.Length > 0;

    /// <summary>Release channel in release-file / manifest terms: <c>"preview"</c> or
    /// <c>"stable"</c>, derived from <c>Channel</c> presence.</summary>
    public string UpdateChannel => IsPreview ? "preview" : "stable";

    /// <summary>Parses <c>v2.1.0-preview.7</c>, <c>2.1.0</c>, <c>2.1.0+abc123</c>, … to
    /// <c>null</c> on anything else. Only the <i>last</i> dotted identifier is required
    /// numeric — the build counter (<c>preview.oidc.4</c> → 4).</summary>
    public static BuildVersion? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string v = text.Trim();
        if (v.StartsWith('v')) v = v[1..];
        int plus = v.IndexOf('+');
        // Metadata is cut before searching for the dash, so "2.1.0+build-5" is stable 2.1.0.
        if (plus >= 0) v = v[..plus];                          // build metadata, ignored
        int dash = v.IndexOf('-');
        // Only the first dash splits, so "2.1.0-pre-x.3" gets channel "pre-x".
        string core = dash >= 0 ? v[..dash] : v;
        string channelWithBuild = dash >= 0 ? v[(dash + 1)..] : "";

        string[] triple = core.Split('.');
        if (triple.Length != 3
            || !int.TryParse(triple[0], out int major)
            || !int.TryParse(triple[1], out int minor)
            || !int.TryParse(triple[2], out int patch))
            return null;
        if (major < 0 || minor < 0 || patch < 0) return null;

        // A trailing dash with nothing after it, as in "2.1.0-", parses as stable.
        if (channelWithBuild.Length == 0)
            return new BuildVersion(major, minor, patch, "", 0);

        int lastDot = channelWithBuild.LastIndexOf('.');
        // This rejects a missing channel name ("2.1.0-.7"), a missing build counter
        // ("2.1.0-preview"), and a negative one ("preview.-1").
        if (lastDot <= 0 || !int.TryParse(channelWithBuild[(lastDot + 1)..], out int build) || build < 0)
            return null;
        return new BuildVersion(major, minor, patch, channelWithBuild[..lastDot], build);
    }

    /// <summary>Semver precedence: a preview sorts <i>below</i> its release. Numeric
    /// differences decide first (3.0.0-preview.9 &gt; 2.1.0); then, among previews of one
    /// core version, the build number (preview.12 &gt; preview.9).</summary>
    public int CompareTo(BuildVersion other)
    {
        int c = Major.CompareTo(other.Major);
        if (c != 0) return c;
        c = Minor.CompareTo(other.Minor);
        if (c != 0) return c;
        c = Patch.CompareTo(other.Patch);
        if (c != 0) return c;
        // Channel names are never compared. Previews of one core version order by Build alone, so
        // two with equal builds compare 0 yet are not Equal.
        if (IsPreview != other.IsPreview) return IsPreview ? -1 : 1;     // release > its preview
        return Build.CompareTo(other.Build);
    }

    public static bool operator <(BuildVersion a, BuildVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(BuildVersion a, BuildVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(BuildVersion a, BuildVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(BuildVersion a, BuildVersion b) => a.CompareTo(b) >= 0;

    /// <summary>
    /// A leading "v" and "+metadata" are not reproduced, so "v2.1.0+abc" prints as "2.1.0".
    /// </summary>
    public override string ToString() =>
        IsPreview ? $"{Major}.{Minor}.{Patch}-{Channel}.{Build}" : $"{Major}.{Minor}.{Patch}";
}
