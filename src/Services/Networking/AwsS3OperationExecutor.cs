/*
 * Runs an S3 operation on a newly created temporary client. If the failure looks like rejected
 * temporary credentials, it invalidates the cached credential and runs the operation once more.
 * Each attempt builds and disposes its own client through AwsS3ClientFactory.CreateTemporary, so
 * the retry uses whatever credential the provider supplies after Invalidate. The void overload
 * wraps its action into the generic one. Failures are classified by walking the exception chain,
 * with aggregates unwrapped. Any other failure, and a credential failure on the second attempt,
 * propagates unchanged.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Network.Clients;

namespace ZalreLia.Services.Networking;

/// <summary>
/// Authentication failures are retried exactly once with a fresh credential;
/// other S3 failures are not retried, so they never cause duplicate uploads.
/// </summary>
internal static class AwsS3OperationExecutor
{
    /// <summary>
    /// Two attempts means one try plus one retry. The filter attempt &lt; MaxAttempts lets the last
    /// attempt's exception escape instead of being swallowed.
    /// </summary>
    private const int MaxAttempts = 2;

    public static void Execute(Action<AmazonS3Client> operation)
    {
        // The true result exists only to fit the Func overload and is discarded.
        _ = Execute(client =>
        {
            operation(client);
            return true;
        });
    }

    /// <summary>
    /// A default minimumCredentialValidity is TimeSpan.Zero and is passed unchanged to the factory.
    /// The async overload calls the factory without it.
    /// </summary>
    public static T Execute<T>(
        Func<AmazonS3Client, T> operation,
        TimeSpan minimumCredentialValidity = default)
    {
        if (operation == null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                using AmazonS3Client client =
                    AwsS3ClientFactory.CreateTemporary(minimumCredentialValidity);
                // The client is disposed as soon as operation returns, so the returned value must
                // not rely on the client afterwards.
                return operation(client);
            }
            catch (Exception exception)
                when (attempt < MaxAttempts && IsCredentialAuthenticationFailure(exception))
            {
                ClsLog.Warn(
                    "S3 temporary credentials were rejected. " +
                    "Refreshing credentials and retrying once. error=" +
                    GetAwsErrorCode(exception));
                // Invalidating before the loop continues makes the next CreateTemporary call
                // obtain a fresh credential instead of the rejected one.
                AwsS3CredentialProvider.Invalidate();
            }
        }

        // Not reached in practice, because the last attempt either returns or lets its exception
        // propagate past the filter.
        throw new InvalidOperationException("S3 operation retry ended unexpectedly.");
    }

    public static async Task<T> ExecuteAsync<T>(Func<AmazonS3Client, Task<T>> operation)
    {
        if (operation == null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                using AmazonS3Client client = AwsS3ClientFactory.CreateTemporary();
                // Awaiting inside the try keeps the client alive until the task finishes, and lets
                // asynchronous faults reach the retry filter.
                return await operation(client).ConfigureAwait(false);
            }
            catch (Exception exception)
                when (attempt < MaxAttempts && IsCredentialAuthenticationFailure(exception))
            {
                ClsLog.Warn(
                    "S3 temporary credentials were rejected. " +
                    "Refreshing credentials and retrying once. error=" +
                    GetAwsErrorCode(exception));
                AwsS3CredentialProvider.Invalidate();
            }
        }

        throw new InvalidOperationException("S3 operation retry ended unexpectedly.");
    }

    private static bool IsCredentialAuthenticationFailure(Exception exception)
    {
        foreach (Exception current in Flatten(exception))
        {
            if (current is AmazonServiceException aws)
            {
                string code = aws.ErrorCode ?? string.Empty;
                // Codes are compared case-insensitively, and a null ErrorCode is treated as empty,
                // so it matches none of them.
                if (code.Equals("ExpiredToken", StringComparison.OrdinalIgnoreCase) ||
                    code.Equals("InvalidToken", StringComparison.OrdinalIgnoreCase) ||
                    code.Equals("TokenRefreshRequired", StringComparison.OrdinalIgnoreCase) ||
                    code.Equals("RequestExpired", StringComparison.OrdinalIgnoreCase) ||
                    code.Equals("InvalidAccessKeyId", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Fallback when no code matched: a 401 or 403 is treated as a credential failure
                // only if its message mentions "token".
                if ((aws.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                     aws.StatusCode == System.Net.HttpStatusCode.Forbidden) &&
                    aws.Message.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static string GetAwsErrorCode(Exception exception)
    {
        // Returns the first non-blank ErrorCode in the chain. When the match came through the
        // status-code path with a blank code, the outer exception's type name is logged instead.
        return Flatten(exception)
            .OfType<AmazonServiceException>()
            .Select(ex => ex.ErrorCode)
            .FirstOrDefault(code => !string.IsNullOrWhiteSpace(code)) ??
            exception.GetType().Name;
    }

    /// <summary>
    /// For an aggregate, only its flattened inner exceptions are yielded, without their own
    /// InnerException chains. Otherwise the exception and each InnerException below it are yielded.
    /// </summary>
    private static IEnumerable<Exception> Flatten(Exception exception)
    {
        if (exception is AggregateException aggregate)
        {
            foreach (Exception inner in aggregate.Flatten().InnerExceptions)
            {
                yield return inner;
            }

            yield break;
        }

        Exception? current = exception;
        while (current != null)
        {
            yield return current;
            current = current.InnerException;
        }
    }
}
