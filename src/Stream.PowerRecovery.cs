/*
 * Stops captioning when the system suspends and brings it back after resume.
 * HandlePowerModeChangedAsync receives the power event. On suspend it records on the UI thread
 * whether recognition was running and turns the mic off. On resume RecoverAfterPowerResumeAsync
 * waits, polls for the network, reopens the websocket and re-checks the mic button. An Interlocked
 * flag allows only one recovery at a time, and CancelPowerRecovery cancels the current recovery
 * through the shared token source.
 */
using MeCab;
using Microsoft.Win32;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using ZalreLia.Audio.Capture;
using ZalreLia.Audio.Mixer;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Services.AI;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Networking;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Settings;
using ZalreLia.UI.Panels;
using ZalreLia.UI.MultiWindow;

namespace ZalreLia;

public partial class PanelStream
{
    private CancellationTokenSource powerRecoveryCancellation;
    /// <summary>
    /// Set on suspend when recognition was running, so it is started again after the resume.
    /// </summary>
    private bool resumeRecognitionAfterPowerResume;

    private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // The event handler is synchronous, so the returned task is discarded.
        _ = HandlePowerModeChangedAsync(e.Mode);
    }

    protected async Task HandlePowerModeChangedAsync(PowerModes mode)
    {
        if (mIsDisposed || isMeetingClosing)
        {
            return;
        }

        if (mode == PowerModes.Suspend)
        {
            CancelPowerRecovery();
            isPowerSuspended = true;
            await Dispatcher.InvokeAsync(() =>
            {
                if (mIsDisposed)
                {
                    return;
                }

                // The flag is read later by recovery to decide whether to turn the mic back on.
                resumeRecognitionAfterPowerResume = IsRecognitionActive();
                if (!resumeRecognitionAfterPowerResume)
                {
                    return;
                }

                // The flag is raised only around the programmatic uncheck; StopMic then stops
                // capture directly.
                suppressMicButtonEvent = true;
                MicButton.IsChecked = false;
                suppressMicButtonEvent = false;
                StopMic();
            });
        }
        else if (mode == PowerModes.Resume)
        {
            isPowerSuspended = false;
            await RecoverAfterPowerResumeAsync();
        }
    }

    private async Task RecoverAfterPowerResumeAsync()
    {
        // Moves the flag from 0 to 1; a resume arriving while a recovery is already running
        // returns at once.
        if (Interlocked.CompareExchange(ref powerRecoveryInProgress, 1, 0) != 0)
            return;

        var recoveryCancellation = new CancellationTokenSource();
        // Installs a new token source and cancels any previous one, so a stale recovery stops at
        // its next await.
        Interlocked.Exchange(ref powerRecoveryCancellation, recoveryCancellation)?.Cancel();
        var cancellationToken = recoveryCancellation.Token;

        try
        {
            // Waits 2 seconds before doing anything; cancellation here surfaces as
            // OperationCanceledException and is logged below.
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            if (mIsDisposed || isMeetingFinish || isMeetingClosing)
                return;

            await Dispatcher.InvokeAsync(() =>
            {
                // The OR keeps the suspend-time decision when recognition had already been stopped
                // before resume.
                resumeRecognitionAfterPowerResume = resumeRecognitionAfterPowerResume || IsRecognitionActive();
            });

            // Checks at most 10 times, 1 second apart, so this waits about 10 seconds at most.
            // Recovery continues even if the network never reports available.
            const int maxNetworkChecks = 10;
            for (int retry = 0; retry < maxNetworkChecks; retry++)
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                    break;

                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
            cancellationToken.ThrowIfCancellationRequested();

            if (isMeetingClosing)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(currentWebSocketMeetingId) &&
                !string.IsNullOrWhiteSpace(currentWebSocketUserCode))
            {
                // Reconnects only when both the meeting id and the user code from the earlier
                // connection are known.
                InitWebsocket(currentWebSocketMeetingId, currentWebSocketUserCode, initializeAudioUpload: true);
            }

            if (resumeRecognitionAfterPowerResume)
            {
                // Recognition instances are ensured first, then after a half-second pause the mic
                // button is checked only if it is still unchecked and the meeting is not closing.
                await Dispatcher.InvokeAsync(EnsureSpeechRecognitionInstances);
                await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!mIsDisposed && !isMeetingClosing && !cancellationToken.IsCancellationRequested && MicButton.IsChecked != true)
                        MicButton.IsChecked = true;
                });
            }

            ClsLog.Info("Suspend/resume recovery completed.");
        }
        catch (OperationCanceledException)
        {
            ClsLog.Info("Suspend/resume recovery was cancelled.");
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
        finally
        {
            // The progress flag is held for another cancellable 2 seconds, so resume events
            // arriving right after a recovery are ignored. The token source is cleared only if no
            // newer recovery has replaced it, then disposed.
            if (!cancellationToken.IsCancellationRequested)
                resumeRecognitionAfterPowerResume = false;
            try { await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken); }
            catch (OperationCanceledException) { }
            Interlocked.CompareExchange(ref powerRecoveryCancellation, null, recoveryCancellation);
            recoveryCancellation.Dispose();
            Interlocked.Exchange(ref powerRecoveryInProgress, 0);
        }
    }

    /// <summary>
    /// Cancels and detaches the current token source; the progress flag is released by the running
    /// recovery's finally block.
    /// </summary>
    private void CancelPowerRecovery()
    {
        Interlocked.Exchange(ref powerRecoveryCancellation, null)?.Cancel();
        resumeRecognitionAfterPowerResume = false;
    }
}
