/*
 * Wraps the platform's HTTP API for the desktop app: paths are joined onto the configured base URL
 * and prefix, every request gets fresh trace headers and, when there is a key, a bearer token, and
 * non-chat calls go through one helper that buffers the body and turns a failing status into a
 * PlatformError. Sign-in is a two-step device flow: StartDeviceFlow returns a code, then
 * PollDeviceFlow is called on its interval until the account approves, denies or the code expires.
 * Chat posts a streaming completion and turns the server-sent events into ChatEvents as chunks
 * arrive. Each call builds a short-lived HttpClient over one shared connection pool or an injected
 * handler.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlviDex;

/// <summary>Everything the desktop app asks the platform for. Adds the desktop-win trace headers (X-SOLRODOR-App,
/// X-Request-Id, W3C traceparent) to every request.</summary>
/// <remarks>When the API prefix is empty, a token is checked against <c>/whoami</c> on the router
/// instead of <c>/me</c>.</remarks>
public sealed class PlatformClient(Settings settings, string apiKey, HttpMessageHandler? handler = null)
{
    /// <summary>Long enough for a slow model to think before the first byte; short enough to surface a dead router.</summary>
    public static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(300);

    /// <summary>Non-chat calls: the router should answer these on the first try.</summary>
    public static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(20);

    /// <summary>One shared connection pool across calls; a handler passed in replaces it.</summary>
    private static readonly SocketsHttpHandler Shared = new()
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5), AutomaticDecompression = DecompressionMethods.All,
    };

    /// <summary>
    /// Kept so that DescribeToken's probe client sends through the same handler as this instance.
    /// </summary>
    private readonly HttpMessageHandler? _handler = handler;

    public Settings Settings { get; } = settings;
    public string ApiKey { get; } = apiKey;

    /// <summary>
    /// disposeHandler false lets each call dispose its client without closing the shared pool or
    /// the injected handler; only the timeout differs between chat and other calls.
    /// </summary>
    private HttpClient Http(TimeSpan timeout) => new(_handler ?? Shared, disposeHandler: false) { Timeout = timeout };

    // ---- trace headers ----

    /// <summary>X-SOLRODOR-App / X-Request-Id / W3C traceparent (32-hex trace, 16-hex span) and the tenant header.</summary>
    public Dictionary<string, string> TraceHeaders(IDictionary<string, string>? extra = null)
    {
        // Fresh ids on every call: RandomHex(16) gives 32 hex characters for the request and trace
        // ids, RandomHex(8) gives the 16-hex span id, and the trailing 01 marks the trace as
        // sampled.
        var headers = new Dictionary<string, string>
        {
            ["X-SOLRODOR-App"] = Brand.ClientApp,
            ["X-Request-Id"] = RandomHex(16),
            ["traceparent"] = $"00-{RandomHex(16)}-{RandomHex(8)}-01",
        };
        // An empty tenant sends no tenant header at all.
        if (Settings.Tenant.Length > 0) headers["X-SOLRODOR-Tenant"] = Settings.Tenant;
        // Indexer assignment means an extra entry replaces a default header of the same name
        // instead of adding a second one.
        if (extra is not null) foreach (var (key, value) in extra) headers[key] = value;
        return headers;
    }

    /// <summary>
    /// Lowercased because traceparent ids are lowercase hex; for example 8 random bytes become 16
    /// characters.
    /// </summary>
    internal static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    // ---- plumbing ----

    private Uri Api(string path, params (string Key, string Value)[] query)
    {
        // Plain string joining: a prefix of "/api" and a path of "/usage" with days 30 give
        // "/api/usage?days=30" after the base URL, so the prefix must not end with a slash.
        var url = Settings.BaseUrl + Settings.ApiPrefix + path;
        // Both keys and values are escaped; with no query pairs no "?" is added.
        if (query.Length > 0)
            url += "?" + string.Join("&", query.Select(q => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(q.Value)));
        return new Uri(url);
    }

    private HttpRequestMessage Request(Uri url, HttpMethod method, JsonNode? body = null, bool authed = true)
    {
        var request = new HttpRequestMessage(method, url);
        // Added without validation so the headers pass through exactly as generated.
        foreach (var (key, value) in TraceHeaders())
            request.Headers.TryAddWithoutValidation(key, value);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Sign-in endpoints pass authed false because no token exists yet; an empty key also sends
        // no Authorization header.
        if (authed && !string.IsNullOrEmpty(ApiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey);
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return request;
    }

    private async Task<(JsonNode? Data, HttpResponseMessage Response)> Call(
        Uri url, HttpMethod? method = null, JsonNode? body = null, bool authed = true, string what = "The call", CancellationToken ct = default)
    {
        // The client is disposed when the call returns; the handler it wraps survives.
        using var http = Http(CallTimeout);
        HttpResponseMessage response;
        try
        {
            // ResponseContentRead buffers the whole body before returning, so the 20 s CallTimeout
            // covers reading it too.
            response = await http.SendAsync(Request(url, method ?? HttpMethod.Get, body, authed), HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PlatformError(PlatformError.ErrorCode.Network, "The router took too long to answer. Check the connection and try again.");
        }
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonNode? data = null;
        // A body that is not JSON leaves data null instead of failing, so a successful call can
        // still return null data.
        if (raw.Length > 0) try { data = JsonNode.Parse(raw); } catch (JsonException) { /* non-JSON body */ }
        if (!response.IsSuccessStatusCode)
        {
            // "detail" wins over "error_description"; with neither, the message is built from the
            // label, for example "Usage failed (503).", and the response's request id is attached.
            var detail = data is JsonObject o ? Json.Str(o, "detail") ?? Json.Str(o, "error_description") : null;
            throw PlatformError.ForStatus((int)response.StatusCode, detail ?? $"{what} failed ({(int)response.StatusCode}).", Header(response, "X-Request-Id"));
        }
        // The response is returned undisposed with its body already read; every caller here
        // ignores it.
        return (data, response);
    }

    private static string? Header(HttpResponseMessage r, string name) =>
        r.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    // ---- sign-in (device flow) ----

    /// <summary>Step 1: start the sign-in; the caller opens <c>VerificationUrl</c> in the browser and then
    /// polls with <see cref="PollDeviceFlow"/> until the account answers.</summary>
    public async Task<DeviceCodeStart> StartDeviceFlow(string clientName, CancellationToken ct = default)
    {
        var (data, _) = await Call(Api("/auth/device/code"), HttpMethod.Post,
            new JsonObject { ["client_name"] = clientName }, authed: false, what: "Sign-in", ct).ConfigureAwait(false);
        var o = Json.Obj(data);
        var code = Json.Str(o, "device_code");
        var user = Json.Str(o, "user_code");
        var url = Json.Str(o, "verification_uri_complete");
        // All three fields are required and the verification link must be an absolute URI,
        // otherwise sign-in stops here.
        if (code is null || user is null || url is null || !Uri.TryCreate(url, UriKind.Absolute, out var verifyUri))
            throw new PlatformError(PlatformError.ErrorCode.Api, "Sign-in could not start: the platform's answer was incomplete.");
        // Missing values fall back to a 600 s lifetime and a 5 s poll interval; the expiry is
        // counted from the local clock at this moment.
        return new DeviceCodeStart(code, user, verifyUri, DateTimeOffset.UtcNow.AddSeconds(Json.Num(o, "expires_in") ?? 600),
            Json.Num(o, "interval") ?? 5);
    }

    /// <summary>Step 2 (called on the start's <see cref="DeviceCodeStart.IntervalS"/> cadence):
    /// pending / slow down / denied / expired / approved. Any other failure counts as denied.</summary>
    public async Task<DevicePoll> PollDeviceFlow(string deviceCode, CancellationToken ct = default)
    {
        using var http = Http(CallTimeout);
        var request = Request(Api("/auth/device/token"), HttpMethod.Post,
            new JsonObject
            {
                ["device_code"] = deviceCode,
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
            },
            authed: false);
        // Sent directly rather than through Call because the flow's pending and slow-down answers
        // arrive as error statuses and must be read, not thrown.
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        JsonObject o;
        // An empty or unparsable body becomes an empty object, which falls through to Denied with
        // the status code in its message.
        try { o = Json.Obj(raw.Length > 0 ? JsonNode.Parse(raw) : null); }
        catch (JsonException) { o = []; }

        if (response.IsSuccessStatusCode)
        {
            // A success status without an access_token is not approval; it falls through to the
            // error mapping and ends as Denied when no error field is present.
            if (Json.Str(o, "access_token") is { } token) return new DevicePoll.Approved(AuthStateFrom(token, o));
        }
        // The error strings are the standard OAuth device-grant codes; unknown ones count as
        // denial.
        return Json.Str(o, "error") switch
        {
            "authorization_pending" => new DevicePoll.Pending(),
            "slow_down" => new DevicePoll.SlowDown(),
            "expired_token" => new DevicePoll.Expired(Json.Str(o, "error_description") ?? "the code expired"),
            _ => new DevicePoll.Denied(Json.Str(o, "error_description") ?? Json.Str(o, "detail") ?? $"sign-in failed ({(int)response.StatusCode})"),
        };
    }

    internal static AuthState AuthStateFrom(string token, JsonObject b)
    {
        // Account id goes through ToString so numeric and string ids both work; plan name comes
        // from plan.name, then account.plan, then "free".
        var account = b["account"] as JsonObject;
        var plan = Json.Str(Json.Obj(b["plan"]), "name");
        var user = b["user"] as JsonObject;
        return new AuthState(
            token,
            Json.Str(Json.Obj(b["key"]), "id"),
            account is null ? null : new Workspace(account["id"]?.ToString() ?? "", Json.Str(account, "name") ?? "Workspace", plan ?? Json.Str(account, "plan") ?? "free"),
            user is null ? null : new User(Json.Str(user, "email") ?? "", Json.Str(user, "name") ?? ""),
            Json.Str(b, "edition"));
    }

    /// <summary>Confirms a token (paste flow): <c>/me</c>, or, when the API prefix is empty, the router's
    /// <c>/whoami</c>, which takes the token as a self-hosted session.</summary>
    public async Task<AuthState> DescribeToken(string token, CancellationToken ct = default)
    {
        // A separate client carrying the candidate token, so Call authorises with it instead of
        // this instance's key while sharing the same handler.
        var probe = new PlatformClient(Settings, token, _handler);
        // An empty prefix marks a self-hosted router, which has no /me endpoint.
        if (Settings.ApiPrefix == "")
        {
            var (data, _) = await probe.Call(new Uri(Settings.BaseUrl + "/whoami"), authed: true, what: "The token check", ct: ct).ConfigureAwait(false);
            var o = Json.Obj(data);
            // Only an explicit false rejects; a missing "authenticated" field is accepted.
            if (Json.Bool(o, "authenticated") == false) throw new PlatformError(PlatformError.ErrorCode.Authentication, "The router rejected the token.", 401);
            var edition = Json.Str(o, "edition") ?? "self-hosted";
            // Self-hosted sessions get a synthetic workspace named after the edition, with no key
            // id or user.
            return new AuthState(token, null, new Workspace("self-hosted", edition, "self-hosted"), null, edition);
        }
        var (me, _) = await probe.Call(Api("/me"), authed: true, what: "The key check", ct: ct).ConfigureAwait(false);
        return AuthStateFrom(token, Json.Obj(me));
    }

    // ---- account endpoints ----

    public async Task<List<ModelCard>> Models(CancellationToken ct = default)
    {
        // Without a key the catalogue is empty and no request is made; the other account readers
        // below follow the same rule.
        if (ApiKey is null) return [];
        var (data, _) = await Call(Api("/models"), what: "The catalogue", ct: ct).ConfigureAwait(false);
        return Json.Items(data).Select(ModelCard.From).ToList();
    }

    public async Task<UsageReport?> Usage(int days = 30, CancellationToken ct = default)
    {
        if (ApiKey is null) return null;
        // Clamped to 1 through 365, so 0 becomes 1 and 1000 becomes 365; the clamped value is also
        // what UsageReport.From receives.
        var d = Math.Clamp(days, 1, 365);
        var (data, _) = await Call(Api("/usage", ("days", d.ToString())), what: "Usage", ct: ct).ConfigureAwait(false);
        return UsageReport.From(Json.Obj(data), d);
    }

    public async Task<List<ActivityRow>> Activity(int limit = 50, CancellationToken ct = default)
    {
        if (ApiKey is null) return [];
        // The limit is clamped to 1 through 200 before it goes into the query.
        var (data, _) = await Call(Api("/activity", ("limit", Math.Clamp(limit, 1, 200).ToString())), what: "The request log", ct: ct)
            .ConfigureAwait(false);
        return Json.Items(data).Select(ActivityRow.From).ToList();
    }

    /// <summary>Inline thumbs: joins the answer's record by request_id.</summary>
    public async Task Feedback(string requestId, string target, bool helpful, CancellationToken ct = default) =>
        await Call(Api("/feedback"), HttpMethod.Post,
            new JsonObject { ["request_id"] = requestId, ["target_id"] = target, ["success"] = helpful, ["quality"] = helpful ? 1 : 0 },
            what: "Feedback", ct: ct).ConfigureAwait(false);

    public async Task LogActivity(IReadOnlyList<JsonObject> events, CancellationToken ct = default)
    {
        // An empty batch sends nothing.
        if (events.Count == 0) return;
        // Each event is deep-cloned because a JsonNode can have only one parent; adding the
        // caller's objects directly would throw if they already belong to another node.
        await Call(Api("/usage/activity"), HttpMethod.Post,
            new JsonObject { ["items"] = new JsonArray(events.Select(e => (JsonNode?)e.DeepClone()).ToArray()) },
            what: "Activity", ct: ct).ConfigureAwait(false);
    }

    public async Task<List<RemoteConversation>> Conversations(int limit = 100, CancellationToken ct = default)
    {
        if (ApiKey is null) return [];
        // Unlike Activity, this limit is passed on unclamped.
        var (data, _) = await Call(Api("/conversations", ("limit", limit.ToString())), what: "Conversations", ct: ct).ConfigureAwait(false);
        return Json.Items(data).Select(RemoteConversation.From).ToList();
    }

    public async Task<(RemoteConversation Conversation, List<RemoteTurn> Turns)> Conversation(string id, CancellationToken ct = default)
    {
        // The id is escaped so any slash or reserved character stays inside one path segment.
        var (data, _) = await Call(Api("/conversations/" + Uri.EscapeDataString(id)), what: "The conversation", ct: ct).ConfigureAwait(false);
        var o = Json.Obj(data);
        return (RemoteConversation.From(o), Json.Rows(o["turns_list"]).Select(RemoteTurn.From).ToList());
    }

    public async Task RenameConversation(string id, string title, CancellationToken ct = default) =>
        await Call(Api("/conversations/" + Uri.EscapeDataString(id)), HttpMethod.Patch,
            new JsonObject { ["title"] = title }, what: "Rename", ct: ct).ConfigureAwait(false);

    /// <summary>
    /// A null id targets the whole collection instead of one conversation.
    /// </summary>
    public async Task DeleteConversation(string? id, CancellationToken ct = default) =>
        await Call(Api(id is null ? "/conversations" : "/conversations/" + Uri.EscapeDataString(id)),
            HttpMethod.Delete, what: "Delete", ct: ct).ConfigureAwait(false);

    public async Task<MemoryState?> Memory(CancellationToken ct = default)
    {
        if (ApiKey is null) return null;
        var (data, _) = await Call(Api("/memory"), what: "Memory", ct: ct).ConfigureAwait(false);
        var o = Json.Obj(data);
        // Missing fields default to memory enabled and a "workspace" subject.
        return new MemoryState(Json.Bool(o, "enabled") ?? true, Json.Str(o, "subject") ?? "workspace",
            Json.Rows(o["items"]).Select(MemoryItem.From).ToList());
    }

    public async Task SetMemoryEnabled(bool enabled, CancellationToken ct = default) =>
        await Call(Api("/memory/settings"), HttpMethod.Put, new JsonObject { ["enabled"] = enabled }, what: "Memory", ct: ct).ConfigureAwait(false);

    /// <summary>
    /// Same null convention as DeleteConversation: null clears all memory items.
    /// </summary>
    public async Task DeleteMemory(string? id, CancellationToken ct = default) =>
        await Call(Api(id is null ? "/memory" : "/memory/" + Uri.EscapeDataString(id)), HttpMethod.Delete, what: "Memory", ct: ct).ConfigureAwait(false);

    // ---- the live answer ----

    /// <summary>Streams one answer: a <c>Target</c> from the response header first, then the thinking and answer text
    /// interleaved with the routing decision from the stream's metadata (or, when none came, one built from the headers
    /// with the measured latency); the stream then ends with <c>Done</c>. A non-success answer throws a PlatformError.</summary>
    public async IAsyncEnumerable<ChatEvent> Chat(
        IReadOnlyList<(string Role, string Content)> messages, Objective objective, ConversationRef? conversation = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The model is left to the router ("auto"); the objective weights travel under the
        // "solrodor" extension object.
        var body = new JsonObject
        {
            ["model"] = "auto",
            ["stream"] = true,
            ["messages"] = new JsonArray(messages.Select(m => (JsonNode?)new JsonObject { ["role"] = m.Role, ["content"] = m.Content }).ToArray()),
            ["solrodor"] = new JsonObject { ["objective"] = new JsonObject { ["quality"] = objective.Quality, ["cost"] = objective.Cost, ["latency"] = objective.Latency } },
        };
        // Conversation mode is switched on even without an id; the id is only sent when one is
        // already known.
        if (conversation is not null)
        {
            ((JsonObject)body["solrodor"]!)["conversation"] = true;
            if (conversation.Id is { } id) ((JsonObject)body["solrodor"]!)["conversation_id"] = id;
        }

        // Built outside Api: the completions path sits directly on the base URL and never takes
        // the API prefix.
        var request = Request(new Uri(Settings.BaseUrl + "/v1/chat/completions"), HttpMethod.Post, body);
        // The JSON Accept set by Request is replaced so the router answers with an event stream.
        request.Headers.Accept.Clear();
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

        // Taken before sending, so the fallback latency covers connecting, waiting and the whole
        // stream.
        var started = DateTimeOffset.UtcNow;
        using var http = Http(AnswerTimeout);
        HttpResponseMessage response;
        // ResponseHeadersRead returns as soon as headers arrive, so text can be yielded while the
        // body is still coming.
        try { response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PlatformError(PlatformError.ErrorCode.Network, "The router took too long to answer. Check the connection and try again.");
        }
        // Ties the response's lifetime to the enumeration, so it is released when the caller
        // finishes or abandons the stream.
        using var reply = response;
        var requestId = Header(response, "X-Request-Id") ?? Header(response, "X-SOLRODOR-Request-Id");
        var traceId = Header(response, "X-SOLRODOR-Trace-Id");
        var headerTarget = Header(response, "X-SOLRODOR-Target");

        if (!response.IsSuccessStatusCode)
        {
            var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonNode? data = null;
            try { data = raw.Length > 0 ? JsonNode.Parse(raw) : null; } catch (JsonException) { }
            // The error detail may be a plain string or an object with a "message"; otherwise the
            // status code is reported.
            var detail = Json.Obj(data)["detail"];
            var message = detail is JsonValue v && v.GetValueKind() == JsonValueKind.String
                ? v.GetValue<string>()
                : Json.Str(Json.Obj(detail), "message") ?? $"The router answered {(int)response.StatusCode}.";
            throw PlatformError.ForStatus((int)response.StatusCode, message, requestId);
        }

        // The header target is yielded before any text so the UI can show where the answer is
        // going.
        if (headerTarget is not null) yield return new ChatEvent.Target(headerTarget, requestId);

        var parser = new SseParser();
        Decision? decision = null;
        var pending = new List<ChatEvent>();

        // Events are collected in pending because a local function cannot yield; the loop below
        // drains them after each chunk.
        void Handle(string ev)
        {
            // The "[DONE]" sentinel and any event that is not valid JSON are skipped silently.
            if (ev == "[DONE]") return;
            JsonObject data;
            try { data = Json.Obj(JsonNode.Parse(ev)); }
            catch (JsonException) { return; }
            if (data["choices"] is JsonArray choices && choices.FirstOrDefault() is JsonObject first)
            {
                if (first["delta"] is JsonObject delta)
                {
                    // "reasoning_content" is preferred and "reasoning" is the fallback; empty
                    // pieces yield nothing.
                    var thinking = Json.Str(delta, "reasoning_content") ?? Json.Str(delta, "reasoning");
                    if (!string.IsNullOrEmpty(thinking)) pending.Add(new ChatEvent.Thinking(thinking));
                    var content = Json.Str(delta, "content");
                    if (content is { Length: > 0 }) pending.Add(new ChatEvent.Delta(content));
                }
            }
            // Every metadata block yields a Decided event, and the last one is what the
            // end-of-stream check sees.
            if (data["fendarex"] is JsonObject meta)
            {
                decision = Decision.FromMeta(meta, requestId, headerTarget, traceId);
                pending.Add(new ChatEvent.Decided(decision));
            }
        }

        await using var stream = await reply.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // The reader decodes UTF-8 across chunk boundaries, so a multibyte character split between
        // reads arrives whole.
        using var reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096);
        var buffer = new char[4096];
        while (true)
        {
            var read = await reader.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            if (read == 0) break;
            // The parser keeps partial events between reads, since a chunk can end mid-event.
            foreach (var ev in parser.Feed(new string(buffer, 0, read))) Handle(ev);
            foreach (var ev in pending) { yield return ev; }
            pending.Clear();
            // Checked after yielding, so cancellation stops the loop even when the stream keeps
            // sending.
            ct.ThrowIfCancellationRequested();
        }
        // Whatever the parser still holds when the body ends is handled and yielded like any other
        // event.
        foreach (var ev in parser.Flush()) Handle(ev);
        foreach (var ev in pending) yield return ev;
        // A stream with no routing metadata still ends identified: the headers carry the target.
        if (decision is null)
        {
            // Built from headers with confidence 0 and target "auto" when none was named; a stream
            // that finished 1.8 s after start reports 1800 ms.
            yield return new ChatEvent.Decided(new Decision
            {
                RequestId = requestId ?? "", TraceId = traceId, Target = headerTarget ?? "auto", Confidence = 0, LatencyMs = (DateTimeOffset.UtcNow - started).TotalMilliseconds,
            });
        }
        // Done is always the last event of a stream that completes normally.
        yield return new ChatEvent.Done();
    }
}
