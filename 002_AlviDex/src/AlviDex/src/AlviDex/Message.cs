namespace AlviDex;

/// One chat turn.
///
///   role    — "user" | "assistant" (rest of the UI uses these strings)
///   content — verbatim text for prompts; rendered as markdown for
///             assistant turns at display time. Never stored as
///             per-user rendered output.
///   decision— non-null only for assistant turns that came through /v1/brain.
public sealed class Message
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Role { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public Decision? Decision { get; set; }
}

public sealed class LocalThread
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = "New conversation";
    public string? ConversationId { get; set; } = Guid.NewGuid().ToString();
    public List<Message> Messages { get; set; } = [];
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
}
