/*
 * Polls the focused UI element on a dispatcher timer and uses ShouldCheck to decide whether to
 * check it. Once the text has stopped changing for PauseMs, it runs spelling, grammar, style and
 * insight analysis and publishes the results through observable properties that the badge and bar
 * windows read. The fields _lastText, _lastChangeAt and _lastCheckedFingerprint together debounce
 * checks, and _undo and _appliedAt record the last write so Undo can restore it and Tick can
 * recognise the change that write produced. Fixes and redactions go through Write, which edits
 * right to left and can fall back to rewriting the whole text. Construct the assistant on the UI
 * thread, because the timer and Check capture Dispatcher.CurrentDispatcher.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;
using AlviDex;

namespace FendaRex;

/// <summary>The inline writing assistant: watches the focused text field and checks what you type
/// in it. Spelling comes from the system dictionary, grammar and style from the engine in
/// AlviDex.Writing, and the insight pass (AlviDex.Insights) notes what goes beyond them; the
/// checks run off the UI thread.</summary>
internal sealed class Assistant : Observable {
    public AppModel Model { get; }
    public BadgeWindow Badge { get; }
    public BarWindow? Bar { get; set; }

    /// <summary>
    /// MinChars is compared against the trimmed text. MaxChars is passed to FieldBridge and
    /// compared against the larger of Text.Length and the reported Chars.
    /// </summary>
    public const int MinChars = 6;
    public const int MaxChars = 20_000;
    /// <summary>
    /// Grace is how long no field may be found before the badge hides. CleanLinger and AutoLinger
    /// are how long a clean or applied result stays shown. Settle is the window after a write in
    /// which a text change is not treated as typing.
    /// </summary>
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(4), CleanLinger = TimeSpan.FromSeconds(2.5),
        AutoLinger = TimeSpan.FromSeconds(8), Settle = TimeSpan.FromSeconds(3.5);
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(600);
    /// <summary>
    /// Matches whole words in the field's accessible name, not its text. ShouldCheck also requires
    /// the text to be under 200 characters, so a long body in a field named "Find" is still
    /// checked.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex BoxNames =
        new(@"\b(url|address|search|password|passcode|pin|find)\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex JustUrl =
        new(@"^\s*(https?://|www\.)\S+\s*$", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Null when the variable is unset or empty, and then nothing is written to disk.
    /// </summary>
    public static readonly string? DiagnosticFile =
        Environment.GetEnvironmentVariable("SOLRODOR_WIN_DIAG_FILE") is { Length: > 0 } diag ? diag : null;

    private readonly SystemSpell _spell = new();
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Key built as pid:role:name. When it changes, Tick clears all per-field state.
    /// </summary>
    private string _lastElementDescription = "";
    /// <summary>
    /// Null forces the next eligible tick to treat the text as changed.
    /// </summary>
    private string? _lastText;
    private DateTimeOffset _lastChangeAt = DateTimeOffset.MinValue;
    /// <summary>
    /// An empty string forces a recheck on the next settled tick.
    /// </summary>
    private string _lastCheckedFingerprint = "";
    private DateTimeOffset? _hideAt;
    private DateTimeOffset _lastSeen = DateTimeOffset.MinValue, _appliedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Holds the field and its full text from before the last successful or partial write. Undo
    /// writes this text back.
    /// </summary>
    private (FocusedField Field, string Before)? _undo;
    private CancellationTokenSource? _check;

    public Assistant(AppModel model) {
        Model = model;
        Badge = new BadgeWindow(this);
        _timer = new DispatcherTimer(Poll, DispatcherPriority.Background, (_, _) => Tick(),
            Dispatcher.CurrentDispatcher);
        // This DispatcherTimer constructor starts the timer, so it is stopped here and only
        // SettingsChanged starts it.
        _timer.Stop();
        model.SettingsChanged += SettingsChanged;
        // Applies the current settings at once, so an enabled assistant starts polling without
        // waiting for a change event.
        SettingsChanged();
    }

    public AssistSettings Settings => Model.Settings.Assist;

    /// <summary>
    /// Acts only on transitions, so repeated change events with the same Enabled value do nothing.
    /// Disabling also hides the badge.
    /// </summary>
    private void SettingsChanged() {
        if (Settings.Enabled && !_timer.IsEnabled) { _timer.Start(); Diagnostic = "watching"; }
        else if (!Settings.Enabled && _timer.IsEnabled) { _timer.Stop(); Hide(); Diagnostic = "off"; }
    }

    // ---- visible state ----

    private FocusedField? _field;
    public FocusedField? Field { get => _field; private set => Set(ref _field, value); }
    private List<WritingFinding> _findings = [];
    public List<WritingFinding> Findings {
        get => _findings;
        // ItemCount and Headline are computed from both lists, so both are raised whenever either
        // list is replaced.
        private set { Set(ref _findings, value); Raise(nameof(ItemCount)); Raise(nameof(Headline)); }
    }

    private List<Insight> _insights = [];
    /// <summary>What the insight pass noticed beyond spelling and grammar; each may carry an
    /// action (redact, ask, route).</summary>
    public List<Insight> Insights {
        get => _insights;
        private set { Set(ref _insights, value); Raise(nameof(ItemCount)); Raise(nameof(Headline)); }
    }

    private Status _status = new Status.Idle();
    public Status Current { get => _status; private set => Set(ref _status, value); }

    private bool _visible;
    public bool Visible { get => _visible; private set => Set(ref _visible, value); }

    private bool _expanded;
    public bool Expanded { get => _expanded; set => Set(ref _expanded, value); }

    private bool _canUndo;
    public bool CanUndo { get => _canUndo; private set => Set(ref _canUndo, value); }

    private string _diagnostic = "off";
    /// <summary>What the assistant is seeing right now — why it is or is not watching this
    /// element (role, name, and the reason). Also appended to the file named by
    /// SOLRODOR_WIN_DIAG_FILE when that is set.</summary>
    public string Diagnostic {
        get => _diagnostic;
        private set {
            // Appends to the file only when Set reports a change, so repeated identical reasons on
            // each tick do not flood it. IO errors are swallowed so diagnostics never break the
            // loop.
            if (!Set(ref _diagnostic, value)) return;
            if (DiagnosticFile is { } p) try { File.AppendAllText(p, $"{DateTimeOffset.UtcNow:O} {value}\n"); } catch (IOException) { }
        }
    }

    // ---- the loop ----

    /// <summary>Whether an element is worth checking and why not, as one pure function — the
    /// rules the assistant lives by, testable without the accessibility bridge.</summary>
    public static (bool Ok, string Reason) ShouldCheck(FocusedField field, AssistSettings settings,
        uint ownPid) {
        // Rules run in order and the first one that fails supplies the reason, so an earlier
        // rule's reason shadows a later one.
        if (!settings.Enabled) return (false, "off");
        if (field is not { } f) return (false, "no field");
        if (f.App.Pid == ownPid) return (false, "own window");
        if (f.Secure) return (false, "password field");
        if (f.App.Kind == AppKind.Terminal) return (false, "terminal");
        var name = f.App.Name.ToLowerInvariant();
        // A per-app rule keyed by lowercased app name overrides the per-kind toggle. An explicit
        // true watches the app even when its kind is off, and a missing kind entry counts as off.
        if (settings.AppRules.TryGetValue(name, out var perApp)) {
            if (!perApp) return (false, $"{f.App.Name} is off");
        }
        else if (!settings.Apps.GetValueOrDefault(AppKinds.Key(f.App.Kind), false))
            return (false, $"{AppKinds.Key(f.App.Kind)} apps are off");
        if (f.Role == "ComboBox") return (false, "not a text field");
        if (!f.IsTextControl) return (false, "not a text field (" + f.Role + ")");
        if (BoxNames.IsMatch(f.Name) && f.Text.Length < 200) return (false, "address or search box");
        // The larger of the text read and the reported character count is used, so a field whose
        // reported count exceeds MaxChars is rejected even if the text read is shorter.
        var len = Math.Max(f.Text.Length, f.Chars);
        if (len > MaxChars) return (false, "too long");
        // Whitespace does not count, so "   hi   " is two characters and too short.
        if (f.Text.Trim().Length < MinChars) return (false, "too short");
        if (JustUrl.IsMatch(f.Text)) return (false, "a URL");
        return (true, $"watching {f.App.Name} ({f.Role})");
    }

    private void Tick() {
        if (!Settings.Enabled) return;
        var now = DateTimeOffset.UtcNow;
        // Each tick reads the field, applies the rules, resets state on a new element, debounces
        // text changes, handles the hide deadline, and finally starts a check.
        var field = FieldBridge.FocusedField(Model.Bridge, MaxChars);
        if (field is null) {
            // Loss of focus hides the badge only after Grace without an eligible field. An
            // ineligible field hides it after 1.5 s, so brief focus flickers do not close it.
            if (Visible && now - _lastSeen > Grace) Hide();
            return;
        }
        var (ok, why) = ShouldCheck(field, Settings, (uint)Environment.ProcessId);
        Diagnostic = why;
        if (!ok) {
            if (Visible && now - _lastSeen > TimeSpan.FromSeconds(1.5)) Hide();
            return;
        }
        // Updated only for eligible fields, and both hide delays are measured from it.
        _lastSeen = now;
        var description = $"{field.App.Pid}:{field.Role}:{field.Name}";
        // A different element or control clears findings, insights, undo and status, so results
        // for one field never appear on another.
        if (description != _lastElementDescription || !field.SameControl(Field)) {
            _lastElementDescription = description;
            _lastText = null;
            _lastCheckedFingerprint = "";
            Findings = [];
            Insights = [];
            Expanded = false; CanUndo = false; _undo = null;
            Current = new Status.Idle();
        }
        // Field is reassigned only when the control, text or frame differs, so observers are not
        // notified on every poll.
        if (!field.SameControl(Field) || field.Text != Field!.Text || field.Frame != Field.Frame) Field = field;
        Badge.Move(field.Frame);
        if (field.Text != _lastText) {
            // A change while undo is available and within Settle (3.5 s) of a write is taken as
            // the result of that write. It then neither restarts the pause nor clears results.
            var undone = _undo is not null && now - _appliedAt < Settle;
            _lastText = field.Text;
            if (!undone) {
                _lastChangeAt = now;
                if (Findings.Count > 0 || Insights.Count > 0) { Findings = []; Insights = []; Current = new Status.Idle(); }
            }
            // Returning here means a check never starts on the tick that saw a change; the text
            // must be unchanged on a later tick.
            return;
        }
        // When the linger deadline passes, the badge hides only if nothing actionable remains.
        // Readability-only insights do not keep it open.
        if (_hideAt is { } at && now >= at) { _hideAt = null; if (Findings.Count == 0 && Insights.All(i => i.Kind == Insight.InsightKind.Readability)) Hide(); }
        // Combines the text hash with every setting that alters results. Including Ignore.Count
        // means adding an ignored word triggers a recheck of the same text.
        var fingerprint = $"{field.Text.GetHashCode()}:{Settings.Spelling}:{Settings.Grammar}:{Settings.Style}:{Settings.Ignore.Count}";
        // With PauseMs 800, a tick at 0.6 s sees the change and sets _lastChangeAt; the tick at
        // 1.2 s is 0.6 s in and waits; the tick at 1.8 s is 1.2 s in and checks.
        if (fingerprint != _lastCheckedFingerprint &&
            now - _lastChangeAt >= TimeSpan.FromMilliseconds(Settings.PauseMs)) {
            _lastCheckedFingerprint = fingerprint;
            Check(field);
        }
    }

    public int ItemCount => Findings.Count + Insights.Count;

    /// <summary>
    /// Priority order: first a Privacy or Tone insight title, then the count of findings (1 gives
    /// "1 writing suggestion"), then the first insight title, or null when both lists are empty.
    /// </summary>
    public string? Headline {
        get {
            var top = Insights.FirstOrDefault(i => i.Kind is Insight.InsightKind.Privacy or Insight.InsightKind.Tone);
            if (top is not null) return top.Title;
            if (Findings.Count > 0) return $"{Findings.Count} writing suggestion{(Findings.Count == 1 ? "" : "s")}";
            return Insights.FirstOrDefault()?.Title;
        }
    }

    // ---- checking ----

    private void Check(FocusedField f) {
        // Cancels any check still in flight so its late result is discarded.
        _check?.Cancel();
        Current = new Status.Checking();
        var text = f.Text;
        // The background task reads this snapshot s, not Settings.
        var s = Settings.Copy();
        var surface = f.App.Surface;
        // Technical text is handled synchronously on the UI thread, and only Privacy insights are
        // kept.
        if (Writing.LooksTechnical(text)) {
            // Code and logs: no spelling or style, only what must not be sent along.
            Findings = [];
            Insights = AlviDex.Insights.Analyze(text, surface).Where(i => i.Kind == Insight.InsightKind.Privacy).ToList();
            Current = Insights.Count != 0 ? new Status.Issues() : new Status.Clean(text.Length);
            Show(f);
            if (Insights.Count == 0) { _hideAt = DateTimeOffset.UtcNow + CleanLinger; return; }
            IslandCenter.Shared.Post(new IslandEvent.Assistant(Headline ?? "", ItemCount, f.App.Name));
            return;
        }
        // Dictionary spelling runs here on the UI thread. Only the engine check, the merge and the
        // insights run on the pool.
        var dictionary = _spell.Check(text, s.Spelling, s.Language, s.Ignore);
        var cts = _check = new CancellationTokenSource();
        var dispatcher = Dispatcher.CurrentDispatcher;
        Task.Run(() => {
            var found = Writing.Check(text, new Writing.Options(false, !s.Spelling, s.Style ? 40 : 0));
            // Merges the engine and dictionary results against the ignore list. The filter then
            // drops kinds whose toggle is off, and kinds other than spelling and grammar follow
            // Style.
            var merged = Writing.Merge(found, dictionary, s.Ignore)
                .Where(finding => finding.Kind switch {
                    WritingFinding.FindingKind.Spelling => s.Spelling,
                    WritingFinding.FindingKind.Grammar => s.Grammar,
                    _ => s.Style,
                })
                .ToList();
            var insights = AlviDex.Insights.Analyze(text, surface);
            // Cancellation is tested before posting and again on the UI thread, because Cancel may
            // land between the two.
            if (cts.IsCancellationRequested) return;
            dispatcher.InvokeAsync(() => {
                if (!cts.IsCancellationRequested) Checked(f, text, merged, insights);
            });
        }, cts.Token);
    }

    private void Checked(FocusedField f, string text, List<WritingFinding> findings, List<Insight> insights) {
        // Drops the result if the field's text changed after the check began, since its offsets
        // would no longer match.
        if (Field?.Text != text) return;
        Findings = findings;
        Insights = insights;
        Diagnostic = $"checked {text.Length} characters in {f.App.Name}: {findings.Count} finding(s) " +
                     $"[{string.Join(", ", findings.Select(x => x.Rule))}], {insights.Count} insight(s) " +
                     $"[{string.Join(", ", insights.Select(i => i.Kind.ToString().ToLowerInvariant()))}]";
        Model.Activity.Track("assist_check", ("site", AppKinds.Key(f.App.Kind)), ("n", findings.Count),
            ("insights", insights.Count));
        // Clean means no findings and only Readability insights. Those insights are still stored
        // and shown.
        if (findings.Count == 0 && !insights.Any(i => i.Kind != Insight.InsightKind.Readability)) {
            Current = new Status.Clean(text.Length);
            _hideAt = DateTimeOffset.UtcNow + CleanLinger;
            Show(f);
            return;
        }
        Current = new Status.Issues();
        Show(f);
        if (Headline is { } headline)
            IslandCenter.Shared.Post(new IslandEvent.Assistant(headline, ItemCount, f.App.Name));
        var auto = Settings.Autopilot;
        // For any value other than "off", spelling fixes that have a replacement are applied
        // automatically, and "all" adds grammar fixes. The task is started without awaiting.
        if (auto != "off") {
            var picks = findings.Where(x => x.Replacement != null &&
                (x.Kind == WritingFinding.FindingKind.Spelling || auto == "all" && x.Kind == WritingFinding.FindingKind.Grammar)).ToList();
            if (picks.Count > 0) _ = Apply(picks, true);
        }
    }

    private void Show(FocusedField f) {
        Visible = true;
        Badge.ShowAt(f.Frame);
    }

    public void Hide() {
        Visible = false;
        Expanded = false;
        Badge.HideBadge();
    }

    // ---- acting on suggestions ----

    public Task Apply(WritingFinding finding, string? choice = null) {
        // A chosen alternative replaces the finding's own replacement. The record is copied, so
        // Findings keeps the original.
        var pick = choice is null ? finding : finding with { Replacement = choice };
        return Apply([pick], false);
    }

    public Task ApplyAll() => Apply(Findings.Where(f => f.Replacement != null).ToList(), false);

    private async Task Apply(List<WritingFinding> picks, bool auto) {
        var field = Field;
        if (field is null || picks.Count == 0) return;
        var before = field.Text;
        // The expected text is computed from the pre-write text. It becomes the new _lastText and
        // serves as the whole-text fallback.
        var expected = Writing.Apply(before, picks);
        var (outcome, done) = await Write(field, before, expected, picks.Where(x => x.Replacement != null)
            .Select(p => new TextEdit(p.Start, p.End, p.Original, p.Replacement)).ToList());
        if (outcome != EditOutcome.Failed) {
            _lastText = expected;
            field.Text = expected;
            var ids = picks.Select(p => p.Id).ToHashSet();
            // Each remaining finding is shifted by the total length change of the applied picks
            // that end at or before its start. For example, "dont" at 10–14 becoming "don't" moves
            // a finding at 20–23 to 21–24 and leaves one at 2 unchanged.
            Findings = Findings.Where(f => !ids.Contains(f.Id)).Select(f => {
                var shift = picks.Where(p => p.End <= f.Start && p.Replacement != null)
                    .Sum(p => p.Replacement!.Length - (p.End - p.Start));
                return f with { Start = f.Start + shift, End = f.End + shift };
            }).ToList();
            // Clearing the fingerprint and resetting the change time makes Tick recheck the edited
            // text once the pause has passed.
            _lastCheckedFingerprint = "";
            _lastChangeAt = DateTimeOffset.UtcNow;
            Model.Activity.Track("assist_fix", ("site", AppKinds.Key(field.App.Kind)), ("n", done), ("auto", auto ? 1 : 0));
        }
        // The status is set even on failure, so the UI can report the outcome. An auto-applied
        // result lingers longer.
        Current = new Status.Applied(outcome, done, auto);
        _hideAt = DateTimeOffset.UtcNow + (auto ? AutoLinger : CleanLinger);
        Diagnostic = $"applied {done} ({outcome.ToString().ToLowerInvariant()}) in {field.App.Name}";
        if (done > 0) IslandCenter.Shared.Post(new IslandEvent.Fixed(done, auto, field.App.Name, outcome));
    }

    public async Task Act(Insight insight) {
        // Insight actions other than Redact, Ask and Route do nothing.
        switch (insight.Action) {
            case Insight.InsightAction.Redact redact:
                await Redact(redact.Types, insight);
                break;
            case Insight.InsightAction.Ask ask:
                Ask(ask.Prompt);
                break;
            case Insight.InsightAction.Route:
                Route();
                break;
        }
    }

    private async Task Redact(IReadOnlyList<PiiType> types, Insight insight) {
        var field = Field;
        if (field is null) return;
        var before = field.Text;
        var edits = AlviDex.Insights.RedactionEdits(before, types.ToList());
        // With nothing to redact, it returns without changing status or posting an event.
        if (edits.Count == 0) return;
        var expected = AlviDex.Insights.Apply(before, edits);
        var (outcome, done) = await Write(field, before, expected, edits);
        if (outcome != EditOutcome.Failed) {
            _lastText = expected;
            field.Text = expected;
            // Only the acted-on insight is removed. Findings are cleared because redaction shifts
            // their offsets.
            Insights = Insights.Where(i => i.Id != insight.Id).ToList();
            Findings = [];
            _lastCheckedFingerprint = "";
            _lastChangeAt = DateTimeOffset.UtcNow;
            Model.Activity.Track("redaction", ("site", AppKinds.Key(field.App.Kind)), ("n", done));
        }
        Current = new Status.Applied(outcome, done, false);
        _hideAt = DateTimeOffset.UtcNow + CleanLinger;
        Diagnostic = $"redacted {done} ({outcome.ToString().ToLowerInvariant()}) in {field.App.Name}";
        IslandCenter.Shared.Post(new IslandEvent.Redacted(done, field.App.Name, outcome));
    }

    /// <summary>Writes the edits into the field right to left. When one fails and the control may take
    /// the whole text, writes <paramref name="expected"/> instead. Anything written can be undone.</summary>
    private async Task<(EditOutcome Outcome, int Done)> Write(FocusedField field, string before, string expected,
        List<TextEdit> edits) {
        var outcome = EditOutcome.Written;
        var done = 0;
        // Editing from the highest start down keeps the offsets of the edits still pending valid
        // as earlier text changes length.
        foreach (var edit in edits.OrderByDescending(x => x.Start)) {
            var result = await FieldBridge.Replace(field, edit.Start, edit.End - edit.Start, edit.Original,
                edit.Replacement, Settings.PasteFallback);
            if (result == EditOutcome.Failed) { outcome = EditOutcome.Failed; break; }
            // One pasted edit marks the whole outcome as Pasted unless a later edit fails.
            if (result == EditOutcome.Pasted) outcome = EditOutcome.Pasted;
            done++;
        }
        if (outcome == EditOutcome.Failed && WholeRewriteOk(field)) {
            outcome = await FieldBridge.SetText(expected, field, Settings.PasteFallback);
            // A successful whole-text write counts every edit as done. If it fails, done keeps the
            // count of edits written before the failure.
            done = outcome == EditOutcome.Failed ? done : edits.Count;
        }
        _appliedAt = DateTimeOffset.UtcNow;
        // The edits written before one failed stay in the field: Undo takes them back.
        if (outcome != EditOutcome.Failed || done > 0) { _undo = (field, before); CanUndo = true; }
        return (outcome, done);
    }

    private void Ask(string prompt) {
        // Without a field or a bar, it does nothing. The badge is hidden before the bar opens.
        if (Field is not { } f || Bar is null) return;
        Hide();
        Bar.ShowFor(prompt, f.Text, "Text in " + f.App.Name, f);
        Model.Activity.Track("assist_improve", ("site", AppKinds.Key(f.App.Kind)));
    }

    private void Route() {
        if (Field is not { } f || Bar is null) return;
        Hide();
        Bar.ShowFor(f.Text, null, null, f);
        Model.Activity.Track("assist_route", ("site", AppKinds.Key(f.App.Kind)));
    }

    /// <summary>Whether the whole text may be written back when a piecewise edit failed: plain
    /// settable edit boxes yes, rich editors and document-like containers no.</summary>
    public static bool WholeRewriteOk(FocusedField f) {
        // A settable Edit control passes before the app-kind check, so it may be rewritten even in
        // Office, browser or mail apps.
        if (f.Role == "Edit" && f.CanSet) return true;
        if (f.App.Kind is AppKind.Office or AppKind.Browser or AppKind.Mail) return false;
        return f.Role is not ("Document" or "Group" or "Pane");
    }

    public async Task Undo() {
        if (_undo is not { } u) return;
        // Restores the whole pre-write text, not individual edits. If this fails, _undo stays so
        // the user can retry.
        var outcome = await FieldBridge.SetText(u.Before, u.Field, Settings.PasteFallback);
        if (outcome != EditOutcome.Failed) {
            _undo = null;
            CanUndo = false;
            _lastText = u.Before;
            if (Field is { } f) f.Text = u.Before;
            _lastCheckedFingerprint = "";
            _lastChangeAt = DateTimeOffset.UtcNow;
            Findings = [];
        }
        Current = new Status.Applied(outcome, 0, false);
    }

    public void Ignore(WritingFinding finding) {
        var word = finding.Original;
        // Duplicates are removed with the default case-sensitive comparer, and the list is kept in
        // ordinal order, while the removal below ignores case.
        Model.Update(s => s.Assist.Ignore = s.Assist.Ignore.Append(word).Distinct()
            .OrderBy(w => w, StringComparer.Ordinal).ToList());
        Findings = Findings.Where(f => !f.Original.Equals(word, StringComparison.OrdinalIgnoreCase)).ToList();
        SettleIfClean();
    }

    public void Dismiss(Insight insight) {
        Insights = Insights.Where(i => i.Id != insight.Id).ToList();
        SettleIfClean();
    }

    private void SettleIfClean() {
        // The badge settles to clean only when both lists are empty. Readability insights count
        // here, unlike in Checked.
        if (Findings.Count == 0 && Insights.Count == 0) {
            Current = new Status.Clean(Field?.Text.Length ?? 0);
            _hideAt = DateTimeOffset.UtcNow + CleanLinger;
        }
    }

    public void SetAppRule(string name, bool? watch) {
        Model.Update(s => {
            // Keys are lowercased to match the lookup in ShouldCheck. A null removes the rule, so
            // the per-kind toggle applies again.
            if (watch is { } on) s.Assist.AppRules[name.ToLowerInvariant()] = on;
            else s.Assist.AppRules.Remove(name.ToLowerInvariant());
        });
        // Turning an app off hides the badge at once. Tick then rejects the field on its next
        // poll.
        if (watch == false) Hide();
    }

    public void Improve() {
        if (Field is not { } f || Bar is null) return;
        // Picks the rewrite prompt by app kind. Any kind not listed gets the generic prompt.
        var prompt = f.App.Kind switch {
            AppKind.Chat => "Rewrite this message so it reads clearly and politely, keep the meaning and the tone:",
            AppKind.Mail => "Improve this e-mail: fix spelling and grammar, keep the meaning and tone, keep it about as long:",
            AppKind.Editor => "Fix the spelling and grammar in the comments and prose below, leave the code untouched:",
            _ => "Fix spelling and grammar, keep the meaning and tone:",
        };
        Hide();
        Bar.ShowFor(prompt, f.Text, "Text in " + f.App.Name, f);
        Model.Activity.Track("assist_improve", ("site", AppKinds.Key(f.App.Kind)));
    }

    /// <summary>
    /// The assistant's display state. Applied carries the write outcome, the number of edits done,
    /// and whether autopilot made them.
    /// </summary>
    public abstract record Status {
        public sealed record Idle : Status;
        public sealed record Checking : Status;
        public sealed record Clean(int Chars) : Status;
        public sealed record Issues : Status;
        public sealed record Applied(EditOutcome Outcome, int Count, bool Auto) : Status;
    }
}
