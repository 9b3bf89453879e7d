/*
 * Builds and keeps the settings window, whose five tabs are produced from the app model, the
 * writing assistant, the hotkey centre and the update centre. Build fills the tab control from
 * scratch, and Rebuild redoes that while keeping the selected tab whenever the model reports a
 * change to auth, settings, device flow, its status or the licence. Smaller changes avoid a
 * rebuild: assistant diagnostics and update progress are written into cached controls in place.
 * Edits go back through the model's Update or Save calls, so the UI follows the resulting change
 * events instead of changing itself. Closing only hides the window, so the same instance and its
 * event subscriptions live for the whole session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using AlviDex;

namespace FendaRex;

/// <summary>
/// One long-lived window: the constructor subscribes to the model, the assistant and the update
/// centre once, and every later rebuild reuses those subscriptions.
/// </summary>
internal sealed class SettingsWindow : Window
{
    private readonly AppModel _model;
    private readonly Assistant _assistant;
    private readonly HotkeyCenter _hotkeys;
    private readonly TabControl _tabs = new() { Margin = new Thickness(12) };
    /// <summary>
    /// Created once and moved into each newly built writing tab, so assistant events can update the
    /// same text and dot whatever the number of rebuilds.
    /// </summary>
    private readonly TextBlock _diagnostic = Ui.Caption("", true);
    private readonly Ellipse _diagnosticDot = Ui.Dot(Ui.Tertiary, 6);

    // The update controls are cached so a change of the update state (a new download appears, progress ticks, the line changes)
    // updates them in place; touching Rebuild there would tear down what someone is typing in the writing tab.
    private TextBlock? _updateLine;
    private Button? _updateButton;

    /// <summary>
    /// The size and placement are set before Build, and the change subscriptions come after it, so
    /// the first handler call always finds the tabs already built.
    /// </summary>
    public SettingsWindow(AppModel model, Assistant assistant, HotkeyCenter hotkeys)
    {
        _model = model;
        _assistant = assistant;
        _hotkeys = hotkeys;
        Title = "FendaRex settings";
        Width = 640;
        Height = 620;
        MinWidth = 560;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = BrandMark.Image();
        Content = _tabs;
        // The Mica backdrop needs the window's native handle, which exists only once
        // SourceInitialized fires.
        SourceInitialized += (_, _) => Glass.Mica(this);
        Build();
        model.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                // Only these model properties change what the tabs show, so only they trigger a
                // full rebuild; other property changes leave any input in progress untouched.
                case nameof(AppModel.Auth) or nameof(AppModel.Settings) or nameof(AppModel.DeviceFlow)
                    or nameof(AppModel.DeviceFlowStatus) or nameof(AppModel.License):
                    Rebuild();
                    break;
            }
        };
        assistant.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(Assistant.Diagnostic) or nameof(Assistant.Visible):
                    UpdateDiagnostic();
                    break;
            }
        };
        // The update centre can be absent; then no update subscription is made and the About tab
        // shows only the automatic-check switch.
        var center = App.Current?.Updates;
        if (center is not null)
        {
            center.PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(UpdateCenter.Line) or nameof(UpdateCenter.Action):
                        UpdateUpdates();
                        break;
                }
            };
        }
    }

    /// <summary>
    /// Cancelling the close and hiding instead keeps the instance alive, so it can be shown again
    /// with its state and subscriptions intact.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// The index mapping must follow the order in which Build adds the tabs. An unknown name keeps
    /// the current tab, or picks the first when nothing is selected (index -1).
    /// </summary>
    public void Select(string tab)
    {
        _tabs.SelectedIndex = tab switch
        {
            "workspace" => 0,
            "bar" => 1,
            "writing" => 2,
            "privacy" => 3,
            "about" => 4,
            _ => _tabs.SelectedIndex >= 0 ? _tabs.SelectedIndex : 0,
        };
    }

    /// <summary>
    /// Clearing the items drops the selection, so the index is saved first and restored after
    /// Build; Math.Max turns -1 (nothing selected) into the first tab.
    /// </summary>
    private void Rebuild()
    {
        var selected = _tabs.SelectedIndex;
        Build();
        _tabs.SelectedIndex = Math.Max(0, selected);
    }

    private void Build()
    {
        _tabs.Items.Clear();
        _tabs.Items.Add(Tab("Workspace", "\uE77B", Workspace()));
        _tabs.Items.Add(Tab("Command bar", "\uE765", BarTab()));
        _tabs.Items.Add(Tab("Writing", "\uE8D2", WritingTab()));
        _tabs.Items.Add(Tab("Privacy", "\uEA18", Privacy()));
        _tabs.Items.Add(Tab("About", "\uE946", About()));
    }

    /// <summary>
    /// The automation id comes from the title: "Command bar" becomes "tab-command-bar". Each tab's
    /// content sits in its own scroll viewer.
    /// </summary>
    private static TabItem Tab(string title, string glyph, UIElement content)
    {
        var item = new TabItem
        {
            Header = Ui.Row(Ui.Icon(glyph, 12), Ui.Text(title)),
            Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(4, 12, 12, 12) },
        };
        AutomationProperties.SetAutomationId(item, "tab-" + title.ToLowerInvariant().Replace(' ', '-'));
        return item;
    }

    /// <summary>
    /// The workspace section shows one of three states, in this order: signed in, a device sign-in
    /// waiting for approval, or signed out. The paste-a-key and router sections follow, according
    /// to auth and on-premises eligibility.
    /// </summary>
    private UIElement Workspace()
    {
        var panel = new StackPanel();
        var s = _model.Settings;
        var managed = _model.ManagedKeys;
        UIElement signedIn;
        if (_model.Auth is { } auth)
        {
            var mark = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18), Background = Ui.Clay, Child = Ui.Text(auth.Label[..1].ToUpperInvariant(), 15, FontWeights.SemiBold, Brushes.White) };
            ((TextBlock)mark.Child).HorizontalAlignment = HorizontalAlignment.Center;
            // Email, capitalised plan and edition are joined with " · " after dropping nulls, so a
            // user with no email and no workspace shows only the edition.
            var texts = Ui.Stack(Orientation.Vertical, 2,
                Ui.Text(auth.Label, 14, FontWeights.SemiBold),
                Ui.Caption(string.Join(" · ", new[] { auth.User?.Email, auth.Workspace is { } workspace ? MainWindow.Capital(workspace.Plan) : null, auth.Edition }.Where(x => x is not null)), true));
            signedIn = Fx.M(Ui.Split(Ui.Row(mark, texts), Fx.Id(Ui.Button("Sign out", () => _model.SignOut(), false), "sign-out"), 8), 0, 6, 0, 6);
        }
        else if (_model.DeviceFlow is { } start)
        {
            var p = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            p.Children.Add(Ui.Text("Approve this code in the browser", 14, FontWeights.SemiBold));
            // A read-only, borderless text box rather than a text block, so the user code can
            // still be selected and copied into the browser.
            var code = new TextBox { Text = start.UserCode, FontSize = 30, FontWeight = FontWeights.SemiBold, FontFamily = Ui.Mono, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Margin = new Thickness(0, 4, 0, 4) };
            AutomationProperties.SetAutomationId(code, "device-code");
            p.Children.Add(code);
            p.Children.Add(Ui.Caption("The page opened in your browser. If it did not, open it yourself:"));
            p.Children.Add(FxAlign.Left(Ui.LinkOut(start.VerificationUrl.AbsoluteUri, start.VerificationUrl)));
            p.Children.Add(Fx.M(Ui.Split(Ui.Row(Ui.Spinner(), Ui.Caption("Waiting for the approval…")), Ui.Button("Cancel", _model.CancelDeviceFlow, false), 8), 0, 8, 0, 0));
            signedIn = p;
        }
        else
        {
            var p = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            p.Children.Add(Ui.Text(s.IsHostedRouter ? "Sign in to FendaRex" : "Sign in to your router", 14, FontWeights.SemiBold));
            p.Children.Add(Fx.M(Ui.Caption("A browser page opens; approve the code there and the key is sealed with your Windows account. Nothing is sent until you press Enter in the bar."), 0, 4, 0, 8));
            var go = Ui.Button("Sign in with the browser", _model.StartDeviceFlow, true);
            // Browser sign-in is disabled while the model reports an on-premises block; a
            // device-flow status message, if any, shows beside the button.
            go.IsEnabled = _model.OnPremBlocked is null;
            AutomationProperties.SetAutomationId(go, "sign-in-browser");
            var wait = new StackPanel { Orientation = Orientation.Horizontal };
            wait.Children.Add(go);
            if (_model.DeviceFlowStatus is { } why) { wait.Children.Add(Fx.M(Ui.Caption(why), 10, 0, 0, 0)); }
            p.Children.Add(wait);
            signedIn = p;
        }
        panel.Children.Add(Ui.Section("Workspace", signedIn));

        if (_model.Auth is null)
        {
            // Paste a key when the browser sign-in is not what someone wants: a machine without a browser, a service account
            // key, or a router that runs its own serve token.
            var token = new PasswordBox { Width = 320, VerticalAlignment = VerticalAlignment.Center };
            // The accessible name follows the API prefix: an empty prefix (the serve-at-root kind)
            // calls it a serve token, any other prefix calls it an API key.
            AutomationProperties.SetName(token, s.ApiPrefix.Length == 0 ? "Serve token" : "API key");
            AutomationProperties.SetAutomationId(token, "token");
            var error = new ContentControl();
            // The button starts disabled and is enabled only while the trimmed password is
            // non-empty; the real work is in the Click handler below.
            var use = Ui.Button("Use key", () => { }, false);
            use.IsEnabled = false;
            token.PasswordChanged += (_, _) => use.IsEnabled = token.Password.Trim().Length > 0;
            // The button is disabled and relabelled before the await, so a second click cannot
            // start a parallel check. Old errors are cleared at the same time.
            use.Click += (_, _) =>
            {
                use.IsEnabled = false;
                use.Content = "Checking…";
                error.Content = null;
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    // Only platform, HTTP and cancellation errors become a banner; any other
                    // exception escapes the handler. After either outcome the button gets its
                    // label back and is re-enabled by the same non-blank rule.
                    try { await _model.UseToken(token.Password); token.Clear(); }
                    catch (Exception e) when (e is PlatformError or HttpRequestException or OperationCanceledException)
                    { error.Content = Fx.M(Ui.ErrorBanner(PlatformError.Explain(e), null), 0, 8, 0, 0); }
                    use.Content = "Use key";
                    use.IsEnabled = token.Password.Trim().Length > 0;
                });
            };
            AutomationProperties.SetAutomationId(use, "use-token");
            var pasting = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            pasting.Children.Add(Ui.Row(token, use));
            pasting.Children.Add(error);
            pasting.Children.Add(Fx.M(Ui.Caption("An API key from the dashboard, or the token your self-hosted solrodor serve was started with."), 0, 6, 0, 0));
            panel.Children.Add(Ui.Section("Or paste a key", pasting));
        }

        if (_model.CanOfferOnPrem)
        {
            // When the organisation manages the router URL, the URL box, the on-premises switch
            // and the save button are all disabled together.
            var managedUrl = managed.Contains("platformUrl");
            var router = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            // On the hosted router the URL box starts empty, so the hosted address is never
            // offered as something to edit.
            var url = new TextBox { Text = s.IsHostedRouter ? "" : s.PlatformUrl, IsEnabled = !managedUrl, Margin = new Thickness(0, 6, 0, 0) };
            AutomationProperties.SetName(url, "Router URL");
            // The selection callback does nothing: the chosen kind is read from SelectedIndex only
            // when Save runs, so changing it alone saves nothing.
            var prefix = Ui.Combo(new[] { ("Self-hosted platform (/api/v1)", "/api/v1"), ("solrodor serve (routes at the root)", "") }, s.ApiPrefix, _ => { }, 260);
            prefix.IsEnabled = !managed.Contains("apiPrefix");
            var tenant = new TextBox { Text = s.Tenant, IsEnabled = !managed.Contains("tenant"), Margin = new Thickness(0, 6, 0, 0) };
            AutomationProperties.SetName(tenant, "Tenant (optional)");
            var routerError = new ContentControl();
            var insecure = new ContentControl();

            var details = new StackPanel { Visibility = s.IsHostedRouter ? Visibility.Collapsed : Visibility.Visible };

            // Turning the switch on only reveals the fields, and nothing is stored until Save
            // router. Turning it off hides them and at once resets to the hosted router.
            var useOnPrem = Ui.Switch(!s.IsHostedRouter, on =>
            {
                details.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                if (!on) ResetToHosted();
            });
            useOnPrem.IsEnabled = !managedUrl;
            router.Children.Add(Ui.SettingRow("Use an on-premises router or a self-hosted platform", null, useOnPrem, managedUrl));

            details.Children.Add(Ui.Caption("Router URL - https://router.example.com or http://127.0.0.1:8080"));
            details.Children.Add(url);
            details.Children.Add(Ui.SettingRow("Kind", null, prefix, false));
            details.Children.Add(Ui.Caption("Tenant (optional)"));
            details.Children.Add(tenant);

            // The warning is recalculated on every keystroke and once right away, so a saved URL
            // that already needs a warning shows it when the tab opens.
            void RefreshInsecureWarning()
            {
                var text = url.Text.Length > 0 ? AlviDex.Settings.InsecureWarningFor(url.Text.Trim()) : null;
                insecure.Content = text is null ? null : Fx.M(Ui.Row(Ui.Icon("\uE785", 12, Ui.Warning), Ui.Caption(text)), 0, 6, 0, 0);
            }

            url.TextChanged += (_, _) => RefreshInsecureWarning();
            RefreshInsecureWarning();

            // Works on a copy of the settings, so nothing reaches the model unless validation
            // passes and Save accepts it.
            void Save()
            {
                routerError.Content = null;
                var c = _model.Settings.Copy();
                c.PlatformUrl = url.Text.Trim().TrimEnd('/');
                // Index 1 is the serve-at-root kind and stores an empty prefix; any other index
                // stores "/api/v1".
                c.ApiPrefix = prefix.SelectedIndex == 1 ? "" : "/api/v1";
                c.Tenant = tenant.Text.Trim();
                // The address must be absolute, have a host, and use http or https. Something like
                // "router:8080" fails, and the model is never called.
                var valid = Uri.TryCreate(c.PlatformUrl, UriKind.Absolute, out var uri) && uri.Host.Length > 0 && uri.Scheme is "http" or "https";
                var error = valid ? _model.Save(c) : new PlatformError(PlatformError.ErrorCode.Validation, "Enter the router's full address, starting with http:// or https://.", 0, null);
                if (error is not null)
                {
                    // Only an error saying on-premises is required gets an action on its banner,
                    // and that action is ResetToHosted.
                    routerError.Content = Fx.M(Ui.ErrorBanner(error, error.Code == PlatformError.ErrorCode.OnPremRequired ? ResetToHosted : null), 0, 8, 0, 0);
                    return;
                }
                // You are checked against the router you just said, on its next request.
                _model.SignOut();
            }

            // Passing the local Save method makes each build's button save that build's own text
            // boxes.
            var save = Ui.Button("Save router", Save, true);
            save.IsEnabled = !managedUrl;
            AutomationProperties.SetAutomationId(save, "save-router");
            details.Children.Add(Fx.M(Ui.Split(LicenceRow(), save, 8), 0, 10, 0, 0));
            details.Children.Add(routerError);
            details.Children.Add(insecure);
            router.Children.Add(details);
            if (managedUrl) router.Children.Add(Fx.M(Ui.Caption($"Your organisation set the router ({_model.Store.ManagedPath})."), 0, 8, 0, 0));
            panel.Children.Add(Ui.Section("Router", router));
        }
        else
        {
            // Locked to the hosted platform: the alternative state is honest about why, and links to the plans.
            var p = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            // Signed-in users see their plan, or "Free" when the plan is null; signed-out users
            // are told to sign in. The plans link appears only when signed in.
            var why = Ui.Stack(Orientation.Vertical, 2,
                Ui.Text("Connected to FendaRex", 13),
                Ui.Caption(_model.IsSignedIn
                    ? $"Your {MainWindow.Capital(_model.Plan ?? "free")} workspace routes through the hosted platform. Running your own router (solrodor serve, a self-hosted platform, a company proxy) comes with the Pro plan."
                    : "Requests go to the hosted platform. Running your own router comes with the Pro plan; sign in with a Pro workspace and the option appears here.", true));
            p.Children.Add(Ui.Row(Fx.Top(Ui.Icon("\uE753", 16, Ui.Accent)), why));
            if (_model.IsSignedIn) p.Children.Add(Fx.M(FxAlign.Left(Ui.LinkOut("See the plans", new Uri("https://hosted.example/pricing"))), 0, 6, 0, 0));
            panel.Children.Add(Ui.Section("Router", p));
        }
        return panel;
    }

    /// <summary>
    /// Checked in order: a licence wins, then an organisation-managed router URL, and otherwise a
    /// "Pro required" warning with a tooltip.
    /// </summary>
    private UIElement LicenceRow()
    {
        if (_model.License is { } license) return Ui.Row(Ui.Icon("\uEC61", 12, Ui.Success), Ui.Text($"Licensed by {license.Workspace.Name} ({MainWindow.Capital(license.Workspace.Plan)})", 12, null, Ui.Success));
        if (_model.ManagedKeys.Contains("platformUrl")) return Ui.Row(Ui.Icon("\uE821", 12), Ui.Text("Covered by your organisation", 12, null, Ui.Secondary));
        var required = Ui.Row(Ui.Icon("\uEC61", 12, Ui.Warning), Ui.Text("Pro required", 12, null, Ui.Warning));
        required.ToolTip = "An on-premises router needs a Pro plan or higher. Sign in to FendaRex with a Pro workspace first, or keep using FendaRex.";
        return required;
    }

    /// <summary>
    /// Restores the hosted URL and default prefix and clears the tenant in one save; the result of
    /// Save is not looked at here.
    /// </summary>
    private void ResetToHosted()
    {
        var c = _model.Settings.Copy();
        c.PlatformUrl = Brand.HostedUrl;
        c.ApiPrefix = Brand.DefaultApiPrefix;
        c.Tenant = "";
        _model.Save(c);
        // No pinned router means the workspace the router belonged to is no longer the one in use.
        if (_model.Auth?.Workspace?.Plan == "self-hosted") _model.SignOut();
    }

    /// <summary>
    /// Most rows write through the model's Update; "Start at login" writes LoginItem directly
    /// instead, so it does not go through the model.
    /// </summary>
    private UIElement BarTab()
    {
        var s = _model.Settings;
        var managed = _model.ManagedKeys;
        var panel = new StackPanel();
        // Shows the fallback text when the hotkey centre fell back or has no active hotkey, naming
        // the fallback preset's label.
        var fellBack = _hotkeys.FellBack || _hotkeys.Active is null;
        panel.Children.Add(Ui.Section("Command bar",
            Ui.SettingRow("Shortcut", fellBack ? $"Another program holds that key; the bar answers to {Hotkey.Named(Hotkey.FallbackPreset).Label} instead." : "Opens the bar over whatever you are doing.",
                Ui.Combo(Hotkey.Presets.Select(h => (h.Label, h.Preset)), s.Shortcut, v => _model.Update(x => x.Shortcut = v), 170), false),
            Ui.SettingRow("Prefer", "What the router optimises for; the bar's menu changes it too.",
                Ui.Combo(Objective.Presets.Select(p => (p.Label, p.Label)), s.Objective.PresetLabel, l =>
                {
                    // The label is looked up in the presets and the objective is stored only when
                    // that preset has a vector; a preset without one, or an unknown label, changes
                    // nothing.
                    if (Objective.Presets.FirstOrDefault(p => p.Label == l) is { Vector: { } v }) _model.Update(x => x.Objective = v);
                }, 170), false),
            Ui.SettingRow("Appearance", null,
                Ui.Combo(new[] { ("System", "system"), ("Light", "light"), ("Dark", "dark") }, s.Theme, v => _model.Update(x => x.Theme = v), 170), false),
            Ui.SettingRow("Keep the bar open", "Stay when another window takes focus (the pin does this for one session).",
                Ui.Switch(s.KeepOpen, v => _model.Update(x => x.KeepOpen = v)), false),
            Ui.SettingRow("Island", "A live activity at the top edge of the screen: routing, the answer, what the writing assistant found. Move the pointer up to it for the actions.",
                Ui.Switch(s.Island, v => _model.Update(x => x.Island = v)), false)));
        panel.Children.Add(Ui.Section("Context",
            Ui.SettingRow("Read the selection", "When the shortcut fires, offer the text selected in the app in front as context. Never in a terminal or a password field.",
                Ui.Switch(s.ReadSelection, v => _model.Update(x => x.ReadSelection = v)), managed.Contains("readSelection")),
            Ui.SettingRow("Offer the clipboard", "When nothing is selected, offer the clipboard's text instead.",
                Ui.Switch(s.AttachClipboard, v => _model.Update(x => x.AttachClipboard = v)), managed.Contains("attachClipboard")),
            Ui.SettingRow("Start at login", "Open the app in the notification area when you sign in to Windows.",
                Ui.Switch(LoginItem.Enabled, v => LoginItem.Enabled = v), false)));
        return panel;
    }

    /// <summary>
    /// Called on each assistant diagnostic or visibility change; the dot shows success while the
    /// assistant is visible and tertiary otherwise.
    /// </summary>
    private void UpdateDiagnostic()
    {
        _diagnostic.Text = _assistant.Diagnostic;
        _diagnosticDot.Fill = _assistant.Visible ? Ui.Success : Ui.Tertiary;
    }

    /// <summary>
    /// Every change goes through Apply, which scopes the model update to the Assist settings. The
    /// tab's controls reflect the values read when it was built.
    /// </summary>
    private UIElement WritingTab()
    {
        var a = _model.Settings.Assist;
        var managed = _model.ManagedKeys;
        var panel = new StackPanel();

        // Wraps the change so callers edit AssistSettings directly while the model still sees one
        // Update on the whole settings.
        void Apply(Action<AssistSettings> change) => _model.Update(s => change(s.Assist));

        var status = new StackPanel();
        status.Children.Add(Ui.SettingRow("Check my writing as I type",
            "A small badge appears beside the field you are typing in with the spelling, grammar and style slips it found. Everything is checked on this PC; nothing is sent until you press Improve with AI.",
            Fx.Id(Ui.Switch(a.Enabled, v => Apply(x => x.Enabled = v)), "assist-on"), managed.Contains("assistEnabled")));
        // A WPF element can belong to only one parent, so the shared diagnostic text and dot are
        // taken out of the previous build's panel before being added to this one.
        if (a.Enabled)
        {
            (_diagnostic.Parent as Panel)?.Children.Remove(_diagnostic);
            (_diagnosticDot.Parent as Panel)?.Children.Remove(_diagnosticDot);
            UpdateDiagnostic();
            status.Children.Add(Fx.M(Ui.Row(_diagnosticDot, _diagnostic), 0, 0, 0, 8));
        }
        panel.Children.Add(Ui.Section("Writing assistant", status));

        // "Follow the text" goes first with an empty value. Windows input languages are then added
        // once per IETF tag, so two layouts for the same language give one entry; if there is no
        // list, only the first entry remains.
        var langs = new List<(string Label, string Value)> { ("Follow the text", "") };
        foreach (var lang in System.Windows.Input.InputLanguageManager.Current.AvailableInputLanguages?.Cast<CultureInfo>() ?? Array.Empty<CultureInfo>())
            if (!langs.Any(l => l.Value == lang.IetfLanguageTag)) langs.Add((lang.DisplayName, lang.IetfLanguageTag));
        panel.Children.Add(Ui.Section("What it checks",
            Ui.SettingRow("Spelling", "Windows' spell checker, in your languages.", Ui.Switch(a.Spelling, v => Apply(x => x.Spelling = v))),
            Ui.SettingRow("Grammar", "Capitals, a/an, apostrophes, repeated words, spacing.", Ui.Switch(a.Grammar, v => Apply(x => x.Grammar = v))),
            Ui.SettingRow("Style", "Overlong sentences and repeated punctuation, as advice.", Ui.Switch(a.Style, v => Apply(x => x.Style = v))),
            Ui.SettingRow("Check after a pause of", "Typing goes on undisturbed; the check runs when you stop.", Ui.Combo<int>(new[] { ("0.6 s", 600), ("1.2 s", 1200), ("2 s", 2000), ("3 s", 3000) }, a.PauseMs, v => Apply(x => x.PauseMs = v), 110)),
            Ui.SettingRow("Language", "Follow the text, or pin one of the languages set up in Windows.", Ui.Combo(langs, a.Language, v => Apply(x => x.Language = v), 200))));

        panel.Children.Add(Ui.Section("How it fixes",
            Ui.SettingRow("Fix on its own", "Once you pause, sure fixes are written in without a click; the badge says what changed and offers Undo. Style advice is never applied on its own.",
                Ui.Combo(new[] { ("Never", "off"), ("Spelling", "spelling"), ("Spelling and grammar", "all") }, a.Autopilot, v => Apply(x => x.Autopilot = v), 190)),
            Ui.SettingRow("Paste when an app refuses a write", "Replace the text by paste (select all, Ctrl+V) when the control cannot take the edit directly.",
                Ui.Switch(a.PasteFallback, v => Apply(x => x.PasteFallback = v)))));

        var where = new List<UIElement>();
        // One switch per entry in Kinds; a key missing from Apps shows as off.
        foreach (var k in Kinds)
        {
            where.Add(Ui.SettingRow(k.Label, k.Detail, Ui.Switch(a.Apps.TryGetValue(k.Key, out var on) && on, v => Apply(x => x.Apps[k.Key] = v))));
        }
        where.Add(Fx.M(Ui.Caption("Terminals, password fields, address and search boxes are never read."), 0, 6, 0, 6));
        // Per-app rules are listed in ordinal order of the app name; Forget passes null to
        // SetAppRule for that name.
        foreach (var (name, granted) in a.AppRules.OrderBy(n => n.Key, StringComparer.Ordinal))
        {
            where.Add(Ui.SettingRow(MainWindow.Capital(name), null, Ui.Row(
                Ui.Caption(granted ? "Always" : "Never"),
                Ui.Button("Forget", () => _assistant.SetAppRule(name, null), false))));
        }
        where.Add(Fx.M(Ui.Caption("The badge's ··· menu can switch one app off for good; the rule appears here."), 0, 6, 0, 6));
        panel.Children.Add(Ui.Section("Where", where.ToArray()));

        var newWord = new TextBox { Width = 300, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(newWord, "A word or a name to accept");
        // Blank input is ignored. Otherwise the word is appended, duplicates are dropped and the
        // list is sorted ordinally: ["b","a"] plus "a" gives ["a","b"].
        void AddWord()
        {
            var w = newWord.Text.Trim();
            if (w.Length == 0) return;
            Apply(x => x.Ignore = x.Ignore.Append(w).Distinct().OrderBy(v => v, StringComparer.Ordinal).ToList());
            newWord.Text = "";
        }
        var add = Ui.Button("Add", AddWord, false);
        add.IsEnabled = false;
        newWord.TextChanged += (_, _) => add.IsEnabled = newWord.Text.Trim().Length > 0;
        // Enter adds the word the same way the Add button does, including the blank check.
        newWord.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { AddWord(); } };
        var words = new WrapPanel { Margin = new Thickness(0, 8, 0, 6) };
        // The chips are built from the list read when the tab was built, so an added or forgotten
        // word shows only after the next rebuild.
        foreach (var w in a.Ignore)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(Ui.Text(w, 12));
            // Forgetting removes every exact, case-sensitive match of the word from the stored
            // list.
            row.Children.Add(Ui.IconButton("\uE711", $"Forget {w}", () => Apply(x => x.Ignore = x.Ignore.Where(v => v != w).ToList()), 9));
            var chip = new Border { Child = row, CornerRadius = new CornerRadius(12), Padding = new Thickness(8, 0, 0, 0), Margin = new Thickness(0, 0, 6, 6), Height = 26 };
            // A resource reference, not a fixed brush, so the chip follows the theme resource if
            // it changes.
            chip.SetResourceReference(Border.BackgroundProperty, "SubtleFillColorSecondaryBrush");
            words.Children.Add(chip);
        }
        panel.Children.Add(Ui.Section("Accepted words", Fx.M(Ui.Row(newWord, add), 0, 6, 0, 0), words));
        return panel;
    }

    /// <summary>
    /// The Key is the index into the assistant's per-app dictionary; Label and Detail are only
    /// shown text.
    /// </summary>
    private static readonly (string Key, string Label, string Detail)[] Kinds =
    {
        ("mail", "Mail", "Outlook, Mail, Thunderbird"),
        ("chat", "Chat", "Teams, Slack, Discord, WhatsApp"),
        ("office", "Documents", "Word, PowerPoint, Excel, OneNote, Acrobat"),
        ("notes", "Notes", "Notepad, Sticky Notes, Obsidian, Notion"),
        ("browser", "Browsers", "Edge, Chrome, Firefox, Brave - any page you type on"),
        ("editor", "Code editors", "VS Code, Visual Studio, JetBrains - comments and prose only, off by default"),
        ("ai", "AI apps", "ChatGPT, Claude, Copilot - what a prompt costs and where it would route"),
        ("other", "Everything else", "Any other app with a text field"),
    };

    /// <summary>
    /// Only the activity-log switch can be changed here; the other rows show fixed status. The key
    /// row shows "DPAPI" only when the secrets backend is "dpapi", and "Plain file" otherwise.
    /// </summary>
    private UIElement Privacy()
    {
        var s = _model.Settings;
        var panel = new StackPanel();
        panel.Children.Add(Ui.Section("Permissions",
            Ui.SettingRow("Reading the app in front", "Windows lets every program read the selection and the focused field of the app in front through UI Automation - the same interface screen readers use. Nothing has to be granted. The app reads only the focused control, only when the shortcut fires or the writing assistant is on.",
                Ui.Row(Ui.Icon("\uE73E", 12, Ui.Success), Ui.Text("Available", 12, null, Ui.Success)), false)));
        panel.Children.Add(Ui.Section("What leaves this PC",
            Ui.SettingRow("Record activity on the workspace", "Kinds and counts - bar opened, question asked, answer received, redaction, paste-back - never the text. The plan decides how long they are kept.",
                Ui.Switch(s.LogActivity, v => _model.Update(x => x.LogActivity = v)), _model.ManagedKeys.Contains("logActivity")),
            Ui.SettingRow("Drafts stay local", "Personal data and keys are flagged on this PC before you send; Redact swaps them for placeholders. Nothing is posted until you press Enter.",
                Ui.Row(Ui.Icon("\uE72E", 12), Ui.Text("Always", 12, null, Ui.Secondary)), false),
            Ui.SettingRow("The key is sealed", $"The workspace key is encrypted with your Windows account (DPAPI) and kept in {_model.Store.Folder}. A copied file is worthless on another machine or account.",
                Ui.Row(Ui.Icon("\uE8D7", 12), Ui.Text(_model.Secrets.Backend == "dpapi" ? "DPAPI" : "Plain file", 12, null, Ui.Secondary)), false)));
        return panel;
    }

    /// <summary>
    /// Returns early until UpdatesSection has created the cached controls, or when there is no
    /// update centre. The button is hidden whenever the action text is empty.
    /// </summary>
    private void UpdateUpdates()
    {
        var center = App.Current?.Updates;
        if (center is null || _updateLine is null || _updateButton is null) return;
        _updateLine.Text = center.Line;
        _updateButton.Content = center.Action;
        _updateButton.Visibility = center.Action.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Creates the line and button again on each build and caches them, so later update events
    /// reach the controls currently on screen.
    /// </summary>
    private UIElement UpdatesSection()
    {
        var center = App.Current?.Updates;
        var s = _model.Settings;
        var rows = new List<UIElement>();
        if (center is not null)
        {
            _updateLine = Ui.Caption(center.Line);
            AutomationProperties.SetAutomationId(_updateLine, "update-line");
            // The third argument is true only in the Available or Ready phase. The click calls the
            // centre's Act.
            _updateButton = Ui.Button(center.Action, () => center.Act(), center.Phase is UpdatePhase.Available or UpdatePhase.Ready);
            AutomationProperties.SetAutomationId(_updateButton, "update-action");
            _updateButton.Visibility = center.Action.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The text follows the install kind; any kind other than machine or portable gets the
            // per-account text.
            var update = center.Kind switch
            {
                InstallKind.Machine => "Installed for every account: installing an update asks for an administrator's approval.",
                InstallKind.Portable => "This is the portable exe: a newer build is downloaded beside it and shown, never swapped under the running program.",
                _ => "Installed for your account: an update installs in a few seconds and starts the app again.",
            };
            rows.Add(Ui.SettingRow($"Version {Brand.Version}", update, _updateButton, false));
            rows.Add(Fx.M(_updateLine, 0, 0, 0, 6));
        }
        rows.Add(Ui.SettingRow("Check for updates automatically", "At launch and once a day the app asks the downloads page for a newer build; it never installs one without a click.",
            Ui.Switch(s.AutoUpdate, v => _model.Update(x => x.AutoUpdate = v)), _model.ManagedKeys.Contains("autoUpdate")));
        return Ui.Section("Updates", rows.ToArray());
    }

    private UIElement About()
    {
        var panel = new StackPanel();
        panel.Children.Add(UpdatesSection());
        var info = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
        info.Children.Add(Ui.Row(new Image { Source = BrandMark.Image(), Width = 56, Height = 56 }, Ui.Stack(Orientation.Vertical, 2,
            Ui.Text("FendaRex for Windows", 14, FontWeights.SemiBold),
            Ui.Caption($"Version {Brand.Version}"),
            Ui.Caption("The routed command bar, native on Windows. Mica and Acrylic on Windows 11."))));
        // The click handler is attached after creation because it needs to change the button's own
        // label.
        var copied = Ui.Button("Copy diagnostics", () => { }, false);
        copied.Click += (_, _) =>
        {
            // If copying fails, the label stays. On success it reads "Copied" for two seconds and
            // then goes back, with the delay awaited on the dispatcher so the UI stays responsive.
            if (!Ui.Copy(_model.Diagnostics())) return;
            copied.Content = "Copied";
            _ = Dispatcher.InvokeAsync(async () => { await System.Threading.Tasks.Task.Delay(2000); copied.Content = "Copy diagnostics"; });
        };
        info.Children.Add(Fx.M(Ui.Split(Ui.Row(
            Ui.LinkOut("Product page", new Uri("https://hosted.example/desktop")),
            Ui.LinkOut("Documentation", new Uri("https://hosted.example/docs/desktop"))),
            copied, 8), 0, 12, 0, 0));
        info.Children.Add(Fx.M(Ui.Caption("Diagnostics name the router, the sign-in state, the licence and where settings live - never a key."), 0, 8, 0, 0));
        panel.Children.Add(Ui.Section("About", info));
        return panel;
    }
}
