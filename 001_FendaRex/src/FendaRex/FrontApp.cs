/*
 * Immutable snapshot of the target window that maps its AppKind to three one-click prompt presets
 * and to a WritingSurface.
 */
using AlviDex;

namespace FendaRex;

/// <summary>
/// Name is the display label and Process the raw process name; Bridge.FrontApp fills both and sets
/// Kind from the process name.
/// </summary>
internal sealed record FrontApp(string Name, string Process, uint Pid, nint Hwnd, string Title, AppKind Kind)
{
    /// <summary>
    /// Each kind yields three (button title, instruction) pairs, built anew on each read; Browser
    /// and Other fall through to the generic explain, summarise and translate set.
    /// </summary>
    public IReadOnlyList<(string Title, string Prompt)> QuickActions => Kind switch
    {
        AppKind.Mail =>
        [
            ("Reply", "Draft a reply to this message:"),
            ("Summarise", "Summarise this in three bullet points:"),
            ("Fix writing", "Fix spelling and grammar, keep the meaning and tone:"),
        ],
        AppKind.Chat =>
        [
            ("Answer", "Draft a short reply to this message:"),
            ("Summarise", "Summarise this thread:"),
            ("Polish", "Rewrite this to read clearly and politely:"),
        ],
        AppKind.Terminal or AppKind.Editor =>
        [
            ("Explain", "Explain this code:"),
            ("Fix", "Find the bug and fix it:"),
            ("Tests", "Write tests for this:"),
        ],
        AppKind.Office or AppKind.Notes =>
        [
            ("Improve", "Improve the writing, keep the meaning:"),
            ("Shorten", "Make this half as long:"),
            ("Summarise", "Summarise this:"),
        ],
        AppKind.Ai =>
        [
            ("Tighten", "Rewrite this prompt so a model answers it precisely, keep every requirement:"),
            ("Shorten", "Make this prompt half as long, keep every requirement:"),
            ("Explain", "Explain what this prompt asks for and what is missing from it:"),
        ],
        _ =>
        [
            ("Explain", "Explain this:"),
            ("Summarise", "Summarise this in three bullet points:"),
            ("Translate", "Translate this to English:"),
        ],
    };

    /// <summary>
    /// Terminal and Editor share the Code surface just as they share quick actions; Browser and
    /// Other become Generic.
    /// </summary>
    public WritingSurface Surface => Kind switch
    {
        AppKind.Chat => WritingSurface.Chat,
        AppKind.Mail => WritingSurface.Mail,
        AppKind.Office or AppKind.Notes => WritingSurface.Document,
        AppKind.Terminal or AppKind.Editor => WritingSurface.Code,
        AppKind.Ai => WritingSurface.AiPrompt,
        _ => WritingSurface.Generic,
    };
}
