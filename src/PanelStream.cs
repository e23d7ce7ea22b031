/*
 * Connects the captioning panel's recognition controls, header and toolbar layout, mouse cursors,
 * caption appearance and idle background to the mic toggle, the effective recording setting and
 * the main window. Outside callers switch recognition by setting the mic toggle's checked state.
 * They change languages by rewriting the effective recording setting and then re-sending the
 * language info; a primary panel passes button-text refreshes on to each open secondary panel. The
 * cursor code keeps a depth counter for dialog scopes and walks up the element tree under the
 * mouse to pick an override cursor. The idle background relies on a one-second timer and an
 * inactivity clock to decide sleep. Its event hooks are attached in InitializeBoardBackground and
 * detached in DisposeBoardBackground, so those two calls must be paired.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.UI.Shared;

namespace ZalreLia
{
    /// <summary>
    /// 複数チャンネル・複数パネルの字幕配信画面を担当する。
    /// </summary>
    public partial class PanelStream : CWindowBase, global::ZalreLia.Services.Meetings.ISubtitleEditorBackend, ZalreLia.Services.Meetings.ISubtitleLiveSummaryBackend, ZalreLia.UI.MessageEditing.ISubtitleScriptRegistrationBackend, IDisposable, global::ZalreLia.UI.Shared.ITranscriptionBoardLifecycle, global::ZalreLia.UI.Shared.ITranscriptionBoardSettingsTarget, global::ZalreLia.UI.Shared.ITranscriptionBoardDialogHost, global::ZalreLia.UI.Shared.ITranscriptionBoardMeetingDialogHost, global::ZalreLia.UI.Shared.ITranscriptionBoardDictionaryTarget, global::ZalreLia.UI.Shared.ITranscriptionBoardAlternativeTextTarget, global::ZalreLia.UI.Shared.ITranscriptionBoardMessageEditingTarget
    {
        /// <summary>
        /// Width below which the header drops the summary and settings buttons.
        /// </summary>
        private const double FullPrimaryHeaderMinimumWidth = 320;
        /// <summary>
        /// Ticks once a second for the sleep check and the clock of the board background.
        /// </summary>
        private DispatcherTimer backgroundTimer;
        private bool boardSleeping;
        private bool sleepMessagesCleared;
        /// <summary>
        /// Depth of nested RunWithNormalCursorAsync scopes.
        /// </summary>
        private int normalCursorScopeDepth;
        /// <summary>
        /// Set while Esc is held to leave quiet mode; cleared when the board is deactivated.
        /// </summary>
        private bool quietEscapeHeld;

        void global::ZalreLia.UI.Shared.ITranscriptionBoardSettingsTarget.ApplySpeechConfigurationChange(SpeechConfigurationChange change)
            => ChangeSpeechConfigProcess(
                change == SpeechConfigurationChange.Model,
                change == SpeechConfigurationChange.Microphone,
                change == SpeechConfigurationChange.Diarization);
        void global::ZalreLia.UI.Shared.ITranscriptionBoardSettingsTarget.SetAudioInformation(string text) => AudioInfoTxt.Content = text;
        /// <summary>
        /// The usage timer is set up on first request, which also fills the remaining-time text.
        /// </summary>
        string global::ZalreLia.UI.Shared.ITranscriptionBoardSettingsTarget.GetOrInitializeRecognitionUsageTimeText()
        {
            if (RecognitionUsageTime == null)
                InitUsageTimer();
            return RecognitionUsageTimeTxt.Content as string ?? string.Empty;
        }
        void global::ZalreLia.UI.Shared.ITranscriptionBoardSettingsTarget.RefreshTranslationSpeechAvailability() => HandleTranslationSpeechAvailabilityChanged();
        void global::ZalreLia.UI.Shared.ITranscriptionBoardSettingsTarget.RefreshLanguageButton() => SwitchLanguageButtonText();
        void global::ZalreLia.UI.Shared.ITranscriptionBoardSettingsTarget.RefreshSpeakerControls() => ChangeEditSpeakerListBtn();
        void global::ZalreLia.UI.Shared.ITranscriptionBoardDialogHost.LowerForDialog() => TopMostFalse();
        void global::ZalreLia.UI.Shared.ITranscriptionBoardDialogHost.RestoreTopmostAfterDialog() => Topmost = CurrentTopMostState;
        void global::ZalreLia.UI.Shared.ITranscriptionBoardDialogHost.RestoreTopmostWithChildWindows() => TopMostFallBack();
        IList<DisplayMessage> global::ZalreLia.UI.Shared.ITranscriptionBoardMessageEditingTarget.Messages => MeetingMessages;
        double global::ZalreLia.UI.Shared.ITranscriptionBoardMessageEditingTarget.MessageFontSize => GetEffectivePanelProperties().FontSize;
        void global::ZalreLia.UI.Shared.ITranscriptionBoardMessageEditingTarget.EditSpeakerLabel(string beforeLabel, string editedLabel, string remarkId)
            => EditDiarization(beforeLabel, editedLabel, remarkId);
        void global::ZalreLia.UI.Shared.ITranscriptionBoardSettingsTarget.RefreshAudioEventRecognition()
        {
            // Panels without standard mode features ignore this request entirely.
            if (UsesStandardModeFeatures)
                RefreshAudioEventRecognitionState();
        }
        void global::ZalreLia.UI.Shared.ITranscriptionBoardSettingsTarget.ResetDefaultLocation() => SetDefaultLocation();
        void global::ZalreLia.UI.Shared.ITranscriptionBoardSettingsTarget.LowerForSettingsDialog() => Topmost = false;
        /// <summary>
        /// Restores the saved CurrentTopMostState rather than forcing true, so a panel that was not
        /// topmost before the settings dialog stays that way.
        /// </summary>
        void global::ZalreLia.UI.Shared.ITranscriptionBoardSettingsTarget.RestoreTopmostAfterSettingsDialog() => Topmost = CurrentTopMostState;
        /// <summary>
        /// Is false when standard features are off, when MicButton is null (the property pattern
        /// fails on null), or when the toggle is unchecked.
        /// </summary>
        public bool IsRecognitionEnabled => UsesStandardModeFeatures && MicButton is { IsChecked: true };

        public bool SetRecognitionEnabled(bool enabled)
        {
            // Returns false without touching the toggle for a panel that is non-standard,
            // disposed, hidden or closed, or whose mic button is missing or disabled, for example
            // after ChangeNetworkAvailability(false).
            if (!UsesStandardModeFeatures || mIsDisposed || !IsVisible || IsClosed
                || MicButton == null || !MicButton.IsEnabled) return false;
            // Runs synchronously on the application dispatcher so callers on any thread can use
            // it.
            Application.Current.Dispatcher.Invoke(() => MicButton.IsChecked = enabled);
            // Reports the checked state after the assignment, not success.
            // SetRecognitionEnabled(false) therefore returns false even when it worked.
            return MicButton.IsChecked == true;
        }

        public void ApplyRecognitionLanguages(LangEnumes sourceLanguage,
            LangEnumes? translationLanguage)
        {
            // Skips all work when nothing differs. Example: Lang is 1 and translation is off; a
            // call with source 1 and a null translation matches all three tests and returns
            // without saving or reconfiguring. TranslationLang is compared only when a translation
            // language is given.
            var setting = GetEffectiveRecordingSetting();
            if (setting.Lang == (int)sourceLanguage
                && setting.IsTranslationEnable == translationLanguage.HasValue
                && (!translationLanguage.HasValue || setting.TranslationLang == (int)translationLanguage.Value))
            {
                return;
            }

            setting.Lang = (int)sourceLanguage;
            // A null translation language only turns translation off; the previous TranslationLang
            // value is kept in the setting.
            setting.IsTranslationEnable = translationLanguage.HasValue;
            if (translationLanguage.HasValue)
            {
                setting.TranslationLang = (int)translationLanguage.Value;
            }
            // Derived panels can return false here so that language changes stay in memory and are
            // not written to the saved settings.
            if (ShouldPersistRecognitionLanguageChanges)
            {
                AppContext.SaveSettings();
            }
            // Button text is refreshed before the language info is sent.
            // ChangeSpeechConfigProcess, with all three flags false, is handed to SendLangInfo as
            // the callback.
            SwitchLanguageButtonText();
            SendLangInfo(() => ChangeSpeechConfigProcess(false, false, false));
        }

        /// <summary>現在の言語選択が永続設定へ保存対象かを返す。</summary>
        protected virtual bool ShouldPersistRecognitionLanguageChanges => true;
        /// <summary>最前面表示を無効にする。</summary>
        public void TopMostFalse()
        {
            Topmost = false;
        }

        public void TopMostFallBack()
        {
            // Unlike the settings-dialog restore, this goes through ChildWindowActivationHelper
            // and also passes cCountDown.
            ChildWindowActivationHelper.RestoreTopmost(this, CurrentTopMostState,
                cCountDown);
        }

        /// <summary>
        ///ネットワーク接続状態を変更する
        /// </summary>
        /// <param name="isAvailable">接続時はTrue</param>
        public void ChangeNetworkAvailability(bool isAvailable)
        {
            // A hidden panel ignores network changes, so its controls keep whatever enabled state
            // they had before it was hidden.
            if (!IsVisible) return;
            if (!isAvailable)
            {
                // Invoke marshals to the UI thread synchronously, so the method can be called from
                // a network-event thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The toggle is unchecked before it is disabled, which turns recognition off.
                    // The restore branch re-enables the controls but leaves IsChecked false, so
                    // recognition stays off until the user turns it back on.
                    MicButton.IsChecked = false;
                    MicButton.IsEnabled = false;
                    TextFromVoice.IsEnabled = false;
                    TextGrid.IsEnabled = false;
                });
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MicButton.IsEnabled = true;
                    TextFromVoice.IsEnabled = true;
                    TextGrid.IsEnabled = true;
                });
            }
        }

        public void SwitchLanguageButtonText()
        {
            UpdateBottomToolbarLayout();
            cRecordingSettingSecondary?.RefreshRecognitionLanguages();
            // Only the primary panel passes the refresh on. Panels in the returned snapshot that
            // are already closed are skipped.
            if (IsPrimaryPanel && mainWindow != null)
            {
                foreach (var panelStream in mainWindow.GetSecondaryPanelsSnapshot())
                {
                    if (!panelStream.IsClosed)
                    {
                        panelStream.SwitchLanguageButtonText();
                    }
                }
            }
        }

        public void ChangeEditSpeakerListBtn()
        {
            UpdateBottomToolbarLayout();
        }

        public void ForcedTermination()
        {
            try
            {
                // Errors while closing are logged and swallowed, so a forced termination never
                // throws to its caller.
                ClosePanel();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        public void ForceCloseSubWindow()
        {
            try
            {
                // The panel leaves the main window's secondary list before closing.
                // isSubWindowClosing is true only for the duration of ClosePanel and is reset in
                // finally even when closing throws.
                mainWindow?.UnregisterSecondaryPanel(this);
                isSubWindowClosing = true;
                ClosePanel();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            finally
            {
                isSubWindowClosing = false;
            }
        }

        private async void ClickExport(object sender, RoutedEventArgs e)
        {
            // Export needs the network, so the check runs before any dialog is built; when
            // offline, only a message is shown.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }

            // The dialog is hosted in RootContentDialogHost and receives the meeting id converted
            // by ToInt and the meeting name currently shown in the header.
            var cExportBox = new CExportBox(RootContentDialogHost, this, meetingId.ToInt(),
                MeetingName.Text);
            // The arrow cursor is kept for as long as the export dialog is open.
            await RunWithNormalCursorAsync(cExportBox.ShowSettingAsync);
        }

        private void ClickYYEditor(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens a fixed web address through shell execute, which hands it to the default
                // browser. A launch failure is only logged.
                var psi = new System.Diagnostics.ProcessStartInfo(@"https://editor.example/")
                {
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>ダイアログまたは子ウィンドウの表示中に通常カーソルを維持する。</summary>
        private bool IsNormalCursorScopeActive => normalCursorScopeDepth > 0;

        /// <summary>
        /// The depth counter lets scopes nest. With two dialogs open the depth is 2; closing one
        /// drops it to 1, so IsNormalCursorScopeActive still holds the arrow until the second
        /// closes.
        /// </summary>
        private async Task RunWithNormalCursorAsync(Func<Task> action)
        {
            normalCursorScopeDepth++;
            Mouse.OverrideCursor = Cursors.Arrow;
            try { await action(); }
            finally
            {
                // Because this is in finally, the depth is decremented even when the action
                // throws, so a failed dialog cannot leave the panel stuck on the arrow cursor.
                normalCursorScopeDepth--;
                RestorePanelCursorAfterNormalCursorScope();
                RefreshHoverInputPanel();
            }
        }

        /// <summary>
        /// Same scope handling as the non-generic overload, but it passes the action's result
        /// through to the caller.
        /// </summary>
        private async Task<T> RunWithNormalCursorAsync<T>(Func<Task<T>> action)
        {
            normalCursorScopeDepth++;
            Mouse.OverrideCursor = Cursors.Arrow;
            try { return await action(); }
            finally
            {
                normalCursorScopeDepth--;
                RestorePanelCursorAfterNormalCursorScope();
                RefreshHoverInputPanel();
            }
        }

        private void RestorePanelCursorAfterNormalCursorScope()
        {
            RefreshPanelCursor();
        }

        private bool RequiresNormalPanelCursor
        {
            get
            {
                // Forces the arrow while quiet mode is suppressed, a cursor scope is active, a
                // snackbar is visible, the meeting context menu is open, or any owned window is
                // visible.
                if (quietState.Suppressed || IsNormalCursorScopeActive || IsSnackbarVisible
                    || (MeetingContextMenu?.IsOpen ?? false))
                    return true;
                return OwnedWindows.Cast<Window>().Any(w => w.IsVisible);
            }
        }

        private Cursor GetPanelCursor(DependencyObject source)
        {
            if (RequiresNormalPanelCursor) return Cursors.Arrow;
            // Walks from the element under the mouse up through its parents, and the first match
            // wins. Over a TextBox the walk hits TextBoxBase and returns IBeam before it reaches
            // the window. Only the bare window surface itself yields SizeAll, the drag cursor.
            for (var current = source; current != null; current = GetParentSafe(current))
            {
                if (ReferenceEquals(current, this)) return Cursors.SizeAll;
                if (current is TextBoxBase) return Cursors.IBeam;
                if (current is ButtonBase || current is ScrollBar || current is Thumb
                    || current is MenuItem || ReferenceEquals(current, InputGrid)) return Cursors.Arrow;
                // Any ancestor with its own Cursor set supplies that cursor, unless an earlier
                // rule already matched lower in the tree.
                if (current is FrameworkElement element && element.Cursor != null) return element.Cursor;
            }
            // Reached when the source is null, for example when the mouse is over nothing.
            return Cursors.Arrow;
        }

        private void RefreshPanelCursor()
        {
            // When DirectlyOver is not a DependencyObject, the cast gives null and the result is
            // the arrow.
            Mouse.OverrideCursor = GetPanelCursor(Mouse.DirectlyOver as DependencyObject);
        }

        protected override void OnPreviewMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            // Only movement over the header or the input grid counts as activity for quietState,
            // stamped with the quietClock time.
            if (GridHeader.IsMouseOver || InputGrid.IsMouseOver)
                quietState.Touch(quietClock.Elapsed);
            // Any maximized header drag is continued before the cursor is recomputed for the new
            // position.
            ContinueMaximizedHeaderDrag(e);
            RefreshPanelCursor();
        }
        protected override void OnSnackbarContentChanged()
        {
            base.OnSnackbarContentChanged();
            RefreshPanelCursor();
        }
        protected override void OnDeactivated(EventArgs e)
        {
            // Deactivation cancels the drag and clears the escape flag and pressed keys, so keys
            // released in another window are not treated as still held. The override is reset to
            // the arrow so it does not linger.
            CancelMaximizedHeaderDrag();
            quietEscapeHeld = false;
            keyHelper.ClearPressedKey();
            Mouse.OverrideCursor = Cursors.Arrow;
            base.OnDeactivated(e);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // The cursor is recomputed on return, because deactivation left it set to the arrow.
            RefreshPanelCursor();
        }

        /// <summary>
        /// Empty by default. ApplyTextAppearance calls it right after the caption orientation flags
        /// are updated.
        /// </summary>
        public virtual void RefreshTranslationMirrorSetting() { }

        private void ApplyMessageAppearance(StreammingPanelProperties panelProperties, RecordingSetting recordingSetting)
        {
            PrepareCaptionReloadRestore();
            // Orientation preparation runs only when the vertical flag changes, or when the
            // manuscript flag changes while the captions are vertical. Toggling manuscript on
            // horizontal captions skips it.
            if (IsVerticalCaption != panelProperties.IsVerticalText
                || (IsVerticalCaption && IsManuscriptCaption != panelProperties.IsManuscriptPaper))
            {
                PrepareCaptionOrientationChange();
            }
            transcriptScroll?.ResetLayout();

            var foreground = panelProperties.TextBrush;
            var backgroundBrush = panelProperties.BackgroundBrush;
            var panelBackgroundBrush = GetPanelBackgroundBrush(panelProperties);

            // In multi-color mode the text and pin border are plain white or black, chosen by the
            // dark-background flag, and the configured TextBrush is ignored.
            if (panelProperties.AllowMultiColor)
            {
                //マルチカラー対応の場合、テーマにより背景色を変更する
                lvMessages.Foreground = panelProperties.AllowBgDarkColor ? Brushes.White : Brushes.Black;
                ApplyPanelBackground(panelBackgroundBrush);
                PinButton.BorderBrush = panelProperties.AllowBgDarkColor ? Brushes.White : Brushes.Black;
            }
            else
            {
                lvMessages.Foreground = foreground;
                ApplyPanelBackground(panelBackgroundBrush);
                PinButton.BorderBrush = backgroundBrush;
            }

            // Re-applies color and mixer presentation to every message already shown, and raises
            // change notifications so existing rows repaint. Every item must be a DisplayMessage,
            // because the foreach cast throws otherwise.
            foreach (DisplayMessage item in lvMessages.Items)
            {
                ApplyMessageDisplayColor(item);
                ApplyMixerMessagePresentation(item);
                item.NotifyAllPropertiesChanged();
            }
        }
        private void RefreshParentBorder()
        {
            var properties = GetEffectivePanelProperties();
            ApplyPanelBackground(GetPanelBackgroundBrush(properties));
        }

        /// <summary>
        /// Multi-color mode uses solid black or white at EffectiveBackgroundOpacityPercent;
        /// otherwise the configured background brush is used as is.
        /// </summary>
        private System.Windows.Media.Brush GetPanelBackgroundBrush(Models.StreammingPanelProperties panelProperties)
            => panelProperties.AllowMultiColor
                ? ZalreLia.Models.BrushUtil.FromHexWithOpacityPercent(panelProperties.AllowBgDarkColor ? "#FF000000" : "#FFFFFFFF", panelProperties.EffectiveBackgroundOpacityPercent)
                : panelProperties.BackgroundBrush;

        private void ApplyPanelBackground(System.Windows.Media.Brush backgroundBrush)
        {
            // The window border is made transparent and the color is passed to the board
            // background, which draws behind the transparent message list. Only MessageBorder is
            // kept white.
            Border.BorderBrush = Brushes.Transparent;
            Border.Background = Brushes.Transparent;
            RefreshBoardBackground(backgroundBrush);
            lvMessages.Background = Brushes.Transparent;
            if (MessageBorder != null)
            {
                MessageBorder.Background = Brushes.White;
            }
        }
        private void ApplyTextAppearance(StreammingPanelProperties panelProperties, RecordingSetting recordingSetting)
        {
            IsVerticalCaption = panelProperties.IsVerticalText;
            // Manuscript layout applies only to vertical captions, so it is forced off for
            // horizontal text whatever the setting says.
            IsManuscriptCaption = IsVerticalCaption && panelProperties.IsManuscriptPaper;
            RefreshTranslationMirrorSetting();

            MeetingName.Visibility = panelProperties.AllowHeader ? Visibility.Visible : Visibility.Collapsed;
            NameArea.Visibility = panelProperties.AllowUserName ? Visibility.Visible : Visibility.Collapsed;
            // A 1-pixel top margin is what shows the split line; with a zero margin the line
            // disappears.
            SpliteLine.Margin = panelProperties.AllowSpliteLine ? new Thickness(0, 1, 0, 0) : new Thickness(0);

            voice = panelProperties.Voice;
            voiceSpeed = panelProperties.VoiceSpeed;
            lvMessages.FontSize = panelProperties.FontSize;
            lvMessages.FontFamily = new System.Windows.Media.FontFamily(panelProperties.Font);
            // Stroke size is FontSize / 18 when strokes are on; a font size of 36 gives 2. When
            // off it is set to 0.01 rather than 0.
            TextStroke.FontSize = panelProperties.AllowStroke ? panelProperties.FontSize / 18d : 0.01;
            TextStroke.Foreground = panelProperties.StrokeBrush;

            TranslateText.FontSize = panelProperties.TranslateFontSize;
            TranslateText.FontFamily = new System.Windows.Media.FontFamily(panelProperties.TranslateFont);
            TranslateStroke.FontSize = panelProperties.AllowTranslateStroke ? panelProperties.TranslateFontSize / 18d : 0.01;
            TranslateStroke.Foreground = panelProperties.TranslateStrokeBrush;

            // Needs translation enabled or Mixer mode. Then, with a MultiWindowProfile or on a
            // secondary panel, IsLanguageFlagVisible decides; a primary panel without a profile
            // uses AllowEmoji.
            var translationVisible = (recordingSetting.IsTranslationEnable || ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Mixer))
                && ((MultiWindowProfile != null) ? recordingSetting.IsLanguageFlagVisible
                : IsPrimaryPanel
                ? panelProperties.AllowEmoji
                : recordingSetting.IsLanguageFlagVisible);
            var translateAreaChanged = TranslateArea.Visibility != (translationVisible ? Visibility.Visible : Visibility.Collapsed);
            TranslateArea.Visibility = translationVisible ? Visibility.Visible : Visibility.Collapsed;
            // Wrap widths are measured again only when the translation column actually appeared or
            // vanished. The measurement is deferred to Render priority so it runs after the new
            // layout.
            if (translateAreaChanged)
            {
                // 表示列数の変更時に折り返し幅を測り直す。
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                    new Action(RefreshVisibleMessageLayout));
            }

            // Bottom margin: with translation on it equals FontSize. Otherwise it is half the size
            // above 20, else 10. Sizes of 30 and 16 give 15 and 10.
            var marginValue = recordingSetting.IsTranslationEnable
                ? panelProperties.FontSize
                : (panelProperties.FontSize > 20 ? panelProperties.FontSize / 2 : 10);
            ContentTest.Margin = new Thickness(0, 0, 0, marginValue);
            // The remark spacer follows the message font size but never exceeds 18.
            SpaceTest.FontSize = Math.Min(lvMessages.FontSize, 18);
            SpaceTest.Margin = new Thickness(0, panelProperties.RemarkMargin, 0, panelProperties.RemarkMargin);
        }

        private void ApplyPanelControlVisibility()
        {
            var isSecondaryPanel = !IsPrimaryPanel;
            // The local microphone appears only on the primary panel, and only when the derived
            // class allows it.
            var isLocalMicrophonePanel = !isSecondaryPanel && ShouldShowPrimaryMicrophoneButton;
            var usesStandardModeControls = ShouldShowStandardBoardControls;
            // The add-window button needs a primary panel whose main window has multi-panel
            // streaming enabled.
            var hasManagedSubpanel = IsPrimaryPanel && mainWindow != null && mainWindow.IsMultiPanelStreamEnabled();

            if (PinButton != null)
            {
                UpdatePinButton();
            }

            SetElementVisibility(ClearHost, IsPrimaryPanel);
            SetElementVisibility(PinHost, true);
            AddWindowHost.ToolTip = UI.MultiWindow.MultiWindowText.PresetTitle;
            SetElementVisibility(AddWindowHost, hasManagedSubpanel);
            SetElementVisibility(SpeechSettingHost, isSecondaryPanel && usesStandardModeControls);
            SetElementVisibility(RemoveWindowHost, isSecondaryPanel);
            SetElementVisibility(QuietWindowHost, isSecondaryPanel && usesStandardModeControls);
            IsMenuAvailable = IsPrimaryPanel && usesStandardModeControls;
            SetElementVisibility(MenuHost, IsMenuAvailable);

            SetElementVisibility(AddWindowButton, hasManagedSubpanel);
            SetElementVisibility(RemoveWindowButton, isSecondaryPanel);
            // Each column width mirrors its host's visibility: 28 pixels per header button, and
            // zero to collapse a column so hidden buttons leave no gap.
            SetColumnWidth(ClearColumn,
                IsPrimaryPanel ? GridLength.Auto : new GridLength(0));
            SetColumnWidth(PinColumn, new GridLength(28));
            SetColumnWidth(AddWindowColumn,
                hasManagedSubpanel ? new GridLength(28) : new GridLength(0));
            SetColumnWidth(SpeechSettingColumn,
                isSecondaryPanel && usesStandardModeControls ? new GridLength(28) : new GridLength(0));
            SetColumnWidth(QuietWindowColumn,
                isSecondaryPanel && usesStandardModeControls ? new GridLength(28) : new GridLength(0));
            SetColumnWidth(RemoveWindowColumn,
                isSecondaryPanel ? new GridLength(28) : new GridLength(0));
            SetColumnWidth(MenuColumn, IsMenuAvailable ? new GridLength(28) : new GridLength(0));
            // Before the first layout pass ActualWidth is 0, so the requested Width is used
            // instead.
            UpdateHeaderButtonLayout(ActualWidth > 0 ? ActualWidth : Width);
            UpdateBottomToolbarLayout();
            RefreshHoverInputPanel();

            SetElementVisibility(MicButton, isLocalMicrophonePanel);
            SetElementVisibility(MicCanvas, isLocalMicrophonePanel);
            SetElementVisibility(InputType, !isSecondaryPanel && usesStandardModeControls);
            SetElementVisibility(TTSButton, !isSecondaryPanel && usesStandardModeControls);
            SetElementVisibility(TextGrid, !isSecondaryPanel && usesStandardModeControls);
            SetColumnWidth(MicColumn, isLocalMicrophonePanel
                ? new GridLength(40)
                : new GridLength(0));
            SetColumnWidth(InputTypeColumn, isSecondaryPanel || !usesStandardModeControls
                ? new GridLength(0)
                : new GridLength(32));
            SetColumnWidth(TtsColumn, isSecondaryPanel || !usesStandardModeControls
                ? new GridLength(0)
                : GridLength.Auto);
            SetColumnWidth(TextInputColumn, isSecondaryPanel || !usesStandardModeControls
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star));
            SetColumnWidth(InputSeparatorColumn, new GridLength(0));

            if (lvMessages != null)
            {
                // The message context menu works only on a primary panel with standard controls.
                ContextMenuService.SetIsEnabled(lvMessages, IsPrimaryPanel && usesStandardModeControls);
            }

            if (!IsPrimaryPanel)
            {
                HidePrimaryOnlyMenuItems();
            }
        }

        private void UpdateHeaderButtonLayout(double windowWidth)
        {
            // Reads whether the add-window button is shown from the column width set in
            // ApplyPanelControlVisibility, so that method must set AddWindowColumn before this
            // runs.
            var hasManagedSubpanel = AddWindowColumn != null
                && AddWindowColumn.Width.Value > 0;
            // The header needs FullPrimaryHeaderMinimumWidth, plus 28 pixels when the add-window
            // column is shown. When the panel is narrower and that column is present, both
            // optional header buttons are hidden.
            var hasSufficientHeaderWidth = windowWidth >= FullPrimaryHeaderMinimumWidth
                + (hasManagedSubpanel ? 28 : 0);
            var showChatGPT = IsPrimaryPanel && ShouldShowStandardBoardControls && hasSufficientHeaderWidth;
            var showPanelSettings = IsPrimaryPanel
                && (!hasManagedSubpanel || hasSufficientHeaderWidth);
            SetElementVisibility(ChatGPTHost, showChatGPT);
            SetColumnWidth(ChatGPTColumn, showChatGPT ? new GridLength(28) : new GridLength(0));
            SetElementVisibility(PanelSettingHost, showPanelSettings);
            SetColumnWidth(PanelSettingColumn, showPanelSettings
                ? new GridLength(28)
                : new GridLength(0));
        }

        /// <summary>
        /// ローカルマイクを操作できるパネルかどうかを返す。
        /// </summary>
        protected virtual bool ShouldShowPrimaryMicrophoneButton => true;

        /// <summary>
        /// 標準ボードUIを表示するかを返す。派生クラスで表示を絞り込む場合に上書きする。
        /// </summary>
        protected virtual bool ShouldShowStandardBoardControls => true;

        /// <summary>
        /// Null elements are ignored, so callers can pass controls that may be absent.
        /// </summary>
        private static void SetElementVisibility(UIElement element, bool isVisible)
        {
            if (element != null)
            {
                element.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private static void SetColumnWidth(System.Windows.Controls.ColumnDefinition column, GridLength width)
        {
            if (column != null)
            {
                column.Width = width;
            }
        }

        /// <summary>
        /// Hides primary-only meeting menu items on secondary panels; nothing in this code shows
        /// them again.
        /// </summary>
        private void HidePrimaryOnlyMenuItems()
        {
            CheckMeetingUsers.Visibility = Visibility.Collapsed;
            ChangeMeetingName.Visibility = Visibility.Collapsed;
            LockMenu.Visibility = Visibility.Collapsed;
            ShowPwMenu.Visibility = Visibility.Collapsed;
            AddParticipants.Visibility = Visibility.Collapsed;
            InvitationCodeMenu.Visibility = Visibility.Collapsed;
            InvitationDeepLink.Visibility = Visibility.Collapsed;
            InvitationBrowserMenu.Visibility = Visibility.Collapsed;
            ExportMenu.Visibility = Visibility.Collapsed;
            RequestSummaryMenu.Visibility = Visibility.Collapsed;
            RequestAIGrarecoMenu.Visibility = Visibility.Collapsed;
            YYEditorMenu.Visibility = Visibility.Collapsed;
            FinishChannelMenu.Visibility = Visibility.Collapsed;
            RecogSettingMenu.Visibility = Visibility.Collapsed;
            CloseMenu.Visibility = Visibility.Collapsed;
        }

        private void BtnMouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                // Setting the element's own Cursor makes later GetPanelCursor walks that pass
                // through it return the arrow.
                element.Cursor = Cursors.Arrow;
            }
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        private void BtnMouseLeave(object sender, MouseEventArgs e)
        {
            RefreshPanelCursor();
        }

        private void TextMouseEnter(object sender, MouseEventArgs e)
        {
            // Shows IBeam over text unless a dialog, snackbar, menu or quiet state requires the
            // arrow.
            Mouse.OverrideCursor = RequiresNormalPanelCursor ? Cursors.Arrow : Cursors.IBeam;
        }

        private void TextMouseLeave(object sender, MouseEventArgs e)
        {
            RefreshPanelCursor();
        }

        private void InitializeBoardBackground()
        {
            // Ticks once a second, both to check whether the board should sleep and to update the
            // clock.
            backgroundTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            backgroundTimer.Tick += BackgroundTimerTick;
            // These handlers are removed in DisposeBoardBackground. Calling this more than once
            // per window would subscribe them twice.
            IsVisibleChanged += BoardVisibilityChanged;
            StateChanged += BoardWindowStateChanged;
            Closed += BoardClosed;
            Loaded += BoardLoaded;
        }

        private void BoardLoaded(object sender, RoutedEventArgs e)
        {
            UpdateBackgroundLifetime();
        }

        private void BoardClosed(object sender, EventArgs e)
        {
            DisposeBoardBackground();
        }

        private void BoardVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateBackgroundLifetime();
            if (IsVisible)
            {
                // After the window is shown, the lifetime update is queued again on the dispatcher
                // to run once the current visibility change completes.
                Dispatcher.BeginInvoke(new Action(UpdateBackgroundLifetime));
            }
        }

        private void BoardWindowStateChanged(object sender, EventArgs e)
        {
            UpdateBackgroundLifetime();
        }

        private void UpdateBackgroundLifetime()
        {
            // While disposed, closed, hidden or minimized, the timer stops and media and clock
            // motion are released. Only RefreshBoardBackground starts the timer again.
            if (mIsDisposed || IsClosed || !IsVisible || WindowState == WindowState.Minimized)
            {
                backgroundTimer?.Stop();
                ReleaseKeywordMedia();
                BoardBackground.ReleaseMedia();
                BoardBackground.SuspendClockMotion();
                return;
            }
            // Becoming visible or restored counts as activity, so the inactivity clock restarts
            // and the board wakes up.
            backgroundInactivity.Restart();
            RefreshBoardBackground();
        }

        private void BackgroundTimerTick(object sender, EventArgs e)
        {
            // When no background settings exist, defaults are used so the sleep check still works.
            var settings = AppContext.Settings.StreammingPanelProperties.Background ?? new Models.BoardBackgroundSettings();
            RefreshKeywordMedia();
            // A full refresh runs only when the sleep decision flips, and active keyword media
            // keeps the board awake. While already asleep, each tick only updates the clock.
            if (!HasKeywordMedia && settings.ShouldSleep(backgroundInactivity.Elapsed) != boardSleeping)
            {
                RefreshBoardBackground();
                return;
            }
            if (boardSleeping) BoardBackground.UpdateClock();
        }

        /// <summary>字幕の受信でスリープを解除する。</summary>
        private void NotifyBoardSpeechActivity()
        {
            // The inactivity clock restarts on every received caption. A redraw happens only if
            // the board was sleeping.
            if (mIsDisposed || IsClosed || !IsVisible) return;
            backgroundInactivity.Restart();
            if (boardSleeping) RefreshBoardBackground();
        }

        private void RefreshBoardBackground(System.Windows.Media.Brush color = null)
        {
            if (mIsDisposed || IsClosed || BoardBackground == null) return;
            var properties = GetEffectivePanelProperties();
            var settings = properties.Background ?? new Models.BoardBackgroundSettings();
            RefreshKeywordMedia();
            // Sleep requires no active keyword media and an inactivity time long enough for the
            // settings' ShouldSleep test.
            boardSleeping = !HasKeywordMedia && settings.ShouldSleep(backgroundInactivity.Elapsed);
            // Resetting on wake lets the next sleep clear the messages once more.
            if (!boardSleeping) sleepMessagesCleared = false;
            var hideMessages = boardSleeping
                && settings.SleepDisplay is Models.BoardSleepDisplay.Media or Models.BoardSleepDisplay.Clock;
            MeetingArea.Visibility = hideMessages ? Visibility.Hidden : Visibility.Visible;
            var showClock = hideMessages && settings.SleepDisplay == Models.BoardSleepDisplay.Clock;
            var activeMedia = hideMessages ? settings.SleepMediaPath : settings.MediaPath;
            // The clock shows no media. Sleep media is classed as video or image by its path. An
            // awake board uses the configured kind with MediaPath.
            var kind = showClock ? Models.BoardBackgroundKind.None
                : hideMessages
                ? (ZalreLia.UI.Shared.Controls.BoardBackgroundView.IsVideo(activeMedia) ? Models.BoardBackgroundKind.Video : Models.BoardBackgroundKind.Image)
                : settings.Kind;
            if (IsVisible && WindowState != WindowState.Minimized)
            {
                // The messages are cleared at most once per sleep period because of the
                // sleepMessagesCleared guard.
                if (boardSleeping && settings.ShouldClearMessagesOnSleep
                    && !sleepMessagesCleared)
                {
                    sleepMessagesCleared = true;
                    ClearMessagesOnly();
                }
                // An explicit color from ApplyPanelBackground overrides the computed panel brush;
                // a null color falls back to it.
                BoardBackground.Apply(kind, activeMedia, color ?? GetPanelBackgroundBrush(properties),
                    properties.Opacity, showClock, hideMessages ? settings.SleepMediaLayout : settings.MediaLayout,
                    settings.ClockTimeFormat, settings.ClockDateFormat, settings.ClockProtection, settings.EffectiveClockFontFamily);
                // The timer keeps running while a sleep display is configured, keyword media is
                // active, or any keyword entries exist; otherwise it stops to save ticks.
                if (settings.SleepDisplay != Models.BoardSleepDisplay.None || HasKeywordMedia
                    || AppContext.Settings.KeywordMedia?.Entries?.Count > 0) backgroundTimer?.Start();
                else backgroundTimer?.Stop();
            }
        }

        private void DisposeBoardBackground()
        {
            // The timer and handlers belong to the UI dispatcher, so a call from another thread is
            // re-run there synchronously through Invoke.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(DisposeBoardBackground));
                return;
            }
            backgroundTimer?.Stop();
            ClearKeywordMedia();
            if (backgroundTimer != null)
            {
                backgroundTimer.Tick -= BackgroundTimerTick;
            }
            // Nulling the timer makes later backgroundTimer?. calls do nothing after disposal.
            backgroundTimer = null;
            IsVisibleChanged -= BoardVisibilityChanged;
            StateChanged -= BoardWindowStateChanged;
            // The BoardClosed handler detaches itself here, so the disposal runs only once per
            // subscription.
            Closed -= BoardClosed;
            Loaded -= BoardLoaded;
            BoardBackground?.ReleaseMedia();
            BoardBackground?.SuspendClockMotion();
        }

        private void RecreateVerticalCaptionHistoryPanel()
        {
            // Only vertical captions need the horizontal panel; horizontal captions keep the
            // existing items panel.
            if (!IsVerticalCaption) return;

            // Vertical text flows as columns, so history items are stacked horizontally and stay
            // virtualized. SetCurrentValue changes the panel without removing a binding or style
            // set on ItemsPanel.
            var stackFactory = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
            stackFactory.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Horizontal);
            lvMessages.SetCurrentValue(ItemsControl.ItemsPanelProperty,
                new ItemsPanelTemplate(stackFactory));
        }

    }
}
