/*
 * Holds the outcome of a startup registration attempt. A null error message becomes empty, so
 * ErrorMessage is never null.
 */
namespace ZalreLia.Services.Settings;

internal readonly struct StartupRegistrationResult
{
    public StartupRegistrationResult(bool succeeded, string errorMessage = "")
    {
        Succeeded = succeeded;
        ErrorMessage = errorMessage ?? string.Empty;
    }

    public bool Succeeded { get; }
    public string ErrorMessage { get; }
}
