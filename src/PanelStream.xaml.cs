/*
 * Keeps the transcript view, window chrome and hover input panel of a caption board in step with
 * user actions. Before a reload or an orientation change it captures the most visible caption and
 * its left edge, and a cancel call clears that captured state. Buttons toggle auto-scroll, swap
 * the recognition and translation languages, open menus and dialogs, and close, pin, resize or
 * maximize the window. Speaker renames are sent to the web API on a background thread, and any
 * error popup is marshalled back to the UI thread. A 300 ms dispatcher timer hides the bottom
 * input panel once no reason to keep it remains.
 */
using MaterialDesignThemes.Wpf;

using Microsoft.CognitiveServices.Speech;
using Microsoft.Win32;

using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Dsp;

using Newtonsoft.Json;

using System;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;

using Wpf.Ui.Controls;

using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using ListViewItem = System.Windows.Controls.ListViewItem;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Screen = System.Windows.Forms.Screen;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;
using static System.Net.Mime.MediaTypeNames;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.Models;
using ZalreLia.Services;
using ZalreLia.Services.Authentication;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Settings;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Panels;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Shared.Controls;


namespace ZalreLia
{
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend, IDisposable, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget
    {
        /// <summary>
        /// Whether the meeting menu or the preset window menu is open; a click on its button then
        /// closes it instead of opening it again.
        /// </summary>
        private bool _isMeetingContextMenuOpen;
        private bool isPresetWindowMenuOpen;
        private ZalreLia.UI.MultiWindow.MultiWindowPresetMenu presetWindowMenu;
        /// <summary>
        /// Set by SmoothScrollAnimator while it animates the transcript.
        /// </summary>
        internal bool isAnimatingScroll;
        /// <summary>
        /// Timer that hides the hover input panel, and whether the user is resizing that panel.
        /// </summary>
        private DispatcherTimer inputPanelHideTimer;
        private bool inputPanelResizeInProgress;
        /// <summary>
        /// The caption kept in view while vertical captions are reloaded, and its horizontal offset.
        /// </summary>
        private object pendingCaptionReloadItem;
        private double? pendingCaptionReloadLeft;
        private bool pendingCaptionOrientationChange;
        private object captionOrientationReadingItem;
        private int captionViewportRestoreVersion;

        /// <summary>
        /// Captures the caption to come back to after the list reloads, together with its left edge
        /// in scroll-viewer coordinates. It does nothing while auto-scroll is on or the captions
        /// are not vertical. It also does nothing once an item is pending, so the first capture
        /// wins until CancelCaptionOrientationRestore clears it.
        /// </summary>
        private void PrepareCaptionReloadRestore()
        {
            if (AutoScroll || !IsVerticalCaption || pendingCaptionReloadItem is not null)
            {
                return;
            }

            var scrollViewer = lvMessages?.FindScrollViewer();
            if (scrollViewer is null)
            {
                return;
            }

            var visibleItem = FindVisibleCaptionItem();
            // The container can be missing if the item was not generated; then nothing is recorded
            // and the pending item stays null.
            if (visibleItem is null || lvMessages.ItemContainerGenerator.ContainerFromItem(visibleItem) is not FrameworkElement container)
            {
                return;
            }

            pendingCaptionReloadItem = visibleItem;
            pendingCaptionReloadLeft = container.TransformToAncestor(scrollViewer)
                .TransformBounds(new Rect(container.RenderSize)).Left;
        }

        /// <summary>
        /// Captures the reading item only on the first call of a pending change, so several quick
        /// toggles keep the item from before the first one. An item already captured by
        /// PrepareCaptionReloadRestore is reused instead of searching again. With auto-scroll on,
        /// null is stored because follow mode needs no reading position.
        /// </summary>
        private void PrepareCaptionOrientationChange()
        {
            if (!pendingCaptionOrientationChange)
            {
                captionOrientationReadingItem = AutoScroll
                    ? null
                    : pendingCaptionReloadItem ?? FindVisibleCaptionItem();
            }

            pendingCaptionOrientationChange = true;
        }

        /// <summary>
        /// Increments the restore version and clears every captured position and the pending flag.
        /// After this, both Prepare methods capture afresh, because each one checks these fields
        /// before acting.
        /// </summary>
        private void CancelCaptionOrientationRestore()
        {
            captionViewportRestoreVersion++;
            pendingCaptionOrientationChange = false;
            captionOrientationReadingItem = null;
            pendingCaptionReloadItem = null;
            pendingCaptionReloadLeft = null;
        }

        /// <summary>
        /// Returns the data item whose arranged container covers the largest area of the scroll
        /// viewer's viewport, or null when none is visible. For example, a 300x40 row fully shown
        /// (area 12000) beats a 300x40 row cut in half (300x20, area 6000). Because the comparison
        /// is strictly greater, a tie keeps the container found first. Returning the DataContext
        /// rather than the container is what lets callers pass it to ContainerFromItem.
        /// </summary>
        private object FindVisibleCaptionItem()
        {
            var scrollViewer = lvMessages?.FindScrollViewer();
            if (scrollViewer is null)
            {
                return null;
            }

            var viewport = new Rect(0, 0, scrollViewer.ActualWidth, scrollViewer.ActualHeight);
            object result = null;
            double bestArea = 0;
            foreach (var child in TranscriptScrollController.Descendants(lvMessages))
            {
                // Skips anything that is not an arranged ListViewItem inside this scroll viewer,
                // because its bounds would not be meaningful.
                if (child is not ListViewItem { IsArrangeValid: true } container ||
                    !container.IsDescendantOf(scrollViewer))
                {
                    continue;
                }

                var bounds = container.TransformToAncestor(scrollViewer)
                    .TransformBounds(new Rect(container.RenderSize));
                // A container outside the viewport makes the rectangle Empty, which counts as area
                // 0 and can never win.
                bounds.Intersect(viewport);
                var area = bounds.IsEmpty ? 0 : bounds.Width * bounds.Height;
                if (area > bestArea)
                {
                    bestArea = area;
                    result = container.DataContext;
                }
            }

            return result;
        }

        /// <summary>
        /// Handles a change of the orientation property. It first captures the reading item, while
        /// the old layout is still in place. It then stops any scroll animation and zeroes the
        /// remembered offsets so old values from the other axis are not reused. The new value is
        /// passed to transcriptScroll as its horizontal flag.
        /// </summary>
        private static void OnCaptionOrientationChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var panel = (PanelStream)sender;
            panel.PrepareCaptionOrientationChange();
            panel.scrollAnimator?.Stop();
            panel.pastVerticalOffset = 0.0;
            panel.pastHorizontalOffset = 0.0;
            if (panel.transcriptScroll is not null)
            {
                panel.transcriptScroll.IsHorizontal = (bool)e.NewValue;
            }

            // Mutes the auto-scroll toggle for the programmatic ignore interval, so scrolls caused
            // by the layout switch are not taken as user input.
            panel.SuppressAutoScrollToggle(PanelStreamAutoScrollState.ProgrammaticIgnoreInterval);
        }

