/*
 * Part of the settings control: it defines nested types for settings categories, voice speed
 * options and audio device snapshots, handles the multi-colour toggle, and sends the recording
 * languages to the streaming service. AllowMultiColorClick runs the shared change handling first.
 * It then shows a hint only when the user switched the setting on with this toggle.
 * UpdateUserLanguage sends the main and translation languages. On success it runs its callback on
 * the UI dispatcher, provided the settings still hold the languages that were sent. On failure it
 * logs the status and shows a message on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using System.Windows.Media;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Network;
using ZalreLia.UI.Settings;
using ZalreLia.UI.Shared;


namespace ZalreLia;

public partial class UserControlSetting
{
    /// <summary>
    /// Explicit values fix each category's number, so reordering the members does not change them.
    /// </summary>
    internal enum SettingsCategory
    {
        User = 0,
        Audio = 1,
        Ui = 2,
    }

    /// <summary>
    /// Pairs a display label with an SSML rate string; ToString returns the label, so a list
    /// control showing these objects displays the label.
    /// </summary>
    public sealed class VoiceSpeedOption
    {
        public VoiceSpeedOption(string label, string ssmlRate)
        {
            Label = label;
            SsmlRate = ssmlRate;
        }

        public string Label { get; }
        public string SsmlRate { get; }

        public override string ToString() => Label;
    }

    /// <summary>
    /// Reference-type holder for a single int flag, so several callers can share and change the
    /// same value.
    /// </summary>
    private sealed class WaveInDisposalState
    {
        public int IsDisposingOrDisposed;
    }

    /// <summary>
    /// Mutable holder for audio choices; the device lists have no setters and start empty, so they
    /// are filled in place, and WaveInDeviceNumber stays -1 until a device number is set.
    /// </summary>
    private sealed class AudioOptionsSnapshot
    {
        public string? MicId { get; set; }
        public string? MicName { get; set; }
        public string? SystemOutId { get; set; }
        public string? SystemOutName { get; set; }
        public bool IsAutoFollowOS { get; set; }
        public float? MicVolume { get; set; }
        public List<AudioDeviceOption> Microphones { get; } = new List<AudioDeviceOption>();
        public List<AudioDeviceOption> SystemOutputs { get; } = new List<AudioDeviceOption>();
        public int WaveInDeviceNumber { get; set; } = -1;
    }

    /// <summary>
    /// Fixed, shared brushes for the low, recommended and high microphone preview levels.
    /// </summary>
    private static readonly Brush MicPreviewLowBrush = Brushes.RoyalBlue;
    private static readonly Brush MicPreviewRecommendedBrush = Brushes.MediumSeaGreen;
    private static readonly Brush MicPreviewHighBrush = Brushes.Red;

    private async void AllowMultiColorClick(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored until initialisation has completed and while loading is in progress.
        if (!initCompleted || _isLoading)
            return;

        // Read before ChangeTriggerCore runs, so this holds the state from before the click.
        var isAlreadyEnabled = AppContext.Settings.StreammingPanelProperties.AllowMultiColor;
        var isTurningOnManually = ReferenceEquals(sender, AllowMultiColor) && !isAlreadyEnabled && AllowMultiColor.IsChecked == true;
        // The account colour stays automatic only on a manual turn-on where AccountColors is null
        // or IsAutomatic is not false; for example, IsAutomatic null gives true.
        var keepsAutomaticAccountColor = isTurningOnManually && AppContext.Settings.AccountColors?.IsAutomatic != false;
        ChangeTriggerCore(true, keepsAutomaticAccountColor);

        // The hint appears only when this toggle was the sender, the setting was off before, and
        // it is on after ChangeTriggerCore; any other sender or a turn-off returns here.
        if (!ReferenceEquals(sender, AllowMultiColor) || isAlreadyEnabled || !AppContext.Settings.StreammingPanelProperties.AllowMultiColor)
            return;

        await AppDialogService.ShowMessageAsync(Properties.Resources.ResourceManager.GetString("AccountColorEnableHint"), Window.GetWindow(this));
    }

    private async void UpdateUserLanguage(Action? onSuccess = null)
    {
        var recording = AppContext.Settings.RecordingSetting;
        var language = recording.Lang.GetSocketLang();
        // "non" is sent as the second language when translation is off.
        var secondLanguage = recording.IsTranslationEnable ? recording.TranslationLang.GetSocketLang() : "non";
        var httpResponse = await ChannelStreammingService.UpdateLanguageAsync(language, secondLanguage);
        if(httpResponse.StatusCode == HttpStatusCode.OK) 
        {
            if (onSuccess != null)
            {
                // The callback runs later on the UI dispatcher and rechecks the current settings;
                // it is skipped if either language changed while the request was in flight, so an
                // older response does not act on newer choices.
                Application.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    var recording = AppContext.Settings.RecordingSetting;
                    var refreshedSecondLanguage = recording.IsTranslationEnable ? recording.TranslationLang.GetSocketLang() : "non";
                    if (recording.Lang.GetSocketLang() == language && refreshedSecondLanguage == secondLanguage) {
                        onSuccess();

                    }
                });
               
            }
        }
        else
        {
            // The server's message is shown only when it is one of the known ResponseMessages; any
            // other message is replaced by the common message.
            Application.Current?.Dispatcher?.BeginInvoke(() => 
            {
                ClsLog.Error(httpResponse.StatusCode);
                var displayMessage = MessageDefault.CommonMessage;
                if (MessageDefault.ResponseMessages.Contains(httpResponse.Message)) {
                    displayMessage = httpResponse.Message;
                }
                PopupHelper.ShowMessage(displayMessage);
            });
        }
    }

}
