using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlviDex;

[JsonSerializable( typeof( AuthState ) )]
[JsonSerializable( typeof( License ) )]
[JsonSerializable( typeof( List<LocalThread> ),
    TypeInfoPropertyName = "ListLocalThread" )]
public sealed partial class JsonContext : JsonSerializerContext;

/// Persisted sign-in state. <c>ApiKey</c> is the bearer token returned by
/// the broker; <c>Workspace</c> and <c>User</c> may be null.
public sealed record AuthState
{
    public required string ApiKey { get; init; }
    public string? KeyId { get; init; }
    public Workspace? Workspace { get; init; }
    public User? User { get; init; }
    public string? Edition { get; init; }
    public DateTimeOffset SignedInAt { get; init; }

    /// Short user-facing identifier (email). Falls back to key id when email
    /// is missing; never returns null.
    public string Label => this.User?.Email
        ?? this.KeyId
        ?? "openrouter";
}
