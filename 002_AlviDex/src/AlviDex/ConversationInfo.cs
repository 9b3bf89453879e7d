using System.Text.Json.Nodes;

namespace AlviDex;

/// <summary>
/// What the router carried across this turn — from the call's
/// <c>conversation</c> block.
/// </summary>
/// <param name="Id">conversation id.</param>
/// <param name="New">this call opened (or re-opened) the conversation.</param>
/// <param name="TopicShift">
/// the topic cooled — fresh thread, or a different thread than before.
/// </param>
/// <param name="Resumed">topic shift, but an earlier thread was woken.</param>
/// <param name="IdleS">seconds the conversation idled before this turn.</param>
/// <param name="Turns">exchanges so far within this conversation.</param>
/// <param name="Remembered">
/// facts/preferences/project details the router carried silently this turn.
/// </param>
/// <param name="Forgot">what this thread last turned into, at its close.</param>
/// <param name="MemoriesUsed">
/// memories retrieved for this turn (0 when none were reported).
/// </param>
/// <param name="Memory">
/// the memory pass actually ran. When false, the other fields are usually
/// absent and read as false / zero.
/// </param>
public sealed record ConversationInfo(
    string Id,
    bool New = false,
    bool TopicShift = false,
    bool Resumed = false,
    double? IdleS = null,
    int? Turns = null,
    IReadOnlyList<Remembered>? Remembered = null,
    IReadOnlyList<string>? Forgot = null,
    int MemoriesUsed = 0,
    bool Memory = true
)
{
    /// <summary>Builds one from the call's <c>conversation</c> block.</summary>
    /// <param name="raw">the <c>conversation</c> JSON node.</param>
    /// <returns>the record, or null when <paramref name="raw"/> is not an object with an id.</returns>
    public static ConversationInfo? From(JsonNode? raw)
    {
        // An empty id is treated like a missing one, so a block with "id": "" yields null rather
        // than a record. A block that is not a JSON object also yields null.
        if (raw is not JsonObject obj || Json.Str(obj, "id") is not { Length: > 0 } id)
        {
            return null;
        }
        // Absent flags read as false, but Memory defaults to true, so a block holding only an id
        // reports that the memory pass ran. The int casts truncate, so a turns value of 3.9
        // becomes 3. A missing memories_used count becomes 0. Forgot becomes an empty list when
        // the field is not an array, and JSON null entries become empty strings rather than being
        // dropped.
        return new ConversationInfo(
            Id: id,
            New: Json.Bool(obj, "new") ?? false,
            TopicShift: Json.Bool(obj, "topic_shift") ?? false,
            Resumed: Json.Bool(obj, "resumed") ?? false,
            IdleS: Json.Num(obj, "idle_s"),
            Turns: Json.Num(obj, "turns") is { } t ? (int)t : null,
            Remembered: [.. Json.Rows(obj["remembered"]).Select(r => new Remembered(
                Kind: Json.Str(r, "kind") ?? "note",
                Content: Json.Str(r, "content") ?? ""
            ))],
            Forgot: obj["forgot"] is JsonArray fo
                ? [.. fo.Select(n => n?.ToString() ?? "")]
                : [],
            MemoriesUsed: (int)(Json.Num(obj, "memories_used") ?? 0),
            Memory: Json.Bool(obj, "memory") ?? true
        );
    }
}
