/*
 * A borderless, topmost tool window that stays loaded and is shown and hidden by Toggle, ShowBar
 * and ShowFor instead of being closed. Each time it opens it records the foreground app, any
 * captured selection or clipboard text and an optional target field. It then rebuilds its visual
 * tree and places itself on the screen under the mouse. The draft text box and the session's Draft
 * are kept in step in both directions, and the _settingDraft flag stops each change from echoing
 * back. Session and model events trigger either a full Rebuild or a refill of the area under the
 * composer, and every refresh ends by re-placing the window as its height changes. An answer
 * leaves the bar either as a copy or as a paste into the remembered app or field.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using AlviDex;

namespace FendaRex;

/// <summary>
/// The command bar. A floating window over whatever you were doing: it takes its
/// context from the app and its selection, answers in place, and either copies the
/// answer or puts it back where the cursor was.
/// </summary>
sealed class BarWindow : Window
{
    /// <summary>
    /// Public, and used for the root panel, the window width and the horizontal centring in Place.
    /// </summary>
    public const double BarWidth = 640;
    /// <summary>
    /// Caps the transcript viewer, so a long conversation scrolls inside the bar instead of growing
    /// the window past the screen.
    /// </summary>
    private const double TranscriptMax = 420;

    /// <summary>
    /// Settings, auth, history, bridge and activity tracking all come from the model, so one window
    /// works against one model for its whole life.
    /// </summary>
    private readonly AppModel _model;
    private readonly StackPanel _root;
    /// <summary>
    /// The slot under the composer that RebuildBelowComposer refills. It is re-added to _root on
    /// every Rebuild.
    /// </summary>
    private readonly StackPanel _below;
    private readonly TextBlock _hint;
    /// <summary>
    /// The draft box, hint, action host and transcript are built once and moved between panels on
    /// each rebuild. This keeps focus, caret and scroll state instead of recreating the controls.
    /// </summary>
    private readonly TextBox _draft;
    private readonly ContentControl _actionHost;
    private readonly ScrollViewer _transcript;
    /// <summary>
    /// Set in Present and read by Deactivated. MinValue means a deactivation before the first show
    /// is never treated as the bounce right after opening.
    /// </summary>
    private DateTimeOffset _shownAt = DateTimeOffset.MinValue;
    /// <summary>
    /// True only while SyncDraft writes into the text box, so TextChanged does not push the same
    /// text back into the session and rebuild again.
    /// </summary>
    private bool _settingDraft;

    /// <summary>
    /// Created once in the constructor. NewChat and Escape call Reset on it rather than replacing
    /// it, so the handlers wired below stay attached.
    /// </summary>
    public ChatSession Session { get; }
    /// <summary>The app you were in when the bar opened. null for freeform.</summary>
    public FrontApp? FrontApp { get; private set; }
    /// <summary>Captured text offered to the next answer.</summary>
    public string? Context { get; private set; }
    /// <summary>
    /// Set and cleared together with Context. Header shows the context chip only when both are
    /// non-null.
    /// </summary>
    public string? ContextSource { get; private set; }
    /// <summary>
    /// Toggled by the header button. When true, neither losing focus nor a successful paste hides
    /// the bar.
    /// </summary>
    public bool Pinned { get; private set; }
    /// <summary>
    /// Swaps the area under the composer for the recent-conversation list. HideBar turns it off, so
    /// the next opening shows the conversation.
    /// </summary>
    public bool ShowHistory { get; private set; }
    /// <summary>
    /// True until settings record onboarding. Send clears it, and while it is true StartersRow adds
    /// the intro card.
    /// </summary>
    public bool Coached { get; private set; }
    /// <summary>
    /// Set only by ShowFor. When non-null, PasteAnswer writes the answer into this field through
    /// FieldBridge instead of pasting into the front app.
    /// </summary>
    public FocusedField? Target { get; private set; }

    public BarWindow(AppModel model)
    {
        _model = model;
        Session = new ChatSession(model);
        Coached = !model.Settings.Onboarded;
        _root = new StackPanel { Width = BarWidth };
        _draft = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLines = 8, MinLines = 1,
            FontSize = 15, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Padding = new Thickness(0, 4, 0, 4), VerticalContentAlignment = VerticalAlignment.Top,
        };
        _transcript = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = TranscriptMax,
        };
        _below = new StackPanel();
        _hint = new TextBlock { FontSize = 15, IsHitTestVisible = false, Margin = new Thickness(2, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
        _actionHost = new ContentControl { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 0, 0) };

        Title = "FendaRex command bar";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // Width is fixed and height follows content, which is why FitToContent re-places the
        // window after each change.
        SizeToContent = SizeToContent.Height;
        Width = BarWidth;
        AutomationProperties.SetName(this, Title);
        Content = _root;

        SourceInitialized += (_, _) =>
        {
            // The tool-window style and the acrylic backdrop both need a native handle, and that
            // only exists from SourceInitialized on.
            Native.MakeToolWindow(new WindowInteropHelper(this).Handle);
            Glass.Acrylic(this);
        };
        Deactivated += (_, _) =>
        {
            // Focus can bounce away just after the bar is activated. Within 600 ms of Present the
            // bar takes focus back instead of hiding. For example, a deactivation 0.3 s after
            // showing calls Activate, while one at 0.7 s hides the bar unless it is pinned,
            // KeepOpen is set or an answer is streaming.
            if (DateTimeOffset.UtcNow - _shownAt < TimeSpan.FromMilliseconds(600))
            {
                Activate();
                return;
            }
            if (!Pinned && !_model.Settings.KeepOpen && !Session.Streaming) HideBar();
        };
        PreviewKeyDown += OnKey;
        _draft.TextChanged += (_, _) =>
        {
            // The hint is a placeholder drawn under the box, so it shows only while the text is
            // empty.
            _hint.Visibility = _draft.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Send is enabled only for non-blank text, so "   " disables it. This is skipped while
            // streaming because the action button is then the stop button.
            if (_action is { } a && !Session.Streaming) a.IsEnabled = _draft.Text.Trim().Length > 0;
            if (_settingDraft) return;
            Session.Draft = _draft.Text;
            // The below area depends on the draft: the starters row needs it empty, and the
            // verdict row sizes and checks its text.
            RebuildBelowComposer();
        };
        _draft.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
        AutomationProperties.SetName(_draft, "Your request");
        AutomationProperties.SetAutomationId(_draft, "draft");
        // A content change refreshes the below area, the action button and placement, but leaves
        // the header and footer as they are.
        Session.Changed += () => { SyncDraft(); RebuildBelowComposer(); UpdateAction(); FitToContent(); };
        Session.PropertyChanged += (_, e) =>
        {
            // A draft set from code, such as a starter, a redaction or an error retry, flows back
            // into the text box here.
            if (e.PropertyName == nameof(ChatSession.Draft)) SyncDraft();
            else if (e.PropertyName is nameof(ChatSession.Streaming) or nameof(ChatSession.Target) or nameof(ChatSession.Error))
            {
                RebuildBelowComposer(); UpdateAction(); FitToContent();
            }
        };
        model.PropertyChanged += (_, e) =>
        {
            // Settings, auth and history feed the preference menu, footer and history list, so any
            // of them forces a full rebuild.
            if (e.PropertyName is nameof(AppModel.Settings) or nameof(AppModel.Auth) or nameof(AppModel.History)) Rebuild();
        };
        Rebuild();
    }

    /// <summary>
    /// The equality check avoids moving the caret when the change came from typing in the box. When
    /// text is written, the caret goes to the end so typing continues after it.
    /// </summary>
    private void SyncDraft()
    {
        if (_draft.Text == Session.Draft) return;
        _settingDraft = true;
        _draft.Text = Session.Draft;
        _draft.CaretIndex = _draft.Text.Length;
        _settingDraft = false;
        RebuildBelowComposer();
    }

    public bool IsBarVisible => IsVisible;

    /// <summary>
    /// The bar hides only if it is both visible and focused. A visible bar behind other windows is
    /// brought forward through ShowBar instead.
    /// </summary>
    public void Toggle()
    {
        if (IsVisible && IsActive) HideBar();
        else ShowBar();
    }

    /// <summary>
    /// The hotkey: remember what you were looking at, then show the bar.
    /// If the bar is already open, the remembered app stays.
    /// </summary>
    public void ShowBar(string? seed = null)
    {
        // While the bar is open it is itself in front, so asking the bridge again would lose the
        // app the user came from.
        FrontApp? front = IsVisible ? FrontApp : _model.Bridge.FrontApp();
        FrontApp = front;
        // A hotkey opening is never aimed at a field, so any earlier ShowFor target is dropped.
        Target = null;
        string? context = null, source = null;
        // The selection wins over the clipboard. The clipboard is read only when the selection
        // gave nothing, ReadSelection is off or there is no front app.
        if (_model.Settings.ReadSelection && front is { } f)
        {
            var selected = _model.Bridge.SelectedText(f);
            if (selected is { } s) { context = s; source = "Selection from " + f.Name; }
        }
        if (context is null && _model.Settings.AttachClipboard)
        {
            if (_model.Bridge.ClipboardText() is { } clip) { context = clip; source = "Clipboard"; }
        }
        Context = context;
        ContextSource = source;
        // A null seed keeps whatever draft is already there.
        if (seed is not null) Session.Draft = seed;
        Present(front);
    }

    /// <summary>Opens the bar aimed at a particular field, with its text as context.</summary>
    public void ShowFor(string seed, string context, string source, FocusedField field)
    {
        // Unlike ShowBar, this resets the session, so any earlier conversation is dropped. An
        // empty context becomes null, and its source is then cleared too.
        FrontApp = field.App;
        Target = field;
        Context = string.IsNullOrEmpty(context) ? null : context;
        ContextSource = Context is null ? null : source;
        Session.Reset();
        Session.Draft = seed;
        Present(field.App);
    }

    private void Present(FrontApp? front)
    {
        // The site is "none" when there is no front app or its kind has no key.
        _model.Activity.Track("bar_opened", ("site", (front is null ? null : AppKinds.Key(front.Kind)) ?? "none"));
        Rebuild();
        Place();
        // Stamped before Show and Activate, so a deactivation raised during activation already
        // sees the new time.
        _shownAt = DateTimeOffset.UtcNow;
        Show();
        Activate();
        _draft.Focus();
        // Both logical and keyboard focus are set, so typing goes straight into the draft.
        Keyboard.Focus(_draft);
        App.Current?.Diag("bar shown" + (front is null ? "" : " over " + front.Name));
    }

    public void HideBar()
    {
        // Returning early on a hidden bar also skips giving focus back to the app a second time.
        if (!IsVisible) return;
        Hide();
        ShowHistory = false;
        // Give the app you came from back its focus, or "paste" pastes somewhere else.
        if (FrontApp is { } f && Native.IsWindow(f.Hwnd)) Native.BringToFront(f.Hwnd);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The window object, session and wired handlers therefore live for the whole run of the
        // app.
        e.Cancel = true;          // the bar stays resident
        HideBar();
    }

    /// <summary>
    /// With sameScreen the bar uses the monitor it is already on, for refits. Otherwise it uses the
    /// monitor under the mouse, for openings. Top sits near 22% down the work area, lowered by 60,
    /// and never above the area's top. For example, a top of 0, a height of 1000 and a bar of 200
    /// give 220 - 100 + 60 = 180.
    /// </summary>
    private void Place(bool sameScreen = false)
    {
        var area = sameScreen
            ? Screens.ToDips(this, System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea)
            : Screens.WorkArea(this, Screens.Mouse());
        // Forces layout so ActualHeight reflects the newest content. The 120 floor keeps a
        // not-yet-measured window from being placed too high.
        UpdateLayout();
        var height = Math.Max(ActualHeight, 120);
        Left = area.Left + (area.Width - BarWidth) / 2;
        Top = Math.Max(area.Top, area.Top + area.Height * 0.22 - height / 2 + 60);
    }

    /// <summary>
    /// Each press steps back one level: stop a streaming answer, leave history, clear the
    /// conversation and context, and only then hide. Clearing keeps FrontApp and Target.
    /// </summary>
    public void Escape()
    {
        if (Session.Streaming) { Session.Stop(); return; }
        if (ShowHistory) { ShowHistory = false; Rebuild(); return; }
        if (Session.Messages.Count > 0 || Context is not null) { Session.Reset(); Context = null; ContextSource = null; Rebuild(); return; }
        HideBar();
    }

    public void NewChat()
    {
        Session.Reset();
        Context = null;
        ContextSource = null;
        Target = null;
        ShowHistory = false;
        Rebuild();
    }

    public void Send()
    {
        // Captured first, so the context goes with this send and is then dropped.
        var context = Context;
        Session.Send(Session.Draft, context);
        if (context is not null) { Context = null; ContextSource = null; }   // sent once, then gone
        Coached = false;
        // The onboarded setting is written only the first time, not on every send.
        if (!_model.Settings.Onboarded) _model.Update(s => s.Onboarded = true);
        Rebuild();
    }

    public void RedactDraft()
    {
        // Only the draft is redacted, not Context. Setting Session.Draft raises PropertyChanged,
        // and SyncDraft then shows the result in the box. The tracked number is the total count
        // over all findings.
        var r = Verdicts.RedactPii(Session.Draft);
        Session.Draft = r.Text;
        _model.Activity.Track("redaction", ("n", r.Findings.Sum(f => f.Count)));
    }

    public void CopyAnswer()
    {
        if (Session.LastAnswer is { } a) Ui.Copy(a.Content);
    }

    public void PasteAnswer()
    {
        // Without an answer there is nothing to paste. Without a front app the answer is copied
        // instead.
        if (Session.LastAnswer is not { } answer) return;
        if (FrontApp is not { } front) { CopyAnswer(); return; }   // nothing to paste into: fall back to copy
        // The work is queued on the dispatcher, so it runs after the current key or click handler
        // returns and can await the paste.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            bool ok;
            // Any outcome except Failed counts as success when writing into a target field.
            if (Target is { } field) ok = await FieldBridge.SetText(answer.Content, field) != EditOutcome.Failed;
            else
            {
                if (!Pinned && !_model.Settings.KeepOpen) Hide();   // give focus back first
                // If the bar was already hidden just above, HideBar below returns at once and does
                // not bring the app forward again.
                ok = await _model.Bridge.Paste(answer.Content, front);
            }
            // The n value is 1 for a successful paste and 0 otherwise.
            _model.Activity.Track("paste_back", ("site", AppKinds.Key(front.Kind)), ("n", ok ? 1 : 0));
            if (ok && !Pinned && !_model.Settings.KeepOpen) HideBar();
        });
    }

    /// <summary>
    /// This is a preview handler, so it runs before the text box sees the key. Plain Enter can be
    /// swallowed to send, while Shift+Enter reaches the box as a newline. Ctrl+Enter in the draft
    /// also sends, because only Shift is excluded. Ctrl+Shift+Enter skips that branch and pastes.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (e.Key == Key.Escape) { Escape(); e.Handled = true; return; }
        if (e.Key == Key.Enter && !shift && Keyboard.FocusedElement == _draft)
        {
            // While streaming, Enter is swallowed without sending.
            if (!Session.Streaming) Send();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Enter && ctrl && shift) { PasteAnswer(); e.Handled = true; return; }
        // All the remaining shortcuts need Ctrl.
        if (!ctrl) return;
        switch (e.Key)
        {
            case Key.N: NewChat(); e.Handled = true; break;
            case Key.H: ShowHistory = !ShowHistory; Rebuild(); e.Handled = true; break;
            // Ctrl+. is consumed even when nothing is streaming.
            case Key.OemPeriod: if (Session.Streaming) Session.Stop(); e.Handled = true; break;
            // Ctrl+C without Shift is left unhandled, so the text box still copies its own
            // selection.
            case Key.C when shift: CopyAnswer(); e.Handled = true; break;
        }
    }

    // ----- Verdict -----

    private Verdict CurrentVerdict => new(Session.Draft + (Context is null ? "" : "\n" + Context));

    private void FitToContent()
    {
        // Height auto-grows with content; keep the window anchored near the same screen centre.
        if (!IsVisible) return;
        UpdateLayout();
        // Using the current monitor keeps the bar where it opened even if the mouse has since
        // moved to another screen.
        Place(sameScreen: true);
    }

    // ---------------------------------------------------------------- rendering

    private static void Detach(FrameworkElement e)
    {
        // Reused controls must leave their old panel before being added to a new one, because WPF
        // throws when an element already has a logical parent.
        if (e.Parent is Panel p) p.Children.Remove(e);
    }

    private void Rebuild()
    {
        // The old header and footer are discarded. Composer and Answer move the long-lived
        // controls out of their old containers.
        _root.Children.Clear();
        _root.Children.Add(Header());
        _root.Children.Add(Composer());
        // One slot under the composer that is refilled on every change, so the
        // composer keeps its keyboard focus and selection while the rest updates.
        _root.Children.Add(_below);
        RebuildBelowComposer();
        _root.Children.Add(Footer());
        FitToContent();
    }

    private void RebuildBelowComposer()
    {
        // History replaces everything else. Otherwise the verdict row comes first, then any error
        // banner, then starters or the transcript. Starters show only with no messages, an empty
        // draft and no context, so typing one character swaps them out.
        _below.Children.Clear();
        if (ShowHistory) { _below.Children.Add(History()); return; }
        _below.Children.Add(VerdictRow());
        if (Session.Error is { } err) _below.Children.Add(Fx.M(Ui.ErrorBanner(err, ErrorAction(err)), 14, 0, 14, 10));
        if (Session.Messages.Count == 0 && Session.Draft.Length == 0 && Context is null) _below.Children.Add(StartersRow());
        else if (Session.Messages.Count > 0) _below.Children.Add(Answer());
    }

    private UIElement Header()
    {
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(new Image { Source = BrandMark.Image(null), Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center });
        // The context chip takes priority. Without context the header names the front app, and in
        // freeform mode it shows only the brand mark.
        if (ContextSource is { } src && Context is { } ctx) left.Children.Add(Fx.M(ContextChip(src, ctx), 8, 0, 0, 0));
        else if (FrontApp is { } fa) left.Children.Add(Fx.Id(Fx.M(Ui.Text("Over " + fa.Name, 12, null, Ui.Secondary), 8, 0, 0, 0), "front-app"));

        var right = new StackPanel { Orientation = Orientation.Horizontal };
        right.Children.Add(PreferMenu());
        right.Children.Add(Ui.IconButton("\uE81C", "History (Ctrl+H)", () => { ShowHistory = !ShowHistory; Rebuild(); }, 14));
        right.Children.Add(Ui.IconButton(Pinned ? "\uE77A" : "\uE718", Pinned ? "Unpin" : "Keep open", () => { Pinned = !Pinned; Rebuild(); }, 14));
        right.Children.Add(Ui.IconButton("\uE710", "New chat (Ctrl+N)", NewChat, 14));
        right.Children.Add(Ui.IconButton("\uE711", "Close (Esc)", HideBar, 14));
        return Fx.M(Ui.Split(left, right, 8), 14, 8, 8, 4);
    }

    private Border ContextChip(string source, string text)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // The source string alone picks the icon: exactly "Clipboard" gets one glyph, and any
        // other source gets the other.
        row.Children.Add(Ui.Icon(source == "Clipboard" ? "\uE77F" : "\uE8E9", 11));
        row.Children.Add(Fx.M(Ui.Text(source + " · " + Format.Count(text.Length) + " characters", 12, null, Ui.Secondary), 5, 0, 0, 0));
        if (FrontApp is { } front)
            foreach (var (label, prompt) in front.QuickActions)
                row.Children.Add(Ui.LinkButton(label, () => { Session.Draft = prompt; Send(); }));
        // Dropping the context clears both values and rebuilds, so the header falls back to the
        // front-app label.
        row.Children.Add(Ui.IconButton("\uE711", "Drop the context", () => { Context = null; ContextSource = null; Rebuild(); }, 10));

        var chip = new Border
        {
            Child = row, CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 0, 2, 0), Height = 26, ToolTip = text.Length > 400 ? text[..400] : text,
            VerticalAlignment = VerticalAlignment.Center,
        };
        chip.SetResourceReference(Border.BackgroundProperty, "SubtleFillColorSecondaryBrush");
        AutomationProperties.SetAutomationId(chip, "ctx");
        return chip;
    }

    private UIElement PreferMenu()
    {
        // The menu and its check marks are rebuilt with each header. The ticked item is the preset
        // equal to the current objective.
        var current = _model.Settings.Objective.PresetLabel;
        var button = new Button
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 2, 6, 2), MinHeight = 0,
            ToolTip = "What the router should prefer",
            Content = Ui.Row(Ui.Icon("\uE9E9", 11), Ui.Text(current, 12, FontWeights.Medium, Ui.Secondary)),
        };
        AutomationProperties.SetName(button, "Prefer " + current);

        var menu = new ContextMenu();
        foreach (var (label, obj) in Objective.Presets)
        {
            var item = new MenuItem { Header = label, IsChecked = _model.Settings.Objective == obj };
            item.Click += (_, _) => _model.Update(s => s.Objective = obj);
            menu.Items.Add(item);
        }
        // The menu opens on a plain click, anchored to the button, instead of waiting for a right
        // click.
        button.Click += (_, _) => { menu.PlacementTarget = button; menu.IsOpen = true; };
        return button;
    }

    private UIElement Composer()
    {
        // The draft, hint and action host are taken out of the previous composer grid before being
        // placed in this new one.
        Detach(_draft);
        Detach(_hint);
        var placeholder = FrontApp is { } f ? "Ask about " + f.Name + ", or anything…" : "Ask the router…";

        var grid = new Grid { Margin = new Thickness(14, 0, 14, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _hint.Text = placeholder;
        _hint.Foreground = Ui.Tertiary;
        _hint.Visibility = _draft.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The hint and the draft share one grid cell. The draft is added second and has a
        // transparent background, so the placeholder shows through, and the hint ignores hit tests
        // so clicks reach the box.
        var textStack = new Grid();
        textStack.Children.Add(_hint);
        textStack.Children.Add(_draft);
        grid.Children.Add(textStack);
        Detach(_actionHost);
        UpdateAction();
        Grid.SetColumn(_actionHost, 1);
        grid.Children.Add(_actionHost);
        return grid;
    }

    /// <summary>
    /// Kept so TextChanged can enable or disable the send button without rebuilding it.
    /// </summary>
    private Button? _action;

    /// <summary>
    /// A new button replaces the old one on each call: a stop button while streaming, otherwise a
    /// send button enabled only by non-blank text. The automation id follows the same state.
    /// </summary>
    private void UpdateAction()
    {
        Button b;
        if (Session.Streaming)
        {
            b = Ui.IconButton("\uE71A", "Stop the answer (Ctrl+.)", Session.Stop, 14);
            b.SetResourceReference(Control.BackgroundProperty, "ControlFillColorDefaultBrush");
        }
        else
        {
            b = Ui.Button("", Send, primary: true, icon: "\uE724", tooltip: "Send (Enter)");
            b.IsEnabled = _draft.Text.Trim().Length > 0;
        }
        _action = b;
        b.Width = 32; b.Height = 32; b.Padding = new Thickness(0); b.MinHeight = 0;
        AutomationProperties.SetAutomationId(b, Session.Streaming ? "stop" : "send");
        _actionHost.Content = b;
    }

    private UIElement VerdictRow()
    {
        // The verdict covers the draft plus the attached context, joined by a newline, so the
        // token count and secret check include both.
        var verdict = CurrentVerdict;
        var row = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 14, 0) };
        // The local helper gives every chip the same right and bottom spacing.
        void Add(UIElement e) { if (e is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 6, 6); row.Children.Add(e); }

        if (verdict.Tokens > 0) Add(Ui.Chip("~" + Format.Count(verdict.Tokens) + " tokens", Ui.Tone.Plain, null, true));
        if (verdict.Sentence is { } sentence)
        {
            // The warning tone and glyph appear only when the verdict reports a secret.
            Add(Fx.Id(Ui.Chip(sentence, verdict.HasSecret ? Ui.Tone.Warn : Ui.Tone.Plain, verdict.HasSecret ? "\uE8D7" : "\uE7B3"), "verdict"));
            Add(Fx.Named(Fx.Id(Ui.LinkButton("Redact", RedactDraft), "redact"), "Redact the personal data"));
        }
        if (!_model.IsSignedIn && verdict.Tokens > 0) Add(Ui.Chip("Checked here · sign in to send", glyph: "\uE72E"));
        if (Session.Streaming && Session.Target is { } t) Add(Fx.Id(Ui.Chip("Answering with " + t, Ui.Tone.Balanced, "\uE950", true), "target"));

        // An empty row is collapsed, so its margin takes no space.
        row.Visibility = row.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        return row;
    }

    /// <summary>
    /// A first run shows a short card on how the bar works, then the starter buttons; those that
    /// need the clipboard are disabled while it holds no text.
    /// </summary>
    private UIElement StartersRow()
    {
        var col = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        if (Coached)
        {
            // The intro card appears only while Coached is true, which lasts until the first send.
            var card = Ui.Row(Ui.Icon("\uE945", 14, Ui.Clay),
                Fx.W(Ui.Caption("Type a request and press Enter. The router picks the model and says which one, what it cost and how long it took. Nothing leaves this PC until you send.", true), 560));
            col.Children.Add(Fx.Id(new Border
            {
                Child = card,
                Background = Ui.Clay is SolidColorBrush clay ? new SolidColorBrush(clay.Color) { Opacity = 0.08 } : Brushes.Transparent,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10), Margin = new Thickness(14, 0, 14, 8),
            }, "coach"));
        }
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 14, 0) };
        // The clipboard is read once here only to set the enabled state. Each click reads it
        // again, since it may have changed since the row was drawn.
        var clip = _model.Bridge.ClipboardText();
        foreach (var (label, icon, prompt, needsClip) in Starters)
        {
            Button b = Ui.Button(label, () =>
            {
                // If the clipboard holds text, it becomes the context and the prompt is sent at
                // once. If not, the prompt is only placed in the draft for the user to finish.
                if (needsClip && _model.Bridge.ClipboardText() is { } c) { Context = c; ContextSource = "Clipboard"; Session.Draft = prompt; Send(); }
                else { Session.Draft = prompt; _draft.Focus(); }
            }, icon: icon);
            b.FontSize = 12; b.IsEnabled = !needsClip || clip != null;
            b.Margin = new Thickness(0, 0, 6, 6);
            b.Padding = new Thickness(10, 3, 10, 4); b.MinHeight = 26;
            wrap.Children.Add(Fx.Id(b, "starter"));
        }
        col.Children.Add(wrap);
        return col;
    }

    /// <summary>
    /// Starters that need the clipboard send immediately with it as context. The others only fill
    /// the draft, which is why their prompts end mid-sentence with a space.
    /// </summary>
    private static readonly (string Label, string Icon, string Prompt, bool NeedsClip)[] Starters =
    {
        ("Summarise the clipboard", "\uE8E3", "Summarise this in three bullet points:", true),
        ("Fix the writing", "\uE8D2", "Fix spelling and grammar, keep the meaning and tone:", true),
        ("Explain the clipboard", "\uEA80", "Explain this plainly:", true),
        ("Draft an e-mail", "\uE715", "Draft a short, polite e-mail that ", false),
        ("Write code", "\uE943", "Write a function that ", false),
    };

    /// <summary>
    /// Every message is drawn in order. Questions are muted and capped at 80 units high. Answers
    /// get reasoning, content or a waiting row, then decision chips and feedback.
    /// </summary>
    private UIElement Answer()
    {
        var col = new StackPanel { Margin = new Thickness(14, 0, 14, 8) };
        foreach (var m in Session.Messages)
        {
            if (m.Role == "user")
            {
                var question = Ui.Text(m.Content, 13, null, Ui.Secondary, true);
                question.MaxHeight = 80;
                col.Children.Add(Fx.M(question, 0, 0, 0, 10));
            }
            else
            {
                var block = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
                AutomationProperties.SetAutomationId(block, "answer");
                // Reasoning is attached only to the latest answer, and only when thinking text
                // exists.
                if (Session.Thinking.Length > 0 && m.Id == Session.LastAnswer?.Id)
                    block.Children.Add(new Expander
                    {
                        Header = Ui.Text("Reasoning", 12, brush: Ui.Secondary),
                        Content = Fx.M(Ui.Caption(Session.Thinking, true), 0, 4, 0, 4),
                        IsExpanded = false,
                    });
                // An empty answer during streaming shows a spinner. It names the target model once
                // one is known, and says "Routing…" before that.
                if (m.Content.Length == 0 && Session.Streaming)
                {
                    var waiting = Session.Target is { } t ? "Waiting for " + t + "…" : "Routing…";
                    block.Children.Add(Fx.Id(Ui.Row(Ui.Spinner(14), Ui.Caption(waiting, true)), "status"));
                }
                else block.Children.Add(Markdown.Render(m.Content));
                if (m.Decision is { } d) block.Children.Add(Fx.M(Ui.Split(Ui.DecisionChips(d, _model.Settings.TraceUrl(d.RequestId)), FeedbackButtons(d), 8), 0, 6, 0, 0));
                col.Children.Add(block);
            }
        }
        // The single transcript viewer is refilled and moved into the new stack, and it is
        // scrolled to the newest message.
        _transcript.Content = col;
        _transcript.ScrollToBottom();
        Detach(_transcript);
        var stack = new StackPanel();
        stack.Children.Add(_transcript);
        // Copy and paste actions appear only once the last answer has text and streaming has
        // finished.
        if (Session.LastAnswer is { Content.Length: > 0 } && !Session.Streaming) stack.Children.Add(Actions());
        return stack;
    }

    private UIElement FeedbackButtons(Decision d)
    {
        // Null means no feedback yet. True colours the up button and false colours the down
        // button, and each click rebuilds to redraw the state.
        bool? given = Session.FeedbackGiven.TryGetValue(d.RequestId, out var v) ? v : null;
        var up = Ui.IconButton("\uE8E1", "Good answer", () => { Session.Feedback(d, true); Rebuild(); }, 12);
        var down = Ui.IconButton("\uE8E0", "Poor answer", () => { Session.Feedback(d, false); Rebuild(); }, 12);
        if (given == true) ((TextBlock)up.Content).Foreground = Ui.Success;
        if (given == false) ((TextBlock)down.Content).Foreground = Ui.Danger;
        up.IsEnabled = down.IsEnabled = d.RequestId.Length > 0;    // no request id → nothing to attach the feedback to
        var row = Ui.Row(up, down);
        AutomationProperties.SetAutomationId(row, "feedback");
        return row;
    }

    private UIElement Actions()
    {
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(Fx.Id(Ui.Button("Copy", CopyAnswer, icon: "\uE8C8", tooltip: "Copy the answer (Ctrl+Shift+C)"), "copy"));
        // Paste is offered only when the remembered app has a known kind. Copy is always offered.
        if (FrontApp is { Kind: not AppKind.None } front)
            left.Children.Add(Fx.Id(Fx.M(Ui.Button("Paste into " + front.Name, PasteAnswer, primary: true, icon: "\uE77F", tooltip: "Put the answer where the cursor was (Ctrl+Shift+Enter)"), 8, 0, 0, 0), "paste"));
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        if (Session.LastConversation is { } info)
        {
            // The memory count and the subject-change chip come from the last conversation's info,
            // when there is any.
            if (info.Remembered.Count > 0) right.Children.Add(Ui.Chip($"Remembered {info.Remembered.Count}", Ui.Tone.Reasoning, "\uE9D2"));
            if (info.TopicShift) right.Children.Add(Fx.M(Ui.Chip("New subject", Ui.Tone.Warn, "\uE8AB"), 6, 0, 0, 0));
        }
        return Fx.M(Ui.Split(left, right, 8), 14, 0, 14, 10);
    }

    private UIElement History()
    {
        var col = new StackPanel { Margin = new Thickness(14, 0, 14, 10) };
        // The Clear link appears only when there are entries. An empty placeholder element keeps
        // the split layout.
        col.Children.Add(Ui.Split(Ui.Text("Recent", 12, FontWeights.SemiBold, Ui.Secondary),
            _model.History.Count > 0 ? Ui.LinkButton("Clear", () => { _model.ClearHistory(); Rebuild(); }, Ui.Secondary) : new FrameworkElement(), 8));
        if (_model.History.Count == 0)
        {
            col.Children.Add(Fx.M(Ui.Caption("Nothing yet. Conversations you hold here stay on this PC; the workspace keeps its own list in the main window.", true), 0, 6, 0, 0));
            return col;
        }
        var list = new StackPanel();
        foreach (var t in _model.History)
        {
            var row = Ui.Split(Ui.Text(t.Title, 13), Ui.Text(Relative(t.UpdatedAt), 11, brush: Ui.Secondary), 8);
            var b = new Button
            {
                Content = row,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 6, 8, 6), HorizontalContentAlignment = HorizontalAlignment.Stretch, MinHeight = 0,
            };
            // Choosing an entry loads it into the session and switches back to the conversation
            // view.
            b.Click += (_, _) => { Session.Load(t); ShowHistory = false; Rebuild(); };
            list.Children.Add(b);
        }
        col.Children.Add(new ScrollViewer { Content = list, MaxHeight = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 6, 0, 0) });
        return col;
    }

    private UIElement Footer()
    {
        // The dot's colour shows whether the user is signed in. The right side shows the keyboard
        // hints and the configured shortcut's label.
        var left = Ui.Row(Ui.Dot(_model.IsSignedIn ? Ui.Success : Ui.Tertiary), Fx.Id(Ui.Text(_model.RouterLabel, 11, brush: Ui.Secondary), "router"));
        var right = Ui.Text("Enter to send · Esc to step back · " + Hotkey.Named(_model.Settings.Shortcut).Label, 11, brush: Ui.Tertiary);
        return Fx.M(Ui.Split(left, right, 8), 14, 0, 14, 10);
    }

    /// <summary>
    /// The button that fixes an error, if there is one: an expired session hides the bar and opens the
    /// workspace settings, and a failure worth retrying puts the text of the last request back in the box.
    /// Anything else gets none.
    /// </summary>
    private Action? ErrorAction(PlatformError e) => e.Code switch
    {
        PlatformError.ErrorCode.Authentication or PlatformError.ErrorCode.OnPremRequired => () =>
        {
            // The bar is topmost, so hiding it first keeps it from covering the settings window.
            HideBar();
            App.Current?.ShowSettings("workspace");
        },
        PlatformError.ErrorCode.RateLimit or PlatformError.ErrorCode.Upstream or
            PlatformError.ErrorCode.Network or PlatformError.ErrorCode.Server =>
            () =>
            {
                // A retry only restores the last question to the draft; the user still presses
                // Enter. With no earlier question, nothing changes.
                if (Session.Messages.LastOrDefault(m => m.Role == "user") is { } q) Session.Draft = q.Content;
            },
        _ => null,
    };

    /// <summary>
    /// Elapsed times are truncated, so 90 minutes gives "1 h ago". A timestamp in the future has a
    /// negative age and reads "just now". From 30 days on, it shows the local day and short month
    /// name.
    /// </summary>
    public static string Relative(DateTimeOffset t)
    {
        var age = DateTimeOffset.UtcNow - t;
        if (age < TimeSpan.FromMinutes(1)) return "just now";
        if (age < TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes} min ago";
        if (age < TimeSpan.FromDays(1)) return $"{(int)age.TotalHours} h ago";
        if (age < TimeSpan.FromDays(30)) return $"{(int)age.TotalDays} d ago";
        return t.LocalDateTime.ToString("d MMM", System.Globalization.CultureInfo.CurrentCulture);
    }
}
