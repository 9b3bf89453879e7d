/*
 * Exercises the settings layer: Settings.Merge turns raw JSON into corrected settings,
 * ManagedOverlay lays managed keys over them, Store saves personal settings and chat history to a
 * directory, SecretStore keeps auth and licence data, and License decides whether a non-hosted
 * router may be used. Each test works in its own temporary directory, so files written by one test
 * are never seen by another.
 */
using System.Text.Json.Nodes;
using AlviDex;

namespace AlviDex.Tests;

public class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh directory, and
    /// Dispose deletes it recursively with everything written into it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("alvidex").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    static Dictionary<string, string> NoEnv => new();

    [Fact]
    public void MergeReadsKnownKeysAndTheOverlayGovernsOnlyValidOnes()
    {
        // Bad values are corrected rather than rejected. The policy "bogus" falls back to "local",
        // the shortcut is rewritten as "ctrl-shift-k", and a pause of 50 ms becomes 1200. The
        // unknown app key is dropped, while the empty apiPrefix stays empty.
        var s = Settings.Merge(JsonNode.Parse("""{"platformUrl":"http://127.0.0.1:5080","apiPrefix":"","policy":"bogus","shortcut":"CommandOrControl+Shift+K","theme":"dark","assist":{"pauseMs":50,"apps":{"editor":true,"unknown":true}}}""")!);
        Assert.Equal(("http://127.0.0.1:5080", "", "local", "ctrl-shift-k", "dark"), (s.PlatformUrl, s.ApiPrefix, s.Policy, s.Shortcut, s.Theme));
        Assert.Equal(1200, s.Assist.PauseMs);
        Assert.True(s.Assist.Apps["editor"]);
        Assert.False(s.Assist.Apps.ContainsKey("unknown"));

        // Only keys that were actually applied are reported, in input order. The invalid policy is
        // skipped, and "onboarded" is not applied, so Onboarded stays false. The input settings
        // still have LogActivity true afterwards, so the overlay does not change them.
        var (managed, applied) = Settings.ManagedOverlay(JsonNode.Parse("""{"tenant":"acme","policy":"nope","logActivity":false,"onboarded":true}""")!, s);
        Assert.Equal(["tenant", "logActivity"], applied);
        Assert.Equal(("acme", "local", false, false), (managed.Tenant, managed.Policy, managed.LogActivity, managed.Onboarded));
        Assert.True(s.LogActivity);
    }

    [Fact]
    public void AFreshInstallCountsAsTheHostedRouter()
    {
        Assert.True(Settings.Default.IsHostedRouter);
        Assert.Equal(Brand.HostedUrl, Settings.Default.PlatformUrl);
        Assert.False(Settings.Merge(JsonNode.Parse("""{"platformUrl":"http://127.0.0.1:5080"}""")!).IsHostedRouter);
    }

    [Fact]
    public void StoreSaveKeepsManagedKeysAndHistoryRoundTrips()
    {
        var managedPath = Path.Combine(_dir, "managed.json");
        File.WriteAllText(managedPath, """{"platformUrl":"https://router.corp.example","tenant":"acme"}""");
        var store = new Store(_dir, managedPath, NoEnv);

        // Current reports which keys came from the managed file, in file order.
        var (merged, keys) = store.Current();
        Assert.Equal("https://router.corp.example", merged.PlatformUrl);
        Assert.Equal(["platformUrl", "tenant"], keys);

        merged.Theme = "light";
        store.Save(merged);
        var personal = store.PersonalSettings();
        Assert.Equal(Brand.HostedUrl, personal.PlatformUrl);    // the managed value never lands in the personal file
        Assert.Equal("", personal.Tenant);
        Assert.Equal("light", personal.Theme);

        var thread = new LocalThread { Title = "Q", ConversationId = "c1", Messages = [new Message { Role = "assistant", Content = "A", Decision = new Decision { Target = "m1", Conversation = new ConversationInfo("c1", Remembered: [new Remembered("fact", "Rex")]) } }] };
        // Three threads saved with keep 2 leave two, starting with the first one passed. The
        // nested decision and remembered data survive the round trip.
        store.SaveHistory([thread, new LocalThread(), new LocalThread()], keep: 2);
        var history = store.History();
        Assert.Equal(2, history.Count);
        Assert.Equal(("Q", "c1", "A", "m1"), (history[0].Title, history[0].ConversationId, history[0].Messages[0].Content, history[0].Messages[0].Decision!.Target));
        Assert.Equal("Rex", history[0].Messages[0].Decision!.Conversation!.Remembered![0].Content);
    }

    [Fact]
    public void SecretStoreFileBackendRoundTripsAndDeletes()
    {
        var secrets = new SecretStore(_dir, new Dictionary<string, string> { ["SOLRODOR_WIN_NO_DPAPI"] = "1" });
        Assert.Equal("file", secrets.Backend);
        Assert.Null(secrets.ReadAuth());
        secrets.WriteAuth(new AuthState("key-1", "k1", new Workspace("w", "Acme", "pro"), new User("a@b.example", "A")));
        var read = secrets.ReadAuth()!;
        Assert.Equal(("key-1", "Acme", "a@b.example"), (read.ApiKey, read.Workspace!.Name, read.User!.Email));
        // A licence file that is not valid JSON reads as null instead of throwing.
        File.WriteAllText(Path.Combine(_dir, "on-prem-license.json"), "{not json");
        Assert.Null(secrets.ReadLicense());
        secrets.Delete(SecretStore.Item.Auth);
        Assert.Null(secrets.ReadAuth());
    }

    [Fact]
    public void TheLicenceGateAdmitsOnlyHostedLicensedOrManagedRouters()
    {
        var hosted = Settings.Default;
        var onPrem = Settings.Default with { PlatformUrl = "http://127.0.0.1:5080", ApiPrefix = "" };
        // Null means allowed. A non-hosted router without a licence gets OnPremRequired unless
        // "platformUrl" is one of the managed keys.
        Assert.Null(License.OnPremBlocked(hosted, null, []));
        Assert.Equal(License.OnPremRequired, License.OnPremBlocked(onPrem, null, []));
        Assert.Null(License.OnPremBlocked(onPrem, null, ["platformUrl"]));

        AuthState Signed(string plan) => new("key", workspace: new Workspace("w", "W", plan));
        // The plan "Pro", with a capital, still counts as a paid plan, while "free" or no auth
        // yields no licence.
        var licence = License.From(hosted, Signed("Pro"));
        Assert.NotNull(licence);
        Assert.Null(License.OnPremBlocked(onPrem, licence, []));
        Assert.Null(License.From(hosted, Signed("free")));
        Assert.Null(License.From(onPrem, Signed("pro")));   // granted only by the hosted platform
        Assert.Null(License.From(hosted, null));
    }
}
