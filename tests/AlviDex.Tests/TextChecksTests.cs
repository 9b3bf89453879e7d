/*
 * Checks the text analysers. Verdict and Verdicts count tokens, find secrets and personal data,
 * and redact them. Insights turns findings into advice that depends on the writing surface and
 * builds replacement edits. Writing finds grammar and style issues, merges them with other
 * findings and applies the result.
 */
using AlviDex;

namespace AlviDex.Tests;

public class TextChecksTests
{
    [Fact]
    public void VerdictNamesWhatWasFoundAndRedactionSwapsIt()
    {
        var text = "Mail jo@acme.example or call +44 20 7946 0958, key sk-proj-abcdefghijklmnopqrstuvwx";
        var verdict = new Verdict(text);
        Assert.True(verdict.Tokens > 0);
        Assert.True(verdict.HasSecret);
        // The API key is named first in the sentence even though it comes last in the text.
        Assert.Equal("Contains an API key, an e-mail address and a phone number", verdict.Sentence);

        var r = Verdicts.RedactPii(text);
        // Each match is replaced by a bracketed type label, and the three replacements match the
        // summed finding counts.
        Assert.Equal("Mail [email] or call [phone], key [secret]", r.Text);
        Assert.Equal(3, r.Findings.Sum(f => f.Count));
        Assert.Null(new Verdict("Nothing personal here").Sentence);
        // Two numbers that differ in one digit are separate matches, and the surrounding
        // parentheses and full stop are left in place.
        Assert.Equal("Call Sam ([phone]) today or on [phone].", Verdicts.RedactPii("Call Sam (+44 20 7946 0958) today or on +44 20 7946 0959.").Text);
    }

    [Fact]
    public void PiiPatternsCheckTheirDigitsAndNeverClaimTheSameTextTwice()
    {
        var found = Verdicts.FindPii("card 4111 1111 1111 1111, not 4111 1111 1111 1112; IBAN GB82 WEST 1234 5698 7654 32; host 10.0.0.256 or 192.168.1.20");
        // The card ending 1111 passes the digit check and the one ending 1112 fails it. The octet
        // 256 rules out the first address, and the IBAN digits are not claimed again as a card.
        // The IBAN is listed before the card although it appears later in the text.
        Assert.Equal([(PiiType.Iban, 1), (PiiType.Card, 1), (PiiType.Ip, 1)], found.Select(f => (f.Type, f.Count)));
        // Slicing from index 9 drops the leading "Contains ", so only the plural count phrase is
        // compared.
        Assert.Equal("2 e-mail addresses", new Verdict(0, Verdicts.FindPii("a@b.example c@d.example")).Sentence![9..]);
        Assert.Equal(0, Verdicts.EstimateTokens("   "));
    }

    [Fact]
    public void InsightsFollowTheSurface()
    {
        var mail = Insights.Analyze("Could you send the report to jo@acme.example?", WritingSurface.Mail);
        // The same kind of address gives only an intent insight on a mail surface, but a privacy
        // insight and a small-model cost hint on an AI prompt.
        Assert.Equal([Insight.InsightKind.Intent], mail.Select(i => i.Kind));   // contact data is fine to a peer

        var prompt = Insights.Analyze("Summarise this thread for jo@acme.example please", WritingSurface.AiPrompt);
        Assert.Equal([Insight.InsightKind.Privacy, Insight.InsightKind.Cost], prompt.Select(i => i.Kind));
        Assert.Contains("a small model will do", prompt[1].Title);

        // The all-capitals opening gives a tone insight, and the 972-character total gives a
        // length insight.
        var chat = Insights.Analyze("THIS IS NOT OK AT ALL " + new string('x', 950), WritingSurface.Chat);
        Assert.Equal([Insight.InsightKind.Tone, Insight.InsightKind.Length], chat.Select(i => i.Kind));
        Assert.Empty(Insights.Analyze("hi", WritingSurface.Chat));
    }

