namespace AlviDex;


/// The GitHub device flow (RFC 8628): start it, display the code, poll the token
/// endpoint, handle "not yet" / "slow down" / "finished".
///
/// The router runs the flow; this side only starts it and polls. We never see a
/// GitHub secret — the token comes back as an opaque `solrodor_<version>:<key>` string.
public abstract record DevicePoll {
    protected DevicePoll(DevicePoll original) {
    }

    protected DevicePoll() {
    }

    public sealed record Pending : DevicePoll {
        private Pending(Pending original) : base(original) {
        }

        /// Create an instance of the <see cref="DevicePoll.Pending"/> case.
        public Pending() {
        }
    }

    public sealed record SlowDown : DevicePoll {
        private SlowDown(SlowDown original) : base(original) {
        }

        /// Create an instance of the <see cref="DevicePoll.SlowDown"/> case.
        public SlowDown() {
        }
    }

    public sealed record Denied : DevicePoll {
        private readonly string _Why;

        public Denied(string Why) {
            _Why = Why;
        }

        public string Why {
            get {
                return _Why;
            }
            init {
                _Why = value;
            }
        }

        private Denied(Denied original) : base(original) {
            _Why = original._Why;
        }

        public void Deconstruct(out string Why) {
            Why = this.Why;
        }
    }

    public sealed record Expired : DevicePoll {
        private readonly string _Why;

        public Expired(string Why) {
            _Why = Why;
        }

        public string Why {
            get {
                return _Why;
            }
            init {
                _Why = value;
            }
        }

        private Expired(Expired original) : base(original) {
            _Why = original._Why;
        }

        public void Deconstruct(out string Why) {
            Why = this.Why;
        }
    }

    public sealed record Approved : DevicePoll {
        private readonly AuthState _Auth;

        public Approved(AuthState Auth) {
            _Auth = Auth;
        }

        public AuthState Auth {
            get {
                return _Auth;
            }
            init {
                _Auth = value;
            }
        }

        private Approved(Approved original) : base(original) {
            _Auth = original._Auth;
        }

        public void Deconstruct(out AuthState Auth) {
            Auth = this.Auth;
        }
    }
}
