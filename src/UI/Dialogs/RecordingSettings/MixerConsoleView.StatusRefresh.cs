/*
 * Keeps a row of mixer input strips in step with a status snapshot and the live audio runtime.
 * Refresh is the full pass: it updates the header overview and badge, then for each strip calls
 * RefreshEditable, reads its level, and rewrites suppression, level, state and error text only
 * when the strip's cached Last* values differ. RefreshMeters is a lighter pass that only feeds
 * levels to meters of used, visible, on-screen strips. Kind index 0, 1 and 2 change behaviour
 * throughout; index 2 (the subtitle case) hides the audio controls and keeps the meter silent.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ZalreLia.Audio.Mixer;
using ZalreLia.UI.Shared;
using MaterialDesignThemes.Wpf;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

/// <summary>録音設定画面にだけ埋め込むミキサー・コンソール。</summary>
internal sealed partial class MixerConsoleView : Grid
{
    private void SetChannels(Strip s, int selected, bool chooseUnused = false)
    {
        // An endpoint that is not selected, or is not a MixerEndpoint, gives zero channels, so
        // only the out-of-range entry below can appear.
        int count = (s.Endpoint.SelectedItem as MixerEndpoint)?.Channels ?? 0;
        var choices = Enumerable.Range(0, count).Select(x => new ChannelChoice { Index = x, UsedBy = ChannelUsers(s, x) }).ToList();
        // Only kind index 1 gets the extra index -1 entry, and only when the endpoint has at least
        // one channel.
        if (s.Kind.SelectedIndex == 1 && count > 0)
            choices.Insert(0, new ChannelChoice { Index = -1, UsedBy = ChannelUsers(s, -1) });
        // A saved channel the endpoint no longer offers is kept as an unavailable entry, so the
        // setting is shown rather than silently replaced. For example, with two channels, kind 0
        // and selected 3, the list is 0, 1, 3 (unavailable). Negative values below the kind's
        // minimum are dropped instead.
        if (choices.All(choice => choice.Index != selected) && selected >= (s.Kind.SelectedIndex == 1 ? -1 : 0))
            choices.Add(new ChannelChoice { Index = selected, Available = false, UsedBy = ChannelUsers(s, selected) });
        s.Channel.ItemsSource = choices;
        // With chooseUnused, the saved channel is kept only if it can be selected; otherwise the
        // first selectable entry is used, and the result is null when none can be. Without it, the
        // saved channel or else the first entry is used.
        s.Channel.SelectedItem = chooseUnused
            ? choices.FirstOrDefault(x => x.Index == selected && x.CanSelect)
                ?? choices.FirstOrDefault(x => x.CanSelect)
            : choices.FirstOrDefault(x => x.Index == selected) ?? choices.FirstOrDefault();
    }

    private void RefreshEditable(Strip s)
    {
        bool on = s.Use.IsChecked ?? false;
        // The cache key is only the use flag and the kind, so other inputs such as
        // showAudioSettings or the icon callbacks are not rechecked here until one of those two
        // changes.
        var editable = (on, s.Kind.SelectedIndex);
        if (s.EditableKey == editable) return;
        s.EditableKey = editable;
        EditableUpdates++;
        UpdateIcon(s);
        s.Use.Visibility = Visibility.Collapsed;
        s.AddInput.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        s.AddInput.IsEnabled = true;
        s.NameHost.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        s.UnusedHeading.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        s.AecNote.Text = s.Kind.SelectedIndex == 1 ? "内部音はAEC対象外" : "";
        s.RemoveInput.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        s.RemoveInput.IsEnabled = on;
        s.DeviceButton.IsEnabled = on && showAudioSettings != null;
        s.Detail.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        UpdateCardWidths();
        s.Name.IsEnabled = s.Size.IsEnabled = s.Font.IsEnabled = s.Color.IsEnabled =
            s.TargetButton.IsEnabled = s.SourceButton.IsEnabled = s.TargetLanguage.IsEnabled =
            s.SourceLanguage.IsEnabled = on;
        s.Use.IsEnabled = s.Kind.IsEnabled = s.Endpoint.IsEnabled = s.Channel.IsEnabled = on;
        bool subtitle = s.Kind.SelectedIndex == 2;
        s.Gain.IsEnabled = on && !subtitle;
        s.Meter.IsEnabled = !subtitle;
        // A subtitle strip has no audio, so its meter is pushed to silence once here, and Refresh
        // and RefreshMeters never feed it a level.
        if (subtitle)
            s.Meter.SetLevel(MixerLevel.Silence, false, false, false);
        s.AudioPanel.Opacity = subtitle ? 0.35 : 1;
        s.Recognize.IsEnabled = on;
        s.SourceButton.IsEnabled = s.SourceLanguage.IsEnabled = on && !subtitle;
        s.DeviceTitle.Text = subtitle ? "参加ユーザー" : "入力デバイス";
        AutomationProperties.SetName(s.DeviceButton, $"入力{s.Slot + 1}の" + (subtitle ? "参加ユーザー選択" : "音響設定"));
        // The endpoint heading is taken to be the first TextBlock in the endpoint control's parent
        // panel; if the parent is not a Panel or has no TextBlock, nothing is renamed.
        if (s.Endpoint.Parent is Panel endpointPanel && Enumerable.OfType<TextBlock>(endpointPanel.Children).FirstOrDefault() is { } endpointHeading)
            endpointHeading.Text = subtitle ? "参加ユーザー" : "入力デバイス";
        if (s.Channel.Parent is FrameworkElement channelPanel)
            channelPanel.Visibility = subtitle ? Visibility.Collapsed : Visibility.Visible;
        if (s.Sensitivity.Parent is FrameworkElement sensitivityPanel)
            sensitivityPanel.Visibility = subtitle ? Visibility.Collapsed : Visibility.Visible;
        s.Aec.Visibility = s.Kind.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        s.AecNote.Visibility = s.Kind.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        if (subtitle)
            s.SourceButton.ToolTip = "このユーザーの認識言語は送信側で設定します。";
        // UpdateGain and RefreshAec run last because both read the kind that has just taken
        // effect.
        UpdateGain(s);
        s.Aec.IsEnabled = on && s.Kind.SelectedIndex == 0;
        RefreshAec(s);
        s.Sensitivity.IsEnabled = on && s.Kind.SelectedIndex == 0;
    }

    private void RefreshAec(Strip strip)
    {
        // The AEC parameters appear only for kind 0 with AEC checked. The delay control also needs
        // the strip to be in use, so an unused strip shows the parameters but locks them.
        bool visible = strip.Kind.SelectedIndex == 0 && strip.Aec.IsChecked == true;
        strip.AecParameters.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        strip.Delay.IsEnabled = visible && strip.Use.IsChecked == true;
    }

    private void UpdateIcon(Strip s)
    {
        s.IconPreview.Source = MixerSpeakerIcon.Decode(s.IconData);
        s.AvatarIcon.Kind = s.Kind.SelectedIndex == 1 ? MaterialDesignThemes.Wpf.PackIconKind.Monitor : MaterialDesignThemes.Wpf.PackIconKind.Account;
        // The generic avatar is shown only when the icon data fails to decode into an image, so
        // empty or bad data falls back to the monitor or account symbol.
        s.AvatarIcon.Visibility = s.IconPreview.Source == null ? Visibility.Visible : Visibility.Collapsed;
        // Icon buttons are enabled only for a used strip whose matching chooser callback exists;
        // clearing also needs stored icon data.
        s.SelectIcon.IsEnabled = s.AvatarButton.IsEnabled = (s.Use.IsChecked ?? false) && chooseSpeakerIcon != null;
        s.SelectSymbol.IsEnabled = (s.Use.IsChecked ?? false) && chooseBuiltInIcon != null;
        s.ClearIcon.IsEnabled = (s.Use.IsChecked ?? false) && !string.IsNullOrEmpty(s.IconData);
    }

    private static void UpdateGain(Strip s)
    {
        bool recognizing = s.Recognize.IsChecked ?? false;
        // The format gives a sign on non-zero values: 2 shows "+2.0 dB", -1.5 shows "-1.5 dB" and
        // 0 shows "0.0 dB". Subtitle strips have no gain and show a dash.
        s.GainText.Text = s.Kind.SelectedIndex == 2 ? "— dB" : $"{s.Gain.Value:+0.0;-0.0;0.0} dB";
        // For kind 2 the same toggle controls whether the participant's lines are shown, so its
        // label, icon, tooltip and accessible name use display wording instead of recognition
        // wording.
        s.RecognitionText.Text = (s.Kind.SelectedIndex == 2 ? "表示 " : "認識 ") + (recognizing ? "ON" : "OFF");
        s.RecognitionIcon.Kind = s.Kind.SelectedIndex == 2 ? recognizing ? MaterialDesignThemes.Wpf.PackIconKind.Eye : MaterialDesignThemes.Wpf.PackIconKind.EyeOff
            : recognizing ? MaterialDesignThemes.Wpf.PackIconKind.Microphone : MaterialDesignThemes.Wpf.PackIconKind.MicrophoneOff;
        s.Recognize.ToolTip = s.Kind.SelectedIndex == 2
            ? (recognizing ? "この参加者の新しい発言を非表示にする" : "この参加者の新しい発言を表示する")
            : (recognizing ? "この入力の音声認識を停止" : "この入力の音声認識を開始");
        AutomationProperties.SetName(s.Recognize, $"入力{s.Slot + 1}の" + (s.Kind.SelectedIndex == 2 ? "字幕表示" : "音声認識"));
        s.RecognitionIcon.Foreground = s.RecognitionText.Foreground = recognizing ? Brushes.White : Ink;
        s.Recognize.Background = recognizing ? MixerConsoleStyle.RecognitionActive : MixerConsoleStyle.RecognitionInactive;
    }

    public void Refresh(MixerStatusModel status, MixerAudioRuntime? runtime, bool recognizing, bool animateMeters = false)
    {
        this.recognizing = recognizing;
        var culture = CultureInfo.CurrentCulture;
        // Level and error text depend on these culture symbols. A change in any of them forces
        // those texts to be rebuilt even when the cached values match.
        var cultureKey = (culture.NumberFormat.NumberDecimalSeparator, culture.NumberFormat.NegativeSign, culture.DateTimeFormat.TimeSeparator);
        bool cultureChanged = lastCultureKey != cultureKey;
        lastCultureKey = cultureKey;
        enabled.IsEnabled = !fixedMode;
        bool starting = false, reconnecting = false;
        foreach (var input in status.Inputs)
        {
            starting |= input.State == MixerInputState.Starting;
            reconnecting |= input.State == MixerInputState.Reconnecting;
        }
        // The key includes the status object itself, so a new snapshot always rewrites the
        // overview, while repeated calls with the same snapshot skip it.
        var overviewKey = (status, status.Epoch, status.Running, status.StopCause, status.GeneralError, starting, reconnecting);
        if (lastOverviewKey != overviewKey)
        {
            lastOverviewKey = overviewKey;
            // The overview appears only when there is a stop cause or a general error, and it is
            // drawn in the error colour only for a stop cause.
            bool hasOverview = !string.IsNullOrEmpty(status.StopCause) || !string.IsNullOrEmpty(status.GeneralError);
            overview.Text = hasOverview ? status.Overview : string.Empty;
            overview.Visibility = hasOverview ? Visibility.Visible : Visibility.Collapsed;
            overview.Foreground = string.IsNullOrEmpty(status.StopCause) ? Ink : ErrorBrush;
            MetadataUpdates++;
        }
        int recognition = RecognitionCount;
        // The badge's Tag holds the running flag it was last drawn with. A Tag that is not a bool,
        // as on the first call, forces a redraw. Example: two recognizing inputs while running
        // give "●  認識中・2入力".
        if (lastBadgeCount != recognition || lastOverviewKey == null || badgeText.Tag is not bool wasRunning || wasRunning != status.Running)
        {
            lastBadgeCount = recognition;
            badgeText.Tag = status.Running;
            badgeText.Text = recognition > 0 && status.Running ? $"●  認識中・{recognition}入力" : string.Empty;
        }
        HeaderStatus.Visibility = recognition > 0 && status.Running ? Visibility.Visible : Visibility.Collapsed;
        // Crosstalk applies only when more than one used strip has kind 0.
        bool crosstalkVisible = strips.Count(strip => (strip.Use.IsChecked ?? false) && strip.Kind.SelectedIndex == 0) > 1;
        for (int index = 0; index < strips.Count; index++)
        {
            var strip = strips[index];
            // Editable state is refreshed even for collapsed cards, so it is already correct when
            // a card is shown again.
            RefreshEditable(strip);
            if (strip.Card?.Visibility == Visibility.Collapsed) continue;
            bool used = strip.Use.IsChecked ?? false;
            // Unused strips get no status line; StatusForSlot returns null when no input reports
            // the slot.
            var line = used ? StatusForSlot(status, strip.Slot) : null;
            var level = !used || strip.Kind.SelectedIndex == 2 ? MixerLevel.Silence
                : runtime?.Read(runtime.SlotForUi(strip.Slot)) ?? MixerLevel.Silence;
            strip.Meter.SetLevel(level, animateMeters, SelectedCrosstalkMode != MixerCrosstalkMode.Off && strip.Recognize.IsChecked == true, strip.Recognize.IsChecked == true);
            int suppression = 0;
            // Chosen in order: an unused or non-recognizing strip shows nothing; another kind, or
            // a single kind-0 strip, is marked as not covered; with the mode Off nothing is shown;
            // otherwise the reduction is clamped to 0..1 and rounded to a percent. For example,
            // 0.424 gives "抑制 42%", 0.004 rounds to 0 and gives "通過 0%", and a missing value shows
            // waiting.
            string suppressionText = !used || strip.Recognize.IsChecked != true ? ""
                : strip.Kind.SelectedIndex != 0 || !crosstalkVisible ? "抑制 対象外"
                : SelectedCrosstalkMode == MixerCrosstalkMode.Off ? ""
                : level.SuppressionReduction is double amount
                    ? (suppression = (int)Math.Round(Math.Clamp(amount, 0, 1) * 100)) == 0 ? "通過 0%" : $"抑制 {suppression}%"
                    : "抑制 待機";
            // The automation item status is set only when the text changes, so screen readers are
            // not told about every frame.
            if (strip.LastSuppressionText != suppressionText)
            {
                strip.LastSuppressionText = suppressionText;
                AutomationProperties.SetItemStatus(strip.Meter, suppressionText);
            }
            if (cultureChanged || strip.LastInputPeak != level.InputPeak)
            {
                strip.LastInputPeak = level.InputPeak;
                LevelTextUpdates++;
                strip.InputLevel.Text = "入力 " + LevelText(level.InputPeak);
            }
            // The empty branch is the no-change case: output text is rebuilt only on a culture
            // change or a new output peak or clip flag.
            if (!cultureChanged
                && strip.LastOutputPeak == level.OutputPeak
                && strip.LastClipped == level.Clipped)
            {
            }
            else
            {
                strip.LastOutputPeak = level.OutputPeak;
                strip.LastClipped = level.Clipped;
                LevelTextUpdates++;
                strip.OutputLevel.Text = "認識 " + LevelText(level.OutputPeak) + (level.Clipped ? " / CLIP" : "");
                strip.OutputLevel.Foreground = level.Clipped ? ErrorBrush : Quiet;
            }
            // Reference equality means any new status object for this slot counts as a change,
            // even when its fields are the same.
            bool stateChanged = !ReferenceEquals(strip.LastStatus, line)
                || strip.LastUsed != used;
            if (stateChanged
                || strip.LastState != line?.State
                || strip.LastRecognition != strip.Recognize.IsChecked)
            {
                // State text is shown only for a failed input; every other state leaves the line
                // hidden.
                bool shown = line?.State == MixerInputState.Failed;
                strip.State.Text = shown ? line!.StateText : string.Empty;
                strip.State.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
                MetadataUpdates++;
                strip.State.Foreground = line?.State == MixerInputState.Failed ? ErrorBrush : Quiet;
                strip.LastState = line?.State;
                strip.LastRecognition = strip.Recognize.IsChecked;
            }
            if (!cultureChanged && !stateChanged && strip.LastError == line?.LastError && strip.LastErrorAt == line?.LastErrorAt)
            {
            }
            else
            {
                // LastError only decides whether anything is shown; the visible text and the state
                // tooltip both come from ErrorText.
                strip.Error.Text = string.IsNullOrEmpty(line?.LastError) ? "" : line.ErrorText;
                strip.State.ToolTip = strip.Error.Text;
                MetadataUpdates++;
                strip.LastError = line?.LastError;
                strip.LastErrorAt = line?.LastErrorAt;
            }
            // The whole status line follows the state text, so an error message alone does not
            // show it.
            strip.StatusLine.Visibility = strip.State.Visibility;
            // These cached values are written last, so the next Refresh compares against what this
            // pass drew.
            strip.LastStatus = line;
            strip.LastUsed = used;
        }
    }

    internal void RefreshMeters(MixerAudioRuntime? runtime, TimeSpan elapsed)
    {
        bool active = runtime?.Active == true;
        double left = 0;
        double viewportLeft = cardScroll?.HorizontalOffset ?? 0;
        double viewportWidth = cardScroll?.ViewportWidth ?? 0;
        foreach (var strip in strips)
        {
            // Column widths are summed across every strip, including skipped ones, to find each
            // strip's horizontal span in the scroll content.
            double right = left + (strip.Column?.ActualWidth ?? 0);
            // A viewport width of zero is treated as unknown, and every strip then counts as
            // visible. Example: widths 200, offset 250 and viewport 300 make the second and third
            // strips visible, but not the first or fourth.
            bool inViewport = viewportWidth <= 0 || right > viewportLeft && left < viewportLeft + viewportWidth;
            left = right;
            if (strip.Kind.SelectedIndex == 2 || strip.Card?.Visibility == Visibility.Collapsed || strip.Use.IsChecked != true || !inViewport)
            {
                // Clearing the flag makes the first frame after the strip returns to view jump
                // straight to the current level instead of animating from a stale one.
                strip.MeterInViewport = false;
                continue;
            }

            // Animation is used only when the runtime is active and the strip was already on
            // screen in the previous pass.
            strip.Meter.SetLevel(active ? runtime!.Read(runtime.SlotForUi(strip.Slot)) : MixerLevel.Silence,
                active && strip.MeterInViewport,
                SelectedCrosstalkMode != MixerCrosstalkMode.Off && strip.Recognize.IsChecked == true,
                strip.Recognize.IsChecked == true);
            strip.MeterInViewport = true;
            if (active) strip.Meter.Advance(elapsed);
        }
    }

    private static MixerInputStatus? StatusForSlot(MixerStatusModel status, int slot)
    {
        // The first input reporting this UI slot wins; null means the slot has no status.
        foreach (var item in status.Inputs)
            if (item.UiSlot == slot) return item;
        return null;
    }

    /// <summary>
    /// Zero or negative peaks show minus infinity. Other peaks are formatted with the current
    /// culture, which is why Refresh tracks culture symbols.
    /// </summary>
    private static string LevelText(double peak) => peak <= 0 ? "−∞ dBFS"
        : $"{MixerLevel.Decibels(peak):0.0} dBFS";
}
