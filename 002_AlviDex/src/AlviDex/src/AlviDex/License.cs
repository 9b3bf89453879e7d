namespace AlviDex;

/// /v1/me response fields.
public sealed record Workspace(string Id, string Name, string Plan);
public sealed record User(string Email, string Name);
public sealed record License(
    Workspace Workspace,
    string? Email,
    DateTimeOffset GrantedAt
);
