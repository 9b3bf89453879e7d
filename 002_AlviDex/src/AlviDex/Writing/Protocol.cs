using System.Diagnostics.CodeAnalysis;

namespace AlviDex;

/// <summary>
/// A proofing issue: a range over the document plus its replacement options.
/// </summary>
public sealed record WritingFinding {
    /// <summary>
    /// What the issue concerns.
    /// </summary>
    public enum FindingKind { Spelling, Grammar, Style }

    /// <summary>
    /// A stable identifier — <c>Rule:Start:End</c>.
    /// </summary>
    public string Id {
        // Id is rebuilt on every read, and Start and End have setters, so moving a finding's range
        // also changes its Id. Anything keyed by an earlier Id will no longer match it. For
        // example, Rule "spell" with Start 4 and End 9 gives "spell:4:9". Two findings from one
        // rule over the same range always share an Id.
        get => $"{Rule}:{Start}:{End}";
    }
    /// <summary>The detector that raised it.</summary>
    public required string Rule { get; init; }
    /// <summary>What kind of issue this is.</summary>
    public required FindingKind Kind { get; init; }
    /// <summary>First UTF-16 code unit of the range to replace.</summary>
    public required int Start { get; set; }
    /// <summary>One past the last UTF-16 code unit of the range.</summary>
    public required int End { get; set; }
    /// <summary>What's there now.</summary>
    public required string Original { get; init; }
    /// <summary>What substituting makes the text, or <c>null</c> when there is no single answer.</summary>
    public string Replacement { get; set; }
    /// <summary>Every acceptable rendering. Empty for flagged, non-replaceable findings.</summary>
    public IReadOnlyList<string> Choices { get; init; } = Array.Empty<string>();
    /// <summary>The issue, one line.</summary>
    public required string Message { get; init; }
    /// <summary>The length of the range.</summary>
    public int Length { get => End - Start; }
    /// <summary>Builds a finding with the given required fields, defaulting <c>Choices</c> to its one replacement if there is one.</summary>
    public static WritingFinding Make(string rule, FindingKind kind, int start, int end, string original, string replacement, string message, IReadOnlyList<string> choices = null) => new() { Rule = rule, Kind = kind, Start = start, End = end, Original = original, Replacement = replacement, Message = message, Choices = choices is { Count: > 0 } ? choices : (replacement is null ? Array.Empty<string>() : [replacement]) };
}
