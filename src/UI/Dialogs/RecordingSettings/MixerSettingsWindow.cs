/*
 * Hosts MixerControlView in a chrome-less, transparent popup centred on its owner and sized to the
 * work area. It passes the control the current WASAPI capture and render endpoints, a delegate
 * that lists both again, and the caller's callbacks. Result reads the control's configuration, and
 * closing the window saves pending settings before the control is disposed.
 */
using System.Windows;
using System.Windows.Controls;
using NAudio.CoreAudioApi;
using ZalreLia.Audio.Mixer;
using ZalreLia.Controls;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

internal sealed class MixerSettingsWindow : CPopupWindowBase
{
    private readonly MixerControlView control;

    public MixerConfiguration Result => control.Result;

    public MixerSettingsWindow(
        MixerConfiguration current,
        MixerStatusModel? status = null,
        Func<MixerAudioRuntime?>? runtime = null,
        Func<bool>? isBusy = null,
        Action<MixerConfiguration>? apply = null,
        Action? toggleRecognition = null,
        Action<int, double, bool>? audioChanged = null,
        Action<MixerCrosstalkMode>? crosstalkChanged = null,
        Func<bool, int?>? commonLanguage = null,
        Func<bool>? reconfiguring = null) : base(false)
    {
        Title = "ミキサー";
        Width = Math.Min(1160, SystemParameters.WorkArea.Width);
        Height = Math.Min(900, SystemParameters.WorkArea.Height);
        // Minimum sizes are clamped as well, so they never exceed the work area: on a 400-tall
        // work area both MinHeight and Height become 400.
        MinWidth = Math.Min(560, SystemParameters.WorkArea.Width);
        MinHeight = Math.Min(420, SystemParameters.WorkArea.Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        UseLayoutRounding = true;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.None;
        control = new(
            current,
            WasapiMixerCapture.Enumerate(DataFlow.Capture),
            WasapiMixerCapture.Enumerate(DataFlow.Render),
            status,
            runtime,
            isBusy,
            apply,
            toggleRecognition,
            audioChanged,
            crosstalkChanged,
            commonLanguage: commonLanguage,
            refreshEndpoints: () => (WasapiMixerCapture.Enumerate(DataFlow.Capture), WasapiMixerCapture.Enumerate(DataFlow.Render)),
            reconfiguring: reconfiguring);
        Content = control;
        control.View.CaptionClose.Click += (_, _) => Close();
        // Closing fires before Closed, so pending settings are flushed while the control is still
        // alive and it is disposed only afterwards.
        Closing += (_, _) => control.FlushPendingSettings();
        Closed += (_, _) => control.Dispose();
    }
}
