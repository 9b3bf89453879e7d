using System.Text.RegularExpressions;

namespace AlviDex;

/// Where a draft is being written; the insights differ per surface.
public enum WritingSurface { Generic, Chat, Mail, Document, Code, AiPrompt }

/// The kinds of sensitive data a draft can carry.
public enum PiiType { Email, Phone, Ip, Secret, Card, Iban }

/// One kind of sensitive data found in a text, with where each match lies.
public sealed record PiiFinding(PiiType Type, IReadOnlyList<(int Start, int End)> Spans)
{
    public int Count => Spans.Count;
}

/// A text with its sensitive data swapped for placeholders, and what was swapped.
public sealed record Redaction(string Text, List<PiiFinding> Findings);

/// What a draft costs and carries, checked here before anything is sent.
public sealed record Verdict(int Tokens, List<PiiFinding> Findings)
{
    public Verdict(string text) : this(Verdicts.EstimateTokens(text), Verdicts.FindPii(text)) { }

    public bool HasSecret => Findings.Any(f => f.Type == PiiType.Secret);

    /// A plain sentence naming what was found, or null when nothing was.
    public string? Sentence
    {
        get
        {
            var parts = Findings.Where(f => f.Count > 0).Select(f => Verdicts.Describe(f.Type, f.Count)).ToList();
            if (parts.Count == 0) return null;
            var list = parts.Count == 1 ? parts[0] : string.Join(", ", parts[..^1]) + " and " + parts[^1];
            return "Contains " + list;
        }
    }
}

/// The PII and token checks. Patterns run in order and a later kind never claims
/// text an earlier one matched, so a card number is not also a phone number.
public static class Verdicts
{
    static readonly (PiiType Type, Regex Pattern, Func<string, bool>? Valid)[] Patterns =
    [
        (PiiType.Secret, new(@"\b(?:sk-(?:proj-|ant-)?[A-Za-z0-9_\-]{20,}|AKIA[0-9A-Z]{16}|gh[pousr]_[A-Za-z0-9]{30,}|xox[abprs]-[A-Za-z0-9\-]{10,}|AIza[0-9A-Za-z_\-]{35}|solrodor_[A-Za-z0-9_:\-]{16,})|-----BEGIN [A-Z ]*PRIVATE KEY-----", RegexOptions.Compiled), null),
        (PiiType.Email, new(@"\b[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}\b", RegexOptions.Compiled), null),
        (PiiType.Iban, new(@"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]{4}){2,7}(?: ?[A-Z0-9]{1,4})?\b", RegexOptions.Compiled), ValidIban),
        (PiiType.Card, new(@"\b\d(?:[ \-]?\d){12,18}\b", RegexOptions.Compiled), Luhn),
        (PiiType.Ip, new(@"\b(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)\b", RegexOptions.Compiled), null),
        (PiiType.Phone, new(@"(?<![\w.])\+?(?:\(\d{1,4}\)|\d{1,4})(?:[ .\-]?(?:\(\d{2,4}\)|\d{2,4})){2,5}(?!\w|\.\d)", RegexOptions.Compiled), s => s.Count(char.IsDigit) is >= 9 and <= 15),
    ];

    static readonly Dictionary<PiiType, (string One, string Many, string Placeholder)> Names = new()
    {
        [PiiType.Email] = ("an e-mail address", "e-mail addresses", "[email]"),
        [PiiType.Phone] = ("a phone number", "phone numbers", "[phone]"),
        [PiiType.Ip] = ("an IP address", "IP addresses", "[ip]"),
        [PiiType.Secret] = ("an API key", "API keys", "[secret]"),
        [PiiType.Card] = ("a card number", "card numbers", "[card]"),
        [PiiType.Iban] = ("an IBAN", "IBANs", "[iban]"),
    };

    internal static string Describe(PiiType type, int count) =>
        count == 1 ? Names[type].One : $"{count} {Names[type].Many}";

    public static List<PiiFinding> FindPii(string text)
    {
        var taken = new List<(int Start, int End)>();
        var findings = new List<PiiFinding>();
        foreach (var (type, pattern, valid) in Patterns)
        {
            var spans = new List<(int Start, int End)>();
            foreach (Match m in pattern.Matches(text))
            {
                var span = (m.Index, m.Index + m.Length);
                if (taken.Any(t => t.Start < span.Item2 && span.Index < t.End)) continue;
                if (valid is not null && !valid(m.Value)) continue;
                spans.Add(span);
            }
            taken.AddRange(spans);
            if (spans.Count > 0) findings.Add(new PiiFinding(type, spans));
        }
        return findings;
    }

    /// About four characters a token, the rule of thumb for English text.
    public static int EstimateTokens(string text) =>
        string.IsNullOrWhiteSpace(text) ? 0 : (text.Trim().Length + 3) / 4;

    public static Redaction RedactPii(string text)
    {
        var findings = FindPii(text);
        return new Redaction(Insights.Apply(text, Edits(text, findings)), findings);
    }

    /// One edit per match, each swapping the match for its kind's placeholder.
    internal static List<TextEdit> Edits(string text, IEnumerable<PiiFinding> findings) =>
        [.. findings.SelectMany(f => f.Spans.Select(s =>
            new TextEdit(s.Start, s.End, text[s.Start..s.End], Names[f.Type].Placeholder))).OrderBy(e => e.Start)];

    static bool Luhn(string value)
    {
        var digits = value.Where(char.IsDigit).Select(c => c - '0').Reverse().ToList();
        var sum = digits.Select((d, i) => i % 2 == 1 ? (d * 2 > 9 ? d * 2 - 9 : d * 2) : d).Sum();
        return sum % 10 == 0;
    }

    static bool ValidIban(string value)
    {
        var iban = value.Replace(" ", "");
        var rearranged = iban[4..] + iban[..4];
        var remainder = 0;
        foreach (var c in rearranged)
        {
            var n = char.IsDigit(c) ? c - '0' : c - 'A' + 10;
            remainder = (n > 9 ? remainder * 100 + n : remainder * 10 + n) % 97;
        }
        return remainder == 1;
    }
}
