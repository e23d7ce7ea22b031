/*
 * Runs a reusable popup for correcting one utterance. ShowSetting builds a navigator over the
 * board's messages, selects the one matching remarkId and shows the window. Each selection fills
 * the editor through SetUI and starts a background audio download, whose result is applied on the
 * UI thread only if no newer selection has happened; the playback controls stay disabled until
 * then. Submitting copies the editor state on the UI thread, sends it from a worker thread and
 * handles the result back on the UI thread. Keyboard focus in the text box tells other
 * participants when editing starts and stops, and closing only hides the window.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using ZalreLia.Models;
using Websocket.Client;
using Microsoft.Win32;
using System.Windows.Input;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.UI.Shared;
using ZalreLia.UI.MessageEditing;
using ZalreLia.Services.Meetings;

namespace ZalreLia.Controls
{
    public partial class CEditingMessage : CPopupWindowBase
    {
        /// <summary>
        /// The repeat button's current glyph is the only record of the repeat state;
        /// RepeatBtnSwitchHandle and RecordEnded both compare against these two constants.
        /// </summary>
        private const string RepeatOffGlyph = "\uE8EE";
        private const string RepeatOnceGlyph = "\uE8ED";
        private readonly ITranscriptionBoardMessageEditingTarget editingTarget;
        private MessageEditingPlaybackController playback;
        private string _audioPath;
        private string userCode;
        private MessageEditingNavigator navigator;
        /// <summary>
        /// Incremented on every selection so that a slow download for an earlier message can
        /// recognise it is stale and drop its result.
        /// </summary>
        private int audioLoadRequestId;
        /// <summary>
        /// Must be set before ShowSetting, which looks it up; SetUI then overwrites it with each
        /// selected message's RemarkID, and StartEdit, StopEdit and the label edit all read it.
        /// </summary>
        public int remarkId { get; set; }
        public string rawLang {  get; set; }
        internal IMeetingMessageTransport MessageTransport { get; set; }
        private DisplayMessage selectedMessage { get; set; }
        public bool isPlaying => playback?.IsPlaying ?? false;
        /// <summary>
        /// Holds the speaker label as it was when the label box gained focus, so
        /// LostFocusSpeakerName can send both the old and the new text.
        /// </summary>
        private string beforeEditLabel = "";

        internal CEditingMessage(ITranscriptionBoardMessageEditingTarget editingTarget, bool isTopmost) : base(null, isTopmost)
        {
            this.editingTarget = editingTarget ?? throw new ArgumentNullException(nameof(editingTarget));
            this.InitializeComponent();
            this.Closing += panelClosing;
            base.ShowInTaskbar = true;
            // Built after InitializeComponent because the named controls it receives exist only
            // once the XAML has loaded.
            this.playback = new MessageEditingPlaybackController(
                RecordControl,
                Slider,
                CurrentDurationTimeTxt,
                TotalDurationTimeTxt,
                PlayBtn,
                FastForward5Btn,
                Rewind5Btn,
                PreviousRecord,
                NextRecord,
                PlayBtnIcon);
        }

        private void panelClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // During application shutdown the close is allowed to proceed; otherwise it is
            // cancelled and the window is hidden, so the same instance can be shown again by
            // ShowSetting.
            if (App.IsAppExitRequested || System.Windows.Application.Current?.Dispatcher?.HasShutdownStarted == true)
            {
                return;
            }
            Hide();
            e.Cancel = true;
        }

        /// <summary>
        /// Wired to the message box's PreviewKeyDown. The modifier test requires Control alone, so
        /// Ctrl+Shift+Left does nothing.
        /// </summary>
        private void KeyDownHandle(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Left)
            {
                this.ProcessPrevious();
            }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Right)
            {
                this.ProcessNext();
            }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Enter)
            {
                ProcessEdit();
            }
            // Escape only leaves the maximized state; in a normal window it is not handled here.
            if (e.Key == Key.Escape && this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
                e.Handled = true;
            }
        }

        public void ShowSetting()
        {
            // The board is lowered even when no message matches, in which case the window is not
            // shown and the playback controls stay disabled.
            editingTarget.LowerForDialog();
            ChangeEnableStateControls(false);
            // A fresh navigator is built on every call, so it reflects the board's current message
            // list.
            navigator = new MessageEditingNavigator(editingTarget.Messages, true);
            if (navigator.TrySelectLastByRemarkId(remarkId, out DisplayMessage message))
            {
                SelectMessage(message);
                // Clears the red rejection border that ProcessEdit may have left from an earlier
                // session.
                MessageEditBox.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#707070");
                // A hidden instance is made visible again rather than shown a second time.
                if (Visibility == Visibility.Hidden)
                {
                    Visibility = Visibility.Visible;
                }
                else
                {
                    Show();
                }
            }
        }

        private void SelectMessage(DisplayMessage message)
        {
            // selectedMessage must be assigned before SetUI, which reads its Editing flag and
            // ShowEditingNotice compares against it.
            selectedMessage = message;
            SetUI(message);
            int remarkId = message.RemarkID;
            // Read after SetUI, which has just stored the new message's audio path in _audioPath.
            string audioPath = this._audioPath;
            int requestId = ++audioLoadRequestId;
            LoadAudioFile(remarkId, audioPath, requestId);
        }

        private void LoadAudioFile(int expectedRemarkId, string audioPath, int requestId)
        {
            BackgroundThreadHelper.Start(() =>
            {
                try
                {
                    var wavPath = ZalreLia.Infrastructure.Storage.AudioStoreHelper.DownloadRemarkAudioAsWav(AppContext.User.Version, audioPath);
                    if (string.IsNullOrEmpty(wavPath))
                    {
                        return;
                    }
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Example: selecting message A takes request 1, and moving quickly to B
                        // takes request 2. When A's download finishes afterwards, 1 is not 2, so
                        // B's player is left untouched.
                        if (requestId != audioLoadRequestId || remarkId != expectedRemarkId)
                        {
                            return;
                        }
                        // Playback controls are enabled only once a source is set; if the download
                        // yields an empty path or throws, they stay disabled.
                        this.RecordControl.Source = new System.Uri(wavPath);
                        ChangeEnableStateControls(true);
                    });
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            });
        }

        private void StopPlaybackForNavigation()
        {
            playback.StopForNavigation();
        }

        private void ShowEditingNotice(string text, DisplayMessage message)
        {
            // Deferred to Loaded priority so the snackbar appears after the window is shown. The
            // notice is dropped if the window is hidden or the user has moved to another message
            // by then.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                if (!IsVisible || !ReferenceEquals(selectedMessage, message))
                {
                    return;
                }
                AppSnackbarService.Show(
                    text,
                    this,
                    Wpf.Ui.Controls.ControlAppearance.Light);
            }));
        }

        private void SetUI(DisplayMessage message)
        {
            remarkId = message.RemarkID;
            rawLang = message.RawLanguage;
            // The keyboard emoji marker is stripped for editing, and Tag records whether it was
            // there so ProcessEdit can put it back.
            MessageEditBox.Text = ZalreLia.Extensions.DisplayMessageEx.CleanKeyboardEmoji(message.Content, out bool hasKeyboardEmoji);
            MessageEditBox.Tag = hasKeyboardEmoji;
            MessageEditBox.FontSize = editingTarget.MessageFontSize;
            // A message another user is editing, or one that is not yet Final, is shown read-only
            // with a grey background and a notice; only Final messages with no other editor can be
            // edited.
            if (selectedMessage.Editing)
            {
                MessageEditBox.IsEnabled = false;
                MessageEditBox.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);
                ShowEditingNotice(ZalreLia.Properties.Resources.AnotherUserEditing, message);
            }
            else if (message.Status != Enumes.MessageStatusEnum.Final)
            {
                MessageEditBox.IsEnabled = false;
                MessageEditBox.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);
                ShowEditingNotice(ZalreLia.Properties.Resources.UnconfirmedStatement, message);
            }
            else
            {
                MessageEditBox.IsEnabled = true;
                MessageEditBox.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            }

            UserName.Text = message.UserName;
            userCode = message.UserCode;
            Avatar.ImageSource = message.Avatar;
            this._audioPath = message.AudioPath;
            if (message.Label != "")
            {
                Label.Text = message.Label;
                this.LabelGrid.Visibility = Visibility.Visible;
            }
            else
            {
                LabelGrid.Visibility = Visibility.Collapsed;
            }
        }

        private void GotFocusSpeakerName(object sender, RoutedEventArgs e)
        {
            var tb = sender as System.Windows.Controls.TextBox;
            // The field is shared by all speaker label boxes, so it is valid only between this
            // focus and the matching LostFocus.
            beforeEditLabel = tb.Text;
        }

        private void LostFocusSpeakerName(object sender, RoutedEventArgs e)
        {
            var tb = sender as System.Windows.Controls.TextBox;
            var speakerName = tb.Text;
            var beforeEdit = beforeEditLabel;
            // Sent on every focus loss, even when the text did not change, with remarkId passed as
            // a string.
            editingTarget.EditSpeakerLabel(beforeEdit, speakerName, remarkId.ToString());
            beforeEditLabel = "";
        }

        private void KeyDownSpeakerName(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Moving focus to OK makes the label box lose focus, which commits the label
                // through LostFocusSpeakerName.
                OkBtn.Focus();
            }
        }

        private void ClickCancelHandle(object sender, RoutedEventArgs e)
        {
            editingTarget.RestoreTopmostAfterDialog();
            if (playback.IsPlaying)
            {
                playback.StopAndReset();
            }
            // Taking focus off the message and label boxes fires StopEdit and any pending label
            // commit before the window hides.
            OkBtn.Focus();
            this.Hide();
        }

        private void ProcessEdit()
        {
            // The token is checked on the UI thread before any work starts; on failure only the
            // timeout alert is shown.
            if (!ZalreLia.Extensions.TokenEx.CheckToken(MainWindow.Instance.ApiContext))
            {
                MainWindow.Instance.OpenAlertTimeout();
                return;
            }
            BackgroundThreadHelper.Start(() =>
            {
                try
                {
                    string inputContent = null;
                    int targetRemarkId = 0;
                    DisplayMessage targetMessage = null;
                    string targetRawLang = null;
                    // The editor state is copied on the UI thread in one step, so moving to
                    // another message during the submission cannot change which remark or text is
                    // sent.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Puts back the keyboard emoji marker that SetUI removed when Tag recorded
                        // it.
                        inputContent = (MessageEditBox.Tag as bool? == true ? "⌨\uFE0F" : string.Empty) + MessageEditBox.Text;
                        targetRemarkId = remarkId;
                        targetMessage = selectedMessage;
                        targetRawLang = rawLang;
                    });
                    var result = MessageEditingSubmission.Submit(
                        MessageTransport,
                        targetRemarkId,
                        inputContent,
                        targetMessage.RawContent,
                        targetRawLang);
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // A rejected edit marks the box border red and keeps the window open for
                        // further editing; a network failure only shows a popup. On success the
                        // board regains topmost, but the window stays open.
                        if (result == MessageEditingSubmissionResult.EmptyContent)
                        {
                            MessageEditBox.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#E95856");
                            return;
                        }
                        if (result == MessageEditingSubmissionResult.NetworkUnavailable)
                        {
                            PopupHelper.ShowMessage(ZalreLia.Contanst.MessageDefault.NetworkDisconnect);
                            return;
                        }
                        OkBtn.Focus();
                        editingTarget.RestoreTopmostAfterDialog();
                    });
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            });
        }
        private void ClickOkHandle(object sender, RoutedEventArgs e)
        {
            this.ProcessEdit();
        }
        private void ProcessPrevious()
        {
            // Moving focus to OK first fires StopEdit and the label commit while remarkId still
            // refers to the message being left.
            OkBtn.Focus();
            StopPlaybackForNavigation();

            ChangeEnableStateControls(false);
            // At the first message nothing changes, so the disabled controls are re-enabled at
            // once; otherwise they stay disabled until the new audio loads.
            if (!navigator.TryMovePrevious(out DisplayMessage message))
            {
                ChangeEnableStateControls(true);
                return;
            }
            SelectMessage(message);
        }
        private void ClickPreviousHandle(object sender, RoutedEventArgs e)
        {
            this.ProcessPrevious();
        }
        private void ProcessNext()
        {
            // Same order as ProcessPrevious: focus leaves the editor and playback stops before
            // remarkId changes.
            OkBtn.Focus();
            StopPlaybackForNavigation();

            ChangeEnableStateControls(false);
            if (!navigator.TryMoveNext(out DisplayMessage message))
            {
                ChangeEnableStateControls(true);
                return;
            }
            SelectMessage(message);
        }
        private void ClickNextHandle(object sender, RoutedEventArgs e)
        {
            this.ProcessNext();
        }
        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && Mouse.OverrideCursor.Equals(Cursors.Arrow))
            {
                DragMove();
                RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left) { RoutedEvent = MouseLeftButtonUpEvent });
            }
        }

        private void RepeatBtnSwitchHandle(object sender, RoutedEventArgs e)
        {
            // Any glyph other than RepeatOnceGlyph counts as off, so the first click turns repeat
            // on. The tooltip and accessible name are switched to the text for the opposite
            // action.
            var repeatOn = RepeatBtnIcon.Glyph != RepeatOnceGlyph;
            RepeatBtnIcon.Glyph = repeatOn ? RepeatOnceGlyph : RepeatOffGlyph;
            string label = repeatOn ? "繰り返し再生をオフにする" : "繰り返し再生をオンにする";
            if (sender is System.Windows.Controls.Button button)
            {
                button.ToolTip = label;
                System.Windows.Automation.AutomationProperties.SetName(button, label);
            }
        }

        private void PlayBtnSwitchHandle(object sender, RoutedEventArgs e)
        {
            playback.TogglePlay();
        }

        private void RecordControlLoaded(object sender, RoutedEventArgs e)
        {
            playback.Prepare();
        }

        private void RecordControlOpened(object sender, RoutedEventArgs e)
        {
            playback.Opened();
        }

        private void RecordEnded(object sender, RoutedEventArgs e)
        {
            // Passes true when repeat is off, letting the playback controller decide between
            // stopping and replaying.
            playback.Ended(RepeatBtnIcon.Glyph == RepeatOffGlyph);
        }

        private void RecordBackwardClick(object sender, RoutedEventArgs e)
        {
            playback.Seek(-5);
        }

        private void RecordForwardClick(object sender, RoutedEventArgs e)
        {
            playback.Seek(5);
        }

        private void Slider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            playback.CompleteDrag();
        }

        private void Slider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            playback.BeginDrag();
        }

        private void ChangeEnableStateControls(bool state)
        {
            playback.SetEnabled(state);
        }

        private void PreviousRecordClickHandle(object sender, RoutedEventArgs e)
        {
            // true selects the previous boundary and false the next, matching the PreviousRecord
            // and NextRecord buttons.
            playback.SeekBoundary(true);
        }

        private void NextRecordClickHandle(object sender, RoutedEventArgs e)
        {
            playback.SeekBoundary(false);
        }

        private void SliderPreviewMouseMoveHandle(object sender, MouseEventArgs e)
        {
            // Drag previews are sent only while the left button is held, so moving the mouse over
            // the slider without dragging has no effect.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                playback.PreviewDrag();
            }
        }

        /// <summary>
        /// Wired to the message box's GotKeyboardFocus; when no transport is set, nothing is sent.
        /// </summary>
        void StartEdit(object sender, EventArgs e)
        {
            MessageTransport?.NotifyEditStarted(this.remarkId, AppContext.User.UserCode);
        }
        /// <summary>
        /// Wired to LostKeyboardFocus; it uses whichever remarkId is current, which is why
        /// navigation and cancel move focus away before changing or hiding the message.
        /// </summary>
        void StopEdit(object sender, EventArgs e)
        {
            MessageTransport?.NotifyEditEnded(this.remarkId, AppContext.User.UserCode);
        }
    }
}
