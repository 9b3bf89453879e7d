using Microsoft.Win32;
using AlviDex;

namespace FendaRex;

/// <summary>
/// Registers the solrodor:// link scheme for the current user. Per-user rather than
/// machine-wide on purpose: the shortcut belongs to the person.
/// </summary>
internal static class Protocol
{
    public static void Register()
    {
        const string classKey = @"Software\Classes\solrodor";
        var exe = Environment.ProcessPath;
        // Without a known executable path there is nothing to register.
        if (exe is null) return;
        try
        {
            using var root = Registry.CurrentUser.CreateSubKey(classKey);
            // The current command is read before anything is written, to decide who owns the
            // scheme.
            using var command = root.OpenSubKey(@"shell\open\command");
            var existing = command?.GetValue(null) as string;
            if (existing is { Length: > 0 })
            {
                // Another handler owns the scheme; do not take it over. Match
                // the executable field exactly: a foreign handler that merely
                // mentions this name later in its command line is not ours.
                var owner = existing.TrimStart('"');
                // Example: "C:\Other\x.exe" "%1" gives C:\Other\x.exe. An unquoted command has no
                // closing quote, so its whole text is kept and tested as a path.
                var quote = owner.IndexOf('"', StringComparison.Ordinal);
                if (quote > 0) owner = owner[..quote];
                // A handler whose executable no longer exists, or that is this exe, gets
                // overwritten.
                if (File.Exists(owner)
                    && !owner.Equals(exe, StringComparison.OrdinalIgnoreCase)) return;
            }
            root.SetValue(null, "URL:FendaRex link");
            // The empty "URL Protocol" value is what marks the key as a URL scheme for the shell.
            root.SetValue("URL Protocol", "");
            using (var icon = root.CreateSubKey("DefaultIcon"))
                icon.SetValue(null, $"\"{exe}\",0");
            // A running instance forwards its argument rather than starting a
            // second process, so the shortcut is instant when one is open.
            using var open = root.CreateSubKey(@"shell\open\command");
            // %1 is quoted so that a link containing spaces arrives as one argument.
            open.SetValue(null, $"\"{exe}\" \"%1\"");
        }
        catch (Exception ex) when (
            ex is System.Security.SecurityException or IOException or UnauthorizedAccessException) { }
    }
}
