/*
 * Edits one transcribed caption message at a time: ShowSetting builds a navigator over the shared
 * message store, and every selection goes through SelectMessage, which fills the form with SetUI
 * and starts a background audio download. The download result is applied only if it is still the
 * latest request. Playback, the slider and its buttons are handed to a
 * MessageEditingPlaybackController built over the named controls. Keyboard focus entering and
 * leaving the message box sends edit-start and edit-end frames on the socket for the current
 * remarkId, so navigation moves focus to OK before changing the selection. Edits are submitted on
 * a background thread and their result is applied back on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NAudio.Wave;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Panels;
using ZalreLia.UI.Shared;
using Websocket.Client;

namespace ZalreLia.Controls
{
    /// <summary>
    /// Interaction logic for CEditingMessageHistory.xaml
    /// </summary>
    public partial class CEditingMessageHistory : CPopupWindowBase
    {
        /// <summary>
        /// The icon's current glyph is the only record of the repeat state, and the XAML starts the
        /// icon on RepeatOffGlyph.
        /// </summary>
        private const string RepeatOffGlyph = "\uE8EE";
        private const string RepeatOnceGlyph = "\uE8ED";

        private PanelHistory panelStream;
        /// <summary>
        /// Remark ID of the shown message; SetUI overwrites it, the socket edit frames and the
        /// label edit send it, and audio loads compare against it.
        /// </summary>
        public int remarkId { get; set; }
        public WebsocketClient? ws { get; set; }
        private DisplayMessage? selectedMessage { get; set; }

        public bool isPlaying => playback?.IsPlaying ?? false;

        private MessageEditingPlaybackController playback = null!;
        private string? _audioPath;
        private string? userCode;
        private MessageEditingNavigator? navigator;
        /// <summary>
        /// Incremented on every selection, and a finished download is applied only if its captured
        /// number still matches: selecting message A (1) and then B (2) before A's file arrives
        /// makes A's callback see 1 != 2 and drop it.
        /// </summary>
        private int audioLoadRequestId;

        /// <summary>
        /// The owner window must be a PanelHistory or the cast throws; the base gets no parent
        /// window.
        /// </summary>
        public CEditingMessageHistory(CWindowBase window, bool isTopmost) : base(null, isTopmost)
        {
            panelStream = (PanelHistory)window;

            InitializeComponent();
            ShowInTaskbar = true;

            playback = new MessageEditingPlaybackController(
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

        /// <summary>
        /// Wired to PreviewKeyDown of the message box, so the shortcuts run before the box handles
        /// the keys; Modifiers must be exactly Control, so Ctrl+Shift+Right does nothing here.
        /// </summary>
        private void KeyDownHandle(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Left)
            {
                ProcessPrevious();
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Right)
            {
                ProcessNext();
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Return)
            {
                ProcessEdit();
            }
        }

        public void ShowSetting()
        {
            if (PanelHistory.Instance != null)
            {
                PanelHistory.Instance.Topmost = false;
            }
            // Playback stays disabled until LoadAudioFile applies a source; if no message has the
            // current remarkId, the window is not shown at all.
            ChangeEnableStateControls(false);
            navigator = new MessageEditingNavigator(MessageStorage.Messages, false);
            if (navigator.TrySelectLastByRemarkId(remarkId, out var message))
            {
                SelectMessage(message);
                // Resets the border to gray, clearing the red marker ProcessEdit sets for a
                // pending submission.
                MessageEditBox.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString("#707070")!;
                // A window hidden by Cancel is shown again by changing Visibility rather than
                // calling Show.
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
            selectedMessage = message;
            // SetUI must run first: it sets _audioPath and remarkId, which the load below reads
            // and later compares against.
            SetUI(message);
            LoadAudioFile(message.RemarkID, _audioPath!, ++audioLoadRequestId);
        }

        private void LoadAudioFile(int expectedRemarkId, string audioPath, int requestId)
        {
            BackgroundThreadHelper.Start(() =>
            {
                try
                {
                    var wavPath = AudioStoreHelper.DownloadRemarkAudioAsWav(AppContext.User.Version, audioPath);
                    // An empty result leaves the playback controls in the disabled state the
                    // caller set.
                    if (string.IsNullOrEmpty(wavPath))
                    {
                        return;
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Applied only if no newer selection has started and the shown remark is
                        // still the one this load was for.
                        if (requestId != audioLoadRequestId || remarkId != expectedRemarkId)
                        {
                            return;
                        }

                        RecordControl.Source = new Uri(wavPath);
                        ChangeEnableStateControls(true);
                    });
                }
                catch (Exception ex)
                {
                    // Failures are logged only, and playback stays disabled for this message.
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
            // Deferred to Loaded priority so it runs after pending layout work, then dropped if
            // the popup was hidden or another message was selected meanwhile, compared by
            // reference.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                if (IsVisible && ReferenceEquals(selectedMessage, message))
                {
                    AppSnackbarService.Show(text, this, Wpf.Ui.Controls.ControlAppearance.Light);
                }
            }));
        }

        private void SetUI(DisplayMessage message)
        {
            remarkId = message.RemarkID;
            MessageEditBox.Text = message.DisplayValue;
            MessageEditBox.FontSize = panelStream.lvMessages.FontSize;
            // A message another user is editing, or one whose status is not Final, is shown
            // read-only on gray with a snackbar notice; only Final messages not being edited can
            // be changed.
            if (message.Editing)
            {
                MessageEditBox.IsEnabled = false;
                MessageEditBox.Background = new SolidColorBrush(Colors.LightGray);
                ShowEditingNotice(ZalreLia.Properties.Resources.AnotherUserEditing, message);
            }
            else if (message.Status != ZalreLia.Enumes.MessageStatusEnum.Final)
            {
                MessageEditBox.IsEnabled = false;
                MessageEditBox.Background = new SolidColorBrush(Colors.LightGray);
                ShowEditingNotice(ZalreLia.Properties.Resources.UnconfirmedStatement, message);
            }
            else
            {
                MessageEditBox.IsEnabled = true;
                MessageEditBox.Background = new SolidColorBrush(Colors.White);
            }
            UserName.Text = message.UserName;
            userCode = message.UserCode;
            Avatar.ImageSource = message.Avatar;
            // Kept for SelectMessage, which passes it to the audio download right after this
            // method returns.
            _audioPath = message.AudioPath;

            if (message.Label != "")
            {
                Label.Text = message.Label;
                LabelGrid.Visibility = Visibility.Visible;
            }
            else
            {
                LabelGrid.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Label text at the moment the box gained focus, so the focus-loss handler can send the
        /// old and new label together.
        /// </summary>
        private string beforeEditLabel = "";
        private void GotFocusSpeakerName(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            beforeEditLabel = box!.Text;
        }

        private void LostFocusSpeakerName(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            var afterEdit = box!.Text;
            var oldName = beforeEditLabel;
            // Sent on every focus loss, also when the text is unchanged.
            panelStream.EditDiarization(oldName, afterEdit, remarkId.ToString());
            beforeEditLabel = "";
        }

        private void KeyDownSpeakerName(object sender, KeyEventArgs e)
        {
            // Enter commits the label indirectly: moving focus to OK raises LostFocusSpeakerName,
            // which sends the change.
            if (e.Key == Key.Enter)
            {
                OkBtn.Focus();
            }
        }

        private void ClickCancelHandle(object sender, RoutedEventArgs e)
        {
            if (PanelHistory.Instance != null)
            {
                PanelHistory.Instance.Topmost = PanelHistory.Instance.CurrentTopMostState;
            }
            if (playback.IsPlaying)
            {
                playback.StopAndReset();
            }
            // Taking focus away from the message box raises StopEdit, so the edit-end frame goes
            // out before the window hides.
            OkBtn.Focus();
            Hide();
        }

        private void ProcessEdit()
        {
            // With an expired token the timeout alert opens and nothing is submitted.
            if (!MainWindow.Instance.ApiContext.CheckToken(false, null, null))
            {
                MainWindow.Instance.OpenAlertTimeout();
                return;
            }
            // Run asynchronously
            BackgroundThreadHelper.Start(() =>
            {
                try
                {
                    // Capture data on the main (UI) thread
                    string? inputContent = null;
                    int targetRemarkId = 0;
                    DisplayMessage? targetMessage = null;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        inputContent = MessageEditBox.Text;
                        targetRemarkId = remarkId;
                        targetMessage = selectedMessage;
                    });

                    // Perform operations on a new thread
                    var result = MessageEditingSubmission.Submit(
                        ws!,
                        targetRemarkId,
                        inputContent,
                        targetMessage!.DisplayValue,
                        AppContext.Settings.RecordingSetting.Lang.GetSocketLang(),
                        targetMessage.WebSocketRemarkOrder?.Value);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // EmptyContent marks the box with a red border that stays until ShowSetting
                        // resets it; NetworkUnavailable only shows a notice and leaves the popup
                        // as it is.
                        if (result == MessageEditingSubmissionResult.EmptyContent)
                        {
                            MessageEditBox.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString("#E95856")!;
                        }
                        else if (result == MessageEditingSubmissionResult.NetworkUnavailable)
                        {
                            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                        }
                        else
                        {
                            OkBtn.Focus();
                            if (result == MessageEditingSubmissionResult.Updated)
                            {
                                // On Updated, the last store entry with this remark ID is replaced
                                // by a clone of the message captured at submit time and
                                // ItemsSource is reassigned; -1 means no entry matches and nothing
                                // is replaced.
                                int messageIndex = PanelStreamMessageCollectionHelper.IndexOfLastByRemarkId(MessageStorage.Messages, targetRemarkId);
                                if (messageIndex != -1)
                                {
                                    MessageStorage.Messages[messageIndex] = targetMessage!.Clone();
                                    panelStream.lvMessages.ItemsSource = MessageStorage.Messages;
                                }
                            }

                            // Reset TopMost
                            if (PanelHistory.Instance != null)
                            {
                                PanelHistory.Instance.Topmost = PanelHistory.Instance.CurrentTopMostState;
                            }
                        }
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
            ProcessEdit();
        }

        private void ProcessPrevious()
        {
            // Focus moves to OK before the selection changes so StopEdit sends edit-end for the
            // message being left, while remarkId still holds its ID.
            OkBtn.Focus();
            StopPlaybackForNavigation();
            ChangeEnableStateControls(false);
            // If the navigator cannot move, the controls are re-enabled and the current message
            // stays selected.
            if (!navigator!.TryMovePrevious(out var message))
            {
                ChangeEnableStateControls(true);
                return;
            }
            SelectMessage(message);
        }

        private void ClickPreviousHandle(object sender, RoutedEventArgs e)
        {
            ProcessPrevious();
        }

        private void ProcessNext()
        {
            // Same focus-first order as ProcessPrevious, for the same reason.
            OkBtn.Focus();
            StopPlaybackForNavigation();
            ChangeEnableStateControls(false);
            if (!navigator!.TryMoveNext(out var message))
            {
                ChangeEnableStateControls(true);
                return;
            }
            SelectMessage(message);
        }

        private void ClickNextHandle(object sender, RoutedEventArgs e)
        {
            ProcessNext();
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && Mouse.OverrideCursor.Equals(Cursors.Arrow))
            {
                DragMove();
                RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left)
                {
                    RoutedEvent = MouseLeftButtonUpEvent
                });
            }
        }

        private void RepeatBtnSwitchHandle(object sender, RoutedEventArgs e)
        {
            // Any glyph other than RepeatOnceGlyph counts as off, so a click turns repeat on;
            // tooltip and accessible name follow the new state.
            bool isEnabled = RepeatBtnIcon.Glyph != RepeatOnceGlyph;
            RepeatBtnIcon.Glyph = isEnabled ? RepeatOnceGlyph : RepeatOffGlyph;
            string toolTip = isEnabled ? "繰り返し再生をオフにする" : "繰り返し再生をオンにする";
            if (sender is Button button)
            {
                button.ToolTip = toolTip;
                System.Windows.Automation.AutomationProperties.SetName(button, toolTip);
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
            // Passes whether the repeat icon shows RepeatOffGlyph at the moment playback ends.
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
            // Only the playback controls change; the message box and the navigation buttons keep
            // their state.
            playback.SetEnabled(state);
        }

        private void PreviousRecordClickHandle(object sender, RoutedEventArgs e)
        {
            // true selects the start-side boundary for the previous-record button, false the other
            // side for next-record.
            playback.SeekBoundary(true);
        }

        private void NextRecordClickHandle(object sender, RoutedEventArgs e)
        {
            playback.SeekBoundary(false);
        }

        private void SliderPreviewMouseMoveHandle(object sender, MouseEventArgs e)
        {
            // Moves are forwarded only while the left button is held, so hovering over the slider
            // does nothing.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                playback.PreviewDrag();
            }
        }

        #region WebSocket
        private void StartEdit(object sender, EventArgs e)
        {
            // Keyboard focus entering the message box announces editing of remarkId with this
            // user's code; nothing is sent while the socket is null or not running.
            if (ws != null && ws.IsRunning)
            {
                ws!.Send(ws.EditStart(remarkId, userCode!));
            }
        }

        private void StopEdit(object sender, EventArgs e)
        {
            // Uses remarkId at the moment focus leaves, which is why navigation and Cancel move
            // focus before the selection changes or the window hides.
            if (ws != null && ws.IsRunning)
            {
                ws!.Send(ws.EditEnd(remarkId, userCode!));
            }
        }
        #endregion
    }
}
