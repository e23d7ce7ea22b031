/*
 * Holds the settings object and the signed-in user for the whole process, and keeps the settings
 * saved to storage. Initialize loads the settings and starts a one-second dispatcher timer.
 * RequestSaveSettings adds a 300 ms debounced save, and both timers call the same tick handler.
 * That handler takes a snapshot of the settings on the UI thread and writes it on the thread pool.
 * A failed write pauses saving for ten seconds, and an atomic flag stops ticks from overlapping.
 * Changing or clearing the user tears down that user's session state in a fixed order.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;

namespace ZalreLia
{
    public static class AppContext
    {
        private static readonly TimeSpan SettingsAutoSaveInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan SettingsAutoSaveRetryDelay = TimeSpan.FromSeconds(10);
        private static DispatcherTimer? settingsAutoSaveTimer;
        private static DispatcherTimer? settingsSaveRequestTimer;
        /// <summary>
        /// Earliest UTC time at which a tick may save. DateTime.MinValue means no wait; a failure
        /// at time T sets it to T plus ten seconds, so every tick before then returns at once.
        /// </summary>
        private static DateTime settingsAutoSaveRetryNotBeforeUtc = DateTime.MinValue;
        /// <summary>
        /// 0 when idle and 1 while a tick's save runs. It is changed only through Interlocked, so a
        /// tick that fires while the previous write is still awaited skips its save.
        /// </summary>
        private static int settingsAutoSaveInProgress;

        public static SettingsRoot Settings { get; private set; } = new SettingsRoot();

        public static UserInfo? User { get; private set; }

        /// <summary>
        /// The message store the boards share, for code that has no board at hand.
        /// </summary>
        internal static Services.Meetings.LegacyMeetingMessageStore ObservableMessageStore => Services.Meetings.LegacyMeetingMessageStore.Instance;

        /// <summary>
        /// Must run on the UI thread, because the auto-save timer is bound to the dispatcher of the
        /// calling thread.
        /// </summary>
        public static void Initialize()
        {
            Settings = SettingsStore.LoadOrCreate();
            StartSettingsAutoSave();
        }

        public static event Action? UserSessionChanging;

        /// <summary>
        /// Does nothing when no user is signed in. Otherwise it invalidates the policy for the
        /// outgoing user and raises UserSessionChanging while User still refers to that user.
        /// </summary>
        private static void EndApplicationModeSession()
        {
            var expiredUser = User;
            if (expiredUser is null) return;

            ApplicationModePolicy.Invalidate(expiredUser);
            UserSessionChanging?.Invoke();
        }

        public static void SetUserInfo(UserInfo? user)
        {
            Services.Authentication.PostLoginInitializationService.Cancel();
            var previousUser = User;
            // Runs before User is replaced, so UserSessionChanging handlers still see the previous
            // user.
            EndApplicationModeSession();
            Services.Authentication.YyApisTokenProvider.Clear();
            ApplicationModePolicy.Invalidate(user);
            User = user;
            // Passing the same instance again still clears tokens and the policy, but keeps the
            // cached info and does not release the user.
            if (!ReferenceEquals(previousUser, user))
            {
                ConfigurationManagerEx.ClearCachedUserInfo();
                Services.Authentication.AuthenticationTokenCoordinator.ReleaseUser(previousUser);
            }
        }

        public static void ClearUserInfo()
        {
            Services.Authentication.PostLoginInitializationService.Cancel();
            EndApplicationModeSession();
            Audio.Processing.AudioUploadService.ClearPending();
            Services.Networking.AwsS3CredentialProvider.Clear();
            Services.Authentication.YyApisTokenProvider.Clear();
            var clearedUser = User;
            User = null;
            // Unlike SetUserInfo, this clears the cache and releases the user even when User was
            // already null.
            ConfigurationManagerEx.ClearCachedUserInfo();
            Services.Authentication.AuthenticationTokenCoordinator.ReleaseUser(clearedUser);
        }

        public static void SaveSettings()
        {
            var dispatcher = settingsAutoSaveTimer?.Dispatcher
                ?? Application.Current?.Dispatcher;
            // Sends the call to the owning dispatcher with a blocking Invoke, so the caller
            // returns only after the write and the snapshot is taken on the dispatcher thread.
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(SaveSettings);
                return;
            }

            var snapshot = SettingsStore.Capture(Settings);
            // Writes even when nothing changed, unlike the timed save.
            SettingsStore.SaveCaptured(snapshot, onlyIfChanged: false);
        }

        public static void StopSettingsAutoSave()
        {
            settingsSaveRequestTimer?.Stop();
            settingsSaveRequestTimer = null;
            settingsAutoSaveTimer?.Stop();
            settingsAutoSaveTimer = null;
        }

        public static void RequestSaveSettings()
        {
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            if (!dispatcher.CheckAccess())
            {
                _ = dispatcher.BeginInvoke(new Action(RequestSaveSettings));
                return;
            }

            // Debounce: each call restarts a 300 ms timer, so calls at 0, 100 and 200 ms give one
            // save at about 500 ms. The handler stops the timer so it fires once per burst. The
            // timer is recreated after StopSettingsAutoSave sets it to null.
            settingsSaveRequestTimer ??= new DispatcherTimer(
                TimeSpan.FromMilliseconds(300),
                DispatcherPriority.Background,
                (sender, args) =>
                {
                    settingsSaveRequestTimer?.Stop();
                    SettingsAutoSaveTimerTick(sender, args);
                },
                dispatcher);
            settingsSaveRequestTimer.Stop();
            settingsSaveRequestTimer.Start();
        }

        private static void StartSettingsAutoSave()
        {
            // Stopping first ensures that a second Initialize does not leave an older timer
            // running.
            StopSettingsAutoSave();
            settingsAutoSaveTimer = new DispatcherTimer(
                SettingsAutoSaveInterval,
                DispatcherPriority.Background,
                SettingsAutoSaveTimerTick,
                Dispatcher.CurrentDispatcher);
            settingsAutoSaveTimer.Start();
        }

        private static async void SettingsAutoSaveTimerTick(object? sender, EventArgs e)
        {
            if (DateTime.UtcNow < settingsAutoSaveRetryNotBeforeUtc
                || Interlocked.CompareExchange(ref settingsAutoSaveInProgress, 1, 0) != 0)
            {
                return;
            }

            try
            {
                var snapshot = SettingsStore.Capture(Settings);
                // The snapshot is taken on the dispatcher thread and only the write runs on the
                // thread pool. A false result starts the retry wait in the same way an exception
                // does.
                var saved = await Task.Run(() => SettingsStore.SaveCaptured(snapshot, onlyIfChanged: true));
                settingsAutoSaveRetryNotBeforeUtc = saved
                    ? DateTime.MinValue
                    : DateTime.UtcNow + SettingsAutoSaveRetryDelay;
            }
            catch (Exception ex)
            {
                settingsAutoSaveRetryNotBeforeUtc = DateTime.UtcNow + SettingsAutoSaveRetryDelay;
                ClsLog.Error(ex);
            }
            finally
            {
                // Reset in finally, so a save that throws does not block every later tick.
                Interlocked.Exchange(ref settingsAutoSaveInProgress, 0);
            }
        }
    }
}
