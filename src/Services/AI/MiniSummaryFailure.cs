/*
 * Lists the ways a mini summary request can end. None is the zero default and means no failure;
 * the other values cover missing setup, cancellation, timeouts, transport errors, usage limits and
 * malformed responses.
 */
namespace ZalreLia.Services.AI;

internal enum MiniSummaryFailure
{
    None,
    ConfigurationMissing,
    Canceled,
    TimedOut,
    ApiFailure,
    CredentialsRejected,
    RateLimited,
    InputEmpty,
    InputLimit,
    ContentFiltered,
    InvalidResponse,
    ProxyAuthenticationRequired,
    EmptyOutputText,
    MissingStatus,
    InvalidStatus,
    MissingOutput,
    MissingMessage,
    MissingContent,
    MissingOutputText,
    MissingText,
    InvalidJson,
    ResponseTooLarge,
    IncompleteResponse,
    TransportFailure,
    EmptyResponseBody,
    OutputTokenLimit,
    UsageLimitReached
}
