/*
 * Turns a row of per-input strips into one MixerConfiguration and lets callers drive the strips,
 * display mode and crosstalk mode from code. GetConfiguration is the single read path: it walks
 * the strips that are switched on, checks and parses each one, and sorts it into ordinary inputs
 * or participant inputs. Setters either write straight into a strip's controls or change shared
 * fields (displayMode, SelectedCrosstalkMode) and then call CommitSettings. The crosstalk setter
 * also raises crosstalkChanged before committing. When mixer mode is off, the earlier
 * configuration is cloned so its inputs survive untouched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using ZalreLia.Audio.Mixer;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

internal sealed partial class MixerConsoleView : Grid
{
    /// <summary>
    /// One entry in a strip's channel list; a negative Index means all channels mixed together, and
    /// an entry can be chosen only when it is available and not claimed by another input.
    /// </summary>
    internal sealed class ChannelChoice
    {
        public int Index { get; init; }
        public bool Available { get; init; } = true;
        public string UsedBy { get; init; } = string.Empty;
        public bool CanSelect => Available && string.IsNullOrEmpty(UsedBy);
        /// <summary>
        /// The shown number is Index + 1, so Index 0 unavailable reads "チャンネル 1（未接続・利用不可）".
        /// </summary>
        public override string ToString() =>
            (Index < 0 ? "全チャンネルをミックス" : $"チャンネル {Index + 1}") +
            (Available ? "" : "（未接続・利用不可）") +
            (string.IsNullOrEmpty(UsedBy) ? "" : "（" + UsedBy + "で使用中）");
    }
    private static readonly Brush Ink = MixerConsoleStyle.Foreground;
    private static readonly Brush Quiet = MixerConsoleStyle.Muted;
    private static readonly Brush ErrorBrush = Brush("#B42318");
    /// <summary>
    /// The first entry has a null Value, which leaves the text colour to the shared caption
    /// setting.
    /// </summary>
    private static readonly ColorChoice[] Colors =
    [
        new(null, "共通色"), new("#FFFFFF", "白"), new("#111111", "黒"), new("#FFD54F", "黄"),
        new("#81D4FA", "水色"), new("#A5D6A7", "緑"), new("#FFAB91", "橙"), new("#CE93D8", "紫"), new("#EF9A9A", "赤")
    ];

    /// <summary>
    /// With requireConnectedDevices set, hardware and values are checked strictly before recording
    /// starts; otherwise only editing-level validation runs, so half-finished settings can still be
    /// read back.
    /// </summary>
    public MixerConfiguration GetConfiguration(bool requireConnectedDevices = false)
    {
        // Mode off: the clone keeps the original inputs, and only the display and crosstalk
        // choices from the panel are applied on top.
        if (!ModeEnabled)
        {
            MixerConfiguration disabled = original.Clone();
            disabled.Enabled = false;
            disabled.DisplayMode = displayMode;
            disabled.ShowOtherParticipants = otherParticipants.IsChecked == true;
            disabled.CrosstalkMode = SelectedCrosstalkMode;
            // The suppression flag is never stored on its own; it is true only for
            // SpectralReduction.
            disabled.CrosstalkSuppressionEnabled =
                disabled.CrosstalkMode == MixerCrosstalkMode.SpectralReduction;
            return disabled;
        }

        // ミキサー表をCLR設定へ変換し、録音開始時の実機チェックもここで行う。
        MixerConfiguration value = new()
        {
            Enabled = ModeEnabled,
            AecEnabled = aec.IsChecked == true,
            CrosstalkMode = SelectedCrosstalkMode,
            CrosstalkSuppressionEnabled =
                SelectedCrosstalkMode == MixerCrosstalkMode.SpectralReduction,
            DisplayMode = displayMode,
            ShowOtherParticipants = otherParticipants.IsChecked == true,
            RenderEndpointId = (reference.SelectedItem as MixerEndpoint)?.Id ?? ""
        };
        // Strips whose Use box is unchecked or indeterminate are skipped entirely.
        foreach (Strip strip in strips.Where(x => x.Use.IsChecked == true))
        {
            MixerEndpoint device = strip.Endpoint.SelectedItem as MixerEndpoint;
            ChannelChoice selectedChannel = strip.Channel.SelectedItem as ChannelChoice;
            // Kind index 2 marks a participant input, which has no local device or channel to
            // check.
            bool participant = strip.Kind.SelectedIndex == 2;
            // The channel must also fit the device: with 2 channels, Index 2 (shown as channel 3)
            // is rejected, while the mix entry (-1) always passes.
            if (requireConnectedDevices && !participant &&
                (device is null || device.Channels <= 0 || selectedChannel is null ||
                 !selectedChannel.Available || selectedChannel.Index >= device.Channels))
            {
                throw new ArgumentException(
                    $"入力{strip.Slot + 1}のデバイスが未接続、または選択したチャンネルを利用できません。入力デバイスを選び直してください。");
            }
            int delay = 0;
            double sensitivity = 0;
            // Participants skip parsing and keep delay 0 and sensitivity 0; the current culture
            // decides the decimal separator.
            if (!participant && (!int.TryParse(strip.Delay.Text, out delay) ||
                !double.TryParse(strip.Sensitivity.Text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture, out sensitivity)))
            {
                throw new ArgumentException(
                    $"入力{strip.Slot + 1}の遅延補正と感度を数値で入力してください。");
            }
            // For participants the selected item's Id is used as the user code and EndpointId
            // stays empty, so one combo box serves both kinds.
            MixerInput input = new()
            {
                UiSlot = strip.Slot,
                Kind = (MixerInputKind)strip.Kind.SelectedIndex,
                ParticipantUserCode = participant ? device?.Id : null,
                EndpointId = participant ? string.Empty : device?.Id ?? string.Empty,
                ChannelIndex = selectedChannel?.Index ??
                    (strip.Kind.SelectedIndex == 1 ? -1 : 0),
                SpeakerName = strip.Name.Text.Trim(),
                SpeakerIconPngBase64 = strip.IconData,
                GainDecibels = participant ? 0 : strip.Gain.Value,
                Muted = strip.Recognize.IsChecked != true,
                AecEnabled = strip.Kind.SelectedIndex == 0 && strip.Aec.IsChecked == true,
                ReferenceDelayMilliseconds = delay,
                CrosstalkSensitivityDecibels = sensitivity,
                RecognitionLanguage = participant ? null :
                    (strip.SourceLanguage.SelectedItem as MixerLanguageChoice)?.Value,
                TranslationLanguage = (strip.TargetLanguage.SelectedItem as
                    MixerLanguageChoice)?.Value,
                TextColor = (strip.Color.SelectedItem as ColorChoice)?.Value,
                TextSize = TextSize(strip.Size.Text),
                // 共通フォントの選択は、認識ウィンドウ側の共通設定へ従う意味としてnullで表す。
                TextFont = strip.Font.SelectedItem?.ToString() is "共通設定"
                    ? null : strip.Font.SelectedItem?.ToString()
            };
            // Participant inputs go to a separate list, so the Inputs.Count check below counts
            // only local devices.
            if (participant) value.ParticipantInputs.Add(input);
            else value.Inputs.Add(input);
        }
        if (value.Enabled)
        {
            if (requireConnectedDevices)
            {
                if (value.Inputs.Count == 0)
                    throw new ArgumentException("認識を開始する入力を1つ以上追加してください。");
                // A reference speaker is needed only when at least one input uses AEC, and it must
                // report at least one channel.
                if (value.Inputs.Any(value.UsesAec) &&
                    (reference.SelectedItem is not MixerEndpoint render || render.Channels <= 0))
                    throw new ArgumentException(
                        "AECの参照スピーカーが未接続です。詳細設定で選び直してください。");
                value.Validate();
            }
            else value.ValidateForEditing();
        }
        return value;
    }
    /// <summary>
    /// "共通設定" maps to null, which means the shared caption size applies; any text that does not
    /// parse throws.
    /// </summary>
    private static double? TextSize(string value)
    {
        if (value == "共通設定") return null;
        return double.TryParse(value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.CurrentCulture, out double size)
            ? size : throw new ArgumentException("文字サイズを8～96で指定してください。");
    }
    internal void SetUsed(int slot, bool used) => strips[slot].Use.IsChecked = used;
    /// <summary>
    /// Routes through SetChannels, so the choice goes through the same channel-list handling as
    /// user edits.
    /// </summary>
    internal void SetChannel(int slot, int channel) => SetChannels(strips[slot], channel, false);
    internal bool Expanded(int slot) => strips[slot].Detail.Visibility == Visibility.Visible;
    internal double MinimumCardsWidth => cards.MinWidth;
    internal void SetLanguages(int slot, int? source, int? target)
    {
        // First throws InvalidOperationException when no language choice has the requested value,
        // including null.
        foreach ((ComboBox box, int? value) in new[] {
            (strips[slot].SourceLanguage, source), (strips[slot].TargetLanguage, target) })
            box.SelectedItem = box.ItemsSource.Cast<MixerLanguageChoice>()
                .First(x => x.Value == value);
    }

    public void SetGain(int slot, double gain) => strips[slot].Gain.Value = gain;
    public void SetMuted(int slot, bool muted) => strips[slot].Recognize.IsChecked = !muted;
    internal void SetOtherParticipants(bool value) => otherParticipants.IsChecked = value;
    /// <summary>
    /// The early return skips CommitSettings when nothing changed; the other-participants option is
    /// enabled only in speaker-columns mode.
    /// </summary>
    internal void SetDisplayMode(MixerDisplayMode mode)
    {
        if (displayMode == mode) return;
        displayMode = mode;
        integratedDisplay.IsChecked = mode == MixerDisplayMode.Integrated;
        columnsDisplay.IsChecked = mode == MixerDisplayMode.SpeakerColumns;
        otherParticipants.IsEnabled = mode == MixerDisplayMode.SpeakerColumns;
        CommitSettings();
    }
    /// <summary>
    /// Replaces the header's display controls with a single button labelled with a cog icon and the
    /// given text; open is stored in openWindowSettings. If the header is not a Panel, nothing
    /// changes.
    /// </summary>
    internal void UseDisplaySettingsAction(
        Action open, string text, string tooltip)
    {
        if (HeaderDisplayControls is not Panel controls) return;
        controls.Children.Clear();
        // A WPF element can have only one logical parent, so the other-participants box is
        // detached before it is hidden.
        if (otherParticipants.Parent is Panel oldParent)
            oldParent.Children.Remove(otherParticipants);
        otherParticipants.Visibility = Visibility.Collapsed;
        openWindowSettings = open;
        Button button = HeaderSettingsButton;
        button.Name = "MultiWindowDisplaySettings";
        button.ToolTip = tooltip;
        MixerConsoleStyle.Button(button);
        StackPanel content = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        content.Children.Add(new PackIcon
        {
            Kind = PackIconKind.CogsOutline,
            Width = 17,
            Height = 17,
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        });
        button.Content = content;
        // The accessible name is set from the plain text because the content is a panel rather
        // than a string.
        System.Windows.Automation.AutomationProperties.SetName(
            button, text);
    }
    /// <summary>
    /// Maps the on/off switch onto the two modes: on means SpectralReduction, off means Off.
    /// </summary>
    public void SetCrosstalk(bool value) => SetCrosstalkMode(
        value ? MixerCrosstalkMode.SpectralReduction : MixerCrosstalkMode.Off);
    public void SetCrosstalkMode(MixerCrosstalkMode mode)
    {
        // Rejects integer values cast to the enum that have no named member.
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        // The repeat check keeps listeners and CommitSettings from firing when nothing changed.
        if (SelectedCrosstalkMode == mode) return;
        SelectedCrosstalkMode = mode;
        // The label is refreshed before listeners run, so they see the button already matching the
        // new mode.
        UpdateCrosstalkLabel();
        crosstalkChanged?.Invoke(mode);
        CommitSettings();
    }
    private void UpdateCrosstalkLabel()
    {
        // The screen-reader name combines a fixed prefix with the mode title shown on the button.
        crosstalkLabel.Text = MixerCrosstalkPickerView.TitleFor(SelectedCrosstalkMode);
        System.Windows.Automation.AutomationProperties.SetName(
            CrosstalkButton, "マイク間の回り込み対策：" + crosstalkLabel.Text);
    }
    /// <summary>
    /// The cast relies on the combo box order matching the MixerInputKind values.
    /// </summary>
    public void SetKind(int slot, MixerInputKind kind) =>
        strips[slot].Kind.SelectedIndex = (int)kind;

    private static void Label(Panel parent, string text) =>
        parent.Children.Add(new TextBlock { Text = text, FontSize = 12, Foreground = Quiet,
            Margin = new Thickness(0, 0, 0, 4) });

    /// <summary>
    /// Builds the device-list item: long names are cut with an ellipsis at the given width, and the
    /// tooltip still shows the full name.
    /// </summary>
    private static DataTemplate EndpointTemplate(double width)
    {
        FrameworkElementFactory text = new(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(MixerEndpoint.Name)));
        text.SetBinding(TextBlock.ToolTipProperty, new Binding(nameof(MixerEndpoint.Name)));
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetValue(FrameworkElement.MaxWidthProperty, width);
        return new DataTemplate { VisualTree = text };
    }

    private static Brush Brush(string color)
    {
        // Freezing makes the brush immutable, so it can be shared as a static and used across
        // threads.
        SolidColorBrush brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Holds every control of one input card together with the last values shown in it, so the UI
    /// can be refreshed from status updates.
    /// </summary>
    private sealed class Strip
    {
        public CheckBox Use, Aec;
        public ToggleButton Recognize;
        public System.Windows.Controls.TextBlock RecognitionText, DeviceChannelText;
        public PackIcon RecognitionIcon;
        public ComboBox Kind, Endpoint, Channel, SourceLanguage, TargetLanguage;
        public ComboBox Color,
            Size,
            Font;
        public FrameworkElement Detail;
        public ColumnDefinition Column;
        public Border Card;
        public bool MeterInViewport;
        public Grid AudioPanel, Scale;
        /// <summary>
        /// Zero-based position; user messages show Slot + 1.
        /// </summary>
        public int Slot;
        public TextBox Name, Delay, Sensitivity;
        public string IconData;
        public Image IconPreview;
        public Button SelectIcon, SelectSymbol, ClearIcon, RemoveInput, AddInput,
            AvatarButton, DeviceButton, SourceButton, TargetButton;
        public PackIcon AvatarIcon;
        public Grid NameHost,
            GainScale;
        public FrameworkElement UnusedHeading;
        public FrameworkElement AecParameters, SettingsPanel, AudioSettingsPanel;
        public bool EditingName, NameDirty, ChannelSelectionCanceled,
            EditingSize;
        /// <summary>
        /// OriginalName holds the name from before an edit began.
        /// </summary>
        public string OriginalName, SelectedParticipant;
        public TextBlock DeviceTitle;
        public bool? LastRecognition;
        public Slider Gain;
        public TextBlock GainText, InputLevel, OutputLevel, State, Error,
            AecNote;
        public DockPanel StatusLine;
        public string LastSuppressionText;
        public MixerLevelMeter Meter;
        public (bool Used, int Kind)? EditableKey;
        public MixerInputStatus LastStatus;
        public MixerInputState? LastState;
        public bool? LastUsed;
        /// <summary>
        /// NaN marks that no peak has been shown yet; it compares unequal to every number.
        /// </summary>
        public double LastInputPeak = double.NaN;
        public double LastOutputPeak = double.NaN;
        public bool? LastClipped;
        public string LastError;
        public DateTime? LastErrorAt;
    }

    /// <summary>
    /// The combo box shows Name through ToString, while Value is what is stored as TextColor.
    /// </summary>
    private sealed record ColorChoice(string Value, string Name)
    {
        public override string ToString() => Name;
    }
}
