using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AlviDex;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;

namespace FendaRex;

/// <summary>
/// The dynamic island: a borderless, always-on-top centre-top window holding
/// one line, the colour of the last assistant decision, the prompt being
/// answered, a fix it applied, a problem it saw or your routing dashboard.
///
/// Folded to a notch when nothing is happening, a line when something is, the
/// full card when you hover. Events appear, replace one another and fold back
/// by themselves; the dismiss button clears what is being shown, and
/// hovering keeps it open.
///
/// Layout is measured and the window resizes to fit, so the card never clips
/// and sits flush against the top edge of the screen.
/// </summary>
sealed class IslandWindow : Window
{
    public enum Mode
    {
        Folded,
        Compact,
        Expanded
    }

    readonly AppModel _model;
    readonly BarWindow _bar;
    readonly Assistant _assistant;
    /// <summary>
    /// This 4 s default is replaced by each event's linger and by the hover-leave delay.
    /// </summary>
    readonly DispatcherTimer _fold = new() { Interval = TimeSpan.FromSeconds(4) };
    readonly DispatcherTimer _pointer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    readonly Border _shape = new()
    {
        Background = Brushes.Black,
        BorderThickness = new Thickness(0.5),
        SnapsToDevicePixels = true
    };
    /// <summary>
    /// This is the folded notch size in DIPs. It also sets the minimum compact width and the width
    /// used for centring.
    /// </summary>
    static readonly System.Windows.Size FoldedSize = new(160, 10);
    IslandEvent? _event;
    bool _hovering;

    public Mode Current { get; private set; } = Mode.Folded;

    public IslandWindow(AppModel model, BarWindow bar, Assistant assistant)
    {
        _model = model;
        _bar = bar;
        _assistant = assistant;
        Title = "FendaRex island";
        AutomationProperties.SetName(this, Title);
        // No chrome and never the foreground: showing this must not take focus,
        // or typing into an app stops after the first result appears.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight;
        Content = _shape;
        // The handle only exists once the source is initialized, so the window is made
        // non-activating here rather than in the constructor.
        SourceInitialized += (_, _) => Native.MakeNonActivating(new System.Windows.Interop.WindowInteropHelper(this).Handle);

        // Idle folding: after a moment with nothing to show, slip back to the
        // notch so the island never sits there doing nothing.
        _fold.Tick += (_, _) =>
        {
            _fold.Stop();
            FoldIfIdle();
        };

        // Hovering is detected by polling the pointer against our own bounds.
        // WPF mouse events stop arriving while another window owns the screen
        // (a full-screen app, a game), so the island would stay frozen open
        // over anything running there. Polling in physical pixels keeps hover
        // true however much focus another app has.
        _pointer.Tick += (_, _) => PollPointer();

        IslandCenter.Shared.Changed += EventChanged;
        model.SettingsChanged += SettingsChanged;
        model.PropertyChanged += (_, e) =>
        {
            // Usage and sign-in state are drawn only on the expanded dashboard, so other modes
            // skip the rebuild.
            if (e.PropertyName is nameof(AppModel.Usage) or nameof(AppModel.Auth) && Current == Mode.Expanded)
                Render();
        };
        // Resolution and work-area changes move it without waiting for the next render.
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            // Only a width or work-area change can move the top-centre spot, so nothing else
            // triggers placement.
            if (e.PropertyName is nameof(SystemParameters.PrimaryScreenWidth) or nameof(SystemParameters.WorkArea))
                Place();
        };

