/*
 * Runs one chat turn at a time against the router and keeps the transcript in step with it. Send
 * checks the text and sign-in, then adds the user message and an empty assistant message to
 * Messages. It resets the per-answer state and starts Stream without awaiting it, under a new
 * cancellation source. Stream fills that assistant message from the chat events, and on the Done
 * event it saves the thread through Model.Remember. Stop and Reset cancel the source, and Load
 * first resets and then adopts a saved thread. Each change to the state raises Changed.
 */
using System.Net.Http;
using AlviDex;

namespace FendaRex;

/// <summary>
/// One conversation with the router: the draft, the transcript and the answer being streamed.
/// The stream is read on the UI thread, so every change lands where the views read it.
/// </summary>
internal sealed class ChatSession : Observable
{
    public AppModel Model { get; }
    /// <summary>
    /// The source for the answer in flight. Send creates a new one, and Stop and Reset cancel it
    /// and set the field to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The local record saved at the end of each answer. Its title comes from the first question,
    /// and its ConversationId goes with every request.
    /// </summary>
    private LocalThread _thread = new();

    public ChatSession(AppModel model) => Model = model;

    private string _draft = "";
    public string Draft { get => _draft; set => Set(ref _draft, value); }
    private bool _streaming;
    public bool Streaming { get => _streaming; private set => Set(ref _streaming, value); }
    private string? _target;
    /// <summary>The model answering, as the stream names it.</summary>
    public string? Target { get => _target; private set => Set(ref _target, value); }
    private PlatformError? _error;
    public PlatformError? Error { get => _error; private set => Set(ref _error, value); }

    public List<Message> Messages { get; private set; } = [];
    public Message? LastAnswer => Messages.LastOrDefault(m => m.Role == "assistant");
    public ConversationInfo? LastConversation { get; private set; }
    /// <summary>The reasoning text of the answer being streamed.</summary>
    public string Thinking { get; private set; } = "";
    /// <summary>request id → helpful.</summary>
    public Dictionary<string, bool> FeedbackGiven { get; } = [];

    /// <summary>Raised as the transcript changes.</summary>
    public event Action? Changed;

    /// <summary>Asks the router: the text, with the context after it. Nothing for a blank text.</summary>
    public void Send(string text, string? context)
    {
        // While an answer streams, a second Send is dropped, not queued. Whitespace-only text is
        // dropped too.
        if (string.IsNullOrWhiteSpace(text) || Streaming) return;
        if (!Model.IsSignedIn)
        {
            Error = new PlatformError(PlatformError.ErrorCode.Authentication, "Sign in to send: open Settings, Workspace, and sign in to your router.");
            Changed?.Invoke();
            return;
        }
        var question = text.Trim();
        // The context follows a blank line. For example, "Fix this" with the context "abc" becomes
        // "Fix this\n\nabc".
        var user = new Message { Role = "user", Content = context is null ? question : question + "\n\n" + context };
        var answer = new Message { Role = "assistant" };
        // The turns are built before the empty answer is added, and messages with no content are
        // left out, such as a stopped answer that received nothing. Append returns a new sequence,
        // so Messages itself is unchanged here.
        var turns = Messages.Append(user).Where(m => m.Content.Length > 0).Select(m => (m.Role, m.Content)).ToList();
        Messages.Add(user);
        Messages.Add(answer);
        // Only the first question names the thread. A 75-character question keeps its first 60
        // characters plus "…".
        if (_thread.Title.Length == 0) _thread.Title = question.Length > 60 ? question[..60] + "…" : question;
        Draft = "";
        Error = null;
        Thinking = "";
        Target = null;
        Streaming = true;
        IslandCenter.Shared.Post(new IslandEvent.Routing(question));
        Model.Activity.Track("question_asked", ("chars", user.Content.Length));
        Changed?.Invoke();
        // Stream gets its own reference to the source. It still sees its own cancellation after
        // Stop sets _cts to null or a later Send replaces it.
        var cts = _cts = new CancellationTokenSource();
        _ = Stream(turns, answer, new ConversationRef(_thread.ConversationId!), cts);
    }

