// A stand-in for the routing platform FendaRex talks to (the hosted platform, or a self-hosted
// `solrodor serve`), which can't be had here. It answers the requests PlatformClient makes, under
// /api/v1 and at the root (serve mode), with its state in memory. It runs no model: it picks a target
// from its own model list by the request's objective and answers from the question itself. Its plan is
// always "free": it grants no licence.
//   dotnet run --project stubs/router -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

// Serves the device sign-in flow, a chat endpoint and the account, usage, activity, conversation
// and memory reads, registering the same API routes twice: once under /api/v1 and once at the
// root. Every handler shares one in-memory State. A token only works after its device code is
// approved through /device and then polled at /auth/device/token, and only tokens issued that way
// pass the Account check. Chat turns the last user message into a streamed answer and logs a
// RequestRecord. Usage, activity and model stats are built from those records. Every record
// reports status 200 and ok, and the usage counts give ok equal to requests.
var app = WebApplication.CreateBuilder(args).Build();
var state = new State();

app.MapPost("/v1/chat/completions", Chat);
app.MapGet("/whoami", (HttpRequest r) => new JsonObject { ["authenticated"] = state.Account(r) is not null, ["edition"] = "community" });
app.MapGet("/device", (string code) =>
{
    var approved = state.Codes.Values.FirstOrDefault(c => c.UserCode == code) is { } c && c.ExpiresAt > DateTimeOffset.UtcNow && (c.Approved = true);
    return Results.Content($"<html><body><h1>{(approved ? "Approved" : "Unknown or expired code")}</h1><p>{System.Net.WebUtility.HtmlEncode(code)}</p></body></html>", "text/html");
});
Api(app.MapGroup("/api/v1"));
Api(app.MapGroup(""));
app.Run();

