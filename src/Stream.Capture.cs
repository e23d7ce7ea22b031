/*
 * Lets a secondary caption window show the shared meeting transcript under its own profile.
 * ApplyMultiWindowProfile records the profile and the message store to read from, then asks for a
 * UI update. TryRefreshMultiWindowDisplay builds a filtered MultiWindowMessageView over that
 * store, or reconfigures the existing one. A JSON fingerprint of every setting that affects
 * filtering or rendering decides whether reconfiguring is needed. The view is bound to lvMessages,
 * or in mixer mode to a per-speaker timeline placed in MeetingArea. GetDisplayRecordingSetting and
 * the colour helpers apply the profile's translation, flag and colour overrides without changing
 * the shared settings.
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
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using ZalreLia.Audio.Capture;
using ZalreLia.Audio.Mixer;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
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
    /// <summary>
    /// The filtered message view of a multi-window board and what it was built for; the fingerprint
    /// is the JSON of the settings it was configured with.
    /// </summary>
    private SecondaryPanelSetting multiWindowProfile;
    private IMeetingMessageStore multiWindowPrimaryStore;
    private MultiWindowMessageView multiWindowMessages;
    private UserInfo multiWindowUser;
    private string multiWindowMeeting;
    private string multiWindowFingerprint;
    private Style multiWindowBaseStyle;
    private Style multiWindowItemStyle;
    private string? multiWindowTextColor;
    private SolidColorBrush? multiWindowTextBrush;
    private string? multiWindowTranslationColor;
    private SolidColorBrush? multiWindowTranslationBrush;

    internal void ApplyMultiWindowProfile(SecondaryPanelSetting profile, PanelStream? primary)
    {
        // Changing to a different profile object clears the fingerprint, so the next refresh
        // always reconfigures the view, even when the new profile serializes to the same JSON.
        if (!ReferenceEquals(multiWindowProfile, profile)) multiWindowFingerprint = null;
        multiWindowProfile = profile;
        if (!string.IsNullOrWhiteSpace(profile.Name)) Title = profile.Name;
        // With no primary panel given, the panel's own store is used, so a primary panel reads its
        // own messages.
        multiWindowPrimaryStore = primary?.meetingMessageStore ?? meetingMessageStore;
        UpdateUI(false);
    }
    /// <summary>
    /// Until a filtered view exists, this falls back to the full store on the primary panel or to
    /// SubMessages on other panels; MultiWindowItemsSource gives the same sequence untyped, for use
    /// as an ItemsSource.
    /// </summary>
    internal IEnumerable<DisplayMessage> MultiWindowPreview =>
        multiWindowMessages?.Items ?? (IsPrimaryPanel ? meetingMessageStore.Messages : SubMessages);
    private System.Collections.IEnumerable MultiWindowItemsSource =>
        multiWindowMessages?.Items ?? (IsPrimaryPanel ? meetingMessageStore.Messages : SubMessages);

    /// <summary>
    /// False when no filtered view exists, so only items produced by the current view count as
    /// managed.
    /// </summary>
    private bool IsManagedDisplayMessage(DisplayMessage message) => multiWindowMessages?.Owns(message) == true;

    /// <summary>
    /// A secondary panel starts from the global recording setting instead of its effective one, and
    /// all overrides go onto a clone so the shared setting is never changed. Translation on/off and
    /// target language are overridden only on secondary panels, while translate-only applies to
    /// every panel that has a profile.
    /// </summary>
    private RecordingSetting GetDisplayRecordingSetting()
    {
        var setting = GetEffectiveRecordingSetting();
        var profile = MultiWindowProfile;
        if (profile is null) return setting;
        if (!IsPrimaryPanel) setting = AppContext.Settings.RecordingSetting;
        var displaySetting = setting.Clone();
        if (!IsPrimaryPanel && profile.IsTranslationEnable is { } translationEnabled)
        {
            displaySetting.IsTranslationEnable = translationEnabled;
            // An explicit translation choice in the profile also turns off automatic language
            // detection for this display.
            displaySetting.IsAutoLangDetect = false;
        }
        if (!IsPrimaryPanel && profile.TranslationLang is { } translationLanguage) displaySetting.TranslationLang = translationLanguage;
        if (profile.IsOnlyTranslate is { } translateOnly) displaySetting.IsOnlyTranslate = translateOnly;
        // When the profile leaves flag visibility unset, the panel-wide AllowEmoji setting
        // decides.
        displaySetting.IsLanguageFlagVisible = profile.IsLanguageFlagVisible ?? AppContext.Settings.StreammingPanelProperties.AllowEmoji;
        return displaySetting;
    }

    /// <summary>
    /// Returns false and leaves the list untouched when standard features are off, Reception mode
    /// is active, or there is no profile or source store. Returns true once the list or the mixer
    /// timeline shows the filtered view.
    /// </summary>
    private bool TryRefreshMultiWindowDisplay()
    {
        if (!UsesStandardModeFeatures ||
            ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception))
            return false;
        var profile = MultiWindowProfile;
        if (profile is null) return false;
        // A secondary panel reads the primary's store captured in ApplyMultiWindowProfile.
        var store = IsPrimaryPanel ? meetingMessageStore : multiWindowPrimaryStore;
        var source = store?.Messages;
        if (source is null) return false;
        var mixerMode = ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Mixer);
        var mixer = AppContext.Settings.RecordingSetting.Mixer;
        // The layout comes from the profile first, then the mixer's display mode, then Integrated.
        var layout = profile.MixerLayout ?? mixer?.DisplayMode ?? MixerDisplayMode.Integrated;
        var inputs = mixer?.GetDisplayInputs() ?? Array.Empty<MixerInput>();
        var owner = AppContext.User;
        var meeting = MeetingId;
        // A view built over another store, for another user or for another meeting cannot be
        // reused. It is disposed, and the list's original container style is restored before
        // rebuilding.
        if (multiWindowMessages is not null &&
            (!multiWindowMessages.UsesSource(source) || !ReferenceEquals(owner, multiWindowUser) || meeting != multiWindowMeeting))
        {
            DisposeMultiWindowDisplay();
            lvMessages.ItemContainerStyle = multiWindowBaseStyle;
        }
        multiWindowUser = owner;
        multiWindowMeeting = meeting;
        // Any change to a listed field produces a different string and triggers Reconfigure below,
        // including a single input's mute, icon or font. Fields left out of this object never
        // cause a reconfigure.
        var fingerprint = JsonConvert.SerializeObject(new
        {
            profile = new
            {
                profile.IsTranslationEnable, profile.TranslationLang, profile.IsOnlyTranslate, profile.IsLanguageFlagVisible,
                profile.FontSize, profile.Font, profile.TranslateFontSize, profile.TranslateFont, profile.TextColor,
                profile.TranslateTextColor, profile.SelectedMixerInputs, profile.MixerLayout, profile.SpeakerNameOnChangeOnly,
                profile.ShowOtherParticipants
            },
            mixer = mixerMode,
            layout,
            recording = new { AppContext.Settings.RecordingSetting.Lang, AppContext.Settings.RecordingSetting.IsTranslationEnable,
                AppContext.Settings.RecordingSetting.TranslationLang, AppContext.Settings.RecordingSetting.IsOnlyTranslate,
                AppContext.Settings.StreammingPanelProperties.AllowEmoji },
            inputs = inputs.Select(x => new { x.UiSlot, x.Kind, x.ParticipantUserCode, x.Muted, x.SpeakerName,
                x.TextSize, x.TextFont, x.TextColor, x.SpeakerIconPngBase64, x.TranslationLanguage})
        });
        if (multiWindowMessages is null)
        {
            // The list's own style is remembered on first build so it can be restored when the
            // view is discarded.
            multiWindowBaseStyle = lvMessages.ItemContainerStyle;
            // An item passes only if it is scoped to this panel. It must then pass the mixer text
            // test when mixer mode is on with a layout other than Off, or the profile text test
            // otherwise. Rows are routed by their mixer input slot, and with SpeakerNameOnChangeOnly
            // a repeated speaker's name is hidden.
            multiWindowMessages = new MultiWindowMessageView(
                source, Dispatcher,
                item => IsPanelScoped(item, profile) &&
                    ((mixerMode && layout != MixerDisplayMode.Off)
                        ? ShouldShowMixerText(item)
                        : ShouldShowMultiWindowText(item, profile)),
                OnMultiWindowCompleted, () => IsVisible ? !IsMouseOverWindow : HasSentDisplayMessages,
                ChatGPTManage.RequestTranslation,
                item => IsVisible && IsManagedDisplayMessage(item),
                item => MultiWindowDisplayPolicy.InputSlot(item, owner?.UserCode, inputs),
                item => profile.SpeakerNameOnChangeOnly ? MultiWindowDisplayPolicy.SpeakerKey(item, mixerMode) : null);
            multiWindowItemStyle = multiWindowMessages.ItemStyle(multiWindowBaseStyle);
            multiWindowFingerprint = fingerprint;
        }
        else if (fingerprint != multiWindowFingerprint)
        {
            // Reconfigure keeps the same view and source and only replaces the filter and
            // completion callback, capturing the current profile, mixer mode and layout.
            multiWindowMessages.Reconfigure(item =>
                IsPanelScoped(item, profile) &&
                ((mixerMode && layout != MixerDisplayMode.Off) ? ShouldShowMixerText(item) : ShouldShowMultiWindowText(item, profile)),
                OnMultiWindowCompleted);
            multiWindowFingerprint = fingerprint;
        }
        lvMessages.ItemContainerStyle = multiWindowItemStyle;
        lvMessages.ItemsSource = multiWindowMessages.Items;
        // Non-mixer layouts keep using lvMessages and start scroll animator initialization; the
        // mixer timeline does not use it, so that path cancels it.
        if (!mixerMode || layout == MixerDisplayMode.Off)
        {
            RequestScrollAnimatorInitialization();
            return true;
        }
        CancelScrollAnimatorInitialization();
        // Each input's slot is its UiSlot or, when unset, its list position; only slots 0 to 5 are
        // kept, in slot order. Example: UiSlot values null, 7, 2 give slots 0, 7, 2, so 7 is
        // dropped and the order is 0, 2.
        var selected = inputs
            .Select((input, index) => (input, slot: input.UiSlot ?? index))
            .Where(x => x.slot is >= 0 and < 6)
            .OrderBy(x => x.slot)
            .ToArray();
        // Messages are placed by an ordinal speaker-name match against the selected inputs, and
        // the first match wins. An unmatched speaker gets the default tuple, whose slot is 0.
        mixerTimeline = new MixerTimelineView(multiWindowMessages.Items,
            selected.Select(x => x.input.SpeakerName).ToArray(),
            item => selected.FirstOrDefault(x => string.Equals(x.input.SpeakerName, item is DisplayMessage message ? message.Label : null, StringComparison.Ordinal)).slot,
            lvMessages.ItemTemplate, multiWindowItemStyle,
            () => profile.SpeakerNameOnChangeOnly,
            item => item is DisplayMessage message && message.RemarkType == RemarkTypeEnum.NonRemark,
            false,
            selected.Select(x => x.input.TextSize).ToArray(),
            selected.Select(x => MixerSpeakerIcon.Decode(x.input.SpeakerIconPngBase64)).ToArray())
        { Background = lvMessages.Background };
        var panelProperties = GetEffectivePanelProperties();
        // The profile's text colour wins when it parses; otherwise the panel's own text brush is
        // used.
        mixerTimeline.SetValue(TextElement.ForegroundProperty, MultiWindowTextBrush ?? panelProperties.TextBrush);
        // Each timeline list is bound to the hidden lvMessages, so later font or background
        // changes on the list reach the timeline too.
        foreach (var list in mixerTimeline.Lists)
        {
            list.SetBinding(FontSizeProperty, new Binding(nameof(FontSize)) { Source = lvMessages });
            list.SetBinding(FontFamilyProperty, new Binding(nameof(FontFamily)) { Source = lvMessages });
            list.SetBinding(BackgroundProperty, new Binding(nameof(Background)) { Source = lvMessages });
        }
        MeetingArea.Children.Add(mixerTimeline);
        lvMessages.Visibility = Visibility.Collapsed;
        return true;
    }

    /// <summary>
    /// Returns null for blank or unparseable colour strings instead of throwing. The brush is
    /// frozen, so it can be shared across messages and threads.
    /// </summary>
    internal static SolidColorBrush? ParseMultiWindowColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
            brush.Freeze();
            return brush;
        }
        catch (FormatException) { return null; }
        catch (NotSupportedException) { return null; }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Caches by the last colour string and reparses only when it changes; primary panels always
    /// get null.
    /// </summary>
    private SolidColorBrush? MultiWindowTextBrush
    {
        get
        {
            var value = IsPrimaryPanel ? null : MultiWindowProfile?.TextColor;
            if (value != multiWindowTextColor)
            {
                multiWindowTextColor = value;
                multiWindowTextBrush = ParseMultiWindowColor(value);
            }
            return multiWindowTextBrush;
        }
    }

    /// <summary>
    /// Only overwrites a message's colours when a brush was parsed, so unset or invalid profile
    /// colours leave the message's existing colours in place.
    /// </summary>
    private void ApplyMultiWindowTextColors(DisplayMessage message)
    {
        var translationColor = IsPrimaryPanel ? null : MultiWindowProfile?.TranslateTextColor;
        if (translationColor != multiWindowTranslationColor)
        {
            multiWindowTranslationColor = translationColor;
            multiWindowTranslationBrush = ParseMultiWindowColor(translationColor);
        }
        var textBrush = MultiWindowTextBrush;
        if (textBrush is not null) message.PanelTextColor = textBrush;
        if (multiWindowTranslationBrush is not null) message.PanelTranslateTextColor = multiWindowTranslationBrush;
    }

    /// <summary>
    /// Clearing the fingerprint as well means the next refresh creates a new view; the caller
    /// restores the list's base style.
    /// </summary>
    private void DisposeMultiWindowDisplay()
    {
        multiWindowMessages?.Dispose();
        multiWindowMessages = null;
        multiWindowFingerprint = null;
    }



    /// <summary>
    /// Reloads the list from the board's current source: the filtered multi-window view when one
    /// applies, otherwise the message store itself. Setting null first forces a full rebind.
    /// </summary>
    private void ReloadMessages()
    {
        if (TryRefreshMultiWindowDisplay())
            return;
        lvMessages.ItemsSource = null;
        lvMessages.ItemsSource = MultiWindowItemsSource;
    }

    /// <summary>
    /// A message belongs on this board when the multi-window policy includes it for the profile;
    /// the user's own history without an input slot is kept on the primary board in the integrated
    /// layout.
    /// </summary>
    private bool IsPanelScoped(DisplayMessage item, SecondaryPanelSetting profile)
    {
        var mixer = AppContext.Settings.RecordingSetting.Mixer;
        var mixerMode = ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Mixer);
        var layout = profile.MixerLayout ?? mixer?.DisplayMode ?? MixerDisplayMode.Integrated;
        return MultiWindowDisplayPolicy.Includes(profile, mixerMode, IsPrimaryPanel && layout == MixerDisplayMode.Integrated,
            item, AppContext.User?.UserCode, mixer?.GetDisplayInputs() ?? Array.Empty<MixerInput>());
    }

    /// <summary>
    /// In a mixer layout the user's own inputs are always shown; other participants only when the
    /// mixer is set to show them.
    /// </summary>
    private bool ShouldShowMixerText(DisplayMessage item)
        => item.UserCode == AppContext.User?.UserCode
            || AppContext.Settings.RecordingSetting.Mixer?.ShowOtherParticipants == true;

    /// <summary>
    /// A board profile that turns other participants off shows only the user's own captions.
    /// </summary>
    private bool ShouldShowMultiWindowText(DisplayMessage item, SecondaryPanelSetting profile)
        => profile.ShowOtherParticipants != false || item.UserCode == AppContext.User?.UserCode;

    /// <summary>
    /// Prepares each display copy of the view with this board's settings, colours and mixer look.
    /// </summary>
    private void OnMultiWindowCompleted(DisplayMessage item)
    {
        ApplySecondaryDisplaySetting(item, GetDisplayRecordingSetting());
        ApplyMessageDisplayColor(item);
        ApplyMixerMessagePresentation(item);
        ApplyMultiWindowTextColors(item);
        if (AutoScroll)
            RequestAutoScroll();
    }

    /// <summary>
    /// A hidden board keeps its view up to date once its source has messages to show.
    /// </summary>
    private bool HasSentDisplayMessages
        => ((IsPrimaryPanel ? meetingMessageStore : multiWindowPrimaryStore)?.Messages?.Count ?? 0) > 0;
}
