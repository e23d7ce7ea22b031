/*
 * Handles each mixer strip's interactions: icon choice through injected callbacks, name and
 * font-size editing keys, device and channel labels, gain forwarding and language choice, plus the
 * layout of the echo and duplicate groups. Most actions first check the strip's Use box and return
 * early when it is unchecked, and most changes end in CommitSettings so settings are saved after
 * every edit. Kind index 2 marks a strip whose labels speak of meeting participants: it has no
 * channel, its recognition language is set by the sender, and its gain is not forwarded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ZalreLia.Audio.Mixer;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

internal sealed partial class MixerConsoleView : Grid
{
    private void ToggleReferenceMenu(ContextMenu referenceMenu)
    {
        // A second click on the button closes an open menu instead of reopening it.
        if (referenceMenu.IsOpen)
        {
            referenceMenu.IsOpen = false;
            return;
        }
        // The speaker list is rebuilt on every open so it reflects the current devices, and the
        // menu opens only while the reference speaker button is loaded.
        PopulateReferenceSpeakers(referenceMenu);
        if (ReferenceSpeakerButton.IsLoaded) referenceMenu.IsOpen = true;
    }

    /// <summary>狭い幅ではエコー設定と重複設定のグループを縦に積む。</summary>
    private static void ApplyGroupLayout(double width, ref bool? stackedGroups, Border echoGroup, Border duplicateGroup)
    {
        bool stacked = width < 660;
        // stackedGroups starts null, so the first call always applies a layout; later calls return
        // early unless the 660 threshold is crossed, e.g. resizing from 700 to 680 changes
        // nothing, while 640 moves the duplicate group to row 1 spanning both columns.
        if (stackedGroups == stacked) return;
        stackedGroups = stacked;
        SetColumnSpan(echoGroup, stacked ? 2 : 1);
        SetColumn(duplicateGroup, stacked ? 0 : 1);
        SetRow(duplicateGroup, stacked ? 1 : 0);
        SetColumnSpan(duplicateGroup, stacked ? 2 : 1);
        echoGroup.Margin = stacked ? new Thickness(0, 0, 0, 8) : new Thickness(0, 0, 4, 0);
        duplicateGroup.Margin = stacked ? new Thickness(0) : new Thickness(4, 0, 0, 0);
    }

    private void CloseReferencePopups(ContextMenu referenceMenu)
    {
        // Every popup in popups closes together with the reference menu, so none is left open.
        foreach (Popup popup in popups) popup.IsOpen = false;
        referenceMenu.IsOpen = false;
    }

    private void FitCardsToViewport(ScrollViewer scroll, ScrollChangedEventArgs args)
    {
        // ScrollChanged bubbles from nested scroll viewers, so only this viewer's own event and
        // only width changes count; a 500 px viewport gives cards 496 px, never less than
        // MinWidth.
        if (args.OriginalSource == scroll && args.ViewportWidthChange != 0)
            cards.Width = Math.Max(cards.MinWidth, scroll.ViewportWidth - 4);
    }

    private void ChooseBuiltInIcon(Strip strip)
    {
        if (!strip.Use.IsChecked.GetValueOrDefault() || chooseBuiltInIcon == null) return;
        // The callback receives the current icon data and returns its replacement; the icon is
        // redrawn before the settings are committed.
        strip.IconData = chooseBuiltInIcon(strip.IconData);
        UpdateIcon(strip);
        CommitSettings();
    }

    private void ChooseSpeakerIcon(Strip strip)
    {
        if (!strip.Use.IsChecked.GetValueOrDefault() || chooseSpeakerIcon == null) return;
        strip.IconData = chooseSpeakerIcon(strip.IconData);
        UpdateIcon(strip);
        CommitSettings();
    }

    private void ClearStripIcon(Strip strip)
    {
        if (!strip.Use.IsChecked.GetValueOrDefault()) return;
        strip.IconData = null;
        UpdateIcon(strip);
        CommitSettings();
    }

    /// <summary>
    /// Raises Click on the target as if it had been clicked, so its Click handlers run.
    /// </summary>
    private static void ForwardClick(UIElement target) => target.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    private static void OpenIconMenu(Strip strip, ContextMenu iconMenu)
    {
        if (strip.AvatarButton.IsLoaded) iconMenu.IsOpen = true;
    }

    private void NameKeyDown(Strip strip, KeyEventArgs e)
    {
        // Enter and Escape both finish the name edit and differ only in the flag passed; marking
        // them handled keeps the key from reaching other handlers.
        if (e.Key == Key.Enter)
        {
            EndSpeakerEdit(strip, false);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            EndSpeakerEdit(strip, true);
            e.Handled = true;
        }
    }

    private static void UpdateDeviceText(Strip strip)
    {
        // Participant strips show a fixed label; other strips show the chosen channel or a
        // placeholder when none is selected.
        string channel = strip.Kind.SelectedIndex != 2 ? (strip.Channel.SelectedItem as ChannelChoice)?.ToString() ?? "チャンネルを選択" : "会議の参加ユーザー";
        strip.DeviceChannelText.Text = channel;
        strip.DeviceChannelText.ToolTip = channel;
        strip.DeviceButton.ToolTip = strip.Kind.SelectedIndex == 2
            ? "表示する会議参加ユーザーを選びます。マイクの認識接続は開始しません。"
            : ((strip.Endpoint.SelectedItem as MixerEndpoint)?.Name ?? "デバイスを選択") + " / " + channel + "。クリックして入力設定を開きます。変更時は必要に応じて自動で再接続します。";
    }

    private void OpenAudioSettings(Strip strip)
    {
        // With no audio settings callback, the only response is to enable the strip.
        if (showAudioSettings != null)
        {
            EditAudioSettings(strip, true);
            return;
        }
        strip.Use.IsChecked = true;
    }

    private void GainChanged(Strip strip, int slot)
    {
        UpdateGain(strip);
        // The first argument counts enabled strips before this slot, e.g. with slots 0 and 2
        // enabled and 1 disabled, a change in slot 2 sends 1. Nothing is sent while recognition is
        // synchronizing; the last argument is true when Recognize is unchecked. Settings are
        // committed either way.
        if (!synchronizingRecognition && strip.Use.IsChecked.GetValueOrDefault() && strip.Kind.SelectedIndex != 2)
            audioChanged?.Invoke(strips.Take(slot).Count(x => x.Use.IsChecked.GetValueOrDefault()), strip.Gain.Value, !strip.Recognize.IsChecked.GetValueOrDefault());
        CommitSettings();
    }

    private void EndpointChanged(Strip strip)
    {
        // Channels reset to the first choice whenever the endpoint changes.
        SetChannels(strip, 0, true);
        // The name is overwritten only when a different participant is chosen, so reselecting the
        // same one keeps a name the user edited; the new name also becomes the original, and any
        // edit in progress ends.
        if (strip.Kind.SelectedIndex == 2 && strip.Endpoint.SelectedItem is MixerEndpoint endpoint && strip.SelectedParticipant != endpoint.Id)
        {
            strip.SelectedParticipant = endpoint.Id;
            strip.Name.Text = endpoint.Name;
            strip.OriginalName = strip.Name.Text;
            strip.EditingName = false;
        }
        RefreshEditable(strip);
        UpdateGain(strip);
    }

    private void KindChanged(Strip strip)
    {
        // Kind index 1 passes -1 to SetEndpoints where the other kinds pass 0.
        SetEndpoints(strip, null, strip.Kind.SelectedIndex == 1 ? -1 : 0, true);
    }

    private void SessionsChanged(Strip strip)
    {
        RefreshChannelChoices(strip.Slot);
    }

    private void EndSizeEdit(Strip strip)
    {
        strip.EditingSize = false;
        CommitSettings();
    }

    private void SizeKeyDown(Strip strip, KeyEventArgs e)
    {
        // Back and Delete mark the size as being edited but are left unhandled, so the text box
        // still deletes.
        if (e.Key is Key.Back or Key.Delete)
        {
            strip.EditingSize = true;
            return;
        }
        if (e.Key == Key.Enter)
        {
            EndSizeEdit(strip);
            e.Handled = true;
        }
    }

    private void UpdateLanguageText(Strip strip, bool translation, TextBlock name, Button button, ComboBox selection)
    {
        // Only the recognition language is fixed for participant strips; their translation
        // language still follows the selection.
        if (!translation && strip.Kind.SelectedIndex == 2)
        {
            name.Text = "送信側で設定";
            button.ToolTip = "このユーザーの認識言語は送信側で設定します。";
            return;
        }
        MixerLanguageChoice? selected = selection.SelectedItem as MixerLanguageChoice;
        // A choice whose Value is null means the common setting, so the common language decides
        // the shown name, e.g. a null choice with common language 3 shows the catalog name for 3.
        // If no catalog entry matches, the selected choice's own name is used, then the fixed
        // common label.
        int? effective = selected?.Value ?? commonLanguage?.Invoke(translation);
        name.Text = MixerLanguageCatalog.Choices(translation).FirstOrDefault(choice => choice.Value == effective)?.Name ?? selected?.Name ?? "共通設定";
        // The common prefix appears only when the selection has no value of its own.
        button.ToolTip = (translation ? "翻訳言語: " : "認識言語: ") + (selected?.Value == null ? "共通設定 / " : "") + name.Text + "。クリックして言語を選びます。認識言語を変えると自動で再接続します。";
    }

    private void ChooseLanguage(Strip strip, bool translation, ComboBox selection)
    {
        if (!strip.Use.IsChecked.GetValueOrDefault() || chooseLanguage == null || !translation && strip.Kind.SelectedIndex == 2) return;
        MixerLanguageSelection result = chooseLanguage(translation, (selection.SelectedItem as MixerLanguageChoice)?.Value);
        // Use is checked again because the strip may have been disabled while the dialog was open.
        if (!result.Accepted || !strip.Use.IsChecked.GetValueOrDefault()) return;
        // If no choice matches the returned value, the current selection is kept.
        selection.SelectedItem = ((MixerLanguageChoice[])selection.ItemsSource).FirstOrDefault(choice => choice.Value == result.Value) ?? selection.SelectedItem;
    }
}
