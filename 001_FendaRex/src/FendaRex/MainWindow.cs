using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AlviDex;

namespace FendaRex;

/// <summary>
/// The workspace window: the router and sign-in state, the workspace's conversations, and tabs
/// for a chat of its own, usage, models and memory — what <see cref="AppModel.RefreshAll"/> loads.
/// </summary>
internal sealed class MainWindow : Window
{
    private readonly AppModel _model;
    private readonly ChatSession _session;
    private readonly StackPanel _side = new() { Margin = new Thickness(12) };
    private readonly TabControl _tabs = new() { Margin = new Thickness(0, 12, 12, 12) };
    private readonly StackPanel _transcript = new();
    private readonly ScrollViewer _transcriptScroll;
    private readonly ContentControl _chatBanner = new();
    private readonly TextBox _draft = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 56, MaxHeight = 160, FontSize = 14 };
    private readonly ContentControl _sendHost = new() { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8, 0, 0, 0) };
    private PlatformError? _problem;

    public MainWindow(AppModel model)
    {
        _model = model;
        _session = new ChatSession(model);
        Title = "FendaRex";
        Width = 1000;
        Height = 680;
        MinWidth = 760;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = BrandMark.Image();
        SourceInitialized += (_, _) => Glass.Mica(this);

        _transcriptScroll = new ScrollViewer { Content = _transcript, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var composer = Ui.Split(_draft, _sendHost, 0);
        var chat = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(composer, Dock.Bottom);
        DockPanel.SetDock(_chatBanner, Dock.Top);
        chat.Children.Add(composer);
        chat.Children.Add(_chatBanner);
        chat.Children.Add(_transcriptScroll);
        // Build fills the Usage, Models and Memory tabs by index 1 to 3, and Command and Open
        // select index 0, so this order must hold.
        _tabs.Items.Add(new TabItem { Header = "Chat", Content = chat });
        _tabs.Items.Add(new TabItem { Header = "Usage" });
        _tabs.Items.Add(new TabItem { Header = "Models" });
        _tabs.Items.Add(new TabItem { Header = "Memory" });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new ScrollViewer { Content = _side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(_tabs, 1);
        grid.Children.Add(_tabs);
        Content = grid;

        _draft.PreviewKeyDown += (_, e) =>
        {
            // Shift+Enter falls through so AcceptsReturn inserts a newline; plain Enter is marked
            // handled so no newline lands in the draft.
            if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
            e.Handled = true;
            Send();
        };
        _draft.TextChanged += (_, _) => { if (_draft.Text != _session.Draft) _session.Draft = _draft.Text; };
        _session.Changed += RenderChat;
        _session.PropertyChanged += (_, e) =>
        {
            // Writes back only when the text differs, so the TextChanged handler above doesn't
            // loop and typing keeps its caret.
            if (e.PropertyName == nameof(ChatSession.Draft) && _draft.Text != _session.Draft) _draft.Text = _session.Draft;
            if (e.PropertyName is nameof(ChatSession.Streaming) or nameof(ChatSession.Error)) RenderChat();
        };
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AppModel.Auth) or nameof(AppModel.Conversations) or nameof(AppModel.Usage)
                or nameof(AppModel.ActivityRows) or nameof(AppModel.Models) or nameof(AppModel.Memory)
                or nameof(AppModel.LoadError) or nameof(AppModel.Settings))
                Build();
        };
        // Reloads conversations every time the window is shown again from the tray.
        IsVisibleChanged += (_, _) => { if (IsVisible) _ = _model.RefreshConversations(); };
        Build();
        RenderChat();
        if (model.IsSignedIn) _ = model.RefreshAll();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is cancelled and the window only hides.
        e.Cancel = true;   // the window stays resident behind the tray
        Hide();
    }

    /// <summary>Plan and app names as a heading shows them: "pro" → "Pro".</summary>
    public static string Capital(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>The tray's commands; "new-chat" starts a fresh conversation here.</summary>
    public void Command(string command)
    {
        // Any other command is ignored.
        if (command != "new-chat") return;
        _session.Reset();
        _tabs.SelectedIndex = 0;
        _draft.Focus();
    }

    private void Send()
    {
        // Enter while a reply streams does nothing; Stop is the way out.
        if (_session.Streaming) return;
        _session.Send(_draft.Text, null);
    }

    /// <summary>Runs a workspace call; a failure shows above the conversations.</summary>
    private async void Run(Func<Task> call, bool refresh = true)
    {
        try
        {
            _problem = null;
            await call();
            if (refresh) await _model.RefreshAll();
        }
        catch (Exception e) when (e is PlatformError or HttpRequestException or OperationCanceledException)
        {
            _problem = PlatformError.Explain(e);
        }
        Build();
    }

    // MARK: the side: router, sign-in, conversations

    private void Build()
    {
        // Rebuilds the whole side and all three data tabs; any of the watched model properties
        // triggers this.
        _side.Children.Clear();
        _side.Children.Add(Ui.Split(
            Ui.Row(new Image { Source = BrandMark.Image(), Width = 18, Height = 18 }, Ui.Text("FendaRex", 16, FontWeights.SemiBold)),
            Fx.Id(Ui.IconButton("\uE72C", "Refresh", () => Run(() => Task.CompletedTask)), "refresh")));
        _side.Children.Add(Fx.M(Ui.Row(Ui.Dot(_model.IsSignedIn ? Ui.Success : Ui.Tertiary), Fx.Id(Ui.Caption(_model.RouterLabel, false), "router")), 0, 8, 0, 8));
        if (!_model.IsSignedIn)
            _side.Children.Add(Fx.Id(FxAlign.Left(Ui.Button("Sign in…", () => App.Current?.ShowSettings("workspace"), primary: true)), "sign-in"));
        // A failure from Run takes precedence over the model's load error. Authentication and
        // on-prem errors lead to settings; any other error offers a retry.
        if ((_problem ?? _model.LoadError) is { } error)
            _side.Children.Add(Fx.M(Ui.ErrorBanner(error, error.Code is PlatformError.ErrorCode.Authentication or PlatformError.ErrorCode.OnPremRequired
                ? () => App.Current?.ShowSettings("workspace") : () => Run(() => Task.CompletedTask)), 0, 8, 0, 0));

        _side.Children.Add(Fx.M(Ui.Split(Ui.Text("Conversations", 12, FontWeights.SemiBold, Ui.Secondary),
            Ui.LinkButton("New", () => Command("new-chat"))), 0, 16, 0, 4));
        // The empty message shows only when signed in, so a signed-out list stays blank.
        if (_model.IsSignedIn && _model.Conversations.Count == 0) _side.Children.Add(Ui.Caption("No conversations yet."));
        foreach (var c in _model.Conversations) _side.Children.Add(ConversationRow(c));

        ((TabItem)_tabs.Items[1]).Content = Scroll(UsageTab());
        ((TabItem)_tabs.Items[2]).Content = Scroll(ModelsTab());
        ((TabItem)_tabs.Items[3]).Content = Scroll(MemoryTab());
    }

    private UIElement ConversationRow(RemoteConversation c)
    {
        // Also the initial text of the rename box.
        var title = c.Title.Length > 0 ? c.Title : "Untitled";
        var row = new Button
        {
            Content = Ui.Stack(Orientation.Vertical, 2, Ui.Text(title, 13), Ui.Caption($"{c.Turns} turns · {BarWindow.Relative(c.UpdatedAt)}", false)),
            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 4, 6, 4), MinHeight = 0,
        };
        row.Click += (_, _) => Open(c);
        var host = new ContentControl { Content = row };
        var menu = new ContextMenu();
        var rename = new MenuItem { Header = "Rename" };
        rename.Click += (_, _) =>
        {
            var box = new TextBox { Text = title };
            box.KeyDown += (_, e) =>
            {
                // Whitespace-only names are ignored; Escape restores the row. A successful rename
                // refreshes, and the rebuild replaces the box.
                if (e.Key == Key.Enter && box.Text.Trim().Length > 0) Run(() => _model.Client.RenameConversation(c.Id, box.Text.Trim()));
                else if (e.Key == Key.Escape) host.Content = row;
            };
            host.Content = box;
            box.Focus();
            box.SelectAll();
        };
        var delete = new MenuItem { Header = "Delete" };
        delete.Click += (_, _) => Run(() => _model.Client.DeleteConversation(c.Id));
        menu.Items.Add(rename);
        menu.Items.Add(delete);
        row.ContextMenu = menu;
        return host;
    }

    /// <summary>Opens a workspace conversation in the chat; the next question continues it.</summary>
    private void Open(RemoteConversation c) => Run(async () =>
    {
        // Turns without a target get no decision; a missing request id becomes "".
        var (conversation, turns) = await _model.Client.Conversation(c.Id);
        _session.Load(new LocalThread
        {
            Title = conversation.Title,
            ConversationId = conversation.Id,
            UpdatedAt = conversation.UpdatedAt,
            Messages = [.. turns.Select(t => new Message
            {
                Role = t.Role, Content = t.Content,
                Decision = t.Target is null ? null : new Decision { Target = t.Target, RequestId = t.RequestId ?? "", CostUsd = t.CostUsd },
            })],
        });
        _tabs.SelectedIndex = 0;
    }, refresh: false);

    // MARK: chat

    private void RenderChat()
    {
        _transcript.Children.Clear();
        if (_session.Messages.Count == 0)
            _transcript.Children.Add(Fx.M(Ui.Caption("Ask the router anything. It picks the model and says which one answered, what it cost and how long it took."), 4, 8, 4, 8));
        foreach (var m in _session.Messages)
        {
            if (m.Role == "user")
            {
                _transcript.Children.Add(Fx.M(Ui.Text(m.Content, 13, null, Ui.Secondary, true), 4, 8, 4, 6));
                continue;
            }
            var block = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            // An empty answer while streaming shows a spinner, naming the target once one is
            // known.
            block.Children.Add(m.Content.Length == 0 && _session.Streaming
                ? Ui.Row(Ui.Spinner(), Ui.Caption(_session.Target is { } t ? "Waiting for " + t + "…" : "Routing…"))
                : Markdown.Render(m.Content));
            if (m.Decision is { } d) block.Children.Add(Fx.M(Ui.DecisionChips(d, _model.Settings.TraceUrl(d.RequestId)), 0, 4, 0, 0));
            _transcript.Children.Add(block);
        }
        // Follows the newest output on every render, including each streamed change.
        _transcriptScroll.ScrollToBottom();
        // Only authentication errors offer an action here.
        _chatBanner.Content = _session.Error is { } error
            ? Fx.M(Ui.ErrorBanner(error, error.Code is PlatformError.ErrorCode.Authentication ? () => App.Current?.ShowSettings("workspace") : null), 0, 0, 0, 8)
            : null;
        _sendHost.Content = _session.Streaming
            ? Ui.Button("Stop", _session.Stop, icon: "\uE71A")
            : Fx.Id(Ui.Button("Send", Send, primary: true, icon: "\uE724", tooltip: "Send (Enter)"), "send");
    }

    // MARK: usage, models, memory

    private static ScrollViewer Scroll(UIElement content) =>
        new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(8) };

    private UIElement SignInFirst(string what) => Fx.M(Ui.Caption($"Sign in to see {what}."), 4, 8, 4, 8);

    private UIElement UsageTab()
    {
        // No usage data means not signed in; the Models tab checks IsSignedIn instead.
        if (_model.Usage is not { } u) return SignInFirst("usage");
        var tiles = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
        // The tokens tile sums the daily token counts.
        foreach (var (value, label) in new[] { (Format.Count(u.Total), $"requests in {u.Days} days"), (Format.Count(u.Today), "today"),
                     (Format.Usd(u.CostUsd), "spent"), (Format.Count(u.Daily.Sum(d => d.Tokens)), "tokens") })
            tiles.Children.Add(Fx.M(Ui.Tile(value, label), 0, 0, 8, 8));
        var byModel = u.ByTarget.Select(s => (UIElement)Ui.SettingRow(s.Id, $"{s.Requests} requests · {s.Ok} ok · {Format.Count(s.Tokens)} tokens", Ui.Text(Format.Usd(s.CostUsd), 12))).ToArray();
        // Rows without a target show the endpoint.
        var recent = _model.ActivityRows.Select(r => (UIElement)Ui.SettingRow(r.TargetId ?? r.Endpoint,
            $"{r.Ts.ToLocalTime():g} · {(r.Ok ? "ok" : "failed " + r.Status)} · {Format.Ms(r.LatencyMs)}{(r.App is { } app ? " · " + app : "")}",
            Ui.Text(Format.Usd(r.CostUsd), 12))).ToArray();
        return Ui.Stack(Orientation.Vertical, 0, tiles,
            Ui.Section("By model", byModel.Length > 0 ? byModel : [Ui.Caption("No requests yet.")]),
            Ui.Section("Recent requests", recent.Length > 0 ? recent : [Ui.Caption("No requests yet.")]));
    }

    private UIElement ModelsTab()
    {
        if (!_model.IsSignedIn) return SignInFirst("the models");
        var rows = _model.Models.Select(m => (UIElement)Ui.SettingRow(m.Name,
            $"{m.Vendor} · {m.Kind} · in {Format.PerMillion(m.InputUsdPerM)} · out {Format.PerMillion(m.OutputUsdPerM)} · {m.Requests} requests",
            Ui.Chip(m.Enabled ? "on" : "off", m.Enabled ? Ui.Tone.Ok : Ui.Tone.Plain))).ToArray();
        return Ui.Section("Models the router can pick", rows.Length > 0 ? rows : [Ui.Caption("The router lists no models.")]);
    }

    private UIElement MemoryTab()
    {
        if (_model.Memory is not { } memory) return SignInFirst("the memory");
        var rows = new List<UIElement>
        {
            Ui.SettingRow("Remember across conversations", $"What the router keeps for this {memory.Subject}.",
                Ui.Switch(memory.Enabled, on => Run(() => _model.Client.SetMemoryEnabled(on)))),
        };
        rows.AddRange(memory.Items.Select(i => (UIElement)Ui.SettingRow(i.Content, $"{i.Kind} · used {i.Uses} times",
            Fx.Id(Ui.IconButton("\uE74D", "Forget this", () => Run(() => _model.Client.DeleteMemory(i.Id))), "forget"))));
        if (memory.Items.Count == 0) rows.Add(Ui.Caption("Nothing remembered yet."));
        return Ui.Section("Memory", [.. rows]);
    }
}
