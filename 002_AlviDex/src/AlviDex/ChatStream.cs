namespace AlviDex;

using System.Runtime.CompilerServices;
using System.Text.Json;

/// Reading the router's event stream: the answering target, the model's thinking,
/// the answer text and the routing decision.
/// The wire envelope is read in `PlatformClient.Chat`.
public abstract record ChatEvent {
    public sealed record Target(string Name, string RequestId) : ChatEvent;

    public sealed record Thinking(string Text) : ChatEvent;

    public sealed record Delta(string Text) : ChatEvent;

    public sealed record Decided(Decision Decision) : ChatEvent;

    public sealed record Done : ChatEvent;
}
