/*
 * Turns pages of earlier meeting remarks into caption messages, builds extra caption windows from
 * a primary panel, and keeps those windows in step with it. A secondary window gets the primary's
 * meeting identity, takes a clone of the global recording setting with its saved per-index values
 * laid over it, and only then copies the primary's stored messages. After that, edits, removals,
 * restorations and received translations flow from the primary through
 * `mainWindow.GetSecondaryPanelsSnapshot()` into each open window's own `SubMessages`. Every
 * display decision reads `GetEffectiveRecordingSetting` and `GetEffectivePanelProperties`, which
 * fall back to the global settings when the panel has no settings of its own.
 */
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using static ZalreLia.Controls.CLimitedNewMeeting;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Services.AI;
using ZalreLia.Services.Authentication;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Networking;
using ZalreLia.Speech.LanguageDetection;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.MultiWindow;
using ZalreLia.UI.Shared;
using MessageBox = System.Windows.MessageBox;
using ZalreLia.UI.Panels;

namespace ZalreLia
{
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend, IDisposable,
        ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost,
        ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget
    {
        /// <summary>
        /// A secondary board's own copy of the recording setting and its 1-based slot in the saved
        /// secondary panel settings; usePanelRecordingSetting says whether the copy is in force.
        /// </summary>
        internal RecordingSetting panelRecordingSetting;
        internal bool usePanelRecordingSetting;
        private int secondaryPanelIndex;
        /// <summary>
        /// Font overrides saved for this secondary board; null keeps the board's own value.
        /// </summary>
        private int? panelFontSizeOverride;
        private string? panelFontOverride;
        private int? panelTranslateFontSizeOverride;
        private string? panelTranslateFontOverride;

        /// <summary>
        /// Fetches one page of remarks for `meetingId`, with `totalOffset` as the page, and maps
        /// speech and summary remarks to final history messages. Any failure returns an empty list.
        /// A full page of 150 or more moves `totalOffset` on by one for the next call. A shorter or
        /// empty page clears `moreOldMsg` so that no further pages are requested.
        /// </summary>
        private List<DisplayMessage> GetRemarks()
        {
            var messages = new List<DisplayMessage>();
            // Without a signed-in user, no request is made and the caller gets an empty list.
            if (AppContext.User == null) return messages;
            var headers = AuthenticatedRequestHeaders.Create(AppContext.User);
            // The template has two placeholders, in the same order as the two values passed after
            // it in the call below.
            string param = "\"id\":" + "{0}" + "," + "\"page\":" + "{1}";

            // The call is synchronous, so this method blocks until the server answers.
            var result = mainWindow.ApiContext.GetRemarkListCommonVersion.PostWithHeaderCall(headers, param, meetingId.ToInt(), totalOffset);
            if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                // Proxy authentication failures get their own popup, and `moreOldMsg` and
                // `totalOffset` stay unchanged.
                PopupHelper.ShowProxyAuthenticationRequiredMessage();
                return messages;
            }
            else if (result.StatusCode != HttpStatusCode.OK)
            {
                ClsLog.Error(result.StatusCode);
                // The server's text is shown only when it is one of the known response messages;
                // anything else is replaced by the generic message.
                string mess = MessageDefault.CommonMessage;
                if (MessageDefault.ResponseMessages.Contains(result.Message)) mess = result.Message;
                // The popup is run through the application dispatcher so it is shown on the UI
                // thread whichever thread called this method.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PopupHelper.ShowMessage(mess);
                });
                return messages;
            }
            // A successful reply with no data leaves the paging state untouched.
            if (result.Data?.data == null) return messages;
            var remarks = result.Data.data;
            if (remarks.Count() > 0)
            {
                // For example, 150 remarks on page 0 set `totalOffset` to 1 for the next load,
                // while 149 remarks mark the history as exhausted.
                if (remarks.Count() < 150) this.moreOldMsg = false;
                else totalOffset += 1;

                remarks.Reverse();
                foreach (var data in remarks)
                {
                    // Avatar and colour fields come from the participant with the same user code;
                    // with no match they are left null.
                    var curPart = participants.Where(x => x.user_code == data.user_code).FirstOrDefault();

                    // `IsMeetingHistory` marks the message as loaded from history rather than
                    // received live, and every loaded remark is treated as final.
                    var message = new DisplayMessage() { IsMeetingHistory = true };
                    message.UserName = data.user_name;
                    message.RemarkType = data.remark_type;
                    message.UserCode = data.user_code;
                    message.RemarkID = data.id;
                    message.WebSocketRemarkOrder = RemarkOrder.Parse(data.remark_uuid,
                        meetingId,
                        data.user_code);
                    message.Status = MessageStatusEnum.Final;

                    message.FaceImageSrc = curPart?.face_image;
                    message.CodeColor = curPart?.code_color;
                    message.Background = curPart?.background;
                    message.Avatar = curPart?.avatar;
                    message.AudioPath = data.audio_path;
                    // These string flags are the default hidden and non-editable state; the speech
                    // branch below may turn the diarization flags on.
                    message.AutoCorrectColor = AppContext.Settings.StreammingPanelProperties.TextBrush;
                    message.isAutoCorrect = "Collapsed";

                    message.Label = "";
                    message.OriginalLabel = "";
                    message.isDiarization = "Collapsed";
                    message.isEditDiarization = "False";

                    // Change-detection remarks are dropped here, and any type other than speech or
                    // summary is dropped in the final else, so only those two types reach the
                    // result.
                    if (data.remark_type != (int)CaptionType.ChangeDetection)
                    {
                        // The recording setting is resolved per remark, so a panel with its own
                        // session setting labels history in that setting's language.
                        var effectiveRecordingSetting = GetEffectiveRecordingSetting();
                        if (data.remark_type == (int)CaptionType.Speech)
                        {
                            {
                                message.Content = data.content;
                                message.RawContent = data.content;
                                message.RawLanguage = effectiveRecordingSetting.Lang.GetSocketLang();
                                if (!string.IsNullOrWhiteSpace(data.diarization))
                                {
                                    message.isDiarization = "Visible";
                                    message.Label = data.diarization;
                                    message.OriginalLabel = data.diarization;
                                    // A label containing " / " is shown but left non-editable; a
                                    // single label such as "Speaker 1" can be edited.
                                    if (!data.diarization.Contains(" / "))
                                    {
                                        message.isEditDiarization = "True";
                                    }
                                }
                            }
                        }
                        else if (data.remark_type == (int)CaptionType.Summary)
                        {
                            // When summaries belong only on the extraction board, they are left
                            // out of the panel entirely.
                            if (AppContext.Settings.StreammingPanelProperties.IsChatGPTShowOnlyOnExtractionBoard)
                            {
                                continue;
                            }
                            // With summarizing turned off, a fixed placeholder is shown instead,
                            // while `RawContent` still keeps the server text.
                            if (!effectiveRecordingSetting.IsChatGPTSummarize)
                            {
                                message.Content = Properties.Resources.SummaryInserted;
                            }
                            else
                            {
                                message.Content = data.content;
                            }
                            message.RawContent = data.content;
                            message.RawLanguage = effectiveRecordingSetting.Lang.GetSocketLang();
                            LangConverter.Convert4(message.RawLanguage);
                        }
                        else
                        {
                            continue;
                        }

                        // The timestamp and display colour are set only after the branch has set
                        // content and language, and only for messages that are kept.
                        message.DateTime = Convert.ToDateTime(data.speeched_at);
                        ApplyMessageDisplayColor(message);

                        messages.Add(message);
                    }
                }
            }
            else
            {
                this.moreOldMsg = false;
            }
            return messages;
        }

        /// <summary>
        /// Turns this window into secondary window `panelIndex`, where 1 is the first. It copies
        /// meeting identity from `primaryPanel` and builds its own settings and its own message
        /// copies. A null primary leaves the window untouched.
        /// </summary>
        public void InitAsSubWindow(PanelStream primaryPanel, int panelIndex)
        {
            if (primaryPanel == null) return;

            secondaryPanelIndex = panelIndex;
            meetingId = primaryPanel.MeetingId;
            this.meetingCreatedUserCode = primaryPanel.MeetingCreatedUserCode;
            this.MeetingName.Text = primaryPanel.MeetingName.Text;
            this.password = primaryPanel.password;
            this.isOwner = primaryPanel.isOwner;
            this.limit_participants = primaryPanel.limit_participants;

            // This assigns the same list reference, so participants changed on the primary are
            // seen here as well.
            this.participants = primaryPanel.participants;

            // The language name list is rebuilt from every `LangEnumes` value, in declaration
            // order.
            listLangText.Clear();

            foreach (LangEnumes lang in Enum.GetValues(typeof(LangEnumes)))
            {
                listLangText.Add(lang.GetLangName());
            }

            // The clone must exist before the saved setting is applied, so the saved values land
            // on this panel's copy and not on the global setting.
            this.panelRecordingSetting = CloneRecordingSetting(AppContext.Settings.RecordingSetting);
            this.usePanelRecordingSetting = true;
            this.ApplySavedSecondaryPanelSetting();

            this.CurrentTopMostState = primaryPanel.CurrentTopMostState;
            this.Topmost = CurrentTopMostState;

            // The window opens 40 units down and right of the primary at the same size. A primary
            // at (100, 200) gives (140, 240). Saved bounds below can replace this.
            Rect primaryRect = primaryPanel.GetPanelWindowBounds();
            Top = primaryRect.Top + 40;
            Left = primaryRect.Left + 40;

            Width = primaryRect.Width;
            Height = primaryRect.Height;

            // Messages are copied only after the recording setting is final, because each copy is
            // styled with the effective setting.
            this.SubMessages = CopyMessages();
            this.lvMessages.ItemsSource = SubMessages;

            ChangeEditSpeakerListBtn();

            SwitchLanguageButtonText();

            this.UpdateUI(false);

            // The profile list is zero-based while `panelIndex` starts at 1, so panel 2 reads
            // element 1. A missing entry gives null and skips the profile.
            SecondaryPanelSetting multiWindowProfile = AppContext.Settings.SecondaryPanelSettings?
                .ElementAtOrDefault(panelIndex - 1);
            if (multiWindowProfile != null)
            {
                ApplyMultiWindowProfile(multiWindowProfile, primaryPanel);

                WindowSizeInfo? sizeInfo = multiWindowProfile.WindowBounds;
                // Saved bounds are used only when width and height are at least 100 and all four
                // values are finite. A saved width of 80, or a NaN left edge, keeps the
                // primary-based size and position.
                if (sizeInfo != null &&
                    sizeInfo.Width >= 100 &&
                    sizeInfo.Height >= 100 &&
                    double.IsFinite(sizeInfo.Left) &&
                    double.IsFinite(sizeInfo.Top) &&
                    double.IsFinite(sizeInfo.Width) &&
                    double.IsFinite(sizeInfo.Height))
                {
                    Width = sizeInfo.Width;
                    Height = sizeInfo.Height;
                    Left = sizeInfo.Left;
                    Top = sizeInfo.Top;
                }
            }
        }

        /// <summary>
        /// Builds a new message object for each message in the primary store, so this window can
        /// restyle and translate its copies without touching the primary's objects.
        /// </summary>
        private ObservableCollectionEX<DisplayMessage> CopyMessages()
        {
            var newCol = new ObservableCollectionEX<DisplayMessage>();

            foreach (var source in meetingMessageStore.Messages)
            {
                var copy = new DisplayMessage();
                CopyDisplayMessageExceptEmoji(copy, source);
                ApplySecondaryDisplaySetting(copy, GetEffectiveRecordingSetting());
                newCol.Add(copy);
            }

            return newCol;
        }

        /// <summary>
        /// A null source gives a default `RecordingSetting`; otherwise the panel holds the result
        /// of `Clone` rather than the source instance.
        /// </summary>
        private static RecordingSetting CloneRecordingSetting(RecordingSetting? source)
        {
            return source?.Clone() ?? new RecordingSetting();
        }

        /// <summary>
        /// After this call, `GetEffectiveRecordingSetting` returns the panel's clone instead of the
        /// global setting.
        /// </summary>
        protected void InitializeSessionRecordingSetting(RecordingSetting? source)
        {
            this.panelRecordingSetting = CloneRecordingSetting(source);
            this.usePanelRecordingSetting = true;
        }

        /// <summary>
        /// Returns false, changing nothing, when the panel has no session setting. Translation is
        /// turned on and translate-only is turned off. Auto-detect is on only when the two
        /// languages differ, so Japanese to English sets it and English to English clears it.
        /// </summary>
        protected bool UpdateSessionRecognitionLanguages(LangEnumes sourceLanguage, LangEnumes translationLanguage)
        {
            if (!usePanelRecordingSetting || panelRecordingSetting == null) return false;

            panelRecordingSetting.Lang = (int)sourceLanguage;
            panelRecordingSetting.TranslationLang = (int)translationLanguage;
            panelRecordingSetting.IsTranslationEnable = true;
            panelRecordingSetting.IsAutoLangDetect = sourceLanguage != translationLanguage;
            panelRecordingSetting.IsOnlyTranslate = false;
            return true;
        }

        /// <summary>
        /// The primary panel without a profile gets the global properties instance itself, so
        /// changes to the result change the global settings. Every other case works on a copy. A
        /// secondary panel then has its profile values, or without a profile its panel overrides,
        /// laid over that copy. Null sizes and blank font names keep the global value; for example,
        /// a global size of 20 with a profile size of 28 gives 28.
        /// </summary>
        public virtual StreammingPanelProperties GetEffectivePanelProperties()
        {
            if (IsPrimaryPanel && MultiWindowProfile == null)
            {
                return AppContext.Settings.StreammingPanelProperties;
            }

            StreammingPanelProperties properties = MultiWindowProfile != null
                ? AppContext.Settings.StreammingPanelProperties.CreateDisplayCopy()
                : JsonConvert.DeserializeObject<StreammingPanelProperties>(
                    JsonConvert.SerializeObject(AppContext.Settings.StreammingPanelProperties)
                );
            if (MultiWindowProfile != null)
            {
                // A primary panel with a profile gets an unchanged copy, so profile font values
                // apply only to secondary windows.
                if (IsPrimaryPanel) return properties;

                if (MultiWindowProfile.FontSize.HasValue)
                {
                    properties.FontSize = MultiWindowProfile.FontSize.Value;
                }

                if (!string.IsNullOrWhiteSpace(MultiWindowProfile.Font))
                {
                    properties.Font = MultiWindowProfile.Font;
                }

                if (MultiWindowProfile.TranslateFontSize.HasValue)
                {
                    properties.TranslateFontSize = MultiWindowProfile.TranslateFontSize.Value;
                }

                if (!string.IsNullOrWhiteSpace(MultiWindowProfile.TranslateFont))
                {
                    properties.TranslateFont = MultiWindowProfile.TranslateFont;
                }

                return properties;
            }

            // Panel overrides are read only when there is no profile, because the profile branch
            // above has already returned.
            if (panelFontSizeOverride.HasValue)
            {
                properties.FontSize = panelFontSizeOverride.Value;
            }

            if (!string.IsNullOrWhiteSpace(panelFontOverride))
            {
                properties.Font = panelFontOverride;
            }

            if (panelTranslateFontSizeOverride.HasValue)
            {
                properties.TranslateFontSize = panelTranslateFontSizeOverride.Value;
            }

            if (!string.IsNullOrWhiteSpace(panelTranslateFontOverride))
            {
                properties.TranslateFont = panelTranslateFontOverride;
            }

            return properties;
        }

        /// <summary>
        /// A panel without its own setting shares the global recording setting, so anything that
        /// changes it affects every such panel.
        /// </summary>
        public RecordingSetting GetEffectiveRecordingSetting()
        {
            if (!usePanelRecordingSetting || panelRecordingSetting == null)
            {
                return AppContext.Settings.RecordingSetting;
            }

            return panelRecordingSetting;
        }

        /// <summary>
        /// Replaces this panel's setting with a clone of `setting` and restyles every copied
        /// message. The translation is chosen before the display setting is applied so that the
        /// display reflects it. The UI and the language button text are refreshed last.
        /// </summary>
        public void ApplySecondaryRecordingSetting(RecordingSetting setting)
        {
            this.panelRecordingSetting = CloneRecordingSetting(setting);
            this.usePanelRecordingSetting = true;

            if (this.SubMessages != null)
            {
                foreach (var message in this.SubMessages)
                {
                    ApplyAvailableSecondaryTranslation(message, panelRecordingSetting);
                    ApplySecondaryDisplaySetting(message, panelRecordingSetting);
                    message.NotifyAllPropertiesChanged();
                }
            }

            this.UpdateUI(false);
            this.SwitchLanguageButtonText();
        }

        /// <summary>
        /// These overrides take effect only while `MultiWindowProfile` is null, since
        /// `GetEffectivePanelProperties` prefers the profile.
        /// </summary>
        public void ApplySecondaryTextStyleOverride(int fontSize, string? font, int translateFontSize, string? translateFont)
        {
            this.panelFontSizeOverride = fontSize;
            this.panelFontOverride = font;
            this.panelTranslateFontSizeOverride = translateFontSize;
            this.panelTranslateFontOverride = translateFont;
            this.UpdateUI(false);
        }

        /// <summary>
        /// Lays the saved entry for this 1-based index over the panel's recording setting. It does
        /// nothing for the primary panel, for an index of 0 or less, or when the list has no entry
        /// at that index.
        /// </summary>
        private void ApplySavedSecondaryPanelSetting()
        {
            if (IsPrimaryPanel || secondaryPanelIndex <= 0) return;

            var settings = AppContext.Settings?.SecondaryPanelSettings;
            if (settings == null || settings.Count < secondaryPanelIndex) return;

            var saved = settings[secondaryPanelIndex - 1];
            if (saved == null) return;

            // The clone is created only if `InitAsSubWindow` has not already set one.
            this.panelRecordingSetting ??= CloneRecordingSetting(AppContext.Settings.RecordingSetting);

            // Only saved values that are present overwrite the setting, so a null
            // `TranslationLang` keeps the cloned global value.
            if (saved.IsTranslationEnable.HasValue)
            {
                this.panelRecordingSetting.IsTranslationEnable = saved.IsTranslationEnable.Value;
            }

            if (saved.TranslationLang.HasValue)
            {
                this.panelRecordingSetting.TranslationLang = saved.TranslationLang.Value;
            }

            if (saved.IsOnlyTranslate.HasValue)
            {
                this.panelRecordingSetting.IsOnlyTranslate = saved.IsOnlyTranslate.Value;
            }

            if (saved.IsLanguageFlagVisible.HasValue)
            {
                this.panelRecordingSetting.IsLanguageFlagVisible = saved.IsLanguageFlagVisible.Value;
            }

            // The font overrides are assigned directly, so a null saved value clears any earlier
            // override.
            panelFontSizeOverride = saved.FontSize;
            panelFontOverride = saved.Font;
            panelTranslateFontSizeOverride = saved.TranslateFontSize;
            panelTranslateFontOverride = saved.TranslateFont;
        }

        /// <summary>
        /// Writes this window's current effective values into its 1-based slot and saves the
        /// settings. The primary panel and indexes of 0 or less are ignored.
        /// </summary>
        public void SaveSecondaryPanelSetting()
        {
            if (IsPrimaryPanel || secondaryPanelIndex <= 0) return;

            AppContext.Settings.SecondaryPanelSettings ??= new List<SecondaryPanelSetting>();
            // The list is padded with empty entries until the slot exists; index 3 with one saved
            // entry adds two.
            while (AppContext.Settings.SecondaryPanelSettings.Count < secondaryPanelIndex)
            {
                AppContext.Settings.SecondaryPanelSettings.Add(new SecondaryPanelSetting());
            }

            var settingsToSave = AppContext.Settings.SecondaryPanelSettings[secondaryPanelIndex - 1];
            // Values inherited from the global settings are saved as well, so later global changes
            // no longer reach this window after it is reloaded.
            var recording = GetEffectiveRecordingSetting();
            var properties = GetEffectivePanelProperties();
            settingsToSave.IsTranslationEnable = recording.IsTranslationEnable;
            settingsToSave.TranslationLang = recording.TranslationLang;
            settingsToSave.IsOnlyTranslate = recording.IsOnlyTranslate;
            settingsToSave.IsLanguageFlagVisible = recording.IsLanguageFlagVisible;
            settingsToSave.FontSize = properties.FontSize;
            settingsToSave.Font = properties.Font;
            settingsToSave.TranslateFontSize = properties.TranslateFontSize;
            settingsToSave.TranslateFont = properties.TranslateFont;

            AppContext.SaveSettings();
        }

        /// <summary>
        /// Forwards an edit to every open secondary window. Null or closed windows are skipped, and
        /// a window that lacks the remark ignores it.
        /// </summary>
        private void ApplyDisplayEditMessageToSecondaryPanels(DisplayMessage data, bool sourceContentChanged, bool translationContentChanged)
        {
            if (mainWindow == null) return;

            foreach (var panel in mainWindow.GetSecondaryPanelsSnapshot())
            {
                if (panel == null || panel.IsClosed) continue;
                panel.ApplyDisplayEditMessageToSubWindow(data, sourceContentChanged, translationContentChanged);
            }
        }

        /// <summary>
        /// Gives a translation that has just arrived to this panel's own `multiWindowMessages`, if
        /// it has one, and then to each open secondary window. A window with its own
        /// `multiWindowMessages` handles the translation there. Any other window takes it only when
        /// it holds the remark, has no script translation, has translation turned on, and targets
        /// the same language.
        /// </summary>
        private void ApplyReceivedTranslationToOtherDisplays(DisplayMessage source, string language, string translation)
        {
            multiWindowMessages?.ApplyReceivedTranslation(
                source,
                language,
                translation,
                GetReceivedTranslationTarget);

            foreach (var panel in mainWindow?.GetSecondaryPanelsSnapshot() ?? Array.Empty<PanelStream>())
            {
                if (panel == null || panel.IsClosed) continue;
                if (panel.multiWindowMessages != null)
                {
                    panel.multiWindowMessages.ApplyReceivedTranslation(
                        source,
                        language,
                        translation,
                        panel.GetReceivedTranslationTarget);
                    continue;
                }

                var message = panel.FindMessageByRemarkIdSub(source.RemarkID);
                var settings = panel.GetEffectiveRecordingSetting();
                if (message == null || message.HasScriptTranslation || !settings.IsTranslationEnable) continue;

                var targetLanguage = (LangEnumes)GetEditedSourceTranslationLang(message, settings);
                if (!IsSameSocketLanguage(language, targetLanguage.GetSocketLang())) continue;

                // A clone carries the translation so that the source message is never changed. It
                // is applied as a translation-only edit, which leaves the content as it is.
                var translationMessage = message.Clone();
                translationMessage.TranslateContent = translation;
                translationMessage.RawTranslateLanguage = targetLanguage;
                translationMessage.IsTranslationDisplayReady = true;
                panel.ApplyDisplayEditMessageToSubWindow(translationMessage, false, true);
            }
        }

        /// <summary>
        /// Removes every message with this remark ID from each open secondary window that has a
        /// message list.
        /// </summary>
        private void RemoveMessageFromSecondaryPanels(int remarkId)
        {
            if (mainWindow == null) return;

            foreach (var panel in mainWindow.GetSecondaryPanelsSnapshot())
            {
                if (panel == null || panel.IsClosed || panel.SubMessages == null) continue;
                RemoveMessageByRemarkId(panel.SubMessages!, remarkId);
            }
        }

        /// <summary>
        /// Puts a restored message back into each open secondary window that does not already hold
        /// its remark ID, so that no duplicates appear. The copy is styled and then placed by its
        /// DateTime.
        /// </summary>
        private void RestoreMessageToSecondaryPanels(DisplayMessage message)
        {
            if (mainWindow == null) return;

            foreach (var panel in mainWindow.GetSecondaryPanelsSnapshot())
            {
                if (panel == null || panel.IsClosed || panel.SubMessages == null) continue;
                if (PanelStreamMessageCollectionHelper.ContainsRemarkId(panel.SubMessages!, message.RemarkID)) continue;

                var copy = new DisplayMessage();
                panel.CopyDisplayMessageExceptEmoji(copy, message);
                var secondarySetting = panel.GetEffectiveRecordingSetting();
                ApplySecondaryDisplaySetting(copy, secondarySetting);
                panel.InsertMessageByDateTimeSub(copy);
                // The translation runs without being awaited. `ApplySecondaryTranslation` logs its
                // own errors, and its target language is the one chosen for incoming messages.
                _ = panel.ApplySecondaryTranslation(
                    copy,
                    secondarySetting,
                    false,
                    GetSecondaryTranslationLangForIncomingMessage(copy, secondarySetting));
            }
        }

        /// <summary>
        /// Applies an edit from the primary to the last message in `SubMessages` with the same
        /// remark ID. Nothing happens for null data, a missing list or an unknown remark. The
        /// translation this window already has is kept where it still fits its own target language.
        /// </summary>
        private void ApplyDisplayEditMessageToSubWindow(DisplayMessage data, bool sourceContentChanged, bool translationContentChanged)
        {
            if (data == null) return;

            var collection = this.SubMessages;
            if (collection == null) return;

            var message = PanelStreamMessageCollectionHelper.FindLastByRemarkId(collection, data.RemarkID);
            if (message == null) return;

            var effectiveRecordingSetting = GetEffectiveRecordingSetting();
            var editChange = PanelStreamEditMessageHelper.CreateKnownChange(
                message,
                data,
                sourceContentChanged,
                translationContentChanged,
                AppContext.Settings.StreammingPanelProperties.IsDisableEditColor);
            // The base edit state is applied before the content is copied. The edited mark comes
            // from the computed change and not from the incoming message.
            PanelStreamEditMessageHelper.ApplyEditBaseState(message, editChange);

            // Empty content leaves the text alone, and blank raw content keeps the old raw text.
            if (!string.IsNullOrEmpty(data.Content))
            {
                message.Content = data.Content;
                if (!string.IsNullOrWhiteSpace(data.RawContent))
                {
                    message.RawContent = data.RawContent;
                }

                // With a fixed source language equal to the target, the edited text is its own
                // translation; for example, English text with an English target is copied over
                // without any request.
                if (sourceContentChanged
                    && effectiveRecordingSetting.IsTranslationEnable
                    && !effectiveRecordingSetting.IsAutoLangDetect
                    && IsSameSocketLanguage(
                        GetMessageSourceLanguage(message),
                        ((LangEnumes)effectiveRecordingSetting.TranslationLang).GetSocketLang()))
                {
                    message.TranslateContent = message.Content;
                    message.RawTranslateLanguage = (LangEnumes)effectiveRecordingSetting.TranslationLang;
                    message.IsTranslationDisplayReady = true;
                }
            }

            message.EditRemark = editChange.ShouldMarkAsEdited;
            message.isGptEdit = data.isGptEdit;
            message.AutoCorrectColor = data.AutoCorrectColor;
            message.isAutoCorrect = data.isAutoCorrect;
            message.RawLanguage = data.RawLanguage;
            message.HasDictionaryHit = data.HasDictionaryHit;

            // After a source edit, the window's own translation for its target language is kept;
            // the primary's is copied only if this window has none. The ready flag never goes from
            // true to false here.
            if (sourceContentChanged)
            {
                if (!HasTranslationForTargetLanguage(message, effectiveRecordingSetting)
                    && HasTranslationForTargetLanguage(data, effectiveRecordingSetting))
                {
                    CopyTranslation(message, data);
                }
                message.IsTranslationDisplayReady = message.IsTranslationDisplayReady
                    || !string.IsNullOrWhiteSpace(message.TranslateContent);

                ApplySecondaryDisplaySetting(message, effectiveRecordingSetting);
                ApplyDisplayModeLanguageColors(message);
                message.NotifyAllPropertiesChanged();
                // A forced request is made when the edited source needs a new translation, using
                // the language chosen for edited sources.
                if (ShouldTranslateEditedSource(message, effectiveRecordingSetting))
                {
                    _ = ApplySecondaryTranslation(
                        message,
                        effectiveRecordingSetting,
                        force: true,
                        forcedTranslationLang: GetEditedSourceTranslationLang(message, effectiveRecordingSetting));
                }
            }
            else
            {
                // In a translation-only edit, the primary's translation is taken only if it is in
                // this window's target language; otherwise a translation already stored for the
                // remark is used if one is available.
                if (translationContentChanged && HasTranslationForTargetLanguage(data, effectiveRecordingSetting))
                {
                    CopyTranslation(message, data);
                }
                else
                {
                    ApplyAvailableSecondaryTranslation(message, effectiveRecordingSetting);
                }

                ApplySecondaryDisplaySetting(message, effectiveRecordingSetting);
                ApplyDisplayModeLanguageColors(message);
                message.NotifyAllPropertiesChanged();
            }
        }

        private static void RemoveMessageByRemarkId(ObservableCollectionEX<DisplayMessage> messages, int remarkId)
        {
            PanelStreamMessageCollectionHelper.RemoveByRemarkId(messages, remarkId);
        }

        /// <summary>
        /// When a remark ID appears more than once, the last match is used, the same as for edits.
        /// </summary>
        private DisplayMessage? FindMessageByRemarkIdSub(int remarkId)
        {
            return PanelStreamMessageCollectionHelper.FindLastByRemarkId(this.SubMessages, remarkId);
        }

        private static void ApplySecondaryDisplaySetting(DisplayMessage message, RecordingSetting setting)
        {
            PanelStreamSecondaryTranslationDisplayHelper.ApplyDisplaySetting(message, setting);
        }

        private static bool HasTranslationForTargetLanguage(DisplayMessage message, RecordingSetting setting)
        {
            return PanelStreamSecondaryTranslationDisplayHelper.HasTranslationForTargetLanguage(message, setting);
        }

        private DisplayMessage? FindStoredMessageByRemarkId(int remarkId)
        {
            return PanelStreamMessageCollectionHelper.FindLastByRemarkId(meetingMessageStore.Messages, remarkId);
        }

        private static void CopyTranslation(DisplayMessage target, DisplayMessage source)
        {
            PanelStreamSecondaryTranslationDisplayHelper.CopyTranslation(target, source);
        }

        /// <summary>
        /// The lookup of the primary store is passed in so the helper can take a stored translation
        /// for the same remark.
        /// </summary>
        private void ApplyAvailableSecondaryTranslation(DisplayMessage message, RecordingSetting setting)
        {
            PanelStreamSecondaryTranslationDisplayHelper.ApplyAvailableSecondaryTranslation(
                message,
                setting,
                FindStoredMessageByRemarkId);
        }

        /// <summary>
        /// The source language is resolved against the global recording setting, not the panel's
        /// own setting.
        /// </summary>
        private static string GetMessageSourceLanguage(DisplayMessage message)
        {
            return PanelStreamTranslationLanguageHelper.GetMessageSourceLanguage(message, AppContext.Settings.RecordingSetting);
        }

        private static bool IsSameSocketLanguage(string left, string right)
        {
            return PanelStreamTranslationLanguageHelper.IsSameSocketLanguage(left, right);
        }

        private static bool ShouldReusePrimaryTranslationForSecondary(RecordingSetting secondarySetting)
        {
            return PanelStreamTranslationLanguageHelper.ShouldReusePrimaryTranslationForSecondary(
                AppContext.Settings?.RecordingSetting,
                secondarySetting);
        }

        /// <summary>
        /// Requests a translation for one copied message and writes it back on the UI thread.
        /// Nothing is done for managed displays, operator summaries, messages with a script
        /// translation, the primary panel, null messages or remark ID 0. Without `force`, an
        /// existing translation in the target language is only marked ready.
        /// </summary>
        public async Task ApplySecondaryTranslation(
            DisplayMessage message,
            RecordingSetting setting,
            bool force = false,
            int? forcedTranslationLang = null)
        {
            if (IsManagedDisplay || (message?.IsOperatorSummary ?? false) || (message?.HasScriptTranslation ?? false)) return;
            if (IsPrimaryPanel || message == null || message.RemarkID == 0) return;

            // The remark ID is captured so the message can be found again after the await, when
            // the object may have been replaced.
            int remarkId = message.RemarkID;

            try
            {
                if (!setting.IsTranslationEnable) return;
                if (!force && HasTranslationForTargetLanguage(message, setting))
                {
                    message.IsTranslationDisplayReady = true;
                    return;
                }

                var sourceContent = message.Content;
                if (string.IsNullOrWhiteSpace(sourceContent)) return;

                var sourceLanguage = GetMessageSourceLanguage(message);
                // A forced language, used for edited sources, takes priority over the setting's
                // target language.
                var targetLanguageLabel = forcedTranslationLang ?? setting.TranslationLang;
                if (!PanelStreamTranslationLanguageHelper.ShouldRequestSecondaryTranslation(
                        AppContext.Settings?.RecordingSetting,
                        setting,
                        targetLanguageLabel))
                {
                    return;
                }

                // Without `force`, no request is made when the primary's translation can be reused
                // for this setting; a forced edit always asks for a fresh one.
                if (!force && ShouldReusePrimaryTranslationForSecondary(setting))
                {
                    return;
                }
                // A source and target that share a socket language need no request.
                if (IsSameSocketLanguage(sourceLanguage, ((LangEnumes)targetLanguageLabel).GetSocketLang()))
                {
                    return;
                }

                var targetLanguage = ((LangEnumes)targetLanguageLabel).GetSocketLang();
                var translation = await ChatGPTManage.RequestTranslation(sourceContent, sourceLanguage, targetLanguage);
                if (string.IsNullOrWhiteSpace(translation)) return;

                // While the request was pending, the message may have been removed, edited or
                // given a script translation, or the target language may have changed. All of
                // these are checked again on the UI thread, and the result is dropped on any
                // mismatch.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var target = FindMessageByRemarkIdSub(remarkId);
                    if (target == null
                        || target.RemarkID != remarkId
                        || target.HasScriptTranslation
                        || (forcedTranslationLang.HasValue
                            ? GetEditedSourceTranslationLang(target, GetEffectiveRecordingSetting()) != targetLanguageLabel
                            : GetEffectiveRecordingSetting().TranslationLang != setting.TranslationLang)
                        || !string.Equals(target.Content, sourceContent, StringComparison.Ordinal)
                        || IsSameSocketLanguage(GetMessageSourceLanguage(target), ((LangEnumes)targetLanguageLabel).GetSocketLang()))
                    {
                        return;
                    }

                    var currentSetting = GetEffectiveRecordingSetting();
                    if (!currentSetting.IsTranslationEnable) return;

                    target.TranslateContent = translation;
                    target.RawTranslateLanguage = (LangEnumes)targetLanguageLabel;
                    // The ready flag is set here only in translate-only mode; otherwise it is left
                    // to the other code that sets it.
                    if (currentSetting.IsOnlyTranslate)
                    {
                        target.IsTranslationDisplayReady = true;
                    }

                    ApplyDisplayModeLanguageColors(target);
                    target.NotifyAllPropertiesChanged();
                });
            }
            catch (Exception exception)
            {
                // Errors are logged and not thrown, because callers run this method without
                // awaiting it.
                ClsLog.Error(exception);
            }
        }
        /// <summary>
        /// When the network is down, a message is shown and no dialog is opened. Otherwise the
        /// password dialog opens with the current password and meeting ID, and the normal cursor is
        /// kept while it is open.
        /// </summary>
        private async void ClickSetMeetingPW(object sender, RoutedEventArgs e)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }

            CPasswordSetting dialog = new CPasswordSetting(RootContentDialogHost, this);
            await this.RunWithNormalCursorAsync(() => dialog.ShowSettingAsync(this.password, this.meetingId));
        }

    }
}
