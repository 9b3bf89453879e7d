namespace AlviDex;

/// A region of the foreground draft's text, half-open: the suggestion's `Replacement`
/// replaces `text[Start..<End]` when the author applies it. Original text rides along
/// so a suggestion computed in the background can be re-applied against the live draft.
public sealed record TextEdit(int Start, int End, string Original, string Replacement);

/// Insight cards over the styling context: small, calm suggestions about
/// pasted secrets, PII, tone of voice, length, intent and cost.
public sealed record Insight(
    Insight.InsightKind Kind,
    string Title,
    string Detail,
    Insight.InsightAction Action)
{
    public enum InsightKind { Secret, Privacy, Tone, Length, Intent, Cost, SecretReturned, DisabledUse, Readability, Route, Injection, Swap, Pipeline }

    /// What applying a card does (the sheet renders the label; Ask inserts the
    /// canned prompt into the composer).
    public abstract record InsightAction
    {
        public sealed record Redact(IReadOnlyList<PiiType> Types) : InsightAction;

        public sealed record Ask(string Prompt) : InsightAction;

        public sealed record Route : InsightAction;

        public sealed record None : InsightAction;
    }

    /// Stable identity for dismissed-card tracking.
    public string Id => Kind.ToString().ToLowerInvariant() + ":" + Title;

    public string ActionLabel => Action switch
    {
        InsightAction.Redact => "Redact",
        InsightAction.Ask => "Ask",
        InsightAction.Route => "Route it",
        _ => "",
    };
}
