/*
 * Tests PlatformClient against a fake HttpMessageHandler that records each request and returns a
 * canned reply. The tests cover parsing a streamed chat into ChatEvents, taking the decision from
 * stream metadata or from headers alone, reading each device-poll state, picking /me or /whoami by
 * API prefix, classifying errors, and SSE framing across chunk boundaries.
 */
using System.Net;
using System.Text;
using AlviDex;

namespace AlviDex.Tests;

/// Answers each request from a function, as the router would.
sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Requests in the order they were sent; the tests read Seen[0] to check the first request's
    /// URL, Authorization header and body.
    /// </summary>
    public List<HttpRequestMessage> Seen { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Seen.Add(request);
        return Task.FromResult(answer(request));
    }

    public static HttpResponseMessage Reply(HttpStatusCode status, string body, string type = "application/json") =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, type) };
}

public class PlatformClientTests
{
    static readonly Settings Hosted = Settings.Default;

    /// <summary>
    /// Drains the async stream into a list so the tests can index events by position; every call
    /// sends one user message "Hi" with the key "key" and Objective.Balanced.
    /// </summary>
    static async Task<List<ChatEvent>> Stream(Handler handler, ConversationRef? conversation = null)
    {
        var events = new List<ChatEvent>();
        await foreach (var e in new PlatformClient(Hosted, "key", handler).Chat([("user", "Hi")], Objective.Balanced, conversation))
            events.Add(e);
        return events;
    }

    [Fact]
    public async Task AStreamedChatYieldsTargetDeltasAndTheDecision()
    {
        var handler = new Handler(_ =>
        {
            // The body mixes a \r\n\r\n separator with \n\n ones and carries a reasoning_content
            // delta, two content deltas, the fendarex metadata event and [DONE].
            var r = Handler.Reply(HttpStatusCode.OK,
                "data: {\"choices\":[{\"delta\":{\"reasoning_content\":\"hm\"}}]}\r\n\r\n" +
                "data: {\"choices\":[{\"delta\":{\"content\":\"Hel\"}}]}\n\ndata: {\"choices\":[{\"delta\":{\"content\":\"lo\"}}]}\n\n" +
                "data: {\"fendarex\":{\"request_id\":\"r1\",\"target\":\"fast-1\",\"confidence\":0.9,\"cost_usd\":0.002,\"conversation\":{\"id\":\"c9\",\"new\":true,\"turns\":1}}}\n\ndata: [DONE]\n\n",
                "text/event-stream");
            r.Headers.Add("X-Request-Id", "r1");
            r.Headers.Add("X-SOLRODOR-Target", "fast-1");
            return r;
        });
        var events = await Stream(handler, new ConversationRef("c9"));

        // The Target event must come first, ahead of the thinking delta at events[1].
        Assert.Equal(new ChatEvent.Target("fast-1", "r1"), events[0]);
        Assert.Equal("hm", Assert.IsType<ChatEvent.Thinking>(events[1]).Text);
        Assert.Equal("Hello", string.Concat(events.OfType<ChatEvent.Delta>().Select(d => d.Text)));
        var decision = Assert.Single(events.OfType<ChatEvent.Decided>()).Decision;
        // The decision keeps the metadata's turn count (1), not a count of streamed events.
        Assert.Equal(("r1", "fast-1", 0.9, "c9", 1), (decision.RequestId, decision.Target, decision.Confidence, decision.Conversation!.Id, decision.Conversation.Turns));
        Assert.IsType<ChatEvent.Done>(events[^1]);

        var request = handler.Seen[0];
        Assert.Equal(Brand.HostedUrl + "/v1/chat/completions", request.RequestUri!.ToString());
        Assert.Equal("Bearer key", request.Headers.Authorization!.ToString());
        var body = await request.Content!.ReadAsStringAsync();
        // The ConversationRef passed to Chat reaches the request body as conversation_id.
        Assert.Contains("\"conversation_id\":\"c9\"", body);
    }

    [Fact]
    public async Task AStreamWithoutMetadataIsDecidedFromTheHeadersAndAFailureIsClassified()
    {
        var events = await Stream(new Handler(_ =>
        {
            // This stream has no fendarex event and no [DONE], so the only source for the
            // decision's target is the X-SOLRODOR-Target header.
            var r = Handler.Reply(HttpStatusCode.OK, "data: {\"choices\":[{\"delta\":{\"content\":\"ok\"}}]}\n\n", "text/event-stream");
            r.Headers.Add("X-SOLRODOR-Target", "big-1");
            return r;
        }));
        Assert.Equal("big-1", Assert.Single(events.OfType<ChatEvent.Decided>()).Decision.Target);

        var error = await Assert.ThrowsAsync<PlatformError>(() => Stream(new Handler(_ =>
            Handler.Reply(HttpStatusCode.TooManyRequests, "{\"detail\":{\"message\":\"Slow down\"}}"))));
        // The message is read from the nested detail.message object.
        Assert.Equal((PlatformError.ErrorCode.RateLimit, "Slow down", "Try again"), (error.Code, error.Message, error.Action));
    }

