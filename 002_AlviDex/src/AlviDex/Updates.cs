namespace AlviDex;

using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

public enum UpdatePhase { Idle, Checking, UpToDate, Available, Downloading, Ready, Installing, Failed }

/// <summary>How this copy was installed: for every account, for this user, or a portable exe.</summary>
public enum InstallKind { Machine, User, Portable }

/// <summary>A newer build for this machine, and where to fetch it.</summary>
public sealed record AvailableUpdate(string Version, ReleaseFile File, Uri DownloadUrl)
{
    /// <summary>
    /// 1 MiB and up shows one decimal place, for example 1572864 bytes gives "1.5 MB". Below that,
    /// whole KB are rounded down but never shown as less than 1, for example 500 gives "1 KB" and
    /// 3000 gives "2 KB".
    /// </summary>
    public string SizeLabel => File.Size >= 1 << 20
        ? (File.Size / 1048576.0).ToString("0.0 MB", CultureInfo.InvariantCulture)
        : Math.Max(1, File.Size / 1024).ToString(CultureInfo.InvariantCulture) + " KB";
}

/// <summary>What a check of the feed decided: the update, or null when this build is current.</summary>
public sealed record UpdateDecision(ReleaseManifest? Manifest, AvailableUpdate? Update);

/// <summary>The update feed: where its manifest lives, which of its builds fits this copy,
/// and how a downloaded installer is checked and run.</summary>
public static class Updates
{
    public const string DefaultFeed = "https://updates.example";

    /// <summary>
    /// Any other architecture falls back to its lowercased enum name, which must match the
    /// manifest's arch spelling to find a file.
    /// </summary>
    public static string Arch(Architecture arch) => arch switch
    {
        Architecture.X64 => "x64",
        Architecture.Arm64 => "arm64",
        Architecture.X86 => "x86",
        _ => arch.ToString().ToLowerInvariant(),
    };

    public static HttpClient NewClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(Brand.ClientApp + "/" + Brand.Version);
        return http;
    }

    /// <summary>The manifest's address under the feed root.</summary>
    public static Uri FeedUrl(string feed) => new(feed.TrimEnd('/') + "/" + Brand.ClientApp + "/latest.json");

    /// <summary>The newer Windows build for this arch and kind (the portable exe or the installer), or
    /// none. <paramref name="channel"/> overrides the channel, which otherwise follows the running build:
    /// a preview build follows preview builds, a stable build stable ones. The file is fetched from beside
    /// the manifest, under <paramref name="feed"/> (SOLRODOR_WIN_UPDATE_URL or the default site).</summary>
    public static UpdateDecision Decide(string current, string manifestBody, string? channel, string arch, bool portable, string? feed = null)
    {
        var manifest = ReleaseManifest.Parse(manifestBody);
        var running = BuildVersion.Parse(current);
        // If either version fails to parse, nothing is offered, but the parsed manifest is still
        // returned.
        if (manifest is null || running is null) return new(manifest, null);
        var wanted = channel ?? running.Value.UpdateChannel;
        // The channel must match exactly, and only a strictly newer version is offered.
        if (manifest.Channel != wanted || manifest.Version <= running.Value) return new(manifest, null);
        // The portable flag must match, and an installer must be an exe. Because OrderByDescending
        // puts true first, a Native file wins over a non-native one.
        var file = manifest.Files
            .Where(f => f.Os is "windows" or "win" && f.Arch == arch && f.Portable == portable
                && (portable || f.Ext == "exe"))
            .OrderByDescending(f => f.Native)
            .FirstOrDefault();
        if (file is null) return new(manifest, null);
        // An explicit feed wins. Otherwise a non-empty environment variable is used after
        // trimming, and failing that the default.
        feed ??= Environment.GetEnvironmentVariable("SOLRODOR_WIN_UPDATE_URL") is { Length: > 0 } set ? set.Trim() : DefaultFeed;
        // Relative resolution replaces the manifest's last segment, so "x.exe" resolves to
        // <feed>/<ClientApp>/x.exe, beside latest.json.
        return new(manifest, new AvailableUpdate(manifest.Version.ToString(), file, new Uri(FeedUrl(feed), file.Name)));
    }

    /// <summary>True only when the file exists with the manifest's size and SHA-256.</summary>
    public static bool Verify(string path, ReleaseFile file)
    {
        try
        {
            var info = new FileInfo(path);
            // The size is checked first, so a file of the wrong length is never hashed.
            if (!info.Exists || info.Length != file.Size) return false;
            using var stream = info.OpenRead();
            // ToHexString gives uppercase, so the manifest's hash may be in either case.
            return Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The installer's silent arguments, for every account or for this user.</summary>
    public static string InstallerArguments(InstallKind kind) =>
        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART " + (kind == InstallKind.Machine ? "/ALLUSERS" : "/CURRENTUSER");

    /// <summary>The PowerShell command the hidden helper runs: wait for the installer to end, then start
    /// the program again with --updated.</summary>
    public static string RelaunchScript(int installerPid, string exe) =>
        $"Wait-Process -Id {installerPid} -ErrorAction SilentlyContinue; Start-Process -FilePath '{exe.Replace("'", "''")}' -ArgumentList '--updated'";
}
