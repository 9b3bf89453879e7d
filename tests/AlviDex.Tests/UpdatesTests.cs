/*
 * Checks update selection and installation. Updates.Decide compares the running version with a
 * release manifest and picks the artifact for the architecture and install type. Verify checks a
 * downloaded file against the manifest's size and hash, and InstallerArguments and RelaunchScript
 * build the commands run afterwards. BuildVersion parses and orders the version strings.
 */
using System.Security.Cryptography;
using AlviDex;

namespace AlviDex.Tests;

public class UpdatesTests
{
    const string Feed = "https://updates.example";
    static readonly string Sha = new('a', 64);

    /// <summary>
    /// With $$ interpolation needs double braces, so single braces stay literal JSON. The channel
    /// field appears only when one is given.
    /// </summary>
    static string Manifest(string version, string? channel = null) => $$"""
        {"version":"{{version}}"{{(channel is null ? "" : $",\"channel\":\"{channel}\"")}},"artifacts":[
          {"name":"FendaRex-x64.msi","os":"windows","arch":"x64","size":1500000,"sha256":"{{Sha}}"},
          {"name":"FendaRex-setup-x64.exe","os":"windows","arch":"x64","size":1500000,"sha256":"{{Sha}}"},
          {"name":"FendaRex-x64.exe","os":"windows","arch":"x64","portable":true,"size":2048,"sha256":"{{Sha}}"},
          {"name":"FendaRex-arm64.exe","os":"windows","arch":"arm64","size":10,"sha256":"{{Sha}}"},
          {"name":"../evil.exe","os":"windows","arch":"x64","size":10,"sha256":"{{Sha}}"},
          {"name":"FendaRex.dmg","os":"macos","arch":"x64","size":10,"sha256":"{{Sha}}"}]}
        """;

    [Fact]
    public void ANewerStableBuildIsChosenAsTheExeInstallerOrPortable()
    {
        var installer = Updates.Decide("2.1.0", Manifest("2.2.0"), null, "x64", portable: false, Feed).Update!;
        // For a regular install the setup executable is chosen over the MSI. 1 500 000 bytes reads
        // as 1.4 MB, so the label uses 1024-based units.
        Assert.Equal(("2.2.0", "FendaRex-setup-x64.exe", "1.4 MB"), (installer.Version, installer.File.Name, installer.SizeLabel));
        Assert.Equal(Feed + "/desktop-win/FendaRex-setup-x64.exe", installer.DownloadUrl.ToString());
        // A trailing slash on the feed is not doubled in the built URL.
        Assert.Equal(Feed + "/desktop-win/latest.json", Updates.FeedUrl(Feed + "/").ToString());

        var portable = Updates.Decide("2.1.0", Manifest("2.2.0"), null, "x64", portable: true, Feed).Update!;
        Assert.Equal(("FendaRex-x64.exe", "2 KB"), (portable.File.Name, portable.SizeLabel));
        // No artifact exists for x86, so no update is offered.
        Assert.Null(Updates.Decide("2.1.0", Manifest("2.2.0"), null, "x86", false, Feed).Update);
    }

    [Fact]
    public void NothingIsOfferedForTheSameOrAnOlderVersionOrAMalformedManifest()
    {
        Assert.Null(Updates.Decide("2.2.0", Manifest("2.2.0"), null, "x64", false, Feed).Update);
        // The "v" prefix and "+abc" metadata are ignored, so 2.3.0 is already newer than the
        // manifest.
        Assert.Null(Updates.Decide("v2.3.0+abc", Manifest("2.2.0"), null, "x64", false, Feed).Update);
        Assert.Null(Updates.Decide("2.1.0", "{not json", null, "x64", false, Feed).Update);
        Assert.Null(Updates.Decide("2.1.0", """{"version":"two"}""", null, "x64", false, Feed).Update);
        // A current version that does not parse, such as "dev", gets no offer.
        Assert.Null(Updates.Decide("dev", Manifest("2.2.0"), null, "x64", false, Feed).Update);
    }

    [Fact]
    public void APreviewBuildFollowsPreviewsAndAStableBuildDoesNot()
    {
        // A preview install is offered the next preview. A stable install sees previews only when
        // "preview" is passed as its channel. A manifest marked as the preview channel is not
        // offered to a stable install, even with a stable version number.
        Assert.Equal("2.2.0-preview.3", Updates.Decide("2.2.0-preview.2", Manifest("2.2.0-preview.3"), null, "x64", false, Feed).Update!.Version);
        Assert.Null(Updates.Decide("2.1.0", Manifest("2.2.0-preview.3"), null, "x64", false, Feed).Update);
        Assert.NotNull(Updates.Decide("2.1.0", Manifest("2.2.0-preview.3"), "preview", "x64", false, Feed).Update);
        Assert.Null(Updates.Decide("2.1.0", Manifest("2.2.0", "preview"), null, "x64", false, Feed).Update);
    }

    [Fact]
    public void VerifyAcceptsOnlyTheFileTheManifestDescribes()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, [1, 2, 3]);
            var sha = Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 })).ToLowerInvariant();
            var file = new ReleaseFile("k", "windows", "x64", "exe", false, false, "f.exe", 3, sha);
            Assert.True(Updates.Verify(path, file));
            // Size and hash must both match, and a missing file returns false rather than
            // throwing.
            Assert.False(Updates.Verify(path, file with { Size = 4 }));
            Assert.False(Updates.Verify(path, file with { Sha256 = Sha }));
            Assert.False(Updates.Verify(path + ".missing", file));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void InstallingRunsSilentlyAndRelaunchesWithUpdated()
    {
        Assert.EndsWith("/ALLUSERS", Updates.InstallerArguments(InstallKind.Machine));
        Assert.EndsWith("/CURRENTUSER", Updates.InstallerArguments(InstallKind.User));
        // The single quote in the path is doubled, as PowerShell requires inside a single-quoted
        // string.
        Assert.Equal("Wait-Process -Id 42 -ErrorAction SilentlyContinue; Start-Process -FilePath 'C:\\Jo''s\\FendaRex.exe' -ArgumentList '--updated'",
            Updates.RelaunchScript(42, "C:\\Jo's\\FendaRex.exe"));
    }

    [Fact]
    public void BuildVersionPrecedence()
    {
        BuildVersion V(string s) => BuildVersion.Parse(s)!.Value;
        Assert.True(V("3.0.0-preview.9") > V("2.1.0"));
        // A release ranks above its own previews, and build numbers compare as numbers, so 12
        // beats 9.
        Assert.True(V("2.1.0") > V("2.1.0-preview.12"));
        Assert.True(V("2.1.0-preview.12") > V("2.1.0-preview.9"));
        Assert.Equal(V("v2.1.0+abc"), V("2.1.0"));
        // The number after the last dot is the build and the rest is the channel. A version
        // without three parts, or a preview without a build number, does not parse.
        Assert.Equal(("preview.oidc", 4), (V("1.0.0-preview.oidc.4").Channel, V("1.0.0-preview.oidc.4").Build));
        Assert.Null(BuildVersion.Parse("1.0"));
        Assert.Null(BuildVersion.Parse("1.0.0-preview"));
    }
}
