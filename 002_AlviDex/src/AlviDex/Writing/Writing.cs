using System.Text.RegularExpressions;

namespace AlviDex;

/// <summary>
/// The writing engine behind the assistant. Grammar: capitals, a/an, apostrophes,
/// repeated words and spacing, each with its replacement. Style: overlong sentences and
/// repeated punctuation, as advice with no replacement. Spelling is the dictionary's
/// (the system speller); the engine adds only a short list of common typos.
/// </summary>
public static class Writing
{
    /// <param name="IgnoreCapitals">Skip the sentence-start and lone "i" capital checks.</param>
    /// <param name="IgnoreTypos">Skip the common-typo list (spelling is off).</param>
    /// <param name="LongSentenceWords">Words past which a sentence is flagged as overlong; 0 is off.</param>
    public sealed record Options(bool IgnoreCapitals, bool IgnoreTypos, int LongSentenceWords);

    static readonly Regex Fence = new(@"```|^\s*(at \S+\.\S+\(|File "".*"", line )|Traceback \(most recent call last\)|^\s*<\w+[^>]*>.*</\w+>\s*$",
        RegexOptions.Compiled | RegexOptions.Multiline);
    static readonly Regex CodeLine = new(@"^\s*(?:(?:import|using|def|class|function|var|let|const|return|public|private|#include|if \(|for \()\b.*|.*[;{}]\s*$|.*=>.*)$",
        RegexOptions.Compiled);
    static readonly Regex LogLine = new(@"^\s*(?:\[?\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}|\[?(?:INFO|WARN|WARNING|ERROR|DEBUG|TRACE)\]?\b)",
        RegexOptions.Compiled);
    static readonly Regex Tag = new(@"</?[A-Za-z][\w\-]*(?:\s[^<>]*)?/?>", RegexOptions.Compiled);

    static readonly Regex SentenceStart = new(@"(?:^|(?<!\b[A-Za-z]\.[A-Za-z])[.!?]\s+)([a-z])", RegexOptions.Compiled);
    static readonly Regex LoneI = new(@"\bi\b(?!\.)", RegexOptions.Compiled);
    static readonly Regex Article = new(@"\b([Aa]n?)\s+([A-Za-z]+)", RegexOptions.Compiled);
    static readonly Regex Repeat = new(@"\b(\w+)(\s+)\1\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    static readonly Regex Spaces = new(@"(?<=\S) {2,}(?=\S)", RegexOptions.Compiled);
    static readonly Regex SpaceBeforePunct = new(@"(?<=\w)[ \t]+(?=[,.;:!?](?:\s|$))", RegexOptions.Compiled);
    static readonly Regex Word = new(@"\b[A-Za-z']+\b", RegexOptions.Compiled);
    static readonly Regex PunctRun = new(@"([!?,;])\1+|[!?]{3,}", RegexOptions.Compiled);
    static readonly Regex Sentence = new(@"[^.!?\n]+[.!?]*", RegexOptions.Compiled);

    static readonly Dictionary<string, string> Contractions = new()
    {
        ["dont"] = "don't", ["cant"] = "can't", ["wont"] = "won't", ["isnt"] = "isn't", ["doesnt"] = "doesn't",
        ["didnt"] = "didn't", ["wasnt"] = "wasn't", ["arent"] = "aren't", ["couldnt"] = "couldn't",
        ["shouldnt"] = "shouldn't", ["wouldnt"] = "wouldn't", ["havent"] = "haven't", ["im"] = "I'm",
        ["ive"] = "I've", ["youre"] = "you're", ["theyre"] = "they're", ["thats"] = "that's",
    };

    static readonly Dictionary<string, string> Typos = new()
    {
        ["teh"] = "the", ["recieve"] = "receive", ["seperate"] = "separate", ["definately"] = "definitely",
        ["occured"] = "occurred", ["untill"] = "until", ["wich"] = "which", ["becuase"] = "because",
        ["adress"] = "address", ["tommorow"] = "tomorrow", ["accomodate"] = "accommodate", ["thier"] = "their",
    };

    // Words whose first letter misleads: "an hour", "a user".
    static readonly string[] SilentH = ["hour", "honest", "honour", "honor", "heir"];
    static readonly string[] ConsonantSound = ["uniq", "unit", "union", "unif", "univ", "unicorn", "unison", "use", "usu", "one", "once", "eu", "ure"];

    /// <summary>Code, logs, stack traces or markup: text the prose checks would only make noise on.</summary>
    public static bool LooksTechnical(string text)
    {
        if (Fence.IsMatch(text) || Tag.Matches(text).Count >= 2) return true;
        var lines = text.Split('\n').Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count == 0) return false;
        var technical = lines.Count(l => CodeLine.IsMatch(l) || LogLine.IsMatch(l));
        return technical >= 2 && technical * 10 >= lines.Count * 4;
    }