        /// <summary>
        /// 台本表示モードですか
        /// </summary>
        public bool IsManuscriptCaption
        {
            get => (bool)GetValue(IsManuscriptCaptionProperty);
            set => SetValue(IsManuscriptCaptionProperty, value);
        }
        /// <summary>
        /// Wrapper over the dependency property; writes go through SetValue, so bindings and any
        /// registered change callback see them.
        /// </summary>
        public bool IsVerticalCaption
        {
            get => (bool)GetValue(IsVerticalCaptionProperty);
            set => SetValue(IsVerticalCaptionProperty, value);
        }
        // 自動スクロールボタン
        private void ClickAutoScroll(object sender, RoutedEventArgs e)
        {
            var scrollViewer = lvMessages.FindScrollViewer();
            if (!AutoScrollIconOn)
            {
                AutoScroll = true;
                AutoScrollIconOn = true;
                // Turning follow on also resumes following on the mixer timeline, when one exists,
                // and then asks for a scroll to the latest caption.
                mixerTimeline?.ResumeFollowing();
                if (scrollViewer is not null)
                {
                    RequestAutoScroll();
                }
            }
            else
            {
                AutoScroll = false;
                AutoScrollIconOn = false;
                // Turning follow off clears isAnimatingScroll and moves the transcript half a unit
                // back from its current offset.
                isAnimatingScroll = false;
                if (scrollViewer is not null)
                {
                    ScrollTranscriptTo(scrollViewer, TranscriptOffset(scrollViewer) - 0.5);
                }
            }
        }

        /// <summary>
        /// 言語切り替えを行う関数
        /// </summary>
        private void ClickSwitchLanguage(object sender, RoutedEventArgs e)
        {
            // Only the primary panel may swap languages; a sub panel hides its button and returns.
            if (!IsPrimaryPanel)
            {
                SwitchLanguageBtn.Visibility = Visibility.Collapsed;
                return;
            }

            // While a mixer coordinator exists, the microphone is unchecked and stopped before the
            // languages change.
            bool needsLanguageReconnect = mixerCoordinator is not null;
            if (needsLanguageReconnect)
            {
                MicButton.IsChecked = false;
                StopMic();
            }

            // Swaps the pair: it reads from the effective recording setting and writes into the
            // saved settings. For example, Lang=Japanese and TranslationLang=English becomes
            // Lang=English and TranslationLang=Japanese, and the result is saved before the server
            // is told.
            var script = GetEffectiveRecordingSetting();
            var lang = (LangEnumes)script.TranslationLang;
            var transLang = (LangEnumes)script.Lang;
            // showing language reset
            AppContext.Settings.RecordingSetting.Lang = (int)lang;
            // translation language reset
            AppContext.Settings.RecordingSetting.TranslationLang = (int)transLang;
            AppContext.SaveSettings();

            // Update display for language switch.
            SwitchLanguageButtonText();

            // Sync language setting through the shared updater.
            SendLangInfo(() =>
            {
                // The streaming config and echo-cancellation refresh run only when a recognizer
                // exists and its mic is not off.
                if (speechToTextByRENLANOR != null && !speechToTextByRENLANOR.isMicOff)
                {
                    speechToTextByRENLANOR.setStreamingConfig();
                    speechToTextByRENLANOR.RefreshAecForRecognitionSettingChange();
                }
            });
            MainWindow.Instance.ReloadSettingScreen();
        }

