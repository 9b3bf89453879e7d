using System.Diagnostics.CodeAnalysis;

namespace AlviDex;

/// <summary>A workspace the account belongs to: its id, name and plan.</summary>
public sealed record Workspace(string Id, string Name, string Plan);

/// <summary>The person who signed in.</summary>
public sealed record User(string Email, string Name);

/// <summary>The desktop edition's right to run an on-premises router:
/// granted by a Pro, Team or Enterprise workspace plan, and nothing
/// else.</summary>
public sealed record License(Workspace Workspace, string? Email, DateTimeOffset GrantedAt)
{
    /// <summary>
    /// OnPremBlocked returns this unless the hosted router, a license or a managed platformUrl
    /// allows it. From grants a license only on the hosted router, with a non-empty key and a
    /// workspace plan of pro, team or enterprise after lowercasing, so "Pro" counts.
    /// </summary>
    public const string OnPremRequired = "An on-premises router needs a Pro plan or higher. Sign in to FendaRex with a Pro workspace first, or keep using FendaRex.";

    /// <summary>The workspace plans that include the on-premises router.</summary>
    public static readonly IReadOnlyList<string> OnPremPlans = ["pro", "team", "enterprise"];

    /// <summary>Whether the address and prefix point at the hosted router.</summary>
    public static bool IsHostedRouter(string platformUrl, string apiPrefix) =>
        platformUrl.TrimEnd('/') == Brand.HostedUrl && apiPrefix == Brand.DefaultApiPrefix;

    /// <summary>Held only while signed in: the edition lapses on sign-out.</summary>
    public static License? From(Settings settings, AuthState? auth, DateTimeOffset? now = null) =>
        settings.IsHostedRouter && auth is not null && auth.ApiKey.Length > 0 && auth.Workspace is not null
            && OnPremPlans.Contains(auth.Workspace.Plan.ToLowerInvariant()) ?
            new(auth.Workspace, auth.User?.Email, now ?? DateTimeOffset.UtcNow) : null;

    /// <summary>Why an on-premises router may not be used, or null when it may:
    /// the hosted router, a license or a managed platform address all allow it.</summary>
    public static string? OnPremBlocked(Settings settings, License? license, IReadOnlyCollection<string> managedKeys) =>
        settings.IsHostedRouter || license is not null || managedKeys.Contains("platformUrl")
            ? null
            : OnPremRequired;
}

/// <summary>The signed-in account.</summary>
public sealed record AuthState
{
    /// <summary>
    /// An empty key keeps From from granting a license even when the workspace plan qualifies.
    /// </summary>
    public required string ApiKey { get; init; }
    public string? KeyId { get; init; }
    public Workspace? Workspace { get; init; }
    public User? User { get; init; }
    /// <summary>The edition this connection is for.</summary>
    public string? Edition { get; init; }
    /// <summary>
    /// Set in UTC when the object is built; a with-expression copies it rather than resetting it.
    /// </summary>
    public DateTimeOffset SignedInAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Callers of this constructor must set ApiKey in an initializer, because required enforces it.
    /// </summary>
    public AuthState() { }

    /// <summary>
    /// This tells the compiler this constructor sets ApiKey, so its callers need no initializer.
    /// </summary>
    [SetsRequiredMembers]
    public AuthState(string apiKey, string? keyId = null, Workspace? workspace = null, User? user = null, string? edition = null)
    {
        ApiKey = apiKey;
        KeyId = keyId;
        Workspace = workspace;
        User = user;
        Edition = edition;
    }

    /// <summary>What the account is shown as: the workspace, else the e-mail.</summary>
    public string Label => Workspace?.Name ?? User?.Email ?? "Signed in";
}
