/*
 * Builds WPF elements in code for the app's screens: text, icons, buttons, switches, combo boxes,
 * layout panels, cards, chips and banners. Colours are reached in two ways. Res and the brush
 * properties look a brush up at the moment they are read. SetResourceReference binds a property to
 * a resource key, so it follows later theme changes. The larger builders (Tile, Section,
 * SettingRow, DecisionChips, ErrorBanner) are put together from the small ones (Text, Icon,
 * Surface, Stack, Split, Chip), so a change to a small builder's margins or sizes spreads to every
 * screen that uses them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AlviDex;

namespace FendaRex;


static class Ui
{
    /// <summary>
    /// The comma-separated names form a fallback list: where the first font is not installed, WPF
    /// uses the next one.
    /// </summary>
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas");

    /// <summary>
    /// Falls back to gray when there is no current Application, the key is missing, or the resource
    /// found is not a Brush, so callers never receive null.
    /// </summary>
    public static Brush Res(string key) => Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;

    /// <summary>
    /// These are looked up again on each read, but the brush handed out is a plain value: an
    /// element given Primary keeps that brush after a theme switch, unlike the SetResourceReference
    /// calls below.
    /// </summary>
    public static Brush Primary => Res("TextFillColorPrimaryBrush");
    public static Brush Secondary => Res("TextFillColorSecondaryBrush");
    public static Brush Tertiary => Res("TextFillColorTertiaryBrush");
    public static Brush Accent => Res("AccentFillColorDefaultBrush");
    public static Brush Card => Res("CardBackgroundFillColorDefaultBrush");
    public static Brush CardStroke => Res("CardStrokeColorDefaultBrush");
    public static Brush Subtle => Res("SubtleFillColorSecondaryBrush");

    public static Brush Success => Theme.Brush(BrandColor.Success);
    public static Brush Warning => Theme.Brush(BrandColor.Warning);
    public static Brush Danger => Theme.Brush(BrandColor.Danger);
    public static Brush Violet => Theme.Brush(BrandColor.Violet);
    public static Brush Blue => Theme.Brush(BrandColor.Blue);
    public static Brush Cyan => Theme.Brush(BrandColor.Cyan);
    public static Brush Clay => Theme.Brush(BrandColor.Clay);


    /// <summary>
    /// Unwrapped text is trimmed with an ellipsis and vertically centred, so it fits in a single
    /// row.
    /// </summary>
    public static TextBlock Text(string text, double size = 13, FontWeight? weight = null, Brush? brush = null, bool wrap = false, bool mono = false)
    {
        var t = new TextBlock
        {
            Text = text,
            FontSize = size,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The weight is applied only when given, so otherwise it is inherited from the parent.
        if (weight is { } w) t.FontWeight = w;
        // Without an explicit brush, the foreground is bound to the theme key rather than copied,
        // so the default text colour tracks theme changes.
        if (brush is not null) t.Foreground = brush;
        else t.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        if (mono) t.FontFamily = Mono;
        if (!wrap) t.TextTrimming = TextTrimming.CharacterEllipsis;
        return t;
    }

    public static TextBlock Caption(string text, bool wrap = true) => Text(text, 12, null, Secondary, wrap);

    public static TextBlock Icon(string glyph, double size = 14, Brush? brush = null) => new()
    {
        Text = glyph,
        FontFamily = IconFont,
        FontSize = size,
        Foreground = brush ?? Secondary,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };


    /// <summary>
    /// With no icon, the text is the whole content. With an icon, the glyph and the text sit side
    /// by side.
    /// </summary>
    public static Button Button(string text, Action action, bool primary = false, string? icon = null, string? tooltip = null)
    {
        var b = new Button { Padding = new Thickness(12, 5, 12, 6), MinHeight = 30, VerticalAlignment = VerticalAlignment.Center };
        if (icon is null) b.Content = text;
        else
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            // On a primary button the glyph is white, to stand out on the accent fill. Otherwise
            // it uses the primary text brush.
            panel.Children.Add(Icon(icon, 13, primary ? Brushes.White : Primary));
            // An empty text gives an icon-only button, and skipping the TextBlock avoids a stray
            // 6px gap after the glyph.
            if (text.Length > 0) panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            b.Content = panel;
        }
        // A primary button takes its look from the AccentButtonStyle resource by reference, so the
        // style is resolved from the app's resources.
        if (primary) b.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        if (tooltip is not null) b.ToolTip = tooltip;
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>
    /// A borderless, transparent button holding only a glyph. The label doubles as the tooltip.
    /// </summary>
    public static Button IconButton(string glyph, string label, Action action, double size = 14)
    {
        var b = new Button
        {
            Content = Icon(glyph, size),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6),
            MinWidth = 28,
            MinHeight = 28,
            ToolTip = label,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // The content is a glyph character, so the label is also given as the automation name for
        // screen readers.
        System.Windows.Automation.AutomationProperties.SetName(b, label);
        b.Click += (_, _) => action();
        return b;
    }

    /// <summary>
    /// Looks like a link: a transparent button with small semibold text, in Clay unless another
    /// brush is given.
    /// </summary>
    public static Button LinkButton(string text, Action action, Brush? brush = null)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = brush ?? Clay },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 2, 4, 2),
            Cursor = System.Windows.Input.Cursors.Hand,
            MinHeight = 0,
        };
        b.Click += (_, _) => action();
        return b;
    }

    public static Button LinkOut(string text, Uri url) => LinkButton(text, () => Shell.Open(url), Accent);


    /// <summary>
    /// A CheckBox stands in as the switch. The callback runs on each change between checked and
    /// unchecked.
    /// </summary>
    public static System.Windows.Controls.Primitives.ToggleButton Switch(bool value, Action<bool> set)
    {
        // IsChecked is set before the handlers are attached, so the starting value does not call
        // set.
        var t = new CheckBox { IsChecked = value, VerticalAlignment = VerticalAlignment.Center };
        t.Checked += (_, _) => set(true);
        t.Unchecked += (_, _) => set(false);
        return t;
    }

    public static ComboBox Combo<T>(System.Collections.Generic.IEnumerable<(string label, T value)> items, T current, Action<T> set, double width = 160)
    {
        var box = new ComboBox { Width = width, VerticalAlignment = VerticalAlignment.Center };
        var list = items.ToList();
        foreach (var (label, _) in list) box.Items.Add(label);
        // Finds the entry whose value equals current, using the type's default equality.
        var i = list.FindIndex(x => EqualityComparer<T>.Default.Equals(x.value, current));
        // When current is not in the list, the first entry is shown. Because the handler below is
        // attached afterwards, set is not called for that, so the stored value stays current until
        // the user picks something.
        box.SelectedIndex = i < 0 ? 0 : i;
        // The bounds check skips the case where SelectedIndex is -1, when nothing is selected.
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0 && box.SelectedIndex < list.Count) set(list[box.SelectedIndex].value); };
        return box;
    }


    public static StackPanel Row(params UIElement[] children) => Stack(Orientation.Horizontal, 8, children);

    /// <summary>
    /// Puts the gap before each child except the first. For example, with gap 8 and three
    /// horizontal children, the second and third get a left margin of 8.
    /// </summary>
    public static StackPanel Stack(Orientation o, double gap, params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = o };
        foreach (var c in children)
        {
            // This replaces any margin the child already had. Children that are not
            // FrameworkElements get no gap.
            if (c is FrameworkElement fe && panel.Children.Count > 0)
                fe.Margin = o == Orientation.Horizontal ? new Thickness(gap, 0, 0, 0) : new Thickness(0, gap, 0, 0);
            panel.Children.Add(c);
        }
        return panel;
    }

    public static UIElement Spacer() => new FrameworkElement { HorizontalAlignment = HorizontalAlignment.Stretch };

    /// <summary>
    /// The left part fills the remaining width, and the right part takes only the width it needs.
    /// </summary>
    public static Grid Split(UIElement left, UIElement right, double gap = 8)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(right, 1);
        // The right element's own margin is replaced by the gap.
        if (right is FrameworkElement fe) fe.Margin = new Thickness(gap, 0, 0, 0);
        g.Children.Add(left);
        g.Children.Add(right);
        return g;
    }

    /// <summary>
    /// A rounded card with a one-pixel border. Both the fill and the border are bound to theme
    /// keys, so the card restyles with the theme.
    /// </summary>
    public static Border Surface(UIElement child, double radius = 14, Thickness? padding = null, bool interactive = false)
    {
        var b = new Border
        {
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1),
            Padding = padding ?? new Thickness(14),
            Child = child,
        };
        b.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        b.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        b.SnapsToDevicePixels = true;
        if (interactive)
        {
            b.Cursor = System.Windows.Input.Cursors.Hand;
            // On hover, the background is re-bound to the secondary card key, and on leave it goes
            // back to the default key.
            b.MouseEnter += (_, _) => b.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorSecondaryBrush");
            b.MouseLeave += (_, _) => b.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        }
        return b;
    }


    /// <summary>
    /// The colour tones used by Chip. Plain, and any value not listed in ToneBrush, uses the
    /// secondary text brush.
    /// </summary>
    public enum Tone { Plain, Ok, Warn, Danger, Balanced, Reasoning }

    public static Brush ToneBrush(Tone t) => t switch
    {
        Tone.Ok => Success,
        Tone.Warn => Warning,
        Tone.Danger => Danger,
        Tone.Balanced => Blue,
        Tone.Reasoning => Violet,
        _ => Secondary,
    };

    public static Border Chip(string text, Tone tone = Tone.Plain, string? glyph = null, bool mono = false, string? tip = null)
    {
        var brush = ToneBrush(tone);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        if (glyph is not null) row.Children.Add(Icon(glyph, 11, brush));
        var label = new TextBlock { Text = text, FontSize = 11, Foreground = brush, VerticalAlignment = VerticalAlignment.Center, Margin = glyph is null ? default : new Thickness(5, 0, 0, 0) };
        if (mono) label.FontFamily = Mono;
        row.Children.Add(label);

        // The fill is a new brush with the tone's colour at low opacity (0.08 for Plain, 0.12
        // otherwise), so the tone brush itself is left unchanged. When the tone brush is not a
        // SolidColorBrush, the chip has no fill.
        var background = brush is SolidColorBrush s
            ? new SolidColorBrush(s.Color) { Opacity = tone == Tone.Plain ? 0.08 : 0.12 }
            : Brushes.Transparent;

        var chip = new Border
        {
            Child = row,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 3),
            Background = background,
            VerticalAlignment = VerticalAlignment.Center,
            Height = 22,
        };
        if (tip is not null) chip.ToolTip = tip;
        return chip;
    }

    /// <summary>
    /// Shows a routing decision as a wrapping row of chips. Only the target and confidence chips
    /// always appear. The cost, latency, fallback, tokens-saved and trace chips appear only when
    /// their data is present.
    /// </summary>
    public static WrapPanel DecisionChips(Decision d, Uri? trace)
    {
        var p = new WrapPanel { Orientation = Orientation.Horizontal };
        // The right and bottom margins space out the chips both within a line and between wrapped
        // lines.
        void Add(UIElement e)
        {
            if (e is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 6, 4);
            p.Children.Add(e);
        }

        Add(Chip(d.Target, Tone.Balanced, "\uE950", true, d.Provider is null ? "the model the router picked" : $"through {d.Provider}"));
        // Confidence is scaled to a percentage and rounded. For example, 0.876 gives 87.6, which
        // rounds to 88%. Math.Round rounds halves to even, so 0.125 gives 12%.
        Add(Chip($"{Math.Round(d.Confidence * 100)}%", Tone.Plain, null, true, "how sure the router was"));
        if (d.CostUsd is { } cost) Add(Chip(Format.Usd(cost), Tone.Plain, null, true, "what the request cost"));
        if (d.LatencyMs is { } ms) Add(Chip(Format.Ms(ms), Tone.Plain, null, true, "time to the full answer"));
        if (d.Fallback) Add(Chip("fallback", Tone.Warn, "\uE7BA", false, "the first choice failed; another model answered"));
        // A chip for zero or a negative number of saved tokens would add nothing, so it is left
        // out.
        if (d.TokensSaved is { } saved && saved > 0) Add(Chip($"{Format.Count(saved)} tokens saved", Tone.Ok, null, false, "compaction trimmed the history before it travelled"));
        if (trace is not null) Add(LinkButton("Trace", () => Shell.Open(trace), Accent));
        return p;
    }


    /// <summary>
    /// Three columns: a warning icon, the message filling the middle, and an optional button on the
    /// right.
    /// </summary>
    public static Border ErrorBanner(PlatformError e, Action? action = null)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = Icon("\uE7BA", 14, Warning);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 8, 0);
        grid.Children.Add(icon);

        var text = Text(e.Message, 12, null, Primary, wrap: true);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // The button appears only when the caller passes an action and the error supplies a label
        // for it. Either one alone shows no button.
        if (action is not null && e.Action is { } label)
        {
            var b = Button(label, action);
            b.Margin = new Thickness(10, 0, 0, 0);
            b.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(b, 2);
            grid.Children.Add(b);
        }

        var border = new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 8),
            Background = Warning is SolidColorBrush s ? new SolidColorBrush(s.Color) { Opacity = 0.1 } : Brushes.Transparent,
        };
        // The whole banner carries the message as its automation name, so assistive tools can read
        // it as one item.
        System.Windows.Automation.AutomationProperties.SetName(border, e.Message);
        return border;
    }


    public static Border Tile(string value, string label) => Surface(Stack(Orientation.Vertical, 4,
        Text(value, 22, FontWeights.SemiBold),
        Caption(label)));

    /// <summary>
    /// The title, optional detail and optional managed note are stacked on the left, with the
    /// control on the right.
    /// </summary>
    public static Grid SettingRow(string title, string? detail, UIElement control, bool managed = false)
    {
        var head = new StackPanel();
        head.Children.Add(Text(title, 13, null, Primary, wrap: true));
        if (detail is not null) head.Children.Add(Caption(detail));
        if (managed) head.Children.Add(Text("Set by your organisation", 11, null, Tertiary));
        head.Margin = new Thickness(0, 0, 16, 0);
        head.VerticalAlignment = VerticalAlignment.Center;

        // A managed setting disables its control, and the note above tells the user why.
        if (control is FrameworkElement fe) { fe.IsEnabled = !managed; fe.VerticalAlignment = VerticalAlignment.Center; }

        // Gap 0 clears the control's margin. The 16px right margin on the head keeps the two
        // apart.
        var grid = Split(head, control, gap: 0);
        grid.Margin = new Thickness(0, 6, 0, 6);
        return grid;
    }

    /// <summary>
    /// A small header above a card that holds the rows, with 16px of space below before the next
    /// section.
    /// </summary>
    public static StackPanel Section(string header, params UIElement[] rows)
    {
        var inner = new StackPanel();
        foreach (var r in rows) inner.Children.Add(r);

        var outer = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        outer.Children.Add(Text(header, 12, FontWeights.SemiBold, Secondary));
        var card = Surface(inner, 12, new Thickness(14, 6, 14, 6));
        card.Margin = new Thickness(0, 6, 0, 0);
        outer.Children.Add(card);
        return outer;
    }

    /// <summary>
    /// A thin indeterminate bar with a fixed size, named "Working" for screen readers.
    /// </summary>
    public static ProgressBar Spinner(double size = 14)
    {
        var p = new ProgressBar { IsIndeterminate = true, Width = 56, Height = 4, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0) };
        System.Windows.Automation.AutomationProperties.SetName(p, "Working");
        return p;
    }

    public static Ellipse Dot(Brush b, double size = 8) => new() { Width = size, Height = size, Fill = b, VerticalAlignment = VerticalAlignment.Center };

    public static bool Copy(string text) => Bridge.SetClipboard(text);

    /// <summary>
    /// Marks the element as a polite live region, so assistive technology can announce its changes
    /// without interrupting the user.
    /// </summary>
    public static void Live(FrameworkElement e)
        => System.Windows.Automation.AutomationProperties.SetLiveSetting(e, System.Windows.Automation.AutomationLiveSetting.Polite);
}
