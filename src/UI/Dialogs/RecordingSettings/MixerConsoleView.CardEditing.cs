/*
 * Builds and maintains the input cards of the mixer panel: each card's device, channel, language,
 * meter height and detail popups, plus checks that stop two enabled cards from sharing an
 * overlapping channel on one device. Audio edits go through EditAudioSettings, which snapshots a
 * card, refreshes the device lists, shows the settings panel with ValidateAudioSelection as its
 * check, and restores the snapshot unless the panel reports success. The cards share the strips
 * list, the microphones and renders lists filled by RefreshEndpointLists, and the editingAudio and
 * synchronizingRecognition flags that bracket bulk changes. Nearly every completed or rolled-back
 * change ends with a call to CommitSettings.
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using ZalreLia.Audio.Mixer;
using ZalreLia.UI.Shared.Controls;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

sealed partial class MixerConsoleView : Grid
{
    /// <summary>
    /// Opens the audio settings panel for one card. When adding, the card is switched on first and
    /// given a channel with chooseUnused set. If the panel does not return true, or throws, the
    /// finally block puts every snapshotted field back. CommitSettings runs in both cases.
    /// </summary>
    private void EditAudioSettings(Strip strip, bool adding = false)
    {
        // Existing cards can only be edited while enabled, and nothing happens without a
        // showAudioSettings delegate.
        if ((!adding && strip.Use.IsChecked != true) || showAudioSettings is null) return;
        int kind = strip.Kind.SelectedIndex;
        // Snapshot taken before RefreshEndpointLists can rebind the combo boxes, so a rollback
        // restores what the user saw.
        int channel = (strip.Channel.SelectedItem as ChannelChoice)?.Index ?? 0;
        string? endpointId = (strip.Endpoint.SelectedItem as MixerEndpoint)?.Id;
        string delay = strip.Delay.Text;
        string sensitivity = strip.Sensitivity.Text;
        string displayName = strip.Name.Text;
        string? previousParticipant = strip.SelectedParticipant;
        bool previousAec = strip.Aec.IsChecked == true;
        bool previousUse = strip.Use.IsChecked == true;
        bool applied = false;
        // Set before the try so the finally block always clears it.
        editingAudio = true;
        try
        {
            RefreshEndpointLists();
            if (adding)
            {
                strip.Use.IsChecked = true;
                // Channel default matches RefreshEndpointLists: the current choice if any,
                // otherwise -1 for Kind index 1 and 0 for the other kinds.
                SetChannels(strip, (strip.Channel.SelectedItem as ChannelChoice)?.Index ?? (strip.Kind.SelectedIndex == 1 ? -1 : 0), true);
            }
            // The validator is passed in as a callback rather than called here. applied stays
            // false unless the delegate returns true.
            applied = showAudioSettings(strip.AudioSettingsPanel, () => ValidateAudioSelection(strip));
        }
        finally
        {
            if (!applied)
            {
                strip.SelectedParticipant = previousParticipant;
                strip.Use.IsChecked = previousUse;
                // Kind is restored before SetEndpoints because SetEndpoints chooses its device
                // list from Kind.
                strip.Kind.SelectedIndex = kind;
                // An empty string instead of null skips the select-first fallback in SetEndpoints,
                // so a card that had no device does not gain one.
                SetEndpoints(strip, endpointId ?? string.Empty, channel);
                strip.Aec.IsChecked = previousAec;
                strip.Delay.Text = delay;
                strip.Sensitivity.Text = sensitivity;
                strip.Name.Text = displayName;
                // OriginalName is reset too, so a later cancelled name edit reverts to the
                // restored name.
                strip.OriginalName = displayName;
                strip.EditingName = false;
            }
            editingAudio = false;
            CommitSettings();
        }
    }

    /// <summary>
    /// Channel checks apply only to enabled cards. A missing channel is an error only when the
    /// device has channels to offer. A chosen channel fails when ChannelUsers finds another card on
    /// it, and the message names those cards.
    /// </summary>
    private void ValidateAudioSelection(Strip strip)
    {
        if (strip.Use.IsChecked == true)
        {
            ChannelChoice? channel = strip.Channel.SelectedItem as ChannelChoice;
            if (channel is null &&
                (strip.Endpoint.SelectedItem as MixerEndpoint)?.Channels > 0)
                throw new ArgumentException("このデバイスに空いているチャンネルがありません。別のデバイスを選んでください。");
            if (channel is not null)
            {
                string users = ChannelUsers(strip, channel.Index);
                if (!string.IsNullOrEmpty(users))
                    throw new ArgumentException("この組み合わせは" + users + "で使用中です。別のチャンネルを選んでください。");
            }
        }
        // Passes true only while recognizing and at least one enabled card also has Recognize
        // checked.
        GetConfiguration(recognizing && strips.Any(value => value.Use.IsChecked == true && value.Recognize.IsChecked == true));
    }

    /// <summary>
    /// Re-reads the device lists and rebinds every card and the reference combo. Each card keeps
    /// its current id and channel.
    /// </summary>
    private void RefreshEndpointLists()
    {
        if (refreshEndpoints is null) return;
        (IReadOnlyList<MixerEndpoint> Microphones, IReadOnlyList<MixerEndpoint> Renders) devices;
        // If enumeration throws COMException or InvalidOperationException, the previous lists and
        // bindings stay untouched.
        try { devices = refreshEndpoints(); }
        catch (COMException) { return; }
        catch (InvalidOperationException) { return; }
        // Null lists become empty so SetEndpoints and WithMissing always get a list.
        microphones = devices.Microphones ?? [];
        renders = devices.Renders ?? [];
        foreach (Strip card in strips)
        {
            string id = (card.Endpoint.SelectedItem as MixerEndpoint)?.Id ?? string.Empty;
            int channel = (card.Channel.SelectedItem as ChannelChoice)?.Index ?? (card.Kind.SelectedIndex == 1 ? -1 : 0);
            SetEndpoints(card, id, channel);
        }
        string? referenceId = (reference.SelectedItem as MixerEndpoint)?.Id;
        // WithMissing is given the current id, and the item is reselected by Id rather than by
        // reference, because the rebuilt list holds new objects.
        reference.ItemsSource = WithMissing(renders, referenceId);
        reference.SelectedItem = ((IEnumerable<MixerEndpoint>)reference.ItemsSource)
            .FirstOrDefault(endpoint => endpoint.Id == referenceId);
    }

    /// <summary>
    /// Finishes in-progress edits on every card. Name edits are kept, not cancelled. CommitSettings
    /// runs once for each card with a pending size edit.
    /// </summary>
    internal void CommitPendingEdits()
    {
        foreach (Strip card in strips)
        {
            if (card.EditingName) EndSpeakerEdit(card, false);
            if (card.EditingSize)
            {
                card.EditingSize = false;
                CommitSettings();
            }
        }
    }

    /// <summary>
    /// Builds the button that shows a card's recognition or translation language. It is enabled
    /// only for Kind index 0 (microphone). Its label refreshes whenever Kind or the language
    /// selection changes.
    /// </summary>
    private Button LanguageButton(Strip strip, bool translation)
    {
        var selection = translation ? strip.TargetLanguage : strip.SourceLanguage;
        var button = new Button
        {
            MinHeight = 44,
            Padding = new Thickness(5),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        MixerConsoleStyle.Button(button);
        // Set again after MixerConsoleStyle.Button so that 44 is the final value.
        button.MinHeight = 44;
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = translation ? "翻訳言語" : "認識言語",
            FontSize = 10,
            Foreground = Quiet,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        });
        var name = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 110,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        content.Children.Add(name);
        button.Content = content;
        void refresh()
        {
            bool microphone = strip.Kind.SelectedIndex == 0;
            button.IsEnabled = microphone;
            if (microphone)
            {
                // With nothing selected, a throwaway LanguageCombo is built only to read its
                // default (first) choice for the label.
                MixerLanguageChoice choice = selection.SelectedItem as MixerLanguageChoice ?? LanguageCombo(translation, null).SelectedItem as MixerLanguageChoice;
                name.Text = choice?.Name ?? "言語を選択";
                button.ToolTip = choice?.Name ?? "言語を選択";
            }
            else
            {
                name.Text = "マイク入力用です";
                button.ToolTip = "スピーカーと再生ストリームには認識言語・翻訳言語の設定はありません";
            }
        }
        strip.Kind.SelectionChanged += (_, _) => refresh();
        selection.SelectionChanged += (_, _) => refresh();
        refresh();
        AutomationProperties.SetName(button, $"入力{strip.Slot + 1}の{(translation ? "翻訳言語" : "認識言語")}");
        button.Click += (_, _) =>
        {
            // Clicks do nothing for non-microphone cards or while recognition runs.
            if (strip.Kind.SelectedIndex != 0 || recognizing) return;
            var previous = (MixerLanguageChoice)selection.SelectedItem;
            // A hidden 1x1 ComboBox shares the card's items and supplies the drop-down list. It is
            // added to this grid and opened at once.
            var opener = new ComboBox { ItemsSource = selection.ItemsSource, SelectedItem = selection.SelectedItem, Width = 1, Height = 1, Opacity = 0 };
            void selected(object? sender, SelectionChangedEventArgs args)
            {
                var chosen = (MixerLanguageChoice)opener.SelectedItem;
                // Choosing the same language commits without asking. A different language needs OK
                // in the message box before the card's selection changes.
                if (chosen.Value == previous.Value ||
                    System.Windows.MessageBox.Show("言語を変更すると認識モデルの準備に数秒から数十秒ほどかかります。よろしいですか？", App.AppTitle, MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                {
                    selection.SelectedItem = chosen;
                    CommitSettings();
                }
                // The hidden opener is removed after any selection, whether it was confirmed or
                // cancelled.
                Children.Remove(opener);
            }
            opener.SelectionChanged += selected;
            bool focused = false;
            void opened(object? sender, EventArgs args)
            {
                // Runs only once per opener, and only when an item is selected.
                if (focused || opener.SelectedItem is not MixerLanguageChoice choice)
                    return;
                focused = true;
                // Deferred to Loaded priority so item containers exist before focus moves to the
                // selected item. The null check covers a container that was not generated.
                Dispatcher.BeginInvoke(() =>
                {
                    var item = (ComboBoxItem)opener.ItemContainerGenerator.ContainerFromItem(choice);
                    _ = opener.Focus() && item?.Focus() == true;
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            opener.DropDownOpened += opened;
            // Closing without a selection change also removes the hidden opener.
            opener.DropDownClosed += (_, _) => Dispatcher.BeginInvoke(() => Children.Remove(opener), System.Windows.Threading.DispatcherPriority.Loaded);
            Children.Add(opener);
            opener.IsDropDownOpen = true;
        };
        return button;
    }

    /// <summary>
    /// Unchecks Recognize on every card except remote ones (Kind index 2). The flag is cleared in
    /// finally even if a handler throws.
    /// </summary>
    internal void ClearRecognition()
    {
        synchronizingRecognition = true;
        try
        {
            foreach (Strip strip in strips.Where(strip => strip.Kind.SelectedIndex != 2))
                strip.Recognize.IsChecked = false;
        }
        finally { synchronizingRecognition = false; }
    }

    /// <summary>
    /// All cards share one height through FitAudioHeight, so the first card stands for all. 190 is
    /// used when there are no cards.
    /// </summary>
    internal double AudioHeight => strips.FirstOrDefault()?.AudioPanel.Height ?? 190;

    internal void CompactLayout(bool compact) => FitAudioHeight(compact ? 100 : 190);

    /// <summary>
    /// Gives the meter area whatever height is left. Example: available 600, header 80, cards 400
    /// with meters at 190 → fixed 290 → request 308 → clamped to 240. Skipped until the cards have
    /// been measured.
    /// </summary>
    internal void FitContentHeight(double available)
    {
        if (cards.DesiredSize.Height <= 0) return;
        double fixedHeight = headerPanel.DesiredSize.Height + cards.DesiredSize.Height - AudioHeight;
        if (cardScroll.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
            fixedHeight += SystemParameters.HorizontalScrollBarHeight;
        FitAudioHeight(available - fixedHeight - 2);
    }

    /// <summary>
    /// Rounds and clamps to 80–240 and skips changes under 1 px. Label Tag values must be boxed
    /// ints. Scale labels sit by dB over a 60 dB span: at height 190, tag -30 gets top margin
    /// 176·30/60 = 88.
    /// </summary>
    internal void FitAudioHeight(double requested)
    {
        double height = Math.Round(Math.Clamp(requested, 80, 240));
        if (Math.Abs(height - AudioHeight) < 1) return;
        foreach (Strip strip in strips)
        {
            strip.AudioPanel.Height = height;
            foreach (TextBlock label in strip.Scale.Children)
                label.Margin = new Thickness(0, (height - 14) * -(int)label.Tag / 60, 0, 0);
            foreach (TextBlock label in strip.GainScale.Children)
            {
                int dB = (int)label.Tag;
                // Gain labels run from +12 at the top to -30 at the bottom over 42 dB. At height
                // 100, 0 dB sits at 82·12/42 ≈ 23.4.
                label.Margin = new Thickness(0, (height - 18) * (12 - dB) / 42, 0, 0);
                // Below 120 px only the -30, -12, 0 and +12 labels stay visible.
                label.Visibility = height >= 120 || dB is -30 or -12 or 0 or 12 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// slot indexes strips directly, so it must be in range.
    /// </summary>
    internal void CommitSpeakerName(int slot, bool cancel = false) => EndSpeakerEdit(strips[slot], cancel);

    /// <summary>
    /// Does nothing unless a name edit is active. Cancel restores OriginalName, otherwise the text
    /// is trimmed. Either way the result becomes the new OriginalName.
    /// </summary>
    private void EndSpeakerEdit(Strip strip, bool cancel)
    {
        if (!strip.EditingName) return;
        strip.Name.Text = cancel ? strip.OriginalName : strip.Name.Text.Trim();
        strip.OriginalName = strip.Name.Text;
        strip.EditingName = false;
        CommitSettings();
    }

    /// <summary>
    /// Builds a settings button with a popup. The tooltip is picked by whether the title contains a
    /// particular marker text.
    /// </summary>
    private Button DetailsButton(string title, FrameworkElement content)
    {
        var button = new Button { Padding = new Thickness(12, 7, 12, 7), FontSize = 13, Margin = new Thickness(0, 4, 0, 0), ToolTip = title.Contains("表示設定") ? "この入力の字幕の文字色・サイズ・書体を設定します。" : "他の参加者の字幕表示を設定します。" };
        MixerConsoleStyle.Button(button);
        var label = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        label.Children.Add(new PackIcon
        {
            Kind = MaterialDesignThemes.Wpf.PackIconKind.SettingsOutline,
            Width = 17, Height = 17, Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        label.Children.Add(new TextBlock
        {
            Text = title.Replace("⚙  ", ""),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        button.Content = label;
        var panel = new Border
        {
            Background = MixerConsoleStyle.Surface,
            BorderBrush = MixerConsoleStyle.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Width = 330,
            Child = new ScrollViewer { Content = content, MaxHeight = 390, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        MixerConsoleStyle.Apply(panel);
        var popup = new Popup { PlacementTarget = button, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, Child = panel };
        // Each popup is registered in popups so opening one closes the others. StaysOpen false
        // also closes it on an outside click.
        popups.Add(popup);
        Children.Add(popup);
        button.Click += (_, _) =>
        {
            foreach (Popup other in popups)
                if (other != popup) other.IsOpen = false;
            // Checked at click time, so this applies once this button has been stored as
            // HeaderSettingsButton. It then calls openWindowSettings instead of opening the popup.
            if (button == HeaderSettingsButton && openWindowSettings is not null)
            {
                openWindowSettings();
                return;
            }
            popup.IsOpen = true;
        };
        panel.PreviewKeyDown += (_, e) =>
        {
            // Escape closes the popup and returns focus to its button.
            if (e.Key != Key.Escape) return;
            popup.IsOpen = false;
            button.Focus();
            e.Handled = true;
        };
        return button;
    }

    /// <summary>
    /// Recognize is enabled only on enabled cards. Remote cards get it regardless of availability.
    /// </summary>
    internal void RecognitionAvailable(bool available)
    {
        foreach (Strip card in strips)
            card.Recognize.IsEnabled = card.Use.IsChecked == true && (card.Kind.SelectedIndex == 2 || available);
    }

    /// <summary>
    /// values that are not IEnumerable leave ItemsSource null.
    /// </summary>
    private static ComboBox CompactCombo(object values) => new AppComboBox
    {
        ItemsSource = values as IEnumerable,
        Background = MixerConsoleStyle.Surface, Foreground = Ink, BorderBrush = MixerConsoleStyle.Border,
        Height = 34, MinHeight = 34, FontSize = 13,
        Padding = new Thickness(8, 0, 28, 0), Margin = new Thickness(0, 1, 0, 1),
    };

    /// <summary>
    /// Selects the choice whose Value equals value. If none matches, including when value is null,
    /// the first choice is used. The tooltip binds to the box's own selected name.
    /// </summary>
    private static ComboBox LanguageCombo(bool translation, int? value)
    {
        MixerLanguageChoice[] choices = MixerLanguageCatalog.Choices(translation);
        ComboBox box = CompactCombo(choices);
        box.Padding = new Thickness(8, 0, 8, 0);
        box.SelectedItem = choices.FirstOrDefault(x => x.Value == value) ?? choices[0];
        box.ItemTemplate = EndpointTextTemplate(140);
        box.SetBinding(FrameworkElement.ToolTipProperty, new Binding("SelectedItem.Name") { Source = box });
        return box;
    }

    private static void Row(Panel root, string label, FrameworkElement control)
    {
        var row = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        row.Children.Add(new TextBlock
        {
            Text = label, FontSize = 12, Foreground = Ink,
            Margin = new Thickness(0, 0, 0, 5),
        });
        row.Children.Add(control);
        root.Children.Add(row);
    }

    /// <summary>
    /// Binds the whole item as text and trims it with an ellipsis at the given width.
    /// </summary>
    private static DataTemplate EndpointTextTemplate(double width)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding());
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetValue(MaxWidthProperty, width);
        return new DataTemplate { VisualTree = text };
    }

    /// <summary>
    /// Enabled cards get a 240 px minimum and star width. Only the first disabled card is shown, as
    /// a 128 px placeholder with AddInput. Other disabled cards collapse to 0. Example: two enabled
    /// cards plus the placeholder give 608.
    /// </summary>
    private void UpdateCardWidths()
    {
        double columns = 0;
        Strip? placeholderStrip = strips.FirstOrDefault(strip => strip.Use.IsChecked != true);
        foreach (Strip strip in strips)
        {
            bool used = strip.Use.IsChecked == true;
            bool placeholder = placeholderStrip is not null && placeholderStrip == strip;
            bool visible = used || placeholder;
            double width = visible ? used ? 240 : 128 : 0;
            columns += width;
            if (strip.Card is not null) strip.Card.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            strip.AddInput.Visibility = !used && placeholder ? Visibility.Visible : Visibility.Collapsed;
            if (strip.Column is not null)
            {
                strip.Column.MinWidth = width;
                strip.Column.Width = used ? new GridLength(1, GridUnitType.Star) : new GridLength(width);
            }
        }
        cards.MinWidth = columns;
        // Fills the viewport when it is wider, less 4 px.
        cards.Width = Math.Max(columns, (cardScroll?.ViewportWidth ?? columns) - 4);
    }

    /// <summary>
    /// Binds a card's device list by Kind: index 2 maps participants to single-channel endpoints
    /// keyed by UserCode, index 1 uses renders, and other kinds use microphones. A null id selects
    /// the first entry.
    /// </summary>
    private void SetEndpoints(Strip s, string? id, int channel, bool chooseUnused = false)
    {
        bool selectedRemote = s.Kind.SelectedIndex == 2;
        IReadOnlyList<MixerEndpoint> list = selectedRemote
            ? participants().Select(value => new MixerEndpoint { Id = value.UserCode, Name = value.Name, Channels = 1 }).ToArray()
            : s.Kind.SelectedIndex == 1 ? renders : microphones;
        s.Endpoint.ItemsSource = WithMissing(list, id);
        s.Endpoint.SelectedItem = ((IEnumerable<MixerEndpoint>)s.Endpoint.ItemsSource).FirstOrDefault(x => x.Id == id);
        if (id is null) s.Endpoint.SelectedIndex = list.Count > 0 ? 0 : -1;
        SetChannels(s, channel, chooseUnused);
        // A remote id no longer among the participants is appended under the card's name, so it
        // stays selected.
        if (selectedRemote && !string.IsNullOrEmpty(id) && !list.Any(value => value.Id == id))
            s.Endpoint.ItemsSource = list.Concat(new[] { new MixerEndpoint { Id = id, Name = s.Name.Text, Channels = 1 } }).ToArray();
        if (selectedRemote && !string.IsNullOrEmpty(id))
            s.Endpoint.SelectedItem = ((IEnumerable<MixerEndpoint>)s.Endpoint.ItemsSource).FirstOrDefault(value => value.Id == id);
        // Only microphone cards keep AEC. Other kinds are forced off.
        if (s.Kind.SelectedIndex != 0) s.Aec.IsChecked = false;
        s.AecNote.Text = s.Kind.SelectedIndex == 1 ? "内部音はAEC対象外" : "";
        s.Aec.ToolTip = s.Kind.SelectedIndex == 1
            ? "内部音はAEC対象外です。"
            : "参照スピーカー音を低減します。他人の声の分離や本人だけの抽出は保証しません。";
        RefreshEditable(s);
    }

    /// <summary>
    /// Lists the other enabled cards of the same Kind on the same device whose channel overlaps. A
    /// negative channel on either side overlaps everything: -1 against channel 1 conflicts, 1
    /// against 2 does not. Returns empty when this card has no device id.
    /// </summary>
    private string ChannelUsers(Strip strip, int channel)
    {
        string? id = (strip.Endpoint.SelectedItem as MixerEndpoint)?.Id;
        if (string.IsNullOrWhiteSpace(id)) return string.Empty;
        return string.Join("・", strips
            .Where(other => other != strip && other.Use.IsChecked == true &&
                other.Kind.SelectedIndex == strip.Kind.SelectedIndex &&
                (other.Endpoint.SelectedItem as MixerEndpoint)?.Id == id &&
                other.Channel.SelectedItem is ChannelChoice usedChannel &&
                (channel < 0 || usedChannel.Index < 0 || channel == usedChannel.Index))
            .Select(other => $"入力 {other.Slot + 1:00}"));
    }

    /// <summary>
    /// Reapplies the channel list, picking an unused channel only when none was selected. It then
    /// derives an item style from the current ComboBoxItem style and binds IsEnabled to each
    /// choice's CanSelect.
    /// </summary>
    internal void RefreshChannelChoices(int slot)
    {
        Strip strip = strips[slot];
        ChannelChoice? previous = strip.Channel.SelectedItem as ChannelChoice;
        int channel = previous?.Index ?? (strip.Kind.SelectedIndex == 1 ? -1 : 0);
        SetChannels(strip, channel, previous is null);
        var style = new Style(typeof(ComboBoxItem), strip.Channel.TryFindResource(typeof(ComboBoxItem)) as Style);
        style.Setters.Add(new Setter(UIElement.IsEnabledProperty, new Binding("CanSelect")));
        strip.Channel.ItemContainerStyle = style;
    }
}