void Api(RouteGroupBuilder g)
{
    g.MapPost("/auth/device/code", (HttpRequest r) =>
    {
        var code = new DeviceCode(Guid.NewGuid().ToString("N"), $"{Random.Shared.Next(1000, 9999)}-{Random.Shared.Next(1000, 9999)}", DateTimeOffset.UtcNow.AddMinutes(10));
        state.Codes[code.Code] = code;
        return new JsonObject
        {
            ["device_code"] = code.Code, ["user_code"] = code.UserCode,
            ["verification_uri_complete"] = $"{r.Scheme}://{r.Host}/device?code={code.UserCode}", ["expires_in"] = 600, ["interval"] = 1,
        };
    });
    g.MapPost("/auth/device/token", async (HttpRequest r) =>
    {
        var body = await Body(r);
        if (!state.Codes.TryGetValue(body["device_code"]?.ToString() ?? "", out var code)) return Error(400, "invalid_grant");
        var now = DateTimeOffset.UtcNow;
        if (code.ExpiresAt <= now) return Error(400, "expired_token");
        var early = now - code.PolledAt < TimeSpan.FromSeconds(1);
        code.PolledAt = now;
        if (early) return Error(400, "slow_down");
        if (!code.Approved) return Error(400, "authorization_pending");
        state.Codes.TryRemove(code.Code, out _);
        var token = "solrodor_1:" + Guid.NewGuid().ToString("N");
        state.Tokens[token] = true;
        return Results.Json(Me(token));
    });
    g.MapGet("/me", (HttpRequest r) => state.Account(r) is { } t ? Results.Json(Me(t)) : Unauthorized());
    g.MapGet("/models", (HttpRequest r) => Authed(r, () => new JsonObject { ["items"] = new JsonArray([.. State.Models.Select(m => Model(m))]) }));
    g.MapGet("/usage", (HttpRequest r, int? days) => Authed(r, () => Usage(Math.Clamp(days ?? 30, 1, 365))));
    g.MapGet("/activity", (HttpRequest r, int? limit) => Authed(r, () => new JsonObject
    {
        ["items"] = new JsonArray([.. state.Requests.OrderByDescending(q => q.Id).Take(Math.Clamp(limit ?? 50, 1, 200)).Select(Row)]),
    }));
    g.MapPost("/feedback", async (HttpRequest r) =>
    {
        if (state.Account(r) is null) return Unauthorized();
        var body = await Body(r);
        if (state.Requests.FirstOrDefault(q => q.RequestId == body["request_id"]?.ToString()) is not { } record)
            return Results.Json(new JsonObject { ["detail"] = "No such request." }, statusCode: 404);
        record.Reports++;
        record.Success = body["success"]?.GetValue<bool>();
        record.Quality = body["quality"]?.GetValue<double>();
        return Results.Json(new JsonObject { ["ok"] = true });
    });
    g.MapPost("/usage/activity", async (HttpRequest r) =>
    {
        if (state.Account(r) is null) return Unauthorized();
        var items = (await Body(r))["items"] as JsonArray ?? [];
        lock (state.Events) state.Events.AddRange(items.OfType<JsonObject>().Select(e => (JsonObject)e.DeepClone()));
        return Results.Json(new JsonObject { ["kept"] = items.Count });
    });
    g.MapGet("/conversations", (HttpRequest r, int? limit) => Authed(r, () => new JsonObject
    {
        ["items"] = new JsonArray([.. state.Conversations.Values.OrderByDescending(c => c.UpdatedAt).Take(Math.Max(1, limit ?? 100)).Select(c => Conversation(c, false))]),
    }));
    g.MapGet("/conversations/{id}", (HttpRequest r, string id) => state.Account(r) is null ? Unauthorized()
        : state.Conversations.TryGetValue(id, out var c) ? Results.Json(Conversation(c, true)) : NotFound());
    g.MapPatch("/conversations/{id}", async (HttpRequest r, string id) =>
    {
        if (state.Account(r) is null) return Unauthorized();
        if (!state.Conversations.TryGetValue(id, out var c)) return NotFound();
        c.Title = (await Body(r))["title"]?.ToString() ?? c.Title;
        return Results.Json(Conversation(c, false));
    });
    g.MapDelete("/conversations/{id}", (HttpRequest r, string id) => state.Account(r) is null ? Unauthorized()
        : state.Conversations.TryRemove(id, out _) ? Results.Json(new JsonObject { ["deleted"] = 1 }) : NotFound());
    g.MapDelete("/conversations", (HttpRequest r) => Authed(r, () =>
    {
        var n = state.Conversations.Count;
        state.Conversations.Clear();
        return new JsonObject { ["deleted"] = n };
    }));
    g.MapGet("/memory", (HttpRequest r) => Authed(r, Memory));
    g.MapPut("/memory/settings", async (HttpRequest r) =>
    {
        if (state.Account(r) is null) return Unauthorized();
        state.MemoryOn = (await Body(r))["enabled"]?.GetValue<bool>() ?? state.MemoryOn;
        return Results.Json(Memory());
    });
    g.MapDelete("/memory", (HttpRequest r) => Authed(r, () => { state.Memory.Clear(); return Memory(); }));
    g.MapDelete("/memory/{id}", (HttpRequest r, string id) => state.Account(r) is null ? Unauthorized()
        : state.Memory.TryRemove(id, out _) ? Results.Json(Memory()) : NotFound());
}

