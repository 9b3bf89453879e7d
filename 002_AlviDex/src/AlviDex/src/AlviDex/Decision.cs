using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlviDex;

public sealed record Remembered( string Kind, string Content );

/// Result of one /v1/brain call. Most fields are optional so a
/// fallback response still round-trips through the UI.
public sealed record Decision
{
    public string RequestId { get; init; } = string.Empty;
    public string? TraceId { get; init; }
    public string Target { get; init; } = string.Empty;
    public double Confidence { get; init; }
    public double? CostUsd { get; init; }
    public double? LatencyMs { get; init; }
    public bool Fallback { get; init; }
    public string? Provider { get; init; }
    public int? TokensSaved { get; init; }
    public ConversationInfo? Conversation { get; init; }

    public string Summary => this.Provider is null
        ? this.Target
        : $"{this.Target} via {this.Provider}";
}

public sealed record ConversationInfo(
    string Id,
    bool New,
    bool TopicShift,
    bool Resumed,
    double? IdleS,
    int? Turns,
    IReadOnlyList<Remembered> Remembered,
    IReadOnlyList<string> Forgot,
    int MemoriesUsed,
    bool Memory
);
