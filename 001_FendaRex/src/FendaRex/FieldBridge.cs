using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace FendaRex;

/// <summary>The focused text field of the front app, as UI Automation reports it.</summary>
internal sealed class FocusedField
{
    public required FrontApp App { get; init; }
    /// <summary>The control type's name: "Edit", "Document", "ComboBox", …</summary>
    public required string Role { get; init; }
    public string Name { get; init; } = "";
    /// <summary>The text as last read; the assistant writes back what it expects after an edit.</summary>
    public string Text { get; set; } = "";
    public int Chars { get; init; }
    public bool Secure { get; init; }
    public bool IsTextControl { get; init; }
    public bool CanSet { get; init; }
    /// <summary>Where the caret is, else the control's bounds, in device pixels.</summary>
    public Rect Frame { get; init; }
    internal required AutomationElement Element { get; init; }
    internal int[] RuntimeId { get; init; } = [];

    public bool SameControl(FocusedField? other) =>
        other is not null && other.App.Pid == App.Pid && RuntimeId.SequenceEqual(other.RuntimeId);
}

/// <summary>The writing assistant's and the bar's eyes and hands in other apps, through UI Automation.</summary>
internal static class FieldBridge
{
    /// <summary>The focused field of the front app, or null. Never one of our own windows; a password
    /// field comes back Secure, with no text.</summary>
    public static FocusedField? FocusedField(Bridge bridge, int maxChars)
    {
        if (bridge.FrontApp() is not { } app) return null;
        try
        {
            var element = AutomationElement.FocusedElement;
            if (element is null) return null;
            var current = element.Current;
            if (current.ProcessId != (int)app.Pid) return null;
            var role = current.ControlType.ProgrammaticName.Replace("ControlType.", "");
            var text = "";
            var canSet = false;
            var frame = current.BoundingRectangle;
            var hasText = false;
            if (!current.IsPassword)
            {
                if (element.TryGetCurrentPattern(TextPattern.Pattern, out var t) && t is TextPattern pattern)
                {
                    hasText = true;
                    text = pattern.DocumentRange.GetText(maxChars + 1);
                    if (pattern.GetSelection() is { Length: > 0 } selection
                        && selection[^1].GetBoundingRectangles() is { Length: > 0 } caret)
                        frame = caret[^1];
                }
                if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var v) && v is ValuePattern value)
                {
                    if (!hasText) text = value.Current.Value ?? "";   // the text range is bounded; the value is not
                    canSet = !value.Current.IsReadOnly;
                }
            }
            return new FocusedField
            {
                App = app, Role = role, Name = current.Name ?? "", Text = text, Chars = text.Length,
                Secure = current.IsPassword, IsTextControl = hasText || role is "Edit" or "Document",
                CanSet = canSet, Frame = frame, Element = element, RuntimeId = element.GetRuntimeId(),
            };
        }
        catch (Exception e) when (e is ElementNotAvailableException or InvalidOperationException or COMException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Replaces <paramref name="length"/> characters at <paramref name="start"/> when they still hold
    /// <paramref name="original"/>: directly when the control takes a value, else by selecting the range and
    /// pasting when <paramref name="pasteFallback"/> is on.</summary>
    public static async Task<EditOutcome> Replace(FocusedField field, int start, int length, string original, string replacement, bool pasteFallback)
    {
        try
        {
            var text = Read(field.Element);
            if (start < 0 || start + length > text.Length || text.Substring(start, length) != original) return EditOutcome.Failed;
            if (field.Element.TryGetCurrentPattern(ValuePattern.Pattern, out var v) && v is ValuePattern { Current.IsReadOnly: false } value)
            {
                value.SetValue(text.Remove(start, length).Insert(start, replacement));
                return EditOutcome.Written;
            }
            if (!pasteFallback || replacement.Length == 0
                || !field.Element.TryGetCurrentPattern(TextPattern.Pattern, out var t) || t is not TextPattern pattern) return EditOutcome.Failed;
            var range = pattern.DocumentRange.Clone();
            range.MoveEndpointByRange(TextPatternRangeEndpoint.End, range, TextPatternRangeEndpoint.Start);
            range.Move(TextUnit.Character, start);
            range.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, length);
            if (range.GetText(-1) != original) return EditOutcome.Failed;
            range.Select();
            return await new Bridge().Paste(replacement, field.App) ? EditOutcome.Pasted : EditOutcome.Failed;
        }
        catch (Exception e) when (e is ElementNotAvailableException or InvalidOperationException or COMException or UnauthorizedAccessException)
        {
            return EditOutcome.Failed;
        }
    }

    /// <summary>Writes the whole text: through the value where it is settable, else by selecting all and pasting.</summary>
    public static async Task<EditOutcome> SetText(string text, FocusedField field, bool pasteFallback = true)
    {
        try
        {
            if (field.Element.TryGetCurrentPattern(ValuePattern.Pattern, out var v) && v is ValuePattern { Current.IsReadOnly: false } value)
            {
                value.SetValue(text);
                return EditOutcome.Written;
            }
            if (!pasteFallback || !Native.IsWindow(field.App.Hwnd)) return EditOutcome.Failed;
            Native.BringToFront(field.App.Hwnd);
            field.Element.SetFocus();
            await Task.Delay(120);
            Native.CtrlKey(0x41);   // select all
            return await new Bridge().Paste(text, field.App) ? EditOutcome.Pasted : EditOutcome.Failed;
        }
        catch (Exception e) when (e is ElementNotAvailableException or InvalidOperationException or COMException or UnauthorizedAccessException)
        {
            return EditOutcome.Failed;
        }
    }

    private static string Read(AutomationElement element) =>
        element.TryGetCurrentPattern(TextPattern.Pattern, out var t) && t is TextPattern pattern ? pattern.DocumentRange.GetText(-1)
        : element.TryGetCurrentPattern(ValuePattern.Pattern, out var v) && v is ValuePattern value ? value.Current.Value ?? ""
        : "";
}