async Task Chat(HttpContext http)
{
    var started = DateTimeOffset.UtcNow;
    if (state.Account(http.Request) is null) { await Unauthorized().ExecuteAsync(http); return; }
    var body = await Body(http.Request);
    var question = (body["messages"] as JsonArray ?? []).OfType<JsonObject>()
        .LastOrDefault(m => m["role"]?.ToString() == "user")?["content"]?.ToString() ?? "";
    var solrodor = body["solrodor"] as JsonObject ?? [];
    var objective = solrodor["objective"] as JsonObject ?? [];
    double Weight(string key) => objective[key]?.GetValue<double>() ?? 0;
    var target = State.Models.MaxBy(m => Weight("quality") * m.Quality - Weight("cost") * m.Cost - Weight("latency") * m.Latency / 1000)!;
    var remembered = state.MemoryOn ? state.Memory.Values.Where(m => question.Contains(m.Content, StringComparison.OrdinalIgnoreCase)).ToList() : [];

    var words = question.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
    string answer;
    if (question.TrimStart().StartsWith("Remember", StringComparison.OrdinalIgnoreCase) && state.MemoryOn)
    {
        var fact = question.Trim()["Remember".Length..].TrimStart(' ', ':', ',').Trim();
        var item = new MemoryNote(Guid.NewGuid().ToString("N")[..12], fact, DateTimeOffset.UtcNow);
        state.Memory[item.Id] = item;
        answer = $"I'll remember that: {fact}";
    }
    else answer = $"You asked: \"{(question.Length > 200 ? question[..200] + "…" : question)}\" ({question.Length} characters, {words} words). {target.Name} answers here, in the stand-in router.";

    Conversation? conversation = null;
    var isNew = false;
    if (solrodor["conversation"]?.GetValue<bool>() == true)
    {
        var id = solrodor["conversation_id"]?.ToString();
        if (id is null || !state.Conversations.TryGetValue(id, out conversation))
        {
            isNew = true;
            conversation = new Conversation(id ?? Guid.NewGuid().ToString("N")[..16], question.Length > 60 ? question[..60] : question,
                http.Request.Headers["X-SOLRODOR-App"].ToString(), DateTimeOffset.UtcNow);
            state.Conversations[conversation.Id] = conversation;
        }
    }

    var requestId = "req_" + Guid.NewGuid().ToString("N")[..16];
    var tokens = (question.Length + answer.Length + 3) / 4;
    var cost = Math.Round(tokens * target.Cost / 1000.0, 6);
    foreach (var m in remembered) m.Uses++;
    http.Response.Headers["X-Request-Id"] = requestId;
    http.Response.Headers["X-SOLRODOR-Target"] = target.Id;
    http.Response.ContentType = "text/event-stream";
    async Task Event(JsonNode data)
    {
        await http.Response.WriteAsync("data: " + data.ToJsonString() + "\n\n");
        await http.Response.Body.FlushAsync();
    }
    foreach (var piece in System.Text.RegularExpressions.Regex.Split(answer, @"(?<=\s)"))
        if (piece.Length > 0)
            await Event(new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject { ["content"] = piece } }) });

    var latency = (DateTimeOffset.UtcNow - started).TotalMilliseconds + target.Latency;
    if (conversation is not null)
    {
        lock (conversation)
        {
            conversation.Turns.Add(new Turn(conversation.Turns.Count + 1, "user", question, null, requestId, null, DateTimeOffset.UtcNow));
            conversation.Turns.Add(new Turn(conversation.Turns.Count + 1, "assistant", answer, target.Id, requestId, cost, DateTimeOffset.UtcNow));
            conversation.UpdatedAt = DateTimeOffset.UtcNow;
        }
    }
    await Event(new JsonObject
    {
        ["fendarex"] = new JsonObject
        {
            ["request_id"] = requestId, ["target"] = target.Id, ["confidence"] = 0.8, ["cost_usd"] = cost,
            ["latency_ms"] = Math.Round(latency), ["provider"] = target.Vendor,
            ["conversation"] = conversation is null ? null : new JsonObject
            {
                ["id"] = conversation.Id, ["new"] = isNew, ["turns"] = conversation.Turns.Count / 2, ["memory"] = state.MemoryOn,
                ["memories_used"] = remembered.Count,
                ["remembered"] = new JsonArray([.. remembered.Select(m => (JsonNode)new JsonObject { ["kind"] = "fact", ["content"] = m.Content })]),
            },
        },
    });
    await http.Response.WriteAsync("data: [DONE]\n\n");
    state.Record(new RequestRecord(requestId, DateTimeOffset.UtcNow, "/v1/chat/completions", target.Id, Math.Round(latency), tokens, cost,
        http.Request.Headers["X-SOLRODOR-App"].ToString() is { Length: > 0 } a ? a : "api"));
}

JsonObject Me(string token) => new()
{
    ["access_token"] = token, ["key"] = new JsonObject { ["id"] = "key_" + token[^8..] },
    ["account"] = new JsonObject { ["id"] = "ws_local", ["name"] = "Stand-in workspace", ["plan"] = "free" },
    ["plan"] = new JsonObject { ["name"] = "free" },
    ["user"] = new JsonObject { ["email"] = "you@localhost", ["name"] = "You" },
};

