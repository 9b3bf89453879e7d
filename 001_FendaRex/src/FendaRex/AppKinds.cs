/*
 * Turns a process name into a display label and a coarse AppKind category, and turns a kind into a
 * lowercase key. Classification lowercases and trims the name, tries the exact terminal set first,
 * then walks the ordered regex table and falls back to Other. The display label is a plain
 * dictionary lookup that returns the input unchanged when nothing matches.
 */
using System.Text.RegularExpressions;

namespace FendaRex;

internal static class AppKinds
{
    /// <summary>
    /// Matched exactly against the lowercased, trimmed name and checked before any pattern, so a
    /// listed terminal is never classified by the regex table.
    /// </summary>
    private static readonly HashSet<string> Terminals =
    [
        "windowsterminal", "wt", "cmd", "powershell", "pwsh", "conhost", "openconsole",
        "mintty", "alacritty", "wezterm-gui", "wezterm", "hyper", "kitty", "warp", "tabby", "cmder",
        "conemu64", "conemu",
    ];

    /// <summary>
    /// Keys are lowercased process names; a name not listed here keeps its own spelling as the
    /// label.
    /// </summary>
    private static readonly Dictionary<string, string> Friendly = new()
    {
        ["winword"] = "Word", ["outlook"] = "Outlook", ["olk"] = "Outlook", ["excel"] = "Excel",
        ["powerpnt"] = "PowerPoint", ["onenote"] = "OneNote", ["code"] = "VS Code",
        ["code - insiders"] = "VS Code", ["msteams"] = "Teams", ["ms-teams"] = "Teams",
        ["teams"] = "Teams", ["notepad"] = "Notepad", ["windowsterminal"] = "Windows Terminal",
        ["chrome"] = "Chrome", ["msedge"] = "Edge", ["firefox"] = "Firefox", ["explorer"] = "Explorer",
        ["slack"] = "Slack", ["brave"] = "Brave", ["opera"] = "Opera", ["vivaldi"] = "Vivaldi",
        ["arc"] = "Arc", ["devenv"] = "Visual Studio", ["idea64"] = "IntelliJ IDEA",
        ["pycharm64"] = "PyCharm", ["webstorm64"] = "WebStorm", ["rider64"] = "Rider",
        ["cursor"] = "Cursor", ["windsurf"] = "Windsurf", ["zed"] = "Zed",
        ["sublime_text"] = "Sublime Text", ["notion"] = "Notion", ["obsidian"] = "Obsidian",
        ["discord"] = "Discord", ["whatsapp"] = "WhatsApp", ["telegram"] = "Telegram",
        ["signal"] = "Signal", ["zoom"] = "Zoom", ["thunderbird"] = "Thunderbird",
        ["hxoutlook"] = "Mail", ["acrobat"] = "Acrobat", ["acrord32"] = "Acrobat Reader",
        ["figma"] = "Figma", ["applicationframehost"] = "Windows app",
        ["chatgpt"] = "ChatGPT", ["claude"] = "Claude", ["perplexity"] = "Perplexity",
        ["copilot"] = "Copilot",
    };

    // order matters: the first pattern that matches wins
    private static readonly (AppKind Kind, Regex Pattern)[] Kinds =
    [
        (AppKind.Ai, new(@"^(chatgpt|claude|perplexity|copilot|gemini|msedgewebview2-copilot)$", RegexOptions.Compiled)),
        (AppKind.Browser, new(@"^(chrome|msedge|firefox|brave|opera|vivaldi|arc|chromium|zen|librewolf)$", RegexOptions.Compiled)),
        (AppKind.Editor, new(@"^(code|code - insiders|cursor|windsurf|zed|sublime_text|devenv|idea64|pycharm64|webstorm64|rider64|goland64|clion64|notepad\+\+|vim|nvim|gvim|emacs|jetbrains-.*)$", RegexOptions.Compiled)),
        (AppKind.Mail, new(@"^(outlook|olk|hxoutlook|thunderbird|mail|mailspring|em client|superhuman)$", RegexOptions.Compiled)),
        (AppKind.Chat, new(@"^(slack|msteams|ms-teams|teams|discord|whatsapp|telegram|signal|zoom|element|mattermost|webex)$", RegexOptions.Compiled)),
        (AppKind.Office, new(@"^(winword|excel|powerpnt|onenote|soffice|libreoffice-.*|acrobat|acrord32)$", RegexOptions.Compiled)),
        (AppKind.Notes, new(@"^(notion|obsidian|notes|evernote|logseq|joplin|notepad|stickynotes)$", RegexOptions.Compiled)),
    ];

    /// <summary>
    /// Lowercasing makes the lookup case-insensitive: "WINWORD" gives "Word", while an unlisted
    /// "foo" comes back as "foo" unchanged.
    /// </summary>
    public static string FriendlyName(string process) =>
        Friendly.TryGetValue(process.ToLowerInvariant(), out var name) ? name : process;

    public static AppKind Classify(string process)
    {
        // Every pattern is anchored with ^ and $, so the whole normalized name must match:
        // "Notepad" becomes "notepad", misses the Editor entry that needs "notepad++", and lands
        // on Notes.
        var normalized = process.ToLowerInvariant().Trim();
        if (Terminals.Contains(normalized))
        {
            return AppKind.Terminal;
        }
        // The first kind whose pattern matches is returned, so "copilot" is Ai and "zoom" is Chat,
        // and "jetbrains-gateway" reaches Editor through its wildcard entry.
        foreach (var (kind, pattern) in Kinds)
        {
            if (pattern.IsMatch(normalized))
            {
                return kind;
            }
        }
        // Reached for an empty name and for any name that neither the terminal set nor a pattern
        // covers.
        return AppKind.Other;
    }

    /// <summary>
    /// The enum name lowercased, e.g. AppKind.Ai gives "ai" and AppKind.Browser gives "browser".
    /// </summary>
    public static string Key(this AppKind k) => k.ToString().ToLowerInvariant();
}
