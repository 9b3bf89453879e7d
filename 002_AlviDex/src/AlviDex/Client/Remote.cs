/*
 * Turns JSON objects from a remote service into immutable records for conversations, turns and
 * memory items, plus plain records for memory state and the start of a device-code sign-in. Each
 * From factory reads fields by name through the Json helpers, puts in defaults where a value comes
 * back null, and passes epoch numbers through Format.Epoch.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace AlviDex;

public sealed record RemoteConversation(
    string Id, string Title, string? Client, int Turns,
    string? LastTarget, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt) {
    /// <summary>
    /// The id is read with ToString rather than Json.Str, so both numeric and string ids become
    /// text; a missing id becomes an empty string.
    /// </summary>
    public static RemoteConversation From(JsonObject r) => new(
        r["id"]?.ToString() ?? "", Json.Str(r, "title") ?? "", Json.Str(r, "client"),
        (int)(Json.Num(r, "turns") ?? 0), Json.Str(r, "last_target"),
        Format.Epoch(Json.Num(r, "created_at")),
        Format.Epoch(Json.Num(r, "updated_at")));
}

public sealed record RemoteTurn(
    int Seq, string Role, string Content, string? Target, string? RequestId,
    double? CostUsd, DateTimeOffset CreatedAt) {
    /// <summary>
    /// Role is normalised: any value other than "assistant", including a missing one, becomes
    /// "user".
    /// </summary>
    public static RemoteTurn From(JsonObject r) => new(
        (int)(Json.Num(r, "seq") ?? 0),
        Json.Str(r, "role") == "assistant" ? "assistant" : "user",
        Json.Str(r, "content") ?? "", Json.Str(r, "target"),
        Json.Str(r, "request_id"), Json.Num(r, "cost_usd"),
        Format.Epoch(Json.Num(r, "created_at")));
}

public sealed record MemoryItem(
    string Id, string Kind, string Content, int Uses, bool Disabled, DateTimeOffset UpdatedAt) {
    /// <summary>
    /// Disabled is true when disabled_at holds any non-null value; the timestamp itself is not
    /// kept.
    /// </summary>
    public static MemoryItem From(JsonObject m) => new(
        m["id"]?.ToString() ?? "",
        Json.Str(m, "kind") ?? "note",
        Json.Str(m, "content") ?? "",
        (int)(Json.Num(m, "uses") ?? 0),
        m["disabled_at"] != null,
        Format.Epoch(Json.Num(m, "updated_at")));
}

public sealed record MemoryState(bool Enabled, string? Subject, IReadOnlyList<MemoryItem> Items);

public sealed record DeviceCodeStart(
    string DeviceCode, string UserCode, System.Uri VerificationUrl,
    DateTimeOffset ExpiresAt, double IntervalS);
