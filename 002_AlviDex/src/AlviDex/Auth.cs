namespace AlviDex;


/// The GitHub device flow (RFC 8628): start it, display the code, poll the token
/// endpoint, handle "not yet" / "slow down" / "finished".
///
/// The router runs the flow; this side only starts it and polls. We never see a
/// GitHub secret — the token comes back as an opaque `solrodor_<version>:<key>` string.
public abstract record DevicePoll {
    public sealed record Pending : DevicePoll;

    public sealed record SlowDown : DevicePoll;

    public sealed record Denied(string Why) : DevicePoll;

    public sealed record Expired(string Why) : DevicePoll;

    public sealed record Approved(AuthState Auth) : DevicePoll;
}
