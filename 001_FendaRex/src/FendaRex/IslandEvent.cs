using AlviDex;
namespace FendaRex;
/// The things the window narrates, and for how long each stays. Linger decides
/// whether the row passes of its own accord or stays.
internal abstract record IslandEvent
{
public sealed record Routing(string Question) : IslandEvent;
public sealed record Answering(string Target) : IslandEvent;
public sealed record Answered(Decision Decision, string Preview) : IslandEvent;
public sealed record Failed(PlatformError Error) : IslandEvent;
public sealed record Assistant(string Headline, int Count, string App) : IslandEvent;
public sealed record Fixed(int Count, bool Auto, string App, EditOutcome Outcome) : IslandEvent;
public sealed record Redacted(int Count, string App, EditOutcome Outcome) : IslandEvent;
public sealed record SignedIn(string Label) : IslandEvent;
/// <summary>
/// Like Routing and Answering, this has a null Linger, so its row never passes of its own accord.
/// </summary>
public sealed record DeviceCode(string Code) : IslandEvent;
public sealed record Notice(string Text, string Icon) : IslandEvent;
public sealed record Update(string Version) : IslandEvent;
/// How long the row lingers on its own; null means it does not pass of its own accord.
public TimeSpan? Linger => this switch
{
Routing or Answering or DeviceCode => null,
Answered or Update => TimeSpan.FromSeconds(8),
Failed or Assistant => TimeSpan.FromSeconds(6),
_ => TimeSpan.FromSeconds(4)
};
/// <summary>
/// The row's text. For example, Fixed(3, true, "Mail", …) reads "3 fixed automatically · Mail", and
/// with Auto false it reads "3 fixed · Mail".
/// </summary>
public string Line => this switch
{
Routing => "Routing…",
Answering a => $"Answering with {a.Target}",
Answered a => a.Decision.Summary,
Failed f => f.Error.Message,
Assistant a => a.Headline + " · " + a.App,
Fixed f => $"{f.Count} fixed{(f.Auto ? " automatically" : "")} · {f.App}",
Redacted r => $"{r.Count} redacted · {r.App}",
SignedIn s => $"Signed in to {s.Label}",
DeviceCode d => $"Approve code {d.Code}",
Notice n => n.Text,
Update u => $"Version {u.Version} is available",
_ => ""
};
/// <summary>
/// Notice brings its own icon string; every other case maps to a fixed glyph, and Answered and
/// Fixed share the same one.
/// </summary>
public string Glyph => this switch
{
Routing => "\uE9F5",
Answering => "\uE8BD",
Answered => "\uE73E",
Failed => "\uE783",
Assistant => "\uE70F",
Fixed => "\uE73E",
Redacted => "\uE72E",
SignedIn => "\uE77B",
DeviceCode => "\uE8D7",
Notice n => n.Icon,
Update => "\uE896",
_ => "\uE946"
};
}