JsonObject Model(ModelInfo m)
{
    var calls = state.Requests.Where(q => q.Target == m.Id).ToList();
    return new JsonObject
    {
        ["id"] = m.Id, ["name"] = m.Name, ["kind"] = "llm", ["vendor"] = m.Vendor, ["enabled"] = true,
        ["model"] = new JsonObject { ["reasoning"] = m.Quality > 0.8, ["input_usd_per_1m"] = m.Cost * 1000, ["output_usd_per_1m"] = m.Cost * 3000 },
        ["capabilities"] = new JsonObject { ["context_window"] = 128000, ["modalities"] = new JsonArray("text") },
        ["latency_ms"] = m.Latency, ["quality_prior"] = m.Quality,
        ["stats"] = new JsonObject
        {
            ["requests"] = calls.Count, ["success_rate"] = calls.Count == 0 ? null : 1.0, ["cost_usd"] = calls.Sum(q => q.Cost),
        },
    };
}

JsonObject Usage(int days)
{
    var since = DateTimeOffset.UtcNow.Date.AddDays(1 - days);
    var window = state.Requests.Where(q => q.Ts >= since).ToList();
    JsonObject Slice(IGrouping<string, RequestRecord> g, string key) => new()
    {
        [key] = g.Key, ["requests"] = g.Count(), ["ok"] = g.Count(), ["tokens"] = g.Sum(q => q.Tokens), ["cost_usd"] = g.Sum(q => q.Cost),
    };
    return new JsonObject
    {
        ["days"] = days, ["total"] = window.Count, ["today"] = window.Count(q => q.Ts.Date == DateTimeOffset.UtcNow.Date),
        ["daily"] = new JsonArray([.. window.GroupBy(q => q.Ts.ToString("yyyy-MM-dd")).OrderBy(g => g.Key).Select(g => (JsonNode)new JsonObject
        {
            ["day"] = g.Key, ["requests"] = g.Count(), ["ok"] = g.Count(), ["tokens"] = g.Sum(q => q.Tokens),
            ["cost_usd"] = g.Sum(q => q.Cost), ["mean_latency_ms"] = g.Average(q => q.Latency),
        })]),
        ["by_app"] = new JsonArray([.. window.GroupBy(q => q.App).Select(g => (JsonNode)Slice(g, "app"))]),
        ["by_target"] = new JsonArray([.. window.GroupBy(q => q.Target).Select(g => (JsonNode)Slice(g, "target_id"))]),
    };
}

JsonNode Row(RequestRecord q) => new JsonObject
{
    ["id"] = q.Id, ["ts"] = q.Ts.ToUnixTimeMilliseconds() / 1000.0, ["endpoint"] = q.Endpoint, ["target_id"] = q.Target, ["ok"] = true,
    ["status"] = 200, ["latency_ms"] = q.Latency, ["tokens"] = q.Tokens, ["cost_usd"] = q.Cost, ["request_id"] = q.RequestId, ["app"] = q.App,
    ["outcome"] = q.Reports == 0 ? null : new JsonObject { ["reports"] = q.Reports, ["success"] = q.Success, ["quality"] = q.Quality },
};

JsonObject Conversation(Conversation c, bool withTurns)
{
    var o = new JsonObject
    {
        ["id"] = c.Id, ["title"] = c.Title, ["client"] = c.Client, ["turns"] = c.Turns.Count / 2,
        ["last_target"] = c.Turns.LastOrDefault(t => t.Target is not null)?.Target,
        ["created_at"] = c.CreatedAt.ToUnixTimeSeconds(), ["updated_at"] = c.UpdatedAt.ToUnixTimeSeconds(),
    };
    if (withTurns)
        o["turns_list"] = new JsonArray([.. c.Turns.Select(t => (JsonNode)new JsonObject
        {
            ["seq"] = t.Seq, ["role"] = t.Role, ["content"] = t.Content, ["target"] = t.Target, ["request_id"] = t.RequestId,
            ["cost_usd"] = t.Cost, ["created_at"] = t.CreatedAt.ToUnixTimeSeconds(),
        })]);
    return o;
}

