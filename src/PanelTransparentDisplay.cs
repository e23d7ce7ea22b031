/*
 * The reception-mode caption board that MainWindow opens instead of the standard board. It is a
 * PanelStream built with the Reception profile: no local microphone or standard board controls,
 * language changes stay out of the saved settings, and power notices come from the reception
 * coordinator instead of SystemEvents. The transparent conversation writes the two speakers'
 * captions through ITransparentConversationDisplay. The ids of side B's captions are remembered,
 * so the remarks the meeting sends back for them are marked reverse-side. The reception display
 * mode mirrors the translation line (the source line of reverse-side remarks), shows the
 * translation alone, and adds the source footer; the reception design draws its frame over the
 * captions and gives the board its background colour.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using ZalreLia.Enumes;
using ZalreLia.Features.TransparentConversation.Presentation;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.Panels;

namespace ZalreLia;

internal sealed class PanelTransparentDisplay : PanelStream, ITransparentConversationDisplay
{
    /// <summary>
    /// Side of each caption sent from this board, by its result id and its streaming display id;
    /// true for side B. The meeting's echo carries one of the two ids.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> sideBByResultId = new();
    private readonly ReceptionSourceFooter sourceFooter = new();
    private readonly ReceptionDesignDecoration designDecoration = new();

    internal PanelTransparentDisplay(MainWindow mainWindow)
        : base(mainWindow, LegacyMeetingMessageStore.Instance, subscribeToPowerEvents: false,
            PanelStreamInitializationProfile.Reception)
    {
        // The conversation's language pair lives in this board's own copy of the recording setting.
        InitializeSessionRecordingSetting(AppContext.Settings.RecordingSetting);
        ReceptionDecorationHost.Child = designDecoration;
        ReceptionFooterHost.Child = sourceFooter;
        // The footer follows whatever list the board shows.
        sourceFooter.SetBinding(ReceptionSourceFooter.SourceMessagesProperty,
            new Binding(nameof(ItemsControl.ItemsSource)) { Source = lvMessages });
    }

    protected override bool ShouldShowPrimaryMicrophoneButton => false;

    protected override bool ShouldShowStandardBoardControls => false;

    protected override bool ShouldPersistRecognitionLanguageChanges => false;

    /// <summary>
    /// A design with its own background colour replaces the board's background colour.
    /// </summary>
    public override StreammingPanelProperties GetEffectivePanelProperties()
    {
        var properties = base.GetEffectivePanelProperties();
        var background = ReceptionDesignCatalog.Get(AppContext.Settings.TransparentConversation.EffectiveDesign).BackgroundColor;
        if (background == null)
            return properties;
        properties = properties.CreateDisplayCopy();
        properties.BackgroundColor = background;
        return properties;
    }

    /// <summary>
    /// Applies the reception display mode: the mirror flag the caption rows read, each shown
    /// remark's layout, and the source footer.
    /// </summary>
    public override void RefreshTranslationMirrorSetting()
    {
        TranslationMirrorArea.Visibility = AppContext.Settings.TransparentConversation.ShouldMirrorTranslation
            ? Visibility.Visible
            : Visibility.Collapsed;
        foreach (DisplayMessage message in lvMessages.Items)
        {
            ApplyDisplayModeMessageLayout(message);
            message.NotifyAllPropertiesChanged();
        }
        RefreshSourceFooter();
    }

    protected override void ApplyDisplayModeAppearance()
    {
        var design = ReceptionDesignCatalog.Get(AppContext.Settings.TransparentConversation.EffectiveDesign);
        designDecoration.Accent = design.AccentBrush;
        designDecoration.Design = design.Id;
        RefreshSourceFooter();
    }

    /// <summary>
    /// Marks a remark sent for side B as reverse-side, and shows the translation alone in the
    /// translation-only modes. A remark whose id this board did not send stays unresolved.
    /// </summary>
    protected override void ApplyDisplayModeMessageLayout(DisplayMessage message)
    {
        if (!string.IsNullOrEmpty(message.RecognitionResultId)
            && sideBByResultId.TryGetValue(message.RecognitionResultId, out bool isSideB))
        {
            message.IsTransparentConversationReverseSides = isSideB;
            message.IsTransparentConversationSideResolved = true;
        }
        message.DisplayIsOnlyTranslate = AppContext.Settings.TransparentConversation.EffectiveDisplayMode
            is ReceptionDisplayMode.TranslationOnly or ReceptionDisplayMode.TranslationWithSourceFooter;
    }

    protected override void DisposeDisplayModeResources() => sourceFooter.Dispose();

    private void RefreshSourceFooter()
    {
        var setting = AppContext.Settings.TransparentConversation;
        var recordingSetting = GetEffectiveRecordingSetting();
        sourceFooter.Refresh(setting.EffectiveDisplayMode, GetEffectivePanelProperties(),
            ReceptionDesignCatalog.Get(setting.EffectiveDesign),
            recordingSetting.Lang == recordingSetting.TranslationLang);
    }

    private void RememberSide(string id, bool isSideB)
    {
        if (!string.IsNullOrEmpty(id))
            sideBByResultId[id] = isSideB;
    }

    bool ITransparentConversationDisplay.IsClosed => IsClosed;

    /// <summary>
    /// Takes the conversation's language pair into the board's own setting; a closed board refuses it.
    /// </summary>
    public bool UpdateLanguages(LangEnumes sourceLanguage, LangEnumes translationLanguage)
    {
        if (IsClosed)
            return false;
        return UpdateSessionRecognitionLanguages(sourceLanguage, translationLanguage);
    }

    public void MarkRecordingStarted() => SetRecordingTime();

    public void SendStreamingText(string text, int status, string language, bool hasDictionaryHit, string resultId, bool isSideB)
    {
        RememberSide(resultId, isSideB);
        SendStreamingText(text, status, language, hasDictionaryHit, resultId);
    }

    public bool TrySendFinalText(string text, long duration, string language, string resultId, bool isSideB,
        List<string>? dictionaryResults, string streamingDisplayId)
    {
        RememberSide(resultId, isSideB);
        RememberSide(streamingDisplayId, isSideB);
        return TrySendRecognitionText(text, duration, language, resultId, string.Empty, dictionaryResults, streamingDisplayId);
    }

    public void ClearMessages() => ClearMessagesOnly();

    void ITransparentConversationDisplay.SendDebugInfo(RecordingSetting setting, bool micOff, long dayTime, long monthTime)
        => SendDebugInfo(setting, micOff, dayTime, monthTime);

    public Task NotifyPowerModeChangedAsync(PowerModes mode) => HandlePowerModeChangedAsync(mode);
}