    [Fact]
    public async Task TheDevicePollReadsEveryState()
    {
        // Each poll uses a fresh client with an empty key, answering once with the given status
        // and body.
        async Task<DevicePoll> Poll(HttpStatusCode status, string body) =>
            await new PlatformClient(Hosted, "", new Handler(_ => Handler.Reply(status, body))).PollDeviceFlow("d1");

        Assert.IsType<DevicePoll.Pending>(await Poll(HttpStatusCode.BadRequest, "{\"error\":\"authorization_pending\"}"));
        Assert.IsType<DevicePoll.SlowDown>(await Poll(HttpStatusCode.BadRequest, "{\"error\":\"slow_down\"}"));
        Assert.IsType<DevicePoll.Expired>(await Poll(HttpStatusCode.BadRequest, "{\"error\":\"expired_token\"}"));
        // A 500 with a body that is not JSON gives Denied, and its reason carries the status code.
        Assert.Equal("sign-in failed (500)", Assert.IsType<DevicePoll.Denied>(await Poll(HttpStatusCode.InternalServerError, "oops")).Why);
        var approved = Assert.IsType<DevicePoll.Approved>(await Poll(HttpStatusCode.OK,
            "{\"access_token\":\"t1\",\"key\":{\"id\":\"k1\"},\"account\":{\"id\":7,\"name\":\"Acme\"},\"plan\":{\"name\":\"pro\"},\"user\":{\"email\":\"a@b.example\"}}"));
        // The account id arrives as the JSON number 7 and comes out as the string "7"; the label
        // is the account name.
        Assert.Equal(("t1", "k1", "7", "pro", "Acme"), (approved.Auth.ApiKey, approved.Auth.KeyId, approved.Auth.Workspace!.Id, approved.Auth.Workspace.Plan, approved.Auth.Label));
    }

    [Fact]
    public async Task DescribeTokenAsksMeOrWhoamiByPrefix()
    {
        // Routing by path makes the endpoint the client chose visible in the result: anything
        // other than the two known paths gets a 404.
        var handler = new Handler(r => r.RequestUri!.AbsolutePath switch
        {
            "/api/v1/me" => Handler.Reply(HttpStatusCode.OK, "{\"account\":{\"id\":\"w\",\"name\":\"Acme\",\"plan\":\"team\"}}"),
            "/whoami" => Handler.Reply(HttpStatusCode.OK, "{\"authenticated\":true,\"edition\":\"community\"}"),
            _ => Handler.Reply(HttpStatusCode.NotFound, "{}"),
        });
        var hosted = await new PlatformClient(Hosted, "", handler).DescribeToken("t");
        Assert.Equal(("t", "team"), (hosted.ApiKey, hosted.Workspace!.Plan));
        // The token passed to DescribeToken, not the client's empty key, goes into the bearer
        // header.
        Assert.Equal("Bearer t", handler.Seen[0].Headers.Authorization!.ToString());

        var serve = Hosted with { PlatformUrl = "http://127.0.0.1:5080", ApiPrefix = "" };
        var self = await new PlatformClient(serve, "", handler).DescribeToken("t");
        // With an empty prefix the client asks /whoami; that reply has no plan, yet the workspace
        // plan reads "self-hosted".
        Assert.Equal(("community", "self-hosted"), (self.Edition, self.Workspace!.Plan));

        var rejected = await Assert.ThrowsAsync<PlatformError>(() => new PlatformClient(Hosted, "", new Handler(_ =>
            Handler.Reply(HttpStatusCode.Unauthorized, "{\"detail\":\"Unknown token\"}"))).DescribeToken("bad"));
        Assert.Equal((PlatformError.ErrorCode.Authentication, "Unknown token", 401), (rejected.Code, rejected.Message, rejected.Status));
    }

    [Fact]
    public void ErrorsAreClassifiedForTheScreens()
    {
        // Status 0 (no response at all) maps to Network, and 418, which matches no other case,
        // falls through to Api.
        Assert.Equal([PlatformError.ErrorCode.Network, PlatformError.ErrorCode.Permission, PlatformError.ErrorCode.NotFound,
                      PlatformError.ErrorCode.Validation, PlatformError.ErrorCode.Upstream, PlatformError.ErrorCode.Server, PlatformError.ErrorCode.Api],
            new[] { 0, 403, 404, 422, 503, 500, 418 }.Select(s => PlatformError.ForStatus(s, "").Code));
        Assert.Equal(PlatformError.ErrorCode.Cancelled, PlatformError.Explain(new OperationCanceledException()).Code);
        // A timeout wrapped in an HttpRequestException inside an AggregateException is still found
        // and reported as Network with a "too long" message.
        var timeout = PlatformError.Explain(new AggregateException(new HttpRequestException("x", new TimeoutException())));
        Assert.Equal((PlatformError.ErrorCode.Network, true), (timeout.Code, timeout.Message.Contains("too long")));
        var deadline = PlatformError.Explain(new TaskCanceledException("x", new TimeoutException()));   // HttpClient's own timeout
        Assert.Equal((PlatformError.ErrorCode.Network, "Try again"), (deadline.Code, deadline.Action));
        Assert.Null(PlatformError.ForStatus(422, "").Action);
    }

    [Fact]
    public void TheSseParserFramesAcrossChunks()
    {
        // The parser holds partial input between Feed calls and yields only the data of complete
        // events.
        var parser = new SseParser();
        Assert.Empty(parser.Feed("event: x\ndata: one\r\n"));
        // The second \r\n completes the blank line that ends the event, and the "event:" field
        // yields nothing; "da" is held as an unfinished line.
        Assert.Equal(["one"], parser.Feed("\r\nda"));
        // The held "da" joins "ta:a" into a data line with no space after the colon, two data
        // lines join with \n, and a comment line with its blank line yields nothing.
        Assert.Equal(["a\nb"], parser.Feed("ta:a\ndata: b\n\n: comment\n\n"));
        Assert.Empty(parser.Feed("data: tail"));
        Assert.Equal(["tail"], parser.Flush());
        // A \r at the end of a chunk is held until the next chunk shows whether \n follows, so a
        // \r\n split across chunks ends the event only once.
        Assert.Empty(parser.Feed("data: two\r\n\r"));
        Assert.Equal(["two"], parser.Feed("\n"));
        Assert.Empty(parser.Flush());
    }
}
