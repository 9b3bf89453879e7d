namespace AlviDex;

using System;
using System.Net.Http;

/// One error type the whole product speaks. Raw HTTP, SSE, and secret-store failures
/// are classified into these cases at the client boundary, and the user-facing
/// message that `Explain` gives is what the screens render — never the raw error.
///
/// Messages are sentence case and the action is a verb the user recognizes.
/// Provider names come through verbatim, never translated.
public sealed class PlatformError : Exception {
    /// <summary>
    /// The category of a classified failure.
    /// </summary>
    public enum ErrorCode {
        /// <summary>
        /// The router could not be reached, or the request timed out.
        /// </summary>
        Network,
        /// <summary>
        /// The platform rejected the credentials.
        /// </summary>
        Authentication,
        /// <summary>
        /// The platform refused the request.
        /// </summary>
        Permission,
        /// <summary>
        /// The requested record or route does not exist.
        /// </summary>
        NotFound,
        /// <summary>
        /// The platform is throttling this client; the router retries upstream.
        /// </summary>
        RateLimit,
        /// <summary>
        /// The request was rejected as malformed or unsupported.
        /// </summary>
        Validation,
        /// <summary>
        /// The platform could not reach an upstream provider.
        /// </summary>
        Upstream,
        /// <summary>
        /// The platform failed on its side.
        /// </summary>
        Server,
        /// <summary>
        /// The router answered, but the body did not decode into the expected shape.
        /// </summary>
        Api,
        /// <summary>
        /// An on-premises router needs a plan that includes it.
        /// </summary>
        OnPremRequired,
        /// <summary>
        /// The user stopped an in-flight stream.
        /// </summary>
        Cancelled,
        /// <summary>
        /// A settings file could not be written.
        /// </summary>
        Storage,
    }

    public ErrorCode Code {
        get;
    }

    public int Status {
        get;
    }

    public string? RequestId {
        get;
    }

    public PlatformError(ErrorCode code, string message, int status = 0, string? requestId = null) : base(message) {
        Code = code;
        Status = status;
        RequestId = requestId;
    }

    /// Classify a failed HTTP response by its status code.
    internal static PlatformError ForStatus(int status, string message, string? requestId = null) {
        // Arm order matters because the first match wins. 502, 503 and 504 must stay above `>=
        // 500`, or they would read as Server: 503 gives Upstream while 500 gives Server. A status
        // of 0 means no response arrived. Any 4xx not listed (409, for example) falls through to
        // Api.
        ErrorCode code = status switch {
            0 => ErrorCode.Network,
            401 => ErrorCode.Authentication,
            403 => ErrorCode.Permission,
            404 => ErrorCode.NotFound,
            429 => ErrorCode.RateLimit,
            400 or 413 or 422 => ErrorCode.Validation,
            502 or 503 or 504 => ErrorCode.Upstream,
            >= 500 => ErrorCode.Server,
            _ => ErrorCode.Api,
        };

        return new PlatformError(code, message, status, requestId);
    }

    /// A label for the button that resolves a failure, or null when there is no action to offer.
    public string? Action =>
        this.Code switch {
            ErrorCode.Authentication or ErrorCode.OnPremRequired => "Open Settings",
            ErrorCode.Network or ErrorCode.RateLimit or ErrorCode.Upstream or ErrorCode.Server => "Try again",
            _ => null,
        };

    /// Classify anything that surfaced out of the client.
    public static PlatformError Explain(Exception error) {
        // The order of cases matters. An already classified error is returned as is, so its status
        // and request id survive. The timeout pattern must stay above the bare cancellation case,
        // or every client timeout would read as the user's "Stopped."
        switch (error) {
            case PlatformError platform:
                return platform;
            case OperationCanceledException { InnerException: TimeoutException }:
                // `HttpClient`'s own timeout surfaces as a cancellation; it is no stop of the user's.
                return new PlatformError(ErrorCode.Network, "The router took too long to answer. Check the connection and try again.");
            case OperationCanceledException:
                return new PlatformError(ErrorCode.Cancelled, "Stopped.");
            case HttpRequestException transport:
                // A request racing its own deadline surfaces through `HttpClient` as a transport failure;
                // say that plainly rather than blaming the network.
                if (transport.InnerException is TimeoutException ||
                    (transport.HttpRequestError == HttpRequestError.Unknown &&
                     transport.Message.Contains("timed out", StringComparison.OrdinalIgnoreCase))) {
                    return new PlatformError(ErrorCode.Network,
                        "The router took too long to answer. Check the connection and try again.");
                }

                return new PlatformError(ErrorCode.Network,
                    "The router could not be reached. Check the connection and the address in Settings.");
            // Only the first inner exception is classified, recursively. An aggregate with no
            // inner exception falls through to the default case.
            case AggregateException { InnerException: { } inner }:
                return Explain(inner);
            default:
                // Anything unrecognized keeps its own message under Api.
                return new PlatformError(ErrorCode.Api, error.Message);
        }
    }
}