    public static List<WritingFinding> Check(string text, Options options)
    {
        var found = new List<WritingFinding>();
        void Add(string rule, WritingFinding.FindingKind kind, int start, int end, string? replacement, string message)
        {
            if (!found.Any(f => f.Start == start && f.End == end)) found.Add(WritingFinding.Make(rule, kind, start, end, text[start..end], replacement!, message));
        }
        var grammar = WritingFinding.FindingKind.Grammar;

        if (!options.IgnoreCapitals)
        {
            foreach (Match m in SentenceStart.Matches(text))
            {
                var g = m.Groups[1];
                Add("capital", grammar, g.Index, g.Index + 1, g.Value.ToUpperInvariant(), "A sentence starts with a capital letter.");
            }
            foreach (Match m in LoneI.Matches(text))
                Add("capital-i", grammar, m.Index, m.Index + 1, "I", "\"I\" is always a capital.");
        }
        foreach (Match m in Article.Matches(text))
        {
            var article = m.Groups[1].Value;
            var before = text[..m.Index].TrimEnd();
            if (article == "A" && before.Length > 0 && !".!?".Contains(before[^1])) continue;   // "plan A is": a name, not an article
            var next = m.Groups[2].Value.ToLowerInvariant();
            var vowelSound = ("aeiou".Contains(next[0]) && !ConsonantSound.Any(next.StartsWith)) || SilentH.Any(next.StartsWith);
            var wanted = vowelSound ? "an" : "a";
            if (article.Equals(wanted, StringComparison.OrdinalIgnoreCase)) continue;
            var replacement = char.IsUpper(article[0]) ? char.ToUpperInvariant(wanted[0]) + wanted[1..] : wanted;
            Add("a-an", grammar, m.Groups[1].Index, m.Groups[1].Index + article.Length, replacement,
                $"Use \"{wanted}\" before \"{m.Groups[2].Value}\".");
        }
        foreach (Match m in Word.Matches(text))
        {
            var lower = m.Value.ToLowerInvariant();
            if (Contractions.TryGetValue(lower, out var fixedWord))
                Add("apostrophe", grammar, m.Index, m.Index + m.Length, MatchCase(m.Value, fixedWord), $"\"{fixedWord}\" takes an apostrophe.");
            else if (!options.IgnoreTypos && Typos.TryGetValue(lower, out var typo))
                Add("typo", WritingFinding.FindingKind.Spelling, m.Index, m.Index + m.Length, MatchCase(m.Value, typo), $"Did you mean \"{typo}\"?");
        }
        foreach (Match m in Repeat.Matches(text))
            Add("repeat", grammar, m.Index, m.Index + m.Length, m.Groups[1].Value, $"\"{m.Groups[1].Value}\" is written twice.");
        foreach (Match m in Spaces.Matches(text))
            Add("spacing", grammar, m.Index, m.Index + m.Length, " ", "One space is enough.");
        foreach (Match m in SpaceBeforePunct.Matches(text))
            Add("spacing", grammar, m.Index, m.Index + m.Length, "", "No space before punctuation.");

        foreach (Match m in PunctRun.Matches(text))
            Add("punctuation", WritingFinding.FindingKind.Style, m.Index, m.Index + m.Length, null, "One punctuation mark says it calmer.");
        if (options.LongSentenceWords > 0)
            foreach (Match m in Sentence.Matches(text))
            {
                var words = Word.Matches(m.Value).Count;
                if (words <= options.LongSentenceWords) continue;
                var start = m.Index + (m.Value.Length - m.Value.TrimStart().Length);
                Add("long-sentence", WritingFinding.FindingKind.Style, start, m.Index + m.Value.TrimEnd().Length, null,
                    $"This sentence runs to {words} words; consider splitting it.");
            }
        return [.. found.OrderBy(f => f.Start)];
    }

    static string MatchCase(string original, string replacement) =>
        char.IsUpper(original[0]) ? char.ToUpperInvariant(replacement[0]) + replacement[1..] : replacement;

    /// <summary>The engine's and the dictionary's findings as one list in text order. Where two overlap,
    /// the one that starts first wins (the longer at the same start, the dictionary's on a tie); style advice,
    /// which spans a whole sentence, overlaps the rest freely. Findings on an ignored word are dropped.</summary>
    public static List<WritingFinding> Merge(IEnumerable<WritingFinding> engine, IEnumerable<WritingFinding> dictionary, IEnumerable<string> ignored)
    {
        var skip = ignored.Select(w => w.ToLowerInvariant()).ToHashSet();
        var kept = new List<WritingFinding>();
        var ordered = dictionary.Select(f => (f, Rank: 0)).Concat(engine.Select(f => (f, Rank: 1)))
            .OrderBy(x => x.f.Start).ThenByDescending(x => x.f.Length).ThenBy(x => x.Rank).Select(x => x.f);
        foreach (var f in ordered)
        {
            if (skip.Contains(f.Original.ToLowerInvariant())) continue;
            bool Advice(WritingFinding x) => x.Kind == WritingFinding.FindingKind.Style;
            if (!Advice(f) && kept.Any(k => !Advice(k) && f.Start < k.End && k.Start < f.End)) continue;
            kept.Add(f);
        }
        return kept;
    }

    /// <summary>The text with the picks' replacements, right to left so earlier positions stay valid.</summary>
    public static string Apply(string text, IEnumerable<WritingFinding> picks) =>
        Insights.Apply(text, picks.Where(p => p.Replacement != null)
            .Select(p => new TextEdit(p.Start, p.End, p.Original, p.Replacement)));
}