    private async Task Stream(List<(string, string)> turns, Message answer, ConversationRef conversation, CancellationTokenSource cts)
    {
        try
        {
            await foreach (var e in Model.Client.Chat(turns, Model.Settings.Objective, conversation, cts.Token))
            {
                // Events that arrive after Stop are dropped, so the answer keeps only what came
                // before.
                if (cts.IsCancellationRequested) return;
                switch (e)
                {
                    case ChatEvent.Target t:
                        Target = t.Name;
                        IslandCenter.Shared.Post(new IslandEvent.Answering(t.Name));
                        break;
                    case ChatEvent.Thinking t: Thinking += t.Text; break;
                    case ChatEvent.Delta d: answer.Content += d.Text; break;
                    // The decision is kept on the answer message, where Done and Load read its
                    // conversation back.
                    case ChatEvent.Decided d:
                        answer.Decision = d.Decision;
                        LastConversation = d.Decision.Conversation;
                        break;
                    case ChatEvent.Done:
                        Done(answer);
                        break;
                }
                // Changed is raised after every event, including any that no case above matches.
                Changed?.Invoke();
            }
        }
        catch (Exception ex) when (!cts.IsCancellationRequested)
        {
            // A failure while the stream is not cancelled becomes a PlatformError and ends
            // streaming. A cancelled stream's OperationCanceledException falls to the empty catch
            // below, and Stop or Reset set the state.
            Error = PlatformError.Explain(ex);
            Streaming = false;
            IslandCenter.Shared.Post(new IslandEvent.Failed(Error));
            Changed?.Invoke();
        }
        catch (OperationCanceledException) { }
    }

    private void Done(Message answer)
    {
        Streaming = false;
        // When no Decided event came, the decision is built from the streamed Target, or from
        // "auto" when there is none.
        var decision = answer.Decision ?? new Decision { Target = Target ?? "auto" };
        var preview = answer.Content.ReplaceLineEndings(" ").Trim();
        IslandCenter.Shared.Post(new IslandEvent.Answered(decision, preview.Length > 120 ? preview[..120] + "…" : preview));
        // A decision with no conversation keeps the thread's existing id.
        _thread.ConversationId = decision.Conversation?.Id ?? _thread.ConversationId;
        // This is a new list, so messages appended by later sends do not reach the saved thread's
        // list.
        _thread.Messages = [.. Messages];
        _thread.UpdatedAt = DateTimeOffset.UtcNow;
        Model.Remember(_thread);
        Model.Activity.Track("answer_received", ("target", decision.Target), ("chars", answer.Content.Length));
    }

    /// <summary>Stops the answer; what arrived so far stays.</summary>
    public void Stop()
    {
        // The "Stopped" notice is posted only when an answer was actually streaming.
        if (Streaming) IslandCenter.Shared.Post(new IslandEvent.Notice("Stopped", "\uE71A"));
        _cts?.Cancel();
        _cts = null;
        Streaming = false;
        Changed?.Invoke();
    }

    /// <summary>A new chat.</summary>
    public void Reset()
    {
        if (Streaming) IslandCenter.Shared.Post(new IslandEvent.Notice("Stopped", "\uE71A"));
        _cts?.Cancel();
        _cts = null;
        // A new thread has no title or conversation id, so the next question starts both afresh.
        _thread = new LocalThread();
        Messages = [];
        LastConversation = null;
        Thinking = "";
        Target = null;
        Error = null;
        Streaming = false;
        Changed?.Invoke();
    }

    /// <summary>Shows a saved thread; the next question continues its conversation.</summary>
    public void Load(LocalThread thread)
    {
        // Reset cancels any answer in flight before the saved thread takes over.
        Reset();
        _thread = thread;
        Messages = [.. thread.Messages];
        // This is the decision of the last assistant message, or null when the thread has none.
        LastConversation = LastAnswer?.Decision?.Conversation;
        Changed?.Invoke();
    }

    public void Feedback(Decision decision, bool helpful)
    {
        // The choice is recorded before the request, so the views show it at once. A repeat for
        // the same request id overwrites it.
        FeedbackGiven[decision.RequestId] = helpful;
        Changed?.Invoke();
        _ = Send(Model.Client, decision, helpful);

        static async Task Send(PlatformClient client, Decision d, bool helpful)
        {
            // Feedback that fails with one of these errors is dropped without a retry, and
            // FeedbackGiven keeps the recorded choice.
            try { await client.Feedback(d.RequestId, d.Target, helpful); }
            catch (Exception ex) when (ex is PlatformError or HttpRequestException or OperationCanceledException) { }
        }
    }
}
