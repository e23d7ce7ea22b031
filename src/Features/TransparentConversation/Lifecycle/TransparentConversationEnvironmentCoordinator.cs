/*
 * Keeps speech recognition in step with system sleep and network changes for one display. The
 * constructor subscribes to the static SystemEvents.PowerModeChanged event, and Dispose removes
 * that subscription. On suspend, the coordinator records whether recognition was actually paused;
 * on resume it restarts recognition only if the network is up, and otherwise it pushes the offline
 * state instead. Network notifications always reach the display, but they reach the recognition
 * control only while the system is not suspended, so the resume step applies the last known
 * network state.
 */
using System;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using ZalreLia.Features.TransparentConversation.Presentation;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Properties;

namespace ZalreLia.Features.TransparentConversation.Lifecycle;

internal sealed class TransparentConversationEnvironmentCoordinator : IDisposable
{
    private ITransparentConversationDisplay? display;
    private Func<UserControlRecognitionControl?> recognitionControlProvider;
    /// <summary>
    /// Set on suspend from whether the control really paused recognition. It is passed to the
    /// resume call and cleared afterwards, so a resume without a matching suspend restarts nothing.
    /// </summary>
    private bool resumeRecognitionAfterPowerResume;
    private bool isPowerSuspended;
    private bool isNetworkAvailable;
    private bool disposed;

    public TransparentConversationEnvironmentCoordinator(
        ITransparentConversationDisplay display,
        Func<UserControlRecognitionControl?> recognitionControlProvider)
    {
        this.display = display ?? throw new ArgumentNullException(nameof(display));
        this.recognitionControlProvider = recognitionControlProvider ?? throw new ArgumentNullException(nameof(recognitionControlProvider));
        // Seeded here so that a resume arriving before any notification still has a network state
        // to act on.
        isNetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
        SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
    }

    public void NotifyNetworkAvailability(bool isAvailable)
    {
        if (disposed)
        {
            return;
        }

        try
        {
            isNetworkAvailable = isAvailable;
            display?.ChangeNetworkAvailability(isAvailable);
            // While suspended, the value is only stored; the resume branch applies it.
            if (!isPowerSuspended)
            {
                recognitionControlProvider()?.SetNetworkAvailability(isAvailable);
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary>
    /// async void because it is an event handler. All exceptions are caught inside, since an
    /// exception escaping an async void method cannot be observed by the event's caller.
    /// </summary>
    private async void SystemEvents_PowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (disposed)
        {
            return;
        }

        try
        {
            // Fetched once, before the await, so the suspend and resume steps of one event act on
            // the same control instance.
            var recognitionControl = recognitionControlProvider?.Invoke();
            if (e.Mode == PowerModes.Suspend)
            {
                isPowerSuspended = true;
                resumeRecognitionAfterPowerResume = recognitionControl?.SuspendRecognitionForPowerChange() == true;
            }

            if (display != null)
            {
                // The display is notified for every mode, after the suspend bookkeeping and before
                // the resume handling.
                await display.NotifyPowerModeChangedAsync(e.Mode);
            }

            if (e.Mode == PowerModes.Resume)
            {
                isPowerSuspended = false;
                if (isNetworkAvailable)
                {
                    recognitionControl?.ResumeRecognitionAfterPowerChange(resumeRecognitionAfterPowerResume);
                }
                else
                {
                    recognitionControl?.SetNetworkAvailability(false);
                }
                resumeRecognitionAfterPowerResume = false;
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
        resumeRecognitionAfterPowerResume = false;
        isPowerSuspended = false;
        display = null;
        // Cleared together with display. The disposed check at the top of both handlers keeps this
        // null delegate from being invoked.
        recognitionControlProvider = null!;
    }
}
