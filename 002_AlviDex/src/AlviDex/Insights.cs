using System.Text.RegularExpressions;

namespace AlviDex;

/// Situational transparency: the composer watches what is being written
/// and surfaces only what applies: sensitive data, no-longer-free cost,
/// shouting, a thread that wants the length trim, a question that might
/// want drafting. The menu keeps the full list; the composer shows this.
/// Pure and UI-free so the moments are testable, and honest: no verdict
/// is invented, nudges have no timer.
public static class Insights
{
    /// Thresholds as words: ~900 chars is long for a chat thread, past
    /// 2500 in the e-mail box is a letter. ShoutingShare is the share of
    /// ALL-CAPS words at which the tone reads as raised voice (≥3 of
    /// them, so acronym-pasting alone does not trip it).
    public const int LongChat = 900;
    /// <summary>
    /// Lengths are raw character counts, surrounding whitespace included. The word figure shown is
    /// Length / 5, so 1000 characters reads "About 200 words".
    /// </summary>
    public const int LongMail = 2500;
    public const int ShoutingWords = 3;
    /// <summary>
    /// For example, 3 capitalised words out of 10 qualifying words gives 0.30, which trips it. 3
    /// out of 11 does not.
    /// </summary>
    public const double ShoutingShare = 0.30;

    static readonly HashSet<PiiType> ContactKinds = [PiiType.Email, PiiType.Phone, PiiType.Ip];
    /// <summary>
    /// Anchored at the start with a word boundary, so "Whatever?" does not match but "Is it done?"
    /// does.
    /// </summary>
    static readonly Regex QuestionStart = new(
        @"^(what|how|why|when|where|which|who|could|can|would|should|is|are|do|does|did)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// No IgnoreCase here or on Small: Tier lowercases the text before matching.
    /// </summary>
    static readonly Regex Reasoning = new(
        @"\b(prove|derive|design|architect|analy[sz]e|step by step|trade-?offs?)\b",
        RegexOptions.Compiled);
    static readonly Regex Small = new(
        @"\b(translate|summari[sz]e|fix|rewrite|shorten|spell)\b",
        RegexOptions.Compiled);

    /// The nudges that apply right now, most useful first. No timers:
    /// they follow the text, text after text (the shell may debounce).
    public static List<Insight> Analyze(string text, WritingSurface surface)
    {
        // The trimmed copy gates the minimum length and feeds the question check, so a trailing
        // space after '?' still counts. Length checks and the PII scan use the raw text.
        string trimmed = text.Trim();
        var nudges = new List<Insight>();
        // Under six visible characters, including whitespace-only input, no nudge is returned, not
        // even the AI cost line.
        if (trimmed.Length < 6) return nudges;          // nothing to say yet

        // This scans the untrimmed text, so any positions refer to the text as the user holds it.
        var findings = Verdicts.FindPii(text);

        // 1. Secrets: always, a key pasted anywhere leaks, never 'fine'.
        PiiFinding? secret = findings.FirstOrDefault(f => f.Type == PiiType.Secret);
        // Only the first Secret finding is read; its Count picks singular or plural wording.
        if (secret is not null)
            nudges.Add(new Insight(
                Insight.InsightKind.Secret,
                secret.Count == 1 ? "An API key is in this text" : $"{secret.Count} API keys are in this text",
                "A key pasted here is a key leaked. Redact it before this goes anywhere.",
                new Insight.InsightAction.Redact([PiiType.Secret])));

        // 2. Personal data: worse for an AI in the cloud than for a peer.
        var personal = findings.Where(f => f.Type != PiiType.Secret
            && (surface == WritingSurface.AiPrompt || !ContactKinds.Contains(f.Type))).ToList();
        // Off the AI prompt, e-mail, phone and IP findings were filtered out above, so a message
        // holding only an address raises nothing here.
        if (personal.Count > 0)
        {
            // The Verdict is built only for its Sentence; when that is null, the generic title
            // stands.
            var verdict = new Verdict(0, personal);
            string why = surface == WritingSurface.AiPrompt
                ? "Redact before it reaches the model; placeholders keep the answer usable and are restored on the way back."
                : "Sure this should travel in plain text? Redact swaps it for a placeholder.";
            // The action lists one type per finding, so a type can appear more than once.
            nudges.Add(new Insight(
                Insight.InsightKind.Privacy,
                verdict.Sentence ?? "Contains personal data",
                why,
                new Insight.InsightAction.Redact([.. personal.Select(f => f.Type)])));
        }

        // 3. Tone: ALL-CAPS words or an exclamation run read as shouting.
        string? shouting = ShoutingTitle(text);
        if (shouting is not null)
            nudges.Add(new Insight(
                Insight.InsightKind.Tone, shouting,
                "Readers hear capitals and stacked exclamation marks as raised voice.",
                new Insight.InsightAction.Ask("Rewrite this calmly and politely, keep the meaning and every point:")));

        // 4. Length: a chat thread is not a letter, in either direction.
        if (surface == WritingSurface.Chat && text.Length > LongChat)
            nudges.Add(new Insight(
                Insight.InsightKind.Length, "Long for a chat message",
                $"About {text.Length / 5} words. A shorter version lands better in a thread.",
                new Insight.InsightAction.Ask("Make this half as long, keep every point and the tone:")));
        else if (surface == WritingSurface.Mail && text.Length > LongMail)
            nudges.Add(new Insight(
                Insight.InsightKind.Length, "A long e-mail",
                $"About {text.Length / 5} words. Consider a summary line at the top.",
                new Insight.InsightAction.Ask("Add a two-line summary at the top and tighten the rest, keep the meaning:")));

        // 5. On an AI prompt, the token estimate with the tier verdict;
        //    on chat and mail, a question gets the draft-an-answer nudge.
        if (surface == WritingSurface.AiPrompt)
        {
            // On an AI prompt the cost nudge is always added, and the question nudge is never
            // offered.
            int n = Verdicts.EstimateTokens(text);
            nudges.Add(new Insight(
                Insight.InsightKind.Cost, $"~{n} tokens · {Tier(text, n)}",
                "Let FendaRex pick the model: it says which one answered, what it cost and how long it took.",
                new Insight.InsightAction.Route()));
        }
        else if (surface is WritingSurface.Chat or WritingSurface.Mail
                 && LooksLikeQuestionToAnswer(trimmed))
            nudges.Add(new Insight(
                Insight.InsightKind.Intent, "Looks like a question",
                "Draft an answer with the router and put it here.",
                new Insight.InsightAction.Ask("Draft a short, clear answer to this:")));

        // List order is check order: secret, privacy, tone, length, then cost or question.
        return nudges;
    }

    /// Rewrites the text applying the requested edits, right to left so
    /// that earlier positions stay valid; edits outside the text are
    /// skipped instead of throwing.
    public static string Apply(string text, IEnumerable<TextEdit> edits)
    {
        var result = new System.Text.StringBuilder(text);
        foreach (var e in edits.OrderByDescending(e => e.Start))
        {
            // Only End is checked against the original length. Right-to-left order keeps earlier
            // positions in the original text valid.
            if (e.End > text.Length) continue;
            result.Remove(e.Start, e.End - e.Start).Insert(e.Start, e.Replacement);
        }
        return result.ToString();
    }

    /// The edits that swap every match of these types for its placeholder,
    /// the same placeholders Verdicts.RedactPii writes.
    public static List<TextEdit> RedactionEdits(string text, List<PiiType> types) =>
        Verdicts.Edits(text, Verdicts.FindPii(text).Where(f => types.Contains(f.Type)));

    /// The ALL-CAPS share counts WORDS, not letters: a sentence that
    /// happens to contain one acronym never reads as shouting.
    internal static string? ShoutingTitle(string text)
    {
        // A null separator splits on any whitespace.
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 3 && w.Any(char.IsLetter)).ToList();
        // Equal to its upper form but not its lower form means at least one capital and no
        // lowercase, so "ABC123" counts.
        int caps = words.Count(w => w == w.ToUpperInvariant() && w != w.ToLowerInvariant());
        if (caps >= ShoutingWords && (double)caps / Math.Max(words.Count, 1) >= ShoutingShare)
            return "Reads as shouting";
        // A "!!" anywhere, or three single marks spread through the text.
        if (text.Contains("!!", StringComparison.Ordinal) || text.Count(c => c == '!') >= 3)
            return "Many exclamation marks";
        return null;
    }

    /// A short text that starts with a question word and ends with a
    /// question mark: the only thing promised is a draft, so the
    /// conditions are small ones.
    internal static bool LooksLikeQuestionToAnswer(string text) =>
        text.EndsWith('?') && text.Length < 400 && QuestionStart.IsMatch(text);

    /// The size of model the prompt calls for, in words the person reads.
    internal static string Tier(string text, int tokens)
    {
        string lower = text.ToLowerInvariant();
        if (text.Contains("```", StringComparison.Ordinal) || Reasoning.IsMatch(lower) || tokens > 1500)
            return "a reasoning model";                 // reasoning-heavy
        // Both conditions are needed: a short prompt without a small-job verb still gets a
        // mid-tier model.
        return tokens < 200 && Small.IsMatch(lower) ? "a small model will do"   // small jobs
             : "a mid-tier model";
    }
}
