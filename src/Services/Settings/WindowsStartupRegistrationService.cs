/*
 * Turns start-with-Windows on and off for the current user in one of two ways. With package
 * identity it drives the packaged StartupTask; otherwise it writes the quoted executable path plus
 * --startup under the user's Run key. Turning the task on or off also deletes any Run value, so
 * the two are never left registered together. Migration from the older installer has two phases:
 * MigrateLegacyAsync checks the old Run value, saves a copy, makes sure the task is enabled and
 * remembers the value in static state, and CompleteLegacyMigration later deletes the Run value
 * only if it still matches. The public methods log their errors and return false or a failed
 * result instead of throwing.
 */
using System.IO;

using Microsoft.Win32;

using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Windows;

using Windows.ApplicationModel;
using Windows.Storage;

namespace ZalreLia.Services.Settings;

/// <summary>
/// Registers the installed desktop application for automatic startup.
/// </summary>
internal static class WindowsStartupRegistrationService
{
    /// <summary>
    /// Identifier passed to StartupTask.GetAsync; it must match a startup task declared for the
    /// package, otherwise the lookup throws and the callers log the error and report failure.
    /// </summary>
    private const string StartupTaskId = "YYDesktopStartup";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Value name used under both the Run key and the StartupApproved Run key; every registry read,
    /// write and delete here uses this one name.
    /// </summary>
    private const string ValueName = "YYDesktopCaption";

    /// <summary>
    /// Run value captured by MigrateLegacyAsync and consumed by CompleteLegacyMigration; null means
    /// no migration is pending, and CompleteLegacyMigration always resets it to null.
    /// </summary>
    private static string? pendingLegacyRegistration;

    /// <summary>
    /// Indicates whether the packaged startup task is currently enabled.
    /// </summary>
    public static async Task<bool> IsEnabledAsync()
    {
        try
        {
            // Without package identity StartupTask cannot be used, so the state comes from the Run
            // value instead.
            if (!PackageIdentity.IsPackaged)
            {
                return IsUnpackagedRegistrationEnabled();
            }

            StartupTask task = await StartupTask.GetAsync(StartupTaskId);
            return IsEnabled(task.State);
        }
        catch (Exception ex)
        {
            // Any failure, including a failed task lookup, is logged and reported as not enabled.
            ClsLog.Error(ex);
            return false;
        }
    }

