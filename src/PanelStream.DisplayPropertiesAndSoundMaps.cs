/*
 * Holds the live caption panel's display settings and the tables that turn a detected sound label
 * into an icon file or an emoji. Settings are WPF dependency properties, so the XAML can bind to
 * them, and some of them run a callback when they change. The two lookup tables ignore letter case
 * in the sound label. A guard rejects mixer results that no longer match the panel's current user,
 * meeting and coordinator. A second check picks which sibling panels of the same main window
 * should refresh.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using ZalreLia.UI.Shared;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Shared.Controls;

namespace ZalreLia {
    /// <summary>
    /// PanelStream.xaml の相互作用ロジック
    /// </summary>
    public partial class PanelStream : CWindowBase,
        ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend,
        IDisposable,
        ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost,
        ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget,
        ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget
    {
        /// <summary>
        /// The user, meeting and coordinator a mixer result was produced for.
        /// </summary>
        private sealed record MixerApplyRequest(ZalreLia.Models.UserInfo User, string Meeting, ZalreLia.Audio.Mixer.MixerSessionCoordinator Coordinator);

        /// <summary>
        /// Defaults to false, and every change runs OnCaptionOrientationChanged so the layout can
        /// follow the new orientation.
        /// </summary>
        public static readonly DependencyProperty IsVerticalCaptionProperty =
            DependencyProperty.Register("IsVerticalCaption", typeof(bool), typeof(PanelStream),
                new PropertyMetadata(false, OnCaptionOrientationChanged));

        public static readonly DependencyProperty IsManuscriptCaptionProperty =
            DependencyProperty.Register("IsManuscriptCaption", typeof(bool), typeof(PanelStream),
                new PropertyMetadata(false));

        public static readonly DependencyProperty ShowPanelHeaderProperty =
            DependencyProperty.Register("ShowPanelHeader", typeof(bool), typeof(PanelStream),
                new PropertyMetadata(false));

        /// <summary>
        /// Audio-event timings: two seconds on screen, a 250 ms fade, and a one-second minimum
        /// interval.
        /// </summary>
        private static readonly TimeSpan AudioEventDisplayDuration = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan AudioEventFadeDuration = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan AudioEventMinimumDisplayInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Lookup ignores case, so "Applause" and "applause" both give clap.gif, and several labels
        /// share one file, such as siren and emergency_siren.
        /// </summary>
        private static readonly Dictionary<string, string> AudioEventGifMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "cough", "goho.gif" },
            { "applause", "clap.gif" },
            { "clapping", "clap.gif" },
            { "laughter", "ahaha.gif" },
            { "cat", "cat.gif" },
            { "baby_cry", "baby.gif" },
            { "emergency_siren", "siren.gif" },
            { "alarm", "buzzer.gif" },
            { "whistle", "pyu.gif" },
            { "sneeze", "sneeze.gif" },
            { "dog", "dog.gif" },
            { "train", "train.gif" },
            { "telephone", "tel.gif" },
            { "guitar", "guitar.gif" },
            { "drum", "drum.gif" },
            { "music", "music.gif" },
            { "siren", "siren.gif" },
            { "buzzer", "buzzer.gif" },
        };

        /// <summary>
        /// Every change, to true or to false, calls ApplyQuietControls on the owning panel.
        /// </summary>
        public static readonly DependencyProperty IsMouseOverWindowProperty =
            DependencyProperty.Register("IsMouseOverWindow", typeof(bool), typeof(PanelStream),
                new PropertyMetadata(false, (owner, _) => ((PanelStream)owner).ApplyQuietControls()));

        public static readonly DependencyProperty IsMenuAvailableProperty =
            DependencyProperty.Register("IsMenuAvailable", typeof(bool), typeof(PanelStream),
                new PropertyMetadata(false));

        /// <summary>
        /// A fixed 700 ms window.
        /// </summary>
        private static readonly TimeSpan _coalesceWindow = TimeSpan.FromMilliseconds(700);

        private static string DEVELOPER_GROUP_CODE = "<developer-group-code>";

        /// <summary>
        /// Also ignores case, and holds nine labels, so a sound such as dog has an icon in the gif
        /// map but no emoji here.
        /// </summary>
        private static readonly Dictionary<string, string> AudioEventEmojiMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "cough", "🤧" },
            { "applause", "👏" },
            { "clapping", "👏" },
            { "laughter", "😂" },
            { "cat", "🐱" },
            { "baby_cry", "👶" },
            { "emergency_siren", "🚨" },
            { "alarm", "⏰" },
            { "whistle", "😙" },
        };

        /// <summary>
        /// These explicit interface members pass straight through to the window base, so the board
        /// lifecycle interface reads and sets the real window state.
        /// </summary>
        bool ITranscriptionBoardLifecycle.IsVisible => base.IsVisible;

        bool ITranscriptionBoardLifecycle.Topmost {
            get => base.Topmost;
            set => base.Topmost = value;
        }

        void ITranscriptionBoardLifecycle.Hide() => base.Hide();

        /// <summary>
        /// Clearing the stored initialization first means the retry cannot reuse the earlier value.
        /// </summary>
        void ResetScrollAnimatorInitialization()
        {
            scrollAnimatorInitialization = null;
            InitializeScrollAnimatorIfReady();
        }

        /// <summary>
        /// Every condition must hold: the panel is not disposed or closing, the mixer is on, and
        /// the request matches the current user, meeting and coordinator. For example, a result for
        /// meeting A that arrives after a switch to meeting B fails the MeetingId check and is
        /// dropped.
        /// </summary>
        bool CanApplyMixerResult(MixerApplyRequest request)
        {
            return !mIsDisposed && !isMeetingClosing && MixerEnabled &&
                   request.User == AppContext.User && MeetingId == request.Meeting &&
                   mixerCoordinator == request.Coordinator;
        }

        /// <summary>
        /// A panel refreshes only if it shares this panel's main window, shows the standard
        /// controls, is open and not disposed, and is visible and not minimized.
        /// </summary>
        bool CanRefreshPanel(PanelStream panel)
        {
            return panel.mainWindow == mainWindow && panel.ShouldShowStandardBoardControls &&
                   !panel.mIsDisposed && !panel.IsClosed && panel.IsVisible &&
                   panel.WindowState != WindowState.Minimized;
        }

        private partial struct PanelNativeRect
        {
            /// <summary>
            /// Four integer edges of a rectangle, so its width is Right minus Left and its height
            /// is Bottom minus Top.
            /// </summary>
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
