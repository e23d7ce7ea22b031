/*
 * A WPF Grid subclass holding one strip per audio input, with the shared state those strips work
 * against. The strips collection drives most members: each public accessor projects it into a
 * fresh array of one control per strip, in strip order. Delegates passed in supply endpoint
 * refreshes, icon and language choices and change callbacks. Commits go out through
 * SettingsCommitted, but only when no recognition sync or audio edit is in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZalreLia.Audio.Mixer;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

internal sealed partial class MixerConsoleView : Grid
{
    /// <summary>
    /// Marked null-forgiving, so they must be assigned before any layout or update code reads them.
    /// </summary>
    private Grid cards = null!;
    private ScrollViewer cardScroll = null!;
    private FrameworkElement headerPanel = null!;
    IReadOnlyList<MixerEndpoint> microphones, renders;
    /// <summary>
    /// Returns microphones and renders as one pair, matching the two lists held above.
    /// </summary>
    readonly Func<(IReadOnlyList<MixerEndpoint> Microphones, IReadOnlyList<MixerEndpoint> Renders)> refreshEndpoints;
    readonly Action<int, double, bool> audioChanged;
    readonly MixerConfiguration original;
    readonly Func<string, string> chooseSpeakerIcon;
    readonly Func<string, string> chooseBuiltInIcon;
    /// <summary>
    /// Both flags gate CommitSettings; editingAudio also makes HasUncommittedText true.
    /// </summary>
    bool synchronizingRecognition, editingAudio;
    readonly Func<FrameworkElement, Action, bool> showAudioSettings;
    readonly Func<bool, int?> commonLanguage;
    readonly TextBlock badgeText;
    Action openWindowSettings = null!;
    readonly Func<IReadOnlyList<MixerParticipantChoice>> participants;
    readonly Func<bool, int?, MixerLanguageSelection> chooseLanguage;
    readonly CheckBox enabled, aec, otherParticipants;
    readonly ComboBox reference;
    readonly TextBlock crosstalkLabel;
    readonly Action<MixerCrosstalkMode> crosstalkChanged;
    readonly RadioButton integratedDisplay, columnsDisplay;
    MixerDisplayMode displayMode;
    readonly TextBlock overview;
    bool recognizing;
    readonly bool fixedMode;
    internal event Action? SettingsCommitted;
    /// <summary>
    /// True while an audio edit is open or any strip is editing its name or size, so callers can
    /// tell whether typed text has not yet been applied.
    /// </summary>
    internal bool HasUncommittedText => editingAudio || strips.Any(strip => strip.EditingName || strip.EditingSize);
    /// <summary>
    /// Skipping the event while synchronizingRecognition is set keeps programmatic state syncing
    /// from being reported as a user commit. With no subscribers the null-conditional call does
    /// nothing.
    /// </summary>
    void CommitSettings() { if (!synchronizingRecognition && !editingAudio) SettingsCommitted?.Invoke(); }
    internal Border HeaderStatus { get; }
    internal FrameworkElement HeaderDisplayControls { get; }
    internal Button HeaderSettingsButton { get; }
    internal Button ReferenceSpeakerButton { get; }
    internal ToggleButton MasterAecButton { get; }
    internal Button CrosstalkButton { get; }
    MixerCrosstalkMode SelectedCrosstalkMode { get; set; }
    /// <summary>
    /// These counters can only be changed inside this class; outside code can only read them.
    /// </summary>
    internal int MetadataUpdates { get; private set; }
    internal int EditableUpdates { get; private set; }
    internal int LevelTextUpdates { get; private set; }
    (string DecimalSeparator, string NegativeSign, string TimeSeparator)? lastCultureKey;
    (MixerStatusModel Status, long Epoch, bool Running, string StopCause, string GeneralError, bool Starting, bool Reconnecting)? lastOverviewKey;
    /// <summary>
    /// Only an explicit true counts, so an unchecked or indeterminate (null) box reads as off.
    /// </summary>
    public bool ModeEnabled => enabled.IsChecked == true;
    /// <summary>
    /// Every call builds a new array, so a caller holds a snapshot; index i is strip i in this and
    /// the sibling lists.
    /// </summary>
    public IReadOnlyList<Slider> Faders => strips.Select(x => x.Gain).ToArray();
    public IReadOnlyList<MixerLevelMeter> Meters => strips.Select(x => x.Meter).ToArray();
    /// <summary>
    /// A strip with no suppression text yet yields an empty string rather than null.
    /// </summary>
    internal IReadOnlyList<string> SuppressionLabels => strips.Select(x => x.LastSuppressionText ?? string.Empty).ToArray();
    public IReadOnlyList<ToggleButton> RecognitionButtons => strips.Select(x => x.Recognize).ToArray();
    /// <summary>
    /// Maps an input index to a strip's Slot by counting only strips whose Use box is checked. With
    /// Use checked on strips 0, 2 and 3, input 1 gives strip 2's Slot and input 3 gives -1.
    /// </summary>
    internal int UiSlotForInput(int slot) => strips.Where(strip => strip.Use.IsChecked == true).ElementAtOrDefault(slot)?.Slot ?? -1;
    internal IReadOnlyList<ComboBox> RecognitionLanguageSelectors => strips.Select(x => x.SourceLanguage).ToArray();
    internal IReadOnlyList<ComboBox> TranslationLanguageSelectors => strips.Select(x => x.TargetLanguage).ToArray();
    internal IReadOnlyList<Button> RecognitionLanguageButtons => strips.Select(x => x.SourceButton).ToArray();
    internal IReadOnlyList<Button> TranslationLanguageButtons => strips.Select(x => x.TargetButton).ToArray();
    /// <summary>
    /// A strip counts only when Use and Recognize are both checked and Kind is not at index 2.
    /// </summary>
    internal int RecognitionCount => strips.Count(x => x.Use.IsChecked == true && x.Kind.SelectedIndex != 2 && x.Recognize.IsChecked == true);
    internal IReadOnlyList<Button> AvatarButtons => strips.Select(x => x.AvatarButton).ToArray();
    internal IReadOnlyList<TextBox> SpeakerNameEditors => strips.Select(x => x.Name).ToArray();
    /// <summary>
    /// Reflects whether the mode checkbox can be changed, not whether it is checked.
    /// </summary>
    internal bool StartupModeEditable => enabled.IsEnabled;
    internal IReadOnlyList<ComboBox> ChannelSelectors => strips.Select(strip => strip.Channel).ToArray();
    /// <summary>
    /// Reads each label's current Text at the time of the call.
    /// </summary>
    internal IReadOnlyList<string> DeviceChannelLabels => strips.Select(strip => strip.DeviceChannelText.Text).ToArray();
    internal IReadOnlyList<ComboBox> EndpointSelectors => strips.Select(strip => strip.Endpoint).ToArray();
    internal IReadOnlyList<CheckBox> AecButtons => strips.Select(strip => strip.Aec).ToArray();
    internal IReadOnlyList<TextBox> DelayEditors => strips.Select(strip => strip.Delay).ToArray();
    internal IReadOnlyList<FrameworkElement> AecParameterPanels => strips.Select(strip => strip.AecParameters).ToArray();
    internal IReadOnlyList<Button> AddInputButtons => strips.Select(strip => strip.AddInput).ToArray();
    internal IReadOnlyList<Button> RemoveInputButtons => strips.Select(strip => strip.RemoveInput).ToArray();
    internal IReadOnlyList<Button> DeviceButtons => strips.Select(strip => strip.DeviceButton).ToArray();
    internal IReadOnlyList<FrameworkElement> AudioSettingsPanels => strips.Select(strip => strip.AudioSettingsPanel).ToArray();
    internal IReadOnlyList<FrameworkElement> InputSettingsPanels => strips.Select(strip => strip.SettingsPanel).ToArray();
    internal IReadOnlyList<Button> IconSelectButtons => strips.Select(x => x.SelectIcon).ToArray();
    internal IReadOnlyList<Button> IconClearButtons => strips.Select(x => x.ClearIcon).ToArray();
    internal IReadOnlyList<Image> IconPreviews => strips.Select(x => x.IconPreview).ToArray();
}