        // The first render comes before SettingsChanged, so the window already has content to
        // measure when it is shown and placed.
        Render();
        SettingsChanged();
    }

    void SettingsChanged()
    {
        // Pointer polling runs only while the island is enabled and is stopped whenever it is
        // hidden.
        if (_model.Settings.Island)
        {
            if (!IsVisible)
                Show();
            Place();
            _pointer.Start();
        }
        else
        {
            _pointer.Stop();
            if (IsVisible)
                Hide();
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing is turned into hiding, because a WPF window cannot be shown again once closed,
        // and SettingsChanged shows this same instance whenever the island is switched back on.
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// The pointer is tested against our bounds by position, in
    /// physical pixels, which works whether or not anything has focus.
    /// </summary>
    void PollPointer()
    {
        // Mouse.DirectlyOver is WPF's own hit test and stays null while other
        // apps have focus, which is what left the island stuck open.
        if (!IsVisible)
            return;
        var p = Screens.Mouse();
        var d = VisualTreeHelper.GetDpi(this);
        // Left, Top and the actual size are in DIPs, so each is scaled by this window's DPI to
        // match the physical-pixel pointer, with 2 px of slack on every side. At 150% with Left
        // 880 and width 300, the test spans 1318 to 1772.
        Rect bounds = new(Left * d.DpiScaleX - 2, Top * d.DpiScaleY - 2, ActualWidth * d.DpiScaleX + 4, ActualHeight * d.DpiScaleY + 4);
        var hovering = bounds.Contains(p);
        if (hovering != _hovering)
        {
            _hovering = hovering;
            HoverChanged();
        }
    }

    void EventChanged(IslandEvent? e)
    {
        _event = e;
        // Any pending fold belongs to the previous event and must not cut the new one short.
        _fold.Stop();
        if (e is null)
        {
            // Cleared: fold back to whatever it is set to, unless hovering.
            if (_hovering) Render(); else Fold();
            return;
        }
        // Only a folded island is promoted. A card already expanded under the pointer stays
        // expanded when an event replaces another.
        if (Current == Mode.Folded)
            Current = Mode.Compact;
        // An event without a linger starts no timer, so it stays up until it is dismissed or
        // replaced.
        if (e.Linger is { } linger)
        {
            _fold.Interval = linger;
            _fold.Start();
        }
        Render();
    }

    void HoverChanged()
    {
        _fold.Stop();
        if (_hovering)
        {
            Current = Mode.Expanded;
        }
        else
        {
            // Leaving: give a beat so brushing past does not snap shut.
            _fold.Interval = TimeSpan.FromMilliseconds(800);
            _fold.Start();
        }
        Render();
    }

    void FoldIfIdle()
    {
        if (_hovering)
            return;
        // A blocking error keeps the island open until you look at it.
        if (_event is { } e)
        {
            if (e.Linger is not { } linger) { Current = Mode.Compact; Render(); return; }
            // A tick can come early, from the 800 ms hover-leave delay or an interval set for an
            // earlier event, so the remaining time is worked out from when the event was posted.
            // With a 6 s linger posted 4 s ago, the island stays compact and the timer is re-armed
            // for 2 s.
            if (linger - (DateTimeOffset.UtcNow - IslandCenter.Shared.PostedAt) is var left && left > TimeSpan.Zero)
            { Current = Mode.Compact; _fold.Interval = left; _fold.Start(); Render(); return; }
        }
        Fold();
    }

    void Fold()
    {
        Current = Mode.Folded;
        Render();
    }

    /// <summary>The dismiss button: clear what is on and fold back.</summary>
    public void Dismiss()
    {
        IslandCenter.Shared.Clear();
        _hovering = false;
        Fold();
    }

    // ------------------------------------------------------------------
    // Placement

    void Place()
    {
        // Layout is forced so that ActualWidth reflects the child just swapped in by Render.
        // Without this, centring would use the previous mode's width.
        UpdateLayout();
        // If no primary screen is reported, a 1920×1080 area is assumed.
        Rect screen = Screens.ToDips(this, System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? new System.Drawing.Rectangle(0, 0, 1920, 1080));
        // When folded the shape is narrower than the window (which still
        // measures the full card), so centre on the shape to keep it on the
        // button rather than clipped at the edge of the screen.
        var width = Math.Max(ActualWidth, FoldedSize.Width);
        Left = screen.Left + (screen.Width - width) / 2;
        Top = screen.Top;
    }

    // ------------------------------------------------------------------
    // Rendering

    void Render()
    {
        // Black backdrop, white type: the island is the same black on every
        // monitor and every wallpaper, which is how it reads as part of the
        // hardware rather than an app window sitting on the desktop.
        var radius = Current == Mode.Folded ? 6 : Current == Mode.Compact ? 18 : 24;
        _shape.CornerRadius = new CornerRadius(0, 0, radius, radius);
        // The faint white edge is fully transparent on the notch, so the folded shape blends into
        // the screen edge.
        _shape.BorderBrush = new SolidColorBrush(Color.FromArgb(Current == Mode.Folded ? (byte)0 : (byte)0x14, 0xFF, 0xFF, 0xFF));
        // No shadow is drawn on the notch, or when Glass.Flat is set.
        _shape.Effect = Current != Mode.Folded && !Glass.Flat ? new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 10, ShadowDepth = 4, Opacity = 0.35 } : null;
        _shape.Child = Current switch
        {
            Mode.Folded => new Border { Width = FoldedSize.Width, Height = FoldedSize.Height, Background = Brushes.Black },
            Mode.Compact => Compact(),
            _ => Expanded()
        };
        // Every mode change alters the size, so the window is re-centred after each render.
        Place();
    }

    // -- The line, white on black ---------------------------------------

    static TextBlock White(string text, double size = 12, FontWeight? weight = null, double opacity = 1, bool mono = false)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = Brushes.White,
            Opacity = opacity,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        if (weight is { } w)
            block.FontWeight = w;
        if (mono)
            block.FontFamily = Ui.Mono;
        return block;
    }

    static TextBlock WhiteGlyph(string glyph, Brush? brush = null) => new()
    {
        Text = glyph,
        FontFamily = Ui.IconFont,
        FontSize = 12,
        Foreground = brush ?? Brushes.White,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// This is true when any insight returned a secret or used something disabled. It switches the
    /// assistant icon to the violet shield.
    /// </summary>
    bool Grave => _assistant.Insights.Any(i => i.Kind is Insight.InsightKind.SecretReturned or Insight.InsightKind.DisabledUse);

    UIElement Compact()
    {
        var line = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(14, 6, 14, 8),
            MinWidth = FoldedSize.Width - 28,
            Height = 24
        };
        if (_event is { } e)
        {
            line.Children.Add(IconFor(e));
            line.Children.Add(White(LineFor(e), 12, FontWeights.Medium).M(left: 8).Id("island-line"));
            if (e is IslandEvent.Answered done)
                line.Children.Add(White(Format.Usd(done.Decision.CostUsd ?? 0), 11, opacity: 0.7, mono: true).M(left: 8));
        }
        else
        {
            line.Children.Add(new System.Windows.Controls.Image
            {
                Source = BrandMark.Image(Brushes.White),
                Width = 14,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Center
            });
            line.Children.Add(White(_model.RouterLabel, 12, FontWeights.Medium).M(left: 8));
        }
        // Room for a real sentence: "Answering with Router v1.3 (coding)" and the
        // like run well past 360 and were reaching the eye half covered.
        line.MaxWidth = 520;
        return line;
    }

    UIElement IconFor(IslandEvent e) => e switch
    {
        // The thinker has a moving bar on the island as well, so routing reads
        // at a glance even with the window open over something else.
        IslandEvent.Routing or IslandEvent.Answering => new System.Windows.Controls.ProgressBar { IsIndeterminate = true, Width = 28, Height = 3, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center },
        IslandEvent.Fixed { Outcome: EditOutcome.Failed } or IslandEvent.Redacted { Outcome: EditOutcome.Failed } => WhiteGlyph("\uE7BA", Ui.Warning),
        IslandEvent.Answered or IslandEvent.Fixed or IslandEvent.Redacted or IslandEvent.SignedIn => WhiteGlyph("\uE73E", Ui.Success),
        IslandEvent.Failed => WhiteGlyph("\uE7BA", Ui.Warning),
        IslandEvent.Assistant => WhiteGlyph(Grave ? "\uE7B3" : "\uE8D2", Grave ? Ui.Violet : Ui.Warning),
        IslandEvent.DeviceCode => WhiteGlyph("\uE8D7", Ui.Accent),
        IslandEvent.Notice n => WhiteGlyph(n.Icon),
        IslandEvent.Update => WhiteGlyph("\uE896", Ui.Accent),
        _ => WhiteGlyph("\uE946")
    };

    static string LineFor(IslandEvent e) => e switch
    {
        IslandEvent.Answered a =>
            $"{a.Decision.Target} · {Math.Round(a.Decision.Confidence * 100)}%" +
            $"{(a.Decision.LatencyMs is { } latency ? " · " + Format.Ms(latency) : "")}",
        IslandEvent.Fixed f when f.Outcome != EditOutcome.Failed =>
            $"{(f.Auto ? "Auto-fixed" : "Fixed")} {f.Count} in {f.App}",
        IslandEvent.Fixed f => "Could not write into " + f.App,
        IslandEvent.Redacted r when r.Outcome != EditOutcome.Failed =>
            $"Redacted {r.Count} in {r.App}",
        IslandEvent.Redacted r => "Could not redact in " + r.App,
        IslandEvent.DeviceCode d => "Approve " + d.Code + " in the browser",
        _ => e.Line
    };

    // -- The card, on black ----------------------------------------------

    UIElement Expanded()
    {
        var items = new StackPanel { Width = 420, Margin = new Thickness(16, 14, 16, 12) };
        if (_event is { } e)
            foreach (var element in Detail(e))
                items.Children.Add(element);
        else
            items.Children.Add(Dashboard());

        // Actions are flush-left in a row of their own, the way the rest of the
        // apps answer to a card; word-wrapping button bars are a consumer tell.
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        // Hover is reset before folding, so the next pointer poll works it out again against the
        // smaller folded bounds.
        actions.Children.Add(IslandButton("Ask", "\uE756", delegate { _hovering = false; Fold(); _bar.ShowBar(); }, prominent: true,
            tip: "Open the command bar (" + Hotkey.Named(_model.Settings.Shortcut).Label + ")"));
        actions.Children.Add(IslandButton("Workspace", "\uE80A", delegate { _hovering = false; Fold(); App.Current?.ShowMain(); }).M(left: 8));

        // Dismiss sits away from the actions, so an answer does not vanish on a
        // stray click the way it did.
        var dismiss = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        // The dashboard has nothing to clear, so the dismiss button appears only while an event is
        // showing.
        if (_event is not null)
            dismiss.Children.Add(IslandButton("", "\uE711", Dismiss, tip: "Dismiss"));
        items.Children.Add(Ui.Split(actions, dismiss, 8));

        return items;
    }

    IEnumerable<UIElement> Detail(IslandEvent e)
    {
        switch (e)
        {
            case IslandEvent.Routing r:
                yield return Row(null, "Routing", r.Question, Brushes.White);
                yield break;

            case IslandEvent.Answering a:
                yield return Row("\uE950", "Answering with " + a.Target, "Streaming into the bar. Ctrl+. stops it.", Brushes.White);
                yield return IslandButton("Stop", "\uE71A", StopThinking).M(top: 8);
                yield break;

            case IslandEvent.Answered done:
                yield return Row("\uE73E", done.Decision.Summary, done.Preview, Ui.Success);
                var acts = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                // The full last answer is copied when the session has one, otherwise the preview.
                // The "Copied" notice is posted only if the copy succeeded, and it replaces this
                // card.
                acts.Children.Add(IslandButton("Copy answer", "\uE8C8", delegate { if (Ui.Copy(_bar.Session.LastAnswer?.Content ?? done.Preview)) IslandCenter.Shared.Post(new IslandEvent.Notice("Copied", "\uE8C8")); }));
                if (_bar.FrontApp is { Kind: not AppKind.None } target)
                    acts.Children.Add(IslandButton("Paste into " + target.Name, "\uE77F", PasteAnswer, prominent: true).M(left: 8));
                yield return acts;
                yield break;

            case IslandEvent.Failed f:
                yield return Row("\uE7BA", f.Error.Message, f.Error.Action ?? "", Ui.Warning);
                yield break;

            case IslandEvent.Assistant a:
                yield return Row("\uE8D2", a.Headline, $"{a.Count} item{(a.Count == 1 ? "" : "s")} in {a.App}. The badge beside the field has the details.", Ui.Warning);
                var fix = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                // Only the first two insights are considered, and those without an action are
                // skipped, so this adds zero to two buttons.
                foreach (var i in _assistant.Insights.Take(2))
                {
                    if (i.Action is Insight.InsightAction.None)
                        continue;
                    // These are the same kinds that make Grave true. They get a violet Redact
                    // button in place of the insight's own label.
                    bool guard = i.Kind is Insight.InsightKind.SecretReturned or Insight.InsightKind.DisabledUse;
                    var button = IslandButton(guard ? "Redact" : i.ActionLabel, guard ? "\uE7B3" : "\uE945", delegate { _assistant.Act(i); Dismiss(); }, prominent: guard, tint: guard ? Ui.Violet : null);
                    // Margin goes only between buttons, never before the first.
                    if (fix.Children.Count > 0) button.Margin = new Thickness(8, 0, 0, 0);
                    fix.Children.Add(button);
                }
                // "Fix all" appears only if some finding carries a replacement. It is the
                // prominent button only when there are no insights.
                if (_assistant.Findings.Any(f => f.Replacement is not null))
                    fix.Children.Add(IslandButton("Fix all", "\uE8B9", FixAll, prominent: _assistant.Insights.Count == 0).M(left: fix.Children.Count > 0 ? 8 : 0));
                fix.Children.Add(IslandButton("Improve", "\uE945", Improve).M(left: fix.Children.Count > 0 ? 8 : 0));
                yield return fix;
                yield break;

            case IslandEvent.Fixed f:
                yield return Row(f.Outcome == EditOutcome.Failed ? "\uE7BA" : "\uE73E", LineFor(e),
                    f.Outcome != EditOutcome.Failed
                        ? (f.Auto ? "Autopilot corrected the sure slips while you paused." : $"{f.Count} change{(f.Count == 1 ? "" : "s")} written into {f.App}.")
                        : "The control refused the edit; the text is on the clipboard.",
                    f.Outcome == EditOutcome.Failed ? Ui.Warning : Ui.Success);
                // Undo is offered only while the assistant still has something to undo.
                if (_assistant.CanUndo)
                    yield return IslandButton("Undo", "\uE7A7", UndoFix).M(top: 8);
                yield break;

            case IslandEvent.Redacted r:
                yield return Row(r.Outcome == EditOutcome.Failed ? "\uE7BA" : "\uE7B3", LineFor(e),
                    r.Outcome != EditOutcome.Failed
                        ? $"{r.Count} placeholder{(r.Count == 1 ? "" : "s")} now stand where the data was in {r.App}. Undo puts it back."
                        : "The control refused the edit; the data may still be in the field.",
                    r.Outcome == EditOutcome.Failed ? Ui.Warning : Ui.Violet);
                if (_assistant.CanUndo)
                    yield return IslandButton("Undo", "\uE7A7", UndoFix).M(top: 8);
                yield break;

            case IslandEvent.SignedIn s:
                yield return Row("\uE77B", "Signed in to " + s.Label, _model.Settings.IsHostedRouter ? "Connected to FendaRex." : "Connected to your router at " + _model.Settings.BaseUrl + ".", Ui.Success);
                yield break;

            case IslandEvent.DeviceCode d:
                yield return Row("\uE8D7", d.Code, "Approve this code on the page that opened in your browser.", Ui.Accent);
                yield break;

            case IslandEvent.Notice n:
                yield return Row(n.Icon, n.Text, "", Brushes.White);
                yield break;

            case IslandEvent.Update u:
                yield return Row("\uE896", "Version " + u.Version + " is available", "Installing takes a few seconds and keeps your settings and key.", Ui.Accent);
                yield return IslandButton("Update", "\uE896", OpenSettings, prominent: true).M(top: 8);
                yield break;
        }
    }

    UIElement Dashboard()
    {
        var left = new StackPanel();
        left.Children.Add(White(_model.RouterLabel, 13, FontWeights.SemiBold));
        if (_model.Usage is { } u)
            left.Children.Add(White($"{u.Today} today · {u.Total} in {u.Days} days · {Format.Usd(u.CostUsd)}", 11, opacity: 0.7).M(top: 4));
        else if (!_model.IsSignedIn)
            left.Children.Add(White("Sign in to route requests; drafts are checked here meanwhile.", 11, opacity: 0.7).M(top: 4));

        var right = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        right.Children.Add(White(_assistant.Settings.Enabled ? "Assistant on" : "Assistant off", 11, opacity: 0.7));
        right.Children.Add(White(Hotkey.Named(_model.Settings.Shortcut).Label, 11, opacity: 0.5, mono: true).M(top: 4).Right());

        return Ui.Split(left, right, 16);
    }

    /// <summary>Icon on the left in its own fixed column, text beside it: the
    /// glyph-above-title stack read as a prototype.</summary>
    static UIElement Row(string? glyph, string title, string detail, Brush tint)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        UIElement icon = glyph is null
            ? new System.Windows.Controls.Image { Source = BrandMark.Image(Brushes.White), Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Top }
            : new TextBlock { Text = glyph, FontFamily = Ui.IconFont, FontSize = 14, Foreground = tint, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) };
        row.Children.Add(icon);

        var text = new StackPanel();
        // A long decision trail ("Answering with Router v1.3 (coding)") ran off
        // the card edge; it may take two lines under a larger headline.
        var heading = White(title, 13, FontWeights.SemiBold);
        heading.TextWrapping = TextWrapping.Wrap;
        // The heading may wrap, but its height is capped so a long title cannot push the detail
        // and buttons off the card.
        heading.MaxHeight = 40;
        text.Children.Add(heading);
        if (detail.Length > 0)
        {
            var more = White(detail, 11, opacity: 0.7);
            more.TextWrapping = TextWrapping.Wrap;
            more.MaxHeight = 48; // two lines, then the rest is trimmed rather than left off-screen
            text.Children.Add(more.M(top: 2));
        }
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    static Button IslandButton(string text, string glyph, Action action, bool prominent = false, Brush? tint = null, string? tip = null)
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = glyph, FontFamily = Ui.IconFont, FontSize = 12, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        if (text.Length > 0)
            content.Children.Add(White(text, 12, FontWeights.Medium).M(left: 6));

        var button = new Button
        {
            Content = content,
            Padding = new Thickness(10, 4, 10, 5),
            MinHeight = 0,
            BorderThickness = new Thickness(0),
            Background = prominent ? tint ?? Ui.Accent : new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
            Foreground = Brushes.White,
            Template = new System.Windows.Controls.ControlTemplate(typeof(Button))
            {
                VisualTree = new System.Windows.FrameworkElementFactory(typeof(Border))
            }
        };
        button.Template.VisualTree.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        button.Template.VisualTree.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Button.BackgroundProperty));
        button.Template.VisualTree.SetValue(Border.PaddingProperty, new System.Windows.TemplateBindingExtension(Button.PaddingProperty));
        var presenter = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        button.Template.VisualTree.AppendChild(presenter);
        if (tip is not null)
            button.ToolTip = tip;
        // Glyph-only buttons take their tooltip as the accessible name, or "Button" if they have
        // none.
        AutomationProperties.SetName(button, text.Length > 0 ? text : tip ?? "Button");
        button.Click += (_, _) => action();
        return button;
    }


    // -- Actions ------------------------------------------------------------

    void PasteAnswer()
    {
        _bar.PasteAnswer();
        // Every card action clears the island after it runs, so the finished event does not
        // linger.
        Dismiss();
    }

    void FixAll()
    {
        _assistant.ApplyAll();
        Dismiss();
    }

    void Improve()
    {
        _assistant.Improve();
        Dismiss();
    }

    void UndoFix()
    {
        _assistant.Undo();
        Dismiss();
    }

    void OpenSettings()
    {
        // Dismissing first folds the island before the settings window opens.
        Dismiss();
        App.Current?.ShowSettings("about");
    }

    void StopThinking()
    {
        _bar.Session.Stop();   // posts the "Stopped" notice
    }
}
