using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.Http;
using System.Windows.Threading;
using AlviDex;

namespace FendaRex;

/// <summary>
/// A UI-facing record with change notification.
/// </summary>
/// <remarks>
/// PropertyChanged is raised on whichever thread performed the write; WPF
/// marshals bindings, but callers touching state off the UI thread must
/// marshal themselves.
/// </remarks>
internal abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null
        ) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Equal values neither write nor raise, and the caller gets false.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}

/// <summary>
/// Queues activity records while activity logging is on and an API key exists,
/// and sends them in batches.
/// </summary>
internal sealed class ActivityLog
{
    private Settings _settings = Settings.Default;
    private string? _apiKey;
    private readonly object _lock = new();
    private readonly List<JsonObject> _queue = [];
    private readonly DispatcherTimer _timer;

    public ActivityLog()
    {
        // Ticks every five minutes on the dispatcher of the constructing thread.
        _timer = new DispatcherTimer(TimeSpan.FromMinutes(5), DispatcherPriority.Background, (_, _) => Flush(),
            Dispatcher.CurrentDispatcher);
        _timer.Start();
    }

    public void Configure(Settings settings, string? apiKey)
    {
        lock (_lock) { _settings = settings; _apiKey = apiKey; }
    }

    public void Track(string kind, params (string, object?)[] facts)
    {
        lock (_lock)
        {
            if (!_settings.LogActivity || _apiKey is null) return;
            var record = new JsonObject
            {
                ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
                ["kind"] = kind,
            };
            foreach (var (key, value) in facts)
                record[key] = JsonValue.Create(value);
            _queue.Add(record);
            // The queue keeps only the newest 1000 records; a 1001st record drops the oldest one.
            if (_queue.Count > 1000) _queue.RemoveRange(0, _queue.Count - 1000);
        }
    }

    public void Flush()
    {
        Settings s;
        string? key;
        List<JsonObject> items;
        lock (_lock)
        {
            items = [.. _queue.Take(200)];
            // At most 200 records go per flush; e.g. 450 queued leaves 250 for later ticks.
            _queue.RemoveRange(0, items.Count);   // the rest waits for the next batch
            s = _settings;
            key = _apiKey;
        }
        // The taken records have already left the queue, so when logging is off or no key is set,
        // this batch is dropped rather than put back.
        if (items.Count == 0 || key is null || !s.LogActivity) return;
        _ = Task.Run(async () =>
        {
            // Settings and key were copied under the lock, so the send runs off the UI thread;
            // listed failures lose the batch silently.
            try { await new PlatformClient(s, key).LogActivity(items); }
            catch (Exception ex) when (ex is PlatformError or HttpRequestException or OperationCanceledException) { }
        });
    }
}
