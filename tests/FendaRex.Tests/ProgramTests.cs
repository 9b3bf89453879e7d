/*
 * Checks how a foreground process name becomes an app kind, a display name, quick actions and a
 * writing surface. It also checks how island events phrase their line and how long they linger.
 * App builds a FrontApp from only a process name and its classification.
 */
using AlviDex;

namespace FendaRex.Tests;

public class ProgramTests
{
    static FrontApp App(string process) => new(AppKinds.FriendlyName(process), process, 1, 1, "", AppKinds.Classify(process));

    [Fact]
    public void AppsAreClassifiedAndNamed()
    {
        Assert.Equal([AppKind.Terminal, AppKind.Ai, AppKind.Browser, AppKind.Editor, AppKind.Mail, AppKind.Chat, AppKind.Office, AppKind.Notes, AppKind.Other],
            new[] { "WindowsTerminal", "claude", "msedge", "jetbrains-gateway", "OUTLOOK", "slack", "libreoffice-writer", "notepad", "paint" }.Select(AppKinds.Classify));
        // A name with no friendly form, such as "paint", comes back unchanged.
        Assert.Equal(("Word", "paint", "terminal", "ai"), (AppKinds.FriendlyName("WINWORD"), AppKinds.FriendlyName("paint"), AppKind.Terminal.Key(), AppKind.Ai.Key()));
        // Every kind except Terminal and None needs a default assistant setting, so adding a kind
        // without one fails here.
        Assert.All(Enum.GetValues<AppKind>().Where(k => k is not (AppKind.Terminal or AppKind.None)),
            k => Assert.True(AssistSettings.DefaultApps().ContainsKey(k.Key())));   // every kind the assistant checks has a setting
    }

    [Fact]
    public void QuickActionsFollowTheKind()
    {
        Assert.Equal("Reply", App("outlook").QuickActions[0].Title);
        Assert.Equal("Answer", App("slack").QuickActions[0].Title);
        // Editors and shells share the same code prompt.
        Assert.Equal("Explain this code:", App("code").QuickActions[0].Prompt);
        Assert.Equal("Explain this code:", App("pwsh").QuickActions[0].Prompt);
        Assert.Equal("Tighten", App("chatgpt").QuickActions[0].Title);
        Assert.Equal("Improve", App("winword").QuickActions[0].Title);
        // For an unrecognised app the third quick action is Translate.
        Assert.Equal("Translate", App("paint").QuickActions[2].Title);
    }

    [Fact]
    public void TheFrontAppsSurfaceDrivesTheMailAndPromptRules()
    {
        var letter = "Dear team, " + new string('a', 2600);
        Assert.Contains(Insights.Analyze(letter, App("outlook").Surface), i => i.Title == "A long e-mail");
        Assert.Contains(Insights.Analyze("Summarise the notes please", App("claude").Surface), i => i.Kind == Insight.InsightKind.Cost);
        Assert.Equal([WritingSurface.Document, WritingSurface.Code, WritingSurface.Generic], new[] { "notion", "vim", "paint" }.Select(p => App(p).Surface));
    }

    [Fact]
    public void IslandEventsSayTheirLineAndLingerByKind()
    {
        var decision = new Decision { Target = "fast-1", Confidence = 0.9, CostUsd = 0.002, LatencyMs = 1500 };
        var center = new IslandCenter();
        IslandEvent? seen = null;
        center.Changed += e => seen = e;
        center.Post(new IslandEvent.Answered(decision, "Hi"));
        // Confidence 0.9 shows as 90%, the cost with four decimals, and 1500 ms as 1.5 s. An
        // answer lingers for 8 seconds.
        Assert.Equal(("fast-1 · 90% · $0.0020 · 1.5 s", TimeSpan.FromSeconds(8)), (seen!.Line, seen.Linger));
        // Clear raises Changed with null and empties Current.
        center.Clear();
        Assert.Null(seen);
        Assert.Null(center.Current);

        // Routing and device-code events have no linger, while failures stay 6 seconds and
        // sign-ins 4.
        Assert.Null(new IslandEvent.Routing("q").Linger);
        Assert.Null(new IslandEvent.DeviceCode("AB-12").Linger);
        Assert.Equal(TimeSpan.FromSeconds(6), new IslandEvent.Failed(new PlatformError(PlatformError.ErrorCode.Network, "Down")).Linger);
        Assert.Equal(TimeSpan.FromSeconds(4), new IslandEvent.SignedIn("Acme").Linger);
        Assert.Equal("2 fixed automatically · Word", new IslandEvent.Fixed(2, true, "Word", EditOutcome.Written).Line);
        Assert.Equal("Approve code AB-12", new IslandEvent.DeviceCode("AB-12").Line);
        Assert.Equal("\uE72E", new IslandEvent.Notice("x", "\uE72E").Glyph);
    }
}