JsonObject Memory() => new()
{
    ["enabled"] = state.MemoryOn, ["subject"] = "workspace",
    ["items"] = new JsonArray([.. state.Memory.Values.OrderBy(m => m.UpdatedAt).Select(m => (JsonNode)new JsonObject
    {
        ["id"] = m.Id, ["kind"] = "fact", ["content"] = m.Content, ["uses"] = m.Uses, ["updated_at"] = m.UpdatedAt.ToUnixTimeSeconds(),
    })]),
};

static async Task<JsonObject> Body(HttpRequest r)
{
    try { return await JsonNode.ParseAsync(r.Body) as JsonObject ?? []; }
    catch (System.Text.Json.JsonException) { return []; }
}

IResult Authed(HttpRequest r, Func<JsonObject> answer) => state.Account(r) is null ? Unauthorized() : Results.Json(answer());
static IResult Error(int status, string error) => Results.Json(new JsonObject { ["error"] = error }, statusCode: status);
static IResult Unauthorized() => Results.Json(new JsonObject { ["detail"] = "This router did not issue that token." }, statusCode: 401);
static IResult NotFound() => Results.Json(new JsonObject { ["detail"] = "Not found." }, statusCode: 404);

sealed class State
{
    public static readonly ModelInfo[] Models =
    [
        new("stand-in/swift-mini", "Swift Mini", "stand-in", 0.55, 0.1, 300),
        new("stand-in/steady-mid", "Steady Mid", "stand-in", 0.75, 0.4, 900),
        new("stand-in/deep-large", "Deep Large", "stand-in", 0.95, 1.0, 2500),
    ];
    public ConcurrentDictionary<string, DeviceCode> Codes { get; } = new();
    public ConcurrentDictionary<string, bool> Tokens { get; } = new();
    public ConcurrentDictionary<string, Conversation> Conversations { get; } = new();
    public ConcurrentDictionary<string, MemoryNote> Memory { get; } = new();
    public List<JsonObject> Events { get; } = [];
    public bool MemoryOn { get; set; } = true;
    private readonly List<RequestRecord> _requests = [];
    public List<RequestRecord> Requests { get { lock (_requests) return [.. _requests]; } }

    public void Record(RequestRecord record)
    {
        lock (_requests) { record.Id = _requests.Count + 1; _requests.Add(record); }
    }

    /// <summary>The bearer token, when this router issued it.</summary>
    public string? Account(HttpRequest r) =>
        r.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ") && Tokens.ContainsKey(h[7..]) ? h[7..] : null;
}

sealed record ModelInfo(string Id, string Name, string Vendor, double Quality, double Cost, double Latency);

sealed class DeviceCode(string code, string userCode, DateTimeOffset expiresAt)
{
    public string Code { get; } = code;
    public string UserCode { get; } = userCode;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public DateTimeOffset PolledAt { get; set; }
    public bool Approved { get; set; }
}

sealed class Conversation(string id, string title, string client, DateTimeOffset createdAt)
{
    public string Id { get; } = id;
    public string Title { get; set; } = title;
    public string Client { get; } = client;
    public DateTimeOffset CreatedAt { get; } = createdAt;
    public DateTimeOffset UpdatedAt { get; set; } = createdAt;
    public List<Turn> Turns { get; } = [];
}

sealed record Turn(int Seq, string Role, string Content, string? Target, string RequestId, double? Cost, DateTimeOffset CreatedAt);

sealed class MemoryNote(string id, string content, DateTimeOffset updatedAt)
{
    public string Id { get; } = id;
    public string Content { get; } = content;
    public DateTimeOffset UpdatedAt { get; } = updatedAt;
    public int Uses { get; set; }
}

sealed class RequestRecord(string requestId, DateTimeOffset ts, string endpoint, string target, double latency, int tokens, double cost, string app)
{
    public int Id { get; set; }
    public string RequestId { get; } = requestId;
    public DateTimeOffset Ts { get; } = ts;
    public string Endpoint { get; } = endpoint;
    public string Target { get; } = target;
    public double Latency { get; } = latency;
    public int Tokens { get; } = tokens;
    public double Cost { get; } = cost;
    public string App { get; } = app;
    public int Reports { get; set; }
    public bool? Success { get; set; }
    public double? Quality { get; set; }
}
