namespace AlviDex;

using System.Runtime.CompilerServices;
using System.Text.Json;

/// Reading the router's event stream: the answering target, the model's thinking,
/// the answer text and the routing decision.
/// The wire envelope is read in `PlatformClient.Chat`.
public abstract record ChatEvent {
    protected ChatEvent(ChatEvent original) {
    }

    protected ChatEvent() {
    }

    public sealed record Target : ChatEvent {
        private readonly string _Name;
        private readonly string _RequestId;

        public Target(string Name, string RequestId) {
            _Name = Name;
            _RequestId = RequestId;
        }

        public string Name {
            get {
                return _Name;
            }
            init {
                _Name = value;
            }
        }

        public string RequestId {
            get {
                return _RequestId;
            }
            init {
                _RequestId = value;
            }
        }

        private Target(Target original) : base(original) {
            _Name = original._Name;
            _RequestId = original._RequestId;
        }

        public void Deconstruct(out string Name, out string RequestId) {
            Name = this.Name;
            RequestId = this.RequestId;
        }
    }

    public sealed record Thinking : ChatEvent {
        private readonly string _Text;

        public Thinking(string Text) {
            _Text = Text;
        }

        public string Text {
            get {
                return _Text;
            }
            init {
                _Text = value;
            }
        }

        private Thinking(Thinking original) : base(original) {
            _Text = original._Text;
        }

        public void Deconstruct(out string Text) {
            Text = this.Text;
        }
    }

    public sealed record Delta : ChatEvent {
        private readonly string _Text;

        public Delta(string Text) {
            _Text = Text;
        }

        public string Text {
            get {
                return _Text;
            }
            init {
                _Text = value;
            }
        }

        private Delta(Delta original) : base(original) {
            _Text = original._Text;
        }

        public void Deconstruct(out string Text) {
            Text = this.Text;
        }
    }

    public sealed record Decided : ChatEvent {
        private readonly Decision _Decision;

        public Decided(Decision Decision) {
            _Decision = Decision;
        }

        public Decision Decision {
            get {
                return _Decision;
            }
            init {
                _Decision = value;
            }
        }

        private Decided(Decided original) : base(original) {
            _Decision = original._Decision;
        }

        public void Deconstruct(out Decision Decision) {
            Decision = this.Decision;
        }
    }

    public sealed record Done : ChatEvent {
        private Done(Done original) : base(original) {
        }

        /// Create an instance of the <see cref="ChatEvent.Done"/> case.
        public Done() {
        }
    }
}