    /// <summary>
    /// Requests that the operating system enables or disables startup registration.
    /// </summary>
    /// <param name="enabled">Whether the application should start with Windows.</param>
    public static async Task<StartupRegistrationResult> TrySetEnabledAsync(bool enabled)
    {
        try
        {
            if (!PackageIdentity.IsPackaged)
            {
                return SetUnpackagedRegistration(enabled);
            }

            StartupTask task = await StartupTask.GetAsync(StartupTaskId);

            if (!enabled)
            {
                // Disabling needs no user consent; the Run value is deleted too, so a leftover
                // unpackaged or legacy entry cannot keep starting the app.
                task.Disable();
                RemoveUnpackagedRegistration();
                return new StartupRegistrationResult(true);
            }

            // RequestEnableAsync returns the resulting state; a task the user or a policy turned
            // off stays off, and that case falls through to the message below.
            StartupTaskState state = await task.RequestEnableAsync();
            if (IsEnabled(state))
            {
                RemoveUnpackagedRegistration();
                return new StartupRegistrationResult(true);
            }

            // DisabledByUser and DisabledByPolicy get user-facing Japanese messages; any other
            // state is reported by name.
            string message = state switch
            {
                StartupTaskState.DisabledByUser => "Windows のスタートアップ設定でこのアプリが無効にされています。",
                StartupTaskState.DisabledByPolicy => "組織のポリシーによりスタートアップを有効にできません。",
                _ => $"StartupTask could not be enabled. State={state}."
            };

            return new StartupRegistrationResult(false, message);
        }
        catch (Exception ex)
        {
            ClsLog.Error($"Startup registration update failed: {ex}");
            return new StartupRegistrationResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Both Enabled and EnabledByPolicy count as on; every other state counts as off.
    /// </summary>
    private static bool IsEnabled(StartupTaskState state)
    {
        return state == StartupTaskState.Enabled ||
               state == StartupTaskState.EnabledByPolicy;
    }

    /// <summary>
    /// Returns true when there is nothing to migrate (unpackaged process or no Run value). Returns
    /// false when the Run value is not in the expected form or the task cannot be enabled.
    /// Otherwise it returns whether the Run value is unchanged after the task was handled; a true
    /// result is meant to be followed by CompleteLegacyMigration.
    /// </summary>
    internal static async Task<bool> MigrateLegacyAsync()
    {
        if (!PackageIdentity.IsPackaged)
        {
            return true;
        }

        using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        string? registration = runKey?.GetValue(ValueName) as string;
        if (string.IsNullOrWhiteSpace(registration))
        {
            return true;
        }

        string trimmedRegistration = registration.Trim();
        // Only a value that starts with a quote is accepted; for "D:\Apps\YYDesktopCaption.exe"
        // --startup the second quote ends the path and --startup remains as the arguments, while
        // an unquoted value or a missing closing quote gives -1 and is rejected.
        int closingQuoteIndex = trimmedRegistration.StartsWith("\"", StringComparison.Ordinal)
            ? trimmedRegistration.IndexOf('"', 1)
            : -1;
        if (closingQuoteIndex < 1)
        {
            return false;
        }

        string registeredExecutable = trimmedRegistration.Substring(1, closingQuoteIndex - 1);
        if (!string.Equals(Path.GetFileName(registeredExecutable), "YYDesktopCaption.exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string arguments = trimmedRegistration.Substring(closingQuoteIndex + 1).Trim();
        // Only no arguments, or exactly --startup in any case, count as the older installer's
        // entry; anything else is left alone.
        if (arguments.Length != 0 && !string.Equals(arguments, "--startup", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string stateDirectory = Path.Combine(
            ApplicationData.Current.LocalFolder.Path,
            "MsiMigration",
            "v1");
        Directory.CreateDirectory(stateDirectory);

        string statePath = Path.Combine(stateDirectory, "legacy-startup.txt");
        // The copy is written only once, so later runs never overwrite the first saved value.
        if (!File.Exists(statePath))
        {
            File.WriteAllText(statePath, registration);
        }

        StartupTask task = await StartupTask.GetAsync(StartupTaskId);
        // The approval check and the enable request are skipped when the task is already on, or
        // when the user or a policy turned it off; in that case migration goes ahead without
        // enabling it.
        if (!IsEnabled(task.State) &&
            task.State != StartupTaskState.DisabledByUser &&
            task.State != StartupTaskState.DisabledByPolicy)
        {
            using RegistryKey? approvedKey = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run");
            byte[]? approvedState = approvedKey?.GetValue(ValueName) as byte[];
            // Reads the first four bytes of the StartupApproved value as an unsigned integer; data
            // shorter than 12 bytes gives null.
            uint? approvedValue = approvedState is null || approvedState.Length < 12
                ? null
                : BitConverter.ToUInt32(approvedState, 0);

            // If a StartupApproved value exists, it must be readable and equal 2, 3, 6 or 7,
            // otherwise migration stops and the legacy entry stays; with no such value this check
            // is skipped.
            if (approvedState is not null && approvedValue is not (2 or 3 or 6 or 7))
            {
                return false;
            }

            // Values 3 and 7 skip the enable request; in every other case, including a missing
            // value, the task must end up enabled or migration stops.
            if (approvedValue is not (3 or 7) &&
                !IsEnabled(await task.RequestEnableAsync()))
            {
                return false;
            }
        }

        // Stored before the comparison so CompleteLegacyMigration knows the exact text it may
        // delete; the re-read catches a Run value that changed while the task calls were awaited.
        pendingLegacyRegistration = registration;
        return string.Equals(runKey?.GetValue(ValueName) as string,
            registration,
            StringComparison.Ordinal);
    }

    internal static void CompleteLegacyMigration()
    {
        string? expectedRegistration = pendingLegacyRegistration;
        if (expectedRegistration is null)
        {
            return;
        }

        using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // Deletes only when the current value matches the captured text exactly, so an entry
        // written in the meantime survives; the pending value is cleared either way.
        if (string.Equals(runKey?.GetValue(ValueName) as string, expectedRegistration, StringComparison.Ordinal))
        {
            runKey!.DeleteValue(ValueName, throwOnMissingValue: false);
        }

        pendingLegacyRegistration = null;
    }

    /// <summary>
    /// True when the trimmed Run value equals the current registration string, ignoring case; a
    /// value holding only the quoted executable without --startup is also accepted and rewritten in
    /// place to the full form.
    /// </summary>
    private static bool IsUnpackagedRegistrationEnabled()
    {
        string? registration = GetRegistrationValue();
        if (string.IsNullOrWhiteSpace(registration))
        {
            return false;
        }

        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        string? value = key?.GetValue(ValueName) as string;
        if (string.Equals(value?.Trim(), registration, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string executablePath = Environment.ProcessPath ?? string.Empty;
        string quotedExecutable = string.IsNullOrWhiteSpace(executablePath)
            ? string.Empty
            : $"\"{executablePath}\"";
        if (!string.Equals(value?.Trim(), quotedExecutable, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        key?.SetValue(ValueName, registration, RegistryValueKind.String);
        return true;
    }

    /// <summary>
    /// CreateSubKey opens or creates the Run key; enabling fails with a logged error when no usable
    /// executable path is found, and disabling succeeds even when no value exists.
    /// </summary>
    private static StartupRegistrationResult SetUnpackagedRegistration(bool enabled)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)
                ?? throw new InvalidOperationException("The Windows startup registry key could not be opened.");

            if (enabled)
            {
                string? registration = GetRegistrationValue();
                if (string.IsNullOrWhiteSpace(registration))
                {
                    throw new InvalidOperationException("The application executable path could not be resolved.");
                }

                key.SetValue(ValueName, registration, RegistryValueKind.String);
            }
            else
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }

            return new StartupRegistrationResult(true);
        }
        catch (Exception ex)
        {
            ClsLog.Error($"Unpackaged startup registration update failed: {ex}");
            return new StartupRegistrationResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Failures here only log a warning, so cleanup problems never change the result
    /// TrySetEnabledAsync returns.
    /// </summary>
    private static void RemoveUnpackagedRegistration()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            ClsLog.Warn("Legacy startup registration cleanup failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the quoted process path followed by --startup, or an empty string when the path is
    /// missing, is not an .exe or does not exist; callers test the result with IsNullOrWhiteSpace.
    /// </summary>
    private static string? GetRegistrationValue()
    {
        string executablePath = Environment.ProcessPath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(executablePath) ||
            !string.Equals(Path.GetExtension(executablePath), ".exe", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(executablePath))
        {
            return string.Empty;
        }

        return $"\"{executablePath}\" --startup";
    }
}