        /// <summary>
        /// Builds the language pair for the server. The second language is the literal "non" unless
        /// translation is enabled, in which case it is the translation language in socket form. The
        /// pair is then queued for the current user through the main window's API context.
        /// </summary>
        private void SendLangInfo(Action onSuccess = null)
        {
            var changeDicSetting = new changeDicSetting();
            changeDicSetting.onSuccess = onSuccess;
            changeDicSetting.language = AppContext.Settings.RecordingSetting.Lang.GetSocketLang();
            changeDicSetting.secondLanguage = "non";
            if (AppContext.Settings.RecordingSetting.IsTranslationEnable)
            {
                changeDicSetting.secondLanguage = AppContext.Settings.RecordingSetting.TranslationLang.GetSocketLang();
            }

            UserLanguageUpdateQueue.Enqueue(
                MainWindow.Instance.ApiContext,
                AppContext.User.UserCode,
                changeDicSetting.language,
                changeDicSetting.secondLanguage,
                changeDicSetting.cza);
        }

        /// <summary>
        /// 話者リスト編集処理を行う関数
        /// </summary>
        private void ClickEditSpeakerList(object sender, RoutedEventArgs e)
        {
            // Keeps a single speaker-list window: a second click activates the open one instead of
            // creating another.
            if (IsClosed || isMeetingClosing)
            {
                return;
            }

            if (cEditSpeakerList != null)
            {
                cEditSpeakerList.Activate();
                return;
            }

            // The editor is built on the recognizer's labelMap, so nothing opens before a
            // recognizer exists.
            if (speechToTextByRENLANOR == null)
            {
                return;
            }

            cEditSpeakerList = new CEditSpeakerList(this, isTopmost: true, speakerMap: speechToTextByRENLANOR.labelMap);
            // Clearing the field on close is what allows the next click to create a new window;
            // the cursor and hover panel are refreshed as well.
            cEditSpeakerList.Closed += (_, _) =>
            {
                cEditSpeakerList = null;
                RestorePanelCursorAfterNormalCursorScope();
                RefreshHoverInputPanel();
            };
            cEditSpeakerList.Show();
        }
        /// <summary>
        /// Opens the speaker-colour dialog for the board's participants and speakers. The colours
        /// live in AppContext.Settings.AccountColors; each change repaints the shown captions.
        /// </summary>
        private void ClickAccountColorSettings(object sender, RoutedEventArgs e)
        {
            if (IsClosed || isMeetingClosing)
                return;
            if (accountColorDialog != null)
            {
                accountColorDialog.Activate();
                return;
            }

            var preferences = AppContext.Settings.AccountColors ??= new();
            System.Windows.Media.Color CurrentColor(string code) => ((SolidColorBrush)GetAccountDisplayBrush(code)).Color;
            var rows = participants.Select(p => (Code: p.user_code, Name: p.user_name))
                .Concat(MeetingMessages.Select(m => (Code: m.UserCode, Name: m.UserName)))
                .Where(a => !string.IsNullOrWhiteSpace(a.Code))
                .DistinctBy(a => a.Code)
                .Select(a => new AccountColorRow(a.Code, a.Name, CurrentColor(a.Code)))
                .ToList();
            accountColorDialog = new CAccountColorSettings(this, rows,
                () => preferences.IsAutomatic,
                preferences.SetColor,
                automatic => preferences.IsAutomatic = automatic,
                () =>
                {
                    foreach (var row in accountColorDialog.Rows)
                        row.Update(CurrentColor(row.AccountCode));
                    foreach (DisplayMessage item in lvMessages.Items)
                    {
                        ApplyMessageDisplayColor(item);
                        item.NotifyAllPropertiesChanged();
                    }
                },
                () => GetEffectivePanelProperties().AllowMultiColor);
            accountColorDialog.Closed += (_, _) =>
            {
                accountColorDialog = null;
                RefreshHoverInputPanel();
            };
            accountColorDialog.Show();
        }
        /// <summary>
        /// 話者リストを編集する関数
        /// </summary>
        /// <param name="beforeLabel">話者リスト名称(編集前)</param>
        /// <param name="editedLabel">話者リスト名称(編集後)</param>
        /// <param name="remarkID">編集する発言ID</param>
        public void EditDiarization(string beforeLabel, string editedLabel, string remarkID = "")
        {
            if (IsClosed || isMeetingClosing)
            {
                return;
            }

            // The meeting id is copied into a local first, so the background work uses the meeting
            // current at call time even if the field changes later.
            string tmpMeetingId = meetingId;
            if (beforeLabel != "" && editedLabel != "" && beforeLabel != editedLabel)
            {
                // A whole-speaker rename goes into the recogniser's label map at once, so later
                // captions carry the new name.
                if (remarkID == "")
                    UpdateDiarizationLabelForAll(beforeLabel, editedLabel);
                BackgroundThreadHelper.Start(() =>
                {
                    try
                    {
                        // The rename goes to the meeting transport first, before any HTTP call
                        // below.
                        meetingTransport.EditDiarization(editedLabel, beforeLabel, remarkID);

                        if (remarkID == "")
                        {
                            #region 変更前の表示名の発言IDリストを取得
                            var header = AuthenticatedRequestHeaders.Create(AppContext.User);
                            // Fetches the meeting's remarks, with page set to -1, so their
                            // diarization labels can be matched.
                            var res = mainWindow.ApiContext.GetRemarkListCommonVersion
                                .PostWithHeaderCall(header, @"""id"":{0},""page"":{1}",
                                    tmpMeetingId.ToInt(), -1);
                            // A 407 response shows the proxy-authentication message and stops the
                            // rename.
                            if (res.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                            {
                                PopupHelper.ShowProxyAuthenticationRequiredMessage(showResult: false);
                                return;
                            }
                            if (res.StatusCode != HttpStatusCode.OK)
                            {
                                ClsLog.Error(res.StatusCode);
                                string mess = MessageDefault.CommonMessage;
                                // The server's own text is shown only if it is one of the known
                                // response messages; otherwise the common message is used. The
                                // popup is shown through the dispatcher because this code runs off
                                // the UI thread.
                                if (MessageDefault.ResponseMessages.Contains(res.Message))
                                    mess = res.Message;

                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    PopupHelper.ShowMessage(mess);
                                });
                                return;
                            }
                            #endregion
                            #region 変更前の表示名の発言IDリストを編集
                            var messageList = res.Data.data;
                            if (messageList.Count > 0)
                            {
                                var ref_list = messageList.FindAll((it) => it.diarization == beforeLabel);
                                if (ref_list.Count > 0)
                                {
                                    // Builds a JSON array of the matching remark ids, for example
                                    // ids 12 and 15 give "[12,15]". TrimEnd removes the trailing
                                    // comma left by the loop.
                                    string IDs = "[";
                                    ref_list.ForEach(v => { IDs += v.id.ToString() + ","; });
                                    IDs = IDs.TrimEnd(',');
                                    IDs += "]";

                                    header = AuthenticatedRequestHeaders.Create(AppContext.User);
                                    var res1 = MainWindow.Instance.ApiContext.EditDiarization
                                        .PostWithHeaderCall(header, @"""meeting_id"":""{0}"",""remark_ids"":{1},""diarization_label"":""{2}""",
                                            tmpMeetingId, IDs, editedLabel);
                                    if (res1.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                                    {
                                        PopupHelper.ShowProxyAuthenticationRequiredMessage(showResult: false);
                                        return;
                                    }
                                }
                            }
                            #endregion
                        }
                        else
                        {
                            // Wraps the single id in brackets, so "42" becomes "[42]" and the same
                            // remark_ids array format is used.
                            string remark_id = "[";
                            remark_id += remarkID;
                            remark_id += "]";

                            var header = AuthenticatedRequestHeaders.Create(AppContext.User);
                            Result<EditDiarizationModel> res1 = MainWindow.Instance.ApiContext.EditDiarization
                                .PostWithHeaderCall(header, @"""meeting_id"":""{0}"",""remark_ids"":{1},""diarization_label"":""{2}""",
                                    tmpMeetingId, remark_id, editedLabel);
                            if (res1.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                            {
                                PopupHelper.ShowProxyAuthenticationRequiredMessage(showResult: false);
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ClsLog.Error(ex);
                    }
                });
            }
        }

        /// <summary>
        /// Returns at once when the event is already handled or quiet mode is active. Otherwise the
        /// key is recorded in keyHelper, which KeyUp_Event clears again, so combinations are tested
        /// against the set of keys currently held.
        /// </summary>
        private void KeyDown_Event(object sender, KeyEventArgs e)
        {
            if (e.Handled || quietState.Suppressed)
            {
                return;
            }

            keyHelper.RegisterPressedKey(e.Key);

            // Ctrl with Up or Down snaps the window to the top or bottom half of its screen.
            if (keyHelper.IsPressedKey(Key.Up, Key.LeftCtrl) || keyHelper.IsPressedKey(Key.Up, Key.RightCtrl))
            {
                ResizeToTopHalf();
            }

            if (keyHelper.IsPressedKey(Key.Down, Key.LeftCtrl) || keyHelper.IsPressedKey(Key.Down, Key.RightCtrl))
            {
                ResizeToBottomHalf();
            }

            // Arrow keys nudge the window by 2 units per KeyDown, so holding a key keeps moving
            // it.
            if (keyHelper.IsPressedKey(Key.Up))
                Top -= 2;

            if (keyHelper.IsPressedKey(Key.Down))
                Top += 2;

            if (keyHelper.IsPressedKey(Key.Right))
                Left += 2;

            if (keyHelper.IsPressedKey(Key.Left))
                Left -= 2;

            // Escape, ignoring auto-repeat, restores a maximized window and swaps the maximize and
            // restore icons, just as ClickRestore does.
            if (e.Key == Key.Escape && !e.IsRepeat)
            {
                if (this.WindowState == WindowState.Maximized)
                {
                    this.WindowState = WindowState.Normal;
                    MaximizeGrid.Visibility = Visibility.Visible;
                    RestoreGrid.Visibility = Visibility.Collapsed;
                    e.Handled = true;
                }
            }
        }

        private void KeyUp_Event(object sender, KeyEventArgs e)
        {
            keyHelper.UnregisterPressedKey(e.Key);
        }

        /// <summary>
        /// Resize to the top half of the current screen's working area.
        /// </summary>
        private void ResizeToTopHalf()
        {
            // Uses the working area of the screen that holds this window, which leaves out the
            // taskbar. For example, a 1920x1040 area at top 0 gives Top 0 and Height 520.
            var w = Screen.FromHandle((new WindowInteropHelper(this)).Handle).WorkingArea;
            Top = w.Top;
            Left = w.Left;
            Height = w.Height / 2d;
            Width = (int)w.Width;
            UpdateLayout();
        }

        private void ResizeToBottomHalf()
        {
            var w = Screen.FromHandle((new WindowInteropHelper(this)).Handle).WorkingArea;
            // The bottom half starts at mid-height: with a working area of top 0 and height 1040,
            // Top is 520 and Height is 520.
            Top = w.Top + w.Height / 2d;
            Left = w.Left;
            Height = w.Height / 2d;
            Width = (int)w.Width;
            UpdateLayout();
        }

        /// <summary>
        /// A lifecycle close request goes through the same path as the close button.
        /// </summary>
        void ITranscriptionBoardLifecycle.RequestClose() => ClickClose(null, null);

        public void ClickClose(object sender, RoutedEventArgs e)
        {
            // Closing needs the network; without it a disconnect message is shown and the window
            // stays open.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }

            // The primary panel asks the main window to close every streaming panel; a sub panel
            // closes only itself.
            if (IsPrimaryPanel)
            {
                mainWindow?.CloseAllStreamingPanels();
            }
            else
            {
                ForceCloseSubWindow();
            }
        }

        /// <summary>
        /// Toggles the meeting menu. The flag is used because clicking the button while the menu is
        /// open first closes the menu. MeetingContextMenuClosed then keeps the flag true when the
        /// button is pressed, so this click only resets the state instead of reopening the menu.
        /// </summary>
        private void ClickMenu(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.ContextMenu == null)
            {
                return;
            }

            if (_isMeetingContextMenuOpen)
            {
                _isMeetingContextMenuOpen = false;
                button.Tag = null;
                button.ContextMenu.IsOpen = false;
                return;
            }

            // Quiet-mode controls are applied before opening. The menu is sized and placed before
            // IsOpen is set, so it opens in its final position.
            ApplyQuietControls();
            _isMeetingContextMenuOpen = true;
            button.Tag = "MeetingMenuOpen";
            button.ContextMenu.PlacementTarget = button;
            ConstrainMeetingContextMenu(button);
            button.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Chooses whether the menu opens under or over the button and caps its height to the room
        /// available. The variable below holds the button's top-left corner and above holds its
        /// bottom-left corner, both in screen pixels. Room is converted to device-independent units
        /// by the vertical DPI scale, minus an 8-unit margin and never below 0. For example, a
        /// working-area bottom of 1040, a button bottom at 200 and a scale of 1.5 give
        /// (1040-200)/1.5-8 = 552.
        /// </summary>
        private static void ConstrainMeetingContextMenu(Button button)
        {
            var menu = button.ContextMenu;
            var below = button.PointToScreen(new Point(0, 0));
            var above = button.PointToScreen(new Point(0, button.ActualHeight));
            var area = Screen.FromPoint(new System.Drawing.Point((int)below.X, (int)below.Y)).WorkingArea;
            var dpiScale = VisualTreeHelper.GetDpi(button);
            var availableBelow = Math.Max(
                0,
                (area.Bottom - above.Y) / dpiScale.DpiScaleY - 8);
            var availableAbove = Math.Max(
                0,
                (below.Y - area.Top) / dpiScale.DpiScaleY - 8);

            // MaxHeight is reset before measuring, so the natural height is not capped by the
            // limit from the previous opening.
            menu.MaxHeight = double.PositiveInfinity;
            menu.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The menu goes below if it fits there, or if there is at least as much room below as
            // above; MaxHeight is never less than 1.
            var showBelow = menu.DesiredSize.Height <= availableBelow || availableBelow >= availableAbove;
            menu.Placement = showBelow ? PlacementMode.Bottom : PlacementMode.Top;
            menu.MaxHeight = Math.Max(1, showBelow ? availableBelow : availableAbove);
        }

        /// <summary>
        /// Keeps the open flag set when the menu closed because the menu button is being pressed,
        /// so the Click that follows is read as "close" by ClickMenu. The hover flag is then
        /// resynchronised with the window's real mouse-over state.
        /// </summary>
        private void MeetingContextMenuClosed(object sender, RoutedEventArgs e)
        {
            if (!MenuButton.IsMouseOver || Mouse.LeftButton != MouseButtonState.Pressed)
            {
                _isMeetingContextMenuOpen = false;
                MenuButton.Tag = null;
            }
            IsMouseOverWindow = IsMouseOver;
        }

        private void ClickPin(object sender, RoutedEventArgs e)
        {
            // Topmost and CurrentTopMostState always change together, so the button icon matches
            // the real window state.
            Topmost = CurrentTopMostState = !CurrentTopMostState;
            UpdatePinButton();
        }

        private void UpdatePinButton()
        {
            // The icon and tooltip show the action to take: when pinned, they offer unpinning.
            PinIcon.Kind = CurrentTopMostState ? PackIconKind.PinOff : PackIconKind.Pin;
            PinButton.ToolTip = CurrentTopMostState ? WindowActionText.DisableAlwaysOnTop : Properties.Resources.DisplayOnTop;
        }

        private void ClickChatGPTPanel(object sender, RoutedEventArgs e)
        {
            if (chatGPTPanel == null)
            {
                return;
            }

            // Init is called when the panel is not visible; otherwise the panel is hidden through
            // the dispatcher.
            if (chatGPTPanel.Visibility != Visibility.Visible)
            {
                chatGPTPanel.Init();
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    chatGPTPanel.Hide();
                });
            }
        }

        private async void ClickRemarkClear(object sender, RoutedEventArgs e)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }
            // Messages are cleared only after the network check and a confirmation dialog;
            // cancelling leaves them as they are.
            if (await AppDialogService.ConfirmAsync(this, Properties.Resources.ClearAllMessagesConfirm, Properties.Resources.DoClear, Properties.Resources.Cancel, null, true))
            {
                ClearMessagesOnly();
            }
        }
        private void ClickPanelSetting(object sender, RoutedEventArgs e)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }
            // Opens the settings window at the subtitle board section, and only when the network
            // is available.
            mainWindow.ShowSettingWindow(SettingsSectionKey.SubtitleBoard);
        }

        private void ClickMinimize(object sender, RoutedEventArgs e)
        {
            // Minimizes only when the sender is the button named MinimizeButton.
            if (((Button)sender).Name.Equals("MinimizeButton"))
            {
                WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// The maximize and restore grids are swapped so that only the action still possible is
        /// shown.
        /// </summary>
        private void ClickMaximize(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Maximized;
            MaximizeGrid.Visibility = Visibility.Collapsed;
            RestoreGrid.Visibility = Visibility.Visible;
        }

        private void ClickRestore(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Normal;
            MaximizeGrid.Visibility = Visibility.Visible;
            RestoreGrid.Visibility = Visibility.Collapsed;
        }

        private void ClickAddWindow(object sender, RoutedEventArgs e)
        {
            // Only the primary panel adds windows. It uses the same open-flag toggle as the
            // meeting menu, and a new preset menu is built on each opening.
            if (!IsPrimaryPanel || mainWindow is null || sender is not Button button)
            {
                return;
            }

            if (isPresetWindowMenuOpen)
            {
                isPresetWindowMenuOpen = false;
                if (presetWindowMenu != null)
                {
                    presetWindowMenu.IsOpen = false;
                }
                return;
            }

            presetWindowMenu = mainWindow.CreateMultiWindowPresetMenu();
            presetWindowMenu.Closed += (_, _) =>
            {
                // As with the meeting menu, a close caused by pressing the add button keeps the
                // flag set, so that click closes the menu rather than reopening it.
                if (!button.IsMouseOver || Mouse.LeftButton != MouseButtonState.Pressed)
                {
                    isPresetWindowMenuOpen = false;
                }
                IsMouseOverWindow = IsMouseOver;
            };
            isPresetWindowMenuOpen = true;
            presetWindowMenu.OpenAt(button);
        }

        private void ClickRemoveWindow(object sender, RoutedEventArgs e)
        {
            // The primary panel cannot be removed this way; only sub windows close themselves.
            if (IsPrimaryPanel)
            {
                return;
            }

            ForceCloseSubWindow();
        }

        /// <summary>
        /// Sets tooltips and automation names for the pin and account-color buttons and creates the
        /// hide timer. This must run before RefreshHoverInputPanel does anything, because that
        /// method returns while the timer is null.
        /// </summary>
        private void InitializeHoverInputPanel()
        {
            PinInputPanelButton.ToolTip = Properties.Resources.ResourceManager.GetString("PinInputPanel");
            AutomationProperties.SetName(
                PinInputPanelButton,
                PinInputPanelButton.ToolTip as string ?? string.Empty);
            AccountColorLabel.Text =
                Properties.Resources.ResourceManager.GetString("AccountColorSettingsShort");
            AccountColorButton.ToolTip =
                Properties.Resources.ResourceManager.GetString("AccountColorSettings");
            AutomationProperties.SetName(
                AccountColorButton,
                AccountColorButton.ToolTip as string ?? string.Empty);
            inputPanelHideTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(300),
            };
            // Each 300 ms tick keeps the panel while a resize is in progress or a reason to show
            // it remains; otherwise it stops the timer and hides the panel.
            inputPanelHideTimer.Tick += (_, _) =>
            {
                if (inputPanelResizeInProgress || ShouldKeepInputPanelVisible())
                {
                    return;
                }

                inputPanelHideTimer.Stop();
                SetHoverInputPanelVisible(false);
            };
            // Hiding the window resets the panel, and showing it evaluates the panel again, with
            // the hover flag recomputed first.
            IsVisibleChanged += (_, _) =>
            {
                IsMouseOverWindow = IsVisible && IsMouseOver;
                if (IsVisible)
                {
                    RefreshHoverInputPanel();
                }
                else
                {
                    ResetHoverInputPanel();
                }
            };
            Closed += (_, _) => inputPanelHideTimer.Stop();
            RefreshAutoScrollButton();
            UpdateBottomToolbarLayout();
        }

        /// <summary>
        /// True only when the board is visible, open, not in quiet mode, showing standard controls
        /// and not in mixer mode. In addition, one reason to show the panel must hold: quiet awake,
        /// pinned, hovered, the pointer on the bottom resize edge, or the device info popup open.
        /// </summary>
        private bool ShouldKeepInputPanelVisible()
        {
            return !quietState.Suppressed
                && IsVisible
                && !IsClosed
                && !isMeetingClosing
                && ShouldShowStandardBoardControls
                && !MixerEnabled
                && (quietState.Awake
                    || PinInputPanelButton.IsChecked == true
                    || IsMouseOverWindow
                    || IsPointerOverBottomResizeBorder()
                    || DeviceInfoPopup.IsOpen);
        }

        /// <summary>
        /// Uses half-open ranges. For example, bounds with a bottom of 800 and a thickness of 12
        /// match Y values from 788 up to but not including 800.
        /// </summary>
        private static bool IsInBottomResizeBorder(Point point, Rect bounds, double thickness)
        {
            return point.X >= bounds.Left
                && point.X < bounds.Right
                && point.Y >= bounds.Bottom - thickness
                && point.Y < bounds.Bottom;
        }

        /// <summary>
        /// Works in physical screen pixels from GetCursorPos and GetWindowRect, and applies only to
        /// a normal window whose input panel is visible.
        /// </summary>
        private bool IsPointerOverBottomResizeBorder()
        {
            if (InputGrid.Visibility != Visibility.Visible || WindowState != WindowState.Normal)
            {
                return false;
            }

            var handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero || !GetCursorPos(out var cursor) || !GetWindowRect(handle, out var bounds))
            {
                return false;
            }

            // The chrome's bottom resize thickness, or 8 when no chrome is set, is scaled by the
            // vertical DPI, so 8 at a scale of 1.5 gives a band 12 pixels tall.
            var resizeBorder = WindowChrome.GetWindowChrome(this)?.ResizeBorderThickness.Bottom ?? 8;
            var dpi = VisualTreeHelper.GetDpi(this);
            var logicalThreshold = resizeBorder * dpi.DpiScaleY;
            // The root window (GetAncestor with 2) under the cursor must be this window, so
            // another window covering the edge does not count.
            return IsInBottomResizeBorder(
                    new Point(cursor.X, cursor.Y),
                    new Rect(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top),
                    logicalThreshold)
                && GetAncestor(WindowFromPoint(cursor), 2) == handle;
        }

        private void RefreshHoverInputPanel()
        {
            if (inputPanelHideTimer is null)
            {
                return;
            }

            // When any base condition fails, the panel is reset at once instead of waiting for the
            // timer.
            if (quietState.Suppressed || !IsVisible || IsClosed || isMeetingClosing || !ShouldShowStandardBoardControls || MixerEnabled)
            {
                ResetHoverInputPanel();
                return;
            }

            if (inputPanelResizeInProgress)
            {
                return;
            }

            // While a reason remains, the panel is shown. Hover stops the countdown; otherwise the
            // timer keeps re-checking the reasons every 300 ms.
            if (ShouldKeepInputPanelVisible())
            {
                SetHoverInputPanelVisible(true);
                if (IsMouseOverWindow)
                {
                    inputPanelHideTimer.Stop();
                }
                else
                {
                    inputPanelHideTimer.Start();
                }
            }
            else if (InputGrid.Visibility == Visibility.Visible)
            {
                inputPanelHideTimer.Stop();
                inputPanelHideTimer.Start();
            }
        }

        /// <summary>
        /// The resize flag is cleared before hiding, because SetHoverInputPanelVisible does nothing
        /// while that flag is set.
        /// </summary>
        private void ResetHoverInputPanel()
        {
            inputPanelHideTimer?.Stop();
            inputPanelResizeInProgress = false;
            SetHoverInputPanelVisible(false);
        }

        /// <summary>
        /// Even when asked to show, the panel stays hidden unless the same base conditions as
        /// ShouldKeepInputPanelVisible hold. Hiding also closes the device info popup.
        /// </summary>
        private void SetHoverInputPanelVisible(bool visible)
        {
            if (InputGrid is null || inputPanelResizeInProgress)
            {
                return;
            }

            visible &= !quietState.Suppressed &&
                       IsVisible &&
                       !IsClosed &&
                       !isMeetingClosing &&
                       ShouldShowStandardBoardControls &&
                       !MixerEnabled;
            if (!visible)
            {
                CloseDeviceInfo();
            }

            InputGrid.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ClickPinInputPanel(object sender, RoutedEventArgs e)
        {
            // The pin state is read from IsChecked inside ShouldKeepInputPanelVisible, so a
            // refresh is all the click needs.
            RefreshHoverInputPanel();
        }

        private void SetTypingStatus(string text)
        {
            // Null becomes an empty string, which the visibility check then treats as no status.
            KeybordTyping.Text = text ?? string.Empty;
            RefreshTypingStatusVisibility();
        }

        private void RefreshTypingStatusVisibility()
        {
            // Typing status is shown only on the primary panel, outside quiet mode, and when the
            // text is not blank.
            KeybordTypingGrid.Visibility =
                quietState.Active || string.IsNullOrWhiteSpace(KeybordTyping.Text) || !IsPrimaryPanel
                    ? Visibility.Collapsed
                    : Visibility.Visible;
        }

        /// <summary>
        /// Transcript offsets seen at the last scroll change, per axis.
        /// </summary>
        private double pastVerticalOffset;
        private double pastHorizontalOffset;

        /// <summary>
        /// Asks for a scroll to the newest caption. Requests are merged by the throttle timer, so a
        /// burst of captions within one ThrottleInterval scrolls once.
        /// </summary>
        internal void RequestAutoScroll()
        {
            if (!AutoScroll || mIsDisposed || _autoScrollTimer is null)
                return;
            autoScrollState.IsPending = true;
            if (!_autoScrollTimer.IsEnabled)
                _autoScrollTimer.Start();
        }

        private void PerformAutoScroll()
        {
            if (!AutoScroll || mIsDisposed || isMeetingClosing)
                return;
            ScrollTranscriptToEnd();
        }

        /// <summary>
        /// The end is the far end of the scroll axis: the bottom for horizontal captions and the newest
        /// column for vertical ones.
        /// </summary>
        private void ScrollTranscriptToEnd()
        {
            var scrollViewer = lvMessages?.FindScrollViewer();
            if (scrollViewer is null)
                return;
            ScrollTranscriptTo(scrollViewer, IsVerticalCaption ? scrollViewer.ScrollableWidth : scrollViewer.ScrollableHeight);
        }

        private double TranscriptOffset(ScrollViewer scrollViewer)
            => IsVerticalCaption ? scrollViewer.HorizontalOffset : scrollViewer.VerticalOffset;

        /// <summary>
        /// A programmatic scroll: user-scroll detection is muted around it, and the animator is used
        /// once it exists.
        /// </summary>
        private void ScrollTranscriptTo(ScrollViewer scrollViewer, double offset)
        {
            SuppressAutoScrollToggle(PanelStreamAutoScrollState.ProgrammaticIgnoreInterval);
            if (scrollAnimator is not null)
            {
                scrollAnimator.ScrollTo(offset);
                return;
            }
            if (IsVerticalCaption)
                scrollViewer.ScrollToHorizontalOffset(offset);
            else
                scrollViewer.ScrollToVerticalOffset(offset);
        }

        internal void SuppressAutoScrollToggle(TimeSpan duration)
            => autoScrollState.SuppressUserScrollDetection(duration);

        /// <summary>
        /// The layout is being rebuilt, so a running animation aims at stale offsets; following boards
        /// scroll to the end again once the layout has settled.
        /// </summary>
        private void OnTranscriptLayoutReset(object sender, EventArgs e)
        {
            scrollAnimator?.Stop();
            SuppressAutoScrollToggle(PanelStreamAutoScrollState.ProgrammaticIgnoreInterval);
            if (AutoScroll)
                RequestAutoScroll();
        }

        /// <summary>
        /// Hooked once the list has its ScrollViewer: wheel, keyboard and scroll-bar input mark a user
        /// scroll, and the scroll changes that follow turn following off (away from the end) or on
        /// (back at the end).
        /// </summary>
        private void HookMessageListInputHandlers()
        {
            var scrollViewer = lvMessages?.FindScrollViewer();
            if (scrollViewer is null)
                return;
            scrollViewer.ScrollChanged -= MessageListScrollChanged;
            scrollViewer.ScrollChanged += MessageListScrollChanged;
            lvMessages.PreviewMouseWheel -= MessageListUserScrollInput;
            lvMessages.PreviewMouseWheel += MessageListUserScrollInput;
            lvMessages.PreviewKeyDown -= MessageListUserScrollInput;
            lvMessages.PreviewKeyDown += MessageListUserScrollInput;
            lvMessages.PreviewMouseDown -= MessageListScrollBarInput;
            lvMessages.PreviewMouseDown += MessageListScrollBarInput;
        }

        private void MessageListUserScrollInput(object sender, RoutedEventArgs e)
            => autoScrollState.MarkUserScrollIntent();

        private void MessageListScrollBarInput(object sender, MouseButtonEventArgs e)
        {
            if (IsScrollBarInteractionSource(e.OriginalSource as DependencyObject))
                autoScrollState.MarkUserScrollIntent(TimeSpan.FromSeconds(5));
        }

        private void MessageListScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            var offset = TranscriptOffset(scrollViewer);
            var past = IsVerticalCaption ? pastHorizontalOffset : pastVerticalOffset;
            if (IsVerticalCaption)
                pastHorizontalOffset = offset;
            else
                pastVerticalOffset = offset;
            if (autoScrollState.ShouldIgnoreUserScrollDetection(isAnimatingScroll, editingMainPnl != null)
                || !autoScrollState.HasRecentUserScrollIntent())
                return;
            var end = IsVerticalCaption ? scrollViewer.ScrollableWidth : scrollViewer.ScrollableHeight;
            var atEnd = end - offset <= 1.0;
            if (!atEnd && offset < past && AutoScroll)
            {
                AutoScroll = false;
                AutoScrollIconOn = false;
            }
            else if (atEnd && !AutoScroll)
            {
                AutoScroll = true;
                AutoScrollIconOn = true;
            }
        }

        /// <summary>
        /// True when the press started on a scroll bar of the transcript, so it scrolls instead of
        /// opening the editor.
        /// </summary>
        private bool IsScrollBarInteractionSource(DependencyObject source)
        {
            for (var d = source; d != null && !ReferenceEquals(d, this); d = GetParentSafe(d))
            {
                if (d is System.Windows.Controls.Primitives.ScrollBar)
                    return true;
            }
            return false;
        }
    }
}