    [Fact]
    public void RedactionEditsTouchOnlyTheChosenTypes()
    {
        var text = "key sk-abcdefghijklmnopqrstuvwxyz and jo@acme.example";
        var edits = Insights.RedactionEdits(text, [PiiType.Secret]);
        Assert.Equal("key [secret] and jo@acme.example", Insights.Apply(text, edits));
        // An edit whose range reaches past the end of the two-character text is ignored, and the
        // text comes back unchanged.
        Assert.Equal("ab", Insights.Apply("ab", [new TextEdit(1, 9, "x", "y")]));   // out of range: skipped
    }

    [Fact]
    public void WritingCheckFindsGrammarAndStyleAndApplyFixesIt()
    {
        var text = "i think it is a  honest mistake. dont worry about teh the the report!!";
        var found = Writing.Check(text, new Writing.Options(false, false, 0));
        Assert.Equal(["capital", "a-an", "spacing", "capital", "apostrophe", "typo", "repeat", "punctuation"], found.Select(f => f.Rule));
        // Overlapping findings do not all land. "dont" gets only its apostrophe, "teh" is
        // corrected and one "the" is removed, and "!!" stays.
        Assert.Equal("I think it is an honest mistake. don't worry about the the report!!", Writing.Apply(text, Writing.Merge(found, [], [])));

        // The article rule goes by the next word's sound. "A apple" is flagged, the letter in
        // "Plan A" is not, and "an unimportant", "a unique" and "a.m." all pass.
        Assert.Equal(["a-an"], Writing.Check("A apple fell. Plan A is fine.", new Writing.Options(false, false, 0)).Select(f => f.Rule));
        Assert.Empty(Writing.Check("We start at 9 a.m. and eat an unimportant snack and a unique cake.", new Writing.Options(false, false, 0)));
        var quiet = Writing.Check(text, new Writing.Options(true, true, 0));
        Assert.DoesNotContain(quiet, f => f.Rule is "capital" or "capital-i" or "typo");

        // The third option is a word limit. With 5, the six-word sentence gets one style finding,
        // while 0 above produced none.
        var longOne = Writing.Check("One two three four five six.", new Writing.Options(false, false, 5));
        Assert.Equal(WritingFinding.FindingKind.Style, Assert.Single(longOne).Kind);
    }

    [Fact]
    public void MergeOrdersResolvesOverlapsAndDropsIgnoredWords()
    {
        WritingFinding F(string rule, int start, int end, string original, WritingFinding.FindingKind kind = WritingFinding.FindingKind.Spelling) =>
            WritingFinding.Make(rule, kind, start, end, original, "x", rule);
        var merged = Writing.Merge(
            [F("repeat", 10, 17, "teh teh", WritingFinding.FindingKind.Grammar), F("long", 0, 40, "…", WritingFinding.FindingKind.Style)],
            [F("dict", 10, 13, "teh"), F("dict", 2, 6, "Acme"), F("dict", 30, 34, "Zorp")],
            ["acme"]);
        // Merge sorts by start. It drops the dictionary finding overlapping the grammar repeat and
        // the ignored word, which matches case-insensitively. It keeps the style finding that
        // spans everything.
        Assert.Equal([("long", 0), ("repeat", 10), ("dict", 30)], merged.Select(f => (f.Rule, f.Start)));
    }

    [Fact]
    public void TechnicalTextIsRecognised()
    {
        // Code, stack traces, timestamped log lines and markup count as technical. Ordinary prose
        // with line breaks, typos or a letter layout does not.
        Assert.True(Writing.LooksTechnical("var x = 1;\nif (x > 0) {\n  run();\n}"));
        Assert.True(Writing.LooksTechnical("Traceback (most recent call last):\n  boom"));
        Assert.True(Writing.LooksTechnical("Unhandled exception.\n   at App.Main(String[] args)"));
        Assert.False(Writing.LooksTechnical("Let's meet tomorrow\nat noon in teh lobby."));
        Assert.True(Writing.LooksTechnical("2026-01-02 10:00:01 ERROR failed\n2026-01-02 10:00:02 INFO retry"));
        Assert.True(Writing.LooksTechnical("<p>Hello</p><b>there</b>"));
        Assert.False(Writing.LooksTechnical("Dear Jo,\nthanks for the notes; see you on Monday.\nBest, Sam"));
    }
}
