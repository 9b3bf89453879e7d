namespace AlviDex;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// One artifact of a release — an asset the client may need to download and verify.
/// </summary>
public sealed record ReleaseFile(string Key, string Os, string Arch, string Ext,
                                 bool Portable, bool Native, string Name, long Size,
                                 string Sha256);

/// <summary>
/// What a build says it is: its version, the channel it ships on, and its artifacts.
///
/// <para>Two input shapes, one type:
/// <list type="bullet">
/// <item>an object with an <c>artifacts</c> array — the manifest format. Preferred.</item>
/// <item>the legacy bare <c>files</c>-map — only if the array isn't there.</item>
/// </list></para>
/// </summary>
public sealed record ReleaseManifest(BuildVersion Version, string Channel,
                                     DateTimeOffset? BuiltAt, IReadOnlyList<ReleaseFile> Files)
{
    /// <summary>Parses either format by shape — an object with an <c>artifacts</c> array, vs
    /// the legacy map. Lenient by design: a malformed release must not crash the checker;
    /// entries lacking fields, with a bad checksum or size, or with a path in the name
    /// are skipped.</summary>
    public static ReleaseManifest? Parse(string json)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(json); } catch (JsonException) { return null; }
        if (root is not JsonObject obj) return null;
        BuildVersion? version = BuildVersion.Parse(Json.Str(obj, "version") ?? "");
        if (version is null) return null;
        // A missing or unrecognised channel falls back to the one the version implies, so
        // "2.1.0-preview.7" yields "preview".
        string channel = Json.Str(obj, "channel") is { } c && c is "preview" or "stable"
            ? c : version.Value.UpdateChannel;
        // The null provider means current-culture formats. A time without an offset is taken as
        // UTC, and a missing or unparsable value leaves BuiltAt null.
        DateTimeOffset? builtAt = DateTimeOffset.TryParse(
            Json.Str(obj, "built_at") ?? "", null,
            DateTimeStyles.AssumeUniversal, out var t) ? t : (DateTimeOffset?)null;
        List<ReleaseFile> files = [];

        // Any "artifacts" array, even an empty one, makes "files" ignored. Array entries carry an
        // empty key, so one is synthesised below. Non-object entries are dropped.
        IEnumerable<(string Key, JsonObject Entry)> entries =
            obj["artifacts"] is JsonArray arr                 // manifest v1: a flat list
                ? arr.OfType<JsonObject>().Select(f => ("", f))
                : obj["files"] is JsonObject map              // legacy map
                    ? map.Where(kv => kv.Value is JsonObject).Select(kv => (kv.Key, (JsonObject)kv.Value!))
                    : Array.Empty<(string, JsonObject)>();

        foreach (var (key, f) in entries)
        {
            string? name = Json.Str(f, "name");
            string? os = Json.Str(f, "os");
            string? arch = Json.Str(f, "arch");
            string? sha256 = Json.Str(f, "sha256");
            double? size = Json.Num(f, "size");
            // A 64-character checksum matches a hex SHA-256 digest. Rejecting separators and ".."
            // keeps the name a bare file name.
            if (name is null || os is null || arch is null || sha256 is null || size is null
                || sha256.Length != 64 || size <= 0
                || name.Contains('/') || name.Contains('\\') || name.Contains(".."))
                continue;
            string ext = Json.Str(f, "ext") ?? Path.GetExtension(name).TrimStart('.');
            bool portable = Json.Bool(f, "portable") ?? false;
            bool native = Json.Bool(f, "native") ?? false;
            // Legacy map keys are kept verbatim. For example, windows, x64, ext "zip" gives
            // "windows-x64-zip", and native plus portable gives "windows-x64-native-portable".
            string entryKey = key.Length > 0
                ? key
                : $"{os}-{arch}{(native ? "-native" : "")}{(portable ? "-portable" : "-" + ext)}";
            // A fractional size is truncated, so 12.7 becomes 12. The checksum is lowercased so
            // comparisons ignore case.
            files.Add(new ReleaseFile(entryKey, os, arch, ext, portable, native, name,
                                      (long)size.Value, sha256.ToLowerInvariant()));
        }
        return new ReleaseManifest(version.Value, channel, builtAt, files);
    }
}
