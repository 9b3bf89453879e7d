/*
 * Shows an Assistant's state as a borderless, topmost window placed beside a caret rectangle given
 * in device pixels. It listens to the assistant's PropertyChanged and, for the properties that
 * affect what is drawn, replaces its whole content with either a compact pill or a wider card.
 * ShowAt and Move record that rectangle and call Place, which converts it to DIPs, fits the window
 * inside the screen's work area and sets Left and Top. The window keeps no copy of findings or
 * insights: each rebuild reads them fresh from the assistant, and every button forwards its action
 * back to it. Closing is turned into hiding, so one instance lives for the whole session.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using AlviDex;

namespace FendaRex;

/// <summary>
/// The ambient writing-assistant companion: a quiet panel that appears
/// just under the focused text field, counts what it finds, and gets out of the
/// way. It never takes focus from the host app (WS_EX_NOACTIVATE), has no title
/// bar and no menu of its own — it's an opinion, not a window, rendered where
/// the user is already typing instead of in a window they have to go and find.
/// </summary>
sealed class BadgeWindow : Window
{
    readonly Assistant _a;
    readonly Border _root;
    /// <summary>
    /// Last caret rectangle in device pixels. It stays Rect.Empty until the first ShowAt or Move,
    /// and Place does nothing while it is empty.
    /// </summary>
    Rect _anchor = Rect.Empty;

    public BadgeWindow(Assistant assistant)
    {
        _a = assistant;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        SizeToContent = SizeToContent.WidthAndHeight;
        // WPF only accepts AllowsTransparency before the window is first shown. Together with the
        // transparent background, it lets the 6 px margin around the rounded border show the drop
        // shadow instead of a square frame.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Title = "Writing assistant";
        AutomationProperties.SetName(this, "Writing assistant");

        _root = new Border
        {
            Margin = new Thickness(6),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            SnapsToDevicePixels = true
        };
        // The companion is a panel in its own right, not a Windows card: over
        // other people's apps it stays opaque.
        _root.SetResourceReference(Border.BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
        _root.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        if (!Glass.Flat)
            _root.Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.25 };
        Content = _root;

        // Hovering the badge opens the card; it never takes focus either way.
        MouseEnter += (_, _) => { if (_a.ItemCount > 0) _a.Expanded = true; };
        // Only these property names change what is drawn, so other notifications do not rebuild
        // the visual tree. Each rebuild discards the previous pill or card entirely.
        _a.PropertyChanged += (_, e) =>
        {
            var name = e.PropertyName;
            if (name is nameof(Assistant.Findings) or nameof(Assistant.Insights)
                     or nameof(Assistant.Current) or nameof(Assistant.Expanded)
                     or nameof(Assistant.CanUndo) or nameof(Assistant.Field))
                Rebuild();
        };
        // Native styles before the window is shown, so the show itself is not
        // focus-stealing.
        SourceInitialized += (_, _) => Native.MakeNonActivating(new WindowInteropHelper(this).Handle);
        // Builds content up front, so the first Place already measures a real pill rather than an
        // empty window.
        Rebuild();
    }

    /// <summary>Show under the caret; <paramref name="frame"/> is in device px.</summary>
    public void ShowAt(Rect frame)
    {
        _anchor = frame;
        // The window must be shown before Place runs, because Place reads ActualWidth and
        // ActualHeight. Place runs on every call, even when the window was already visible.
        if (!IsVisible) Show();
        Place();
    }

    /// <summary>The caret moved: follow it without re-flowing the content.</summary>
    public void Move(Rect frame)
    {
        // An unchanged rectangle skips the layout pass. While hidden, the anchor is still
        // recorded, but nothing is moved until the next ShowAt.
        if (frame == _anchor || !IsVisible) { _anchor = frame; return; }
        _anchor = frame;
        Place();
    }

    public void HideBadge() { if (IsVisible) Hide(); }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Cancelling keeps this instance alive, so any close request, such as Alt+F4, just hides
        // it, and ShowAt can show it again later.
        e.Cancel = true;
        Hide();
    }

    // MARK: placement

    void Place()
    {
        if (_anchor.IsEmpty) return;
        // Forces a measure pass so ActualWidth and ActualHeight reflect content that Rebuild may
        // just have replaced under SizeToContent.
        UpdateLayout();
        // These floors stand in for the pill's size when layout still reports zero, which would
        // otherwise misplace the first appearance.
        double width = Math.Max(ActualWidth, 44), height = Math.Max(ActualHeight, 28);
        // The screen is chosen by the anchor's bottom-right corner, so a caret on a second monitor
        // clamps against that monitor.
        var work = Screens.WorkArea(this, new Point(_anchor.Right, _anchor.Bottom));
        var a = Screens.ToDips(this, _anchor);
        // Right-aligned under the caret, flipping above when there is no room,
        // so the card does not slip half off-screen on a bottom-most line.
        double x = a.Right - width, y = a.Bottom + 4;
        // Example: work area bottom 1040, caret bottom 1020, card height 300. Then y = 1024, and
        // 1324 is past 1040, so the card moves to 4 DIPs above the caret's top instead.
        if (y + height > work.Bottom) y = a.Top - height - 4;
        // A caret near the top of a short screen could push the flipped card above the work area,
        // so the top edge is pinned there.
        if (y < work.Top) y = work.Top;
        // Keeps 4 DIPs clear of both screen edges. Example: caret right at 100 with a 360-wide
        // card gives x = -260, which is lifted to work.Left + 4. If the card is wider than the
        // work area, the Min wins and the right edge takes priority.
        x = Math.Min(Math.Max(x, work.Left + 4), work.Right - width - 4);
        Left = x;
        Top = y;
    }

    /// <summary>
    /// Colour precedence for Issues: a privacy or cost insight gives violet, then any spelling
    /// finding gives red, then grammar gives amber, otherwise blue. A failed apply is red; Checking
    /// and any other status fall to secondary.
    /// </summary>
    Brush Tint => _a.Current switch
    {
        Assistant.Status.Clean => Ui.Success,
        Assistant.Status.Issues => _a.Insights.Any(i => i.Kind is Insight.InsightKind.Privacy or Insight.InsightKind.Cost) ? Ui.Violet
            : _a.Findings.Any(f => f.Kind == WritingFinding.FindingKind.Spelling) ? Ui.Danger
            : _a.Findings.Any(f => f.Kind == WritingFinding.FindingKind.Grammar) ? Ui.Warning
            : Ui.Blue,
        Assistant.Status.Applied a => a.Outcome == EditOutcome.Failed ? Ui.Danger : Ui.Success,
        _ => Ui.Secondary,
    };

    void Rebuild()
    {
        bool hasItems = _a.ItemCount > 0;
        // The card is used only when it is expanded and has something to show. With zero items but
        // an available undo, as right after Fix all, it stays open as "All fixed" with Undo.
        _root.Child = _a.Expanded && (hasItems || _a.CanUndo) ? Card() : Pill();
        // The content size has just changed, so the window is re-placed. Being right-aligned to
        // the caret, it grows leftwards.
        if (IsVisible) Place();
    }

    UIElement Pill()
    {
        var body = new StackPanel { Orientation = Orientation.Horizontal, Height = 28, Margin = new Thickness(10, 0, 10, 0) };
        bool hasItems = _a.ItemCount > 0;
        switch (_a.Current)
        {
            case Assistant.Status.Checking:
                body.Children.Add(Ui.Spinner(14));
                break;
            case Assistant.Status.Clean:
                body.Children.Add(Ui.Icon("\uE73E", 11, Tint));
                break;
            case Assistant.Status.Applied a:
                body.Children.Add(Ui.Icon(a.Outcome == EditOutcome.Failed ? "\uE7BA" : "\uE73E", 11, Tint));
                // Checks run in order: failure, then an automatic apply (e.g. Count 3 gives "3
                // fixed"), then a zero count read as an undo, then pasted versus written directly.
                string label = a.Outcome == EditOutcome.Failed ? "Could not write"
                    : a.Auto ? $"{a.Count} fixed"
                    : a.Count == 0 ? "Undone"
                    : a.Outcome == EditOutcome.Pasted ? "Pasted" : "Fixed";
                body.Children.Add(Ui.Text(label, 12, brush: Ui.Secondary).M(6, 0, 0, 0));
                if (_a.CanUndo) body.Children.Add(Ui.LinkButton("Undo", () => _a.Undo()));
                break;
            default:
                body.Children.Add(Ui.Dot(Tint, 8));
                // Uses the invariant culture so the count never picks up locale digit formatting.
                if (hasItems) body.Children.Add(Ui.Text(_a.ItemCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    12, FontWeights.SemiBold, null, false, true).M(6, 0, 0, 0));
                break;
        }
        var pill = new Button
        {
            Content = body,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
            ToolTip = hasItems ? _a.Headline : "Checked on this PC"
        };
        // hasItems is captured when this pill is built. Any change in items raises a property
        // change and builds a new pill, so the captured value stays current.
        pill.Click += (_, _) => { if (hasItems) _a.Expanded = !_a.Expanded; };
        // Falls back to the generic name when the assistant supplies no headline.
        AutomationProperties.SetName(pill, hasItems ? (_a.Headline ?? "Writing assistant") : "Writing assistant");
        return pill;
    }

    UIElement Card()
    {
        bool hasItems = _a.ItemCount > 0;
        var stack = new StackPanel { Width = 360 };

        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 10, 12, 6) };
        head.Children.Add(Ui.Dot(Tint));
        // Gives "1 suggestion" versus "2 suggestions". "All fixed" appears only in the zero-item,
        // undo-available case allowed by Rebuild.
        head.Children.Add(Ui.Text(hasItems ? $"{_a.ItemCount} suggestion{(_a.ItemCount == 1 ? "" : "s")}" : "All fixed",
            12, FontWeights.SemiBold).M(8, 0, 0, 0));
        if (_a.Field is { } ff)
            head.Children.Add(Ui.Text("· " + ff.App.Name, 12, brush: Ui.Secondary).M(4, 0, 0, 0));
        // The button's own action is empty. The menu is opened by the Click handler below, with
        // PlacementTarget set so it drops from the button.
        var more = Ui.IconButton("\uE712", "More", () => { });
        var moreMenu = new ContextMenu();
        // The per-app opt-out is offered only while a focused field, and so an app name, is known.
        if (_a.Field is { } focused)
        {
            moreMenu.Items.Add(MenuItem("Never check " + focused.App.Name,
                () => _a.SetAppRule(focused.App.Name, false)));
        }
        moreMenu.Items.Add(MenuItem("Writing settings…", () =>
            App.Current?.ShowSettings("writing")));
        moreMenu.Items.Add(MenuItem("Turn the assistant off",
            () => _a.Model.Update(s => s.Assist.Enabled = false)));
        more.Click += (_, _) => { moreMenu.PlacementTarget = more; moreMenu.IsOpen = true; };
        stack.Children.Add(Ui.Split(
                head,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Children = { more, Ui.IconButton("\uE711", "Collapse", () => _a.Expanded = false) }
                }, 8));

        // Facts first (what to send, where); spelling and grammar after, because
        // those are usually "fix it here" rather than a decision worth a panel.
        var rows = new StackPanel { Margin = new Thickness(8, 0, 8, 0) };
        foreach (var x in _a.Insights) rows.Children.Add(InsightRow(x));
        // The separator appears only when both lists are non-empty, so a card with one kind of row
        // has no stray rule.
        if (_a.Insights.Count > 0 && _a.Findings.Count > 0)
            rows.Children.Add(new Separator { Margin = new Thickness(0, 2, 0, 2), Opacity = 0.5 });
        foreach (var f in _a.Findings) rows.Children.Add(FindingRow(f));
        // Long lists scroll after 260 DIPs. Horizontal scrolling is disabled so captions wrap
        // within the fixed 360 width.
        stack.Children.Add(new ScrollViewer
        {
            Content = rows,
            MaxHeight = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 10, 12, 10) };
        // "Fix all" is offered only when at least one finding carries a replacement; message-only
        // findings cannot be applied.
        if (_a.Findings.Any(x => x.Replacement != null))
            bar.Children.Add(Ui.Button("Fix all", () => _a.ApplyAll(), primary: true));
        var improve = Ui.Button("Improve with AI", _a.Improve,
            icon: "\uE945", tooltip: "Send the text to the router and put the answer back into the field");
        // The left gap is added only when "Fix all" precedes this button.
        improve.Margin = new Thickness(bar.Children.Count > 0 ? 8 : 0, 0, 0, 0);
        bar.Children.Add(improve);
        var trailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 12, 0)
        };
        if (_a.CanUndo) trailing.Children.Add(Ui.LinkButton("Undo", () => _a.Undo(), Ui.Secondary));
        stack.Children.Add(Ui.Split(bar, trailing, 8));
        return stack;
    }

    static MenuItem MenuItem(string header, System.Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    UIElement InsightRow(Insight i)
    {
        // Four columns: icon, text that takes the remaining width, an optional action button, and
        // a dismiss button.
        var grid = new Grid { Margin = new Thickness(4, 4, 4, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Route insights show the brand mark; every other kind gets a glyph and colour from the
        // two lookups below.
        UIElement icon = i.Kind == Insight.InsightKind.Route
            ? new Image
            {
                Source = BrandMark.Image(),
                Width = 14,
                Height = 14,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 0, 0)
            }
            : Ui.Icon(InsightGlyph(i.Kind), 12, InsightBrush(i.Kind)).Top().M(0, 3, 0, 0);
        grid.Children.Add(icon);
        var text = Ui.Stack(Orientation.Vertical, 2,
            Ui.Text(i.Title, 13, FontWeights.Medium, wrap: false),
            Ui.Caption(i.Detail, wrap: true));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // An action button is added only for insights that have an action. Privacy and cost
        // actions are violet to match the badge tint those kinds produce.
        if (i.Action is not Insight.InsightAction.None)
        {
            var act = Ui.Button(i.ActionLabel, () => _a.Act(i), primary: true);
            if (i.Kind is Insight.InsightKind.Privacy or Insight.InsightKind.Cost)
                act.Background = Ui.Violet;
            act.Margin = new Thickness(6, 0, 0, 0);
            act.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            Grid.SetColumn(act, 2);
            grid.Children.Add(act);
        }
        var dismiss = Ui.IconButton("\uE711", "Dismiss", () => _a.Dismiss(i), 10);
        dismiss.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        Grid.SetColumn(dismiss, 3);
        grid.Children.Add(dismiss);
        // Screen readers hear the title and detail as one name for the whole row.
        AutomationProperties.SetName(grid, i.Title + ". " + i.Detail);
        return grid;
    }

    static string InsightGlyph(Insight.InsightKind k) => k switch
    {
        Insight.InsightKind.Privacy => "\uE8D7",
        Insight.InsightKind.Cost => "\uE7B3",
        Insight.InsightKind.Injection => "\uE8D6",
        Insight.InsightKind.Swap => "\uE8E3",
        Insight.InsightKind.Pipeline => "\uE897",
        _ => "\uE950"
    };

    // Privacy, cost and routing are not spelling, so they do not all share one red.
    static Brush InsightBrush(Insight.InsightKind k) => k switch
    {
        Insight.InsightKind.Privacy => Ui.Danger,
        Insight.InsightKind.Cost => Ui.Violet,
        Insight.InsightKind.Injection => Ui.Warning,
        Insight.InsightKind.Swap => Ui.Blue,
        Insight.InsightKind.Pipeline => Ui.Cyan,
        _ => Ui.Accent
    };

    UIElement FindingRow(WritingFinding f)
    {
        var grid = new Grid { Margin = new Thickness(4, 4, 4, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var dot = Ui.Dot(FindingBrush(f.Kind), 6);
        dot.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        dot.Margin = new Thickness(0, 6, 0, 0);
        grid.Children.Add(dot);

        var title = new TextBlock { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        // Whitespace-only text is shown as a visible space mark so the row is never blank. Text
        // longer than 40 characters is cut to its first 40, e.g. a 55-character phrase shows
        // characters 0–39.
        string from = f.Original.Trim().Length == 0 ? "␣" : f.Original.Length > 40 ? f.Original[..40] : f.Original;
        // Strikethrough appears only when there is a replacement to go to; otherwise the original
        // is shown plain.
        title.Inlines.Add(new Run(from)
        {
            Foreground = Ui.Secondary,
            TextDecorations = f.Replacement == null ? null : TextDecorations.Strikethrough
        });
        if (f.Replacement is { } to)
        {
            title.Inlines.Add(new Run("  →  ") { Foreground = Ui.Tertiary });
            title.Inlines.Add(new Run(to.Trim().Length == 0 ? "␣" : to.Length > 40 ? to[..40] : to)
            {
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.Primary
            });
        }
        var text = Ui.Stack(Orientation.Vertical, 2, title, Ui.Caption(f.Message, wrap: true));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        UIElement action;
        if (f.Replacement is not null)
        {
            var fix = Ui.Button("Fix", () => _a.Apply(f), primary: false);
            // With more than one choice, the alternatives and an Ignore entry are reachable only
            // by right-clicking Fix. Each menu item applies that specific choice.
            if (f.Choices.Count > 1)
            {
                var menu = new ContextMenu();
                foreach (var c in f.Choices)
                    menu.Items.Add(MenuItem(c, () => _a.Apply(f, c)));
                menu.Items.Add(new Separator());
                menu.Items.Add(MenuItem("Ignore \"" + f.Original + "\"", () => _a.Ignore(f)));
                fix.ContextMenu = menu;
                fix.ToolTip = "Right-click for the other guesses";
            }
            action = fix;
        }
        else action = Ui.LinkButton("Dismiss", () => _a.Ignore(f), Ui.Secondary);
        // Margin and alignment are set only when the action is a FrameworkElement.
        if (action is FrameworkElement fe)
        {
            fe.Margin = new Thickness(6, 0, 0, 0);
            fe.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        }
        Grid.SetColumn(action, 2);
        grid.Children.Add(action);
        AutomationProperties.SetName(grid, f.Message + " " + (f.Replacement != null ? "Fix: " + f.Replacement : ""));
        return grid;
    }

    /// <summary>
    /// Same red and amber as the badge tint, so a row's dot matches the colour it contributes to
    /// the pill.
    /// </summary>
    static Brush FindingBrush(WritingFinding.FindingKind k) => k switch
    {
        WritingFinding.FindingKind.Spelling => Ui.Danger,
        WritingFinding.FindingKind.Grammar => Ui.Warning,
        _ => Ui.Blue
    };
}
