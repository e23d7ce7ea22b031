/*
 * Nested helper types for the window: a time-driven GIF player, an audio event record, a
 * translation speech request, a mixer final result and a native rectangle. AnimatedGifPlayer
 * decodes and freezes every frame up front and turns frame delays into cumulative end times. On
 * each WPF render pass it maps the elapsed clock time onto those end times and swaps in the
 * matching frame. ActiveAudioEvent groups a bubble with its optional player and hide timer, so all
 * three can be found together later.
 */
using DocumentFormat.OpenXml;
using ColorPicker;
using NAudio.Wave;
using ZalreLia.Audio.Capture;
using ZalreLia.Audio.Mixer;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Enumes;
using ZalreLia.UI.Dialogs;
using ZalreLia.Speech.RenlaNorRecognition;
using ZalreLia.UI.Shared;
using ZalreLia.Controls;
using ZalreLia.UI.MessageEditing;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Settings;
using WebRtcVadSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Speech.Synthesis;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Windows.Controls.Primitives;
using ZalreLia.Infrastructure.Threading;

namespace ZalreLia
{
    /// <summary>
    /// PanelStream.xaml の相互作用ロジック
    /// </summary>
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend, IDisposable, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget
    {
        /// <summary>
        /// As a record, equality compares every instance field, so the settable TranslationAllowed
        /// flag counts too, not only the positional values.
        /// </summary>
        private sealed record LocalMixerFinal(
            int Slot,
            MixerInput Input,
            string CanonicalId)
        {
            public bool TranslationAllowed { get; set; } = true;
        }

        private partial struct PanelNativeRect
        {
            /// <summary>
            /// FromLTRB derives the size from the edges, e.g. Left 10 and Right 110 give Width 100.
            /// </summary>
            public System.Drawing.Rectangle Bounds =>
                System.Drawing.Rectangle.FromLTRB(Left, Top, Right, Bottom);

            /// <summary>
            /// The rectangle's Right and Bottom are X plus Width and Y plus Height, so Bounds
            /// rebuilds the same rectangle from these fields.
            /// </summary>
            public PanelNativeRect(System.Drawing.Rectangle bounds)
            {
                Left = bounds.Left;
                Top = bounds.Top;
                Right = bounds.Right;
                Bottom = bounds.Bottom;
            }
        }

        private sealed class AnimatedGifPlayer : IDisposable
        {
            private readonly System.Windows.Controls.Image image;
            private readonly IReadOnlyList<BitmapFrame> frames;
            /// <summary>
            /// Cumulative end time of each frame in ticks, e.g. delays of 100 ms and 50 ms give
            /// 1,000,000 and 1,500,000.
            /// </summary>
            private readonly long[] frameEndTicks;
            private readonly long totalDurationTicks;
            private readonly Stopwatch playbackClock;
            private int index;
            private bool disposed;

            private AnimatedGifPlayer(
                System.Windows.Controls.Image image,
                IReadOnlyList<BitmapFrame> frames,
                IReadOnlyList<TimeSpan> frameDurations)
            {
                this.image = image;
                this.frames = frames;
                frameEndTicks = BuildFrameEndTicks(frameDurations);
                // The last end time is the length of one loop; TryCreate only calls this
                // constructor with at least one frame.
                totalDurationTicks = frameEndTicks[^1];
                image.Source = frames[0];
                playbackClock = Stopwatch.StartNew();
                // A single frame or a zero-length loop never subscribes, so the first frame stays
                // as a still image.
                if (frames.Count > 1 && totalDurationTicks > 0)
                {
                    // The static Rendering event keeps this player alive and running until Dispose
                    // unsubscribes it.
                    System.Windows.Media.CompositionTarget.Rendering += OnRendering;
                }
            }

            public static AnimatedGifPlayer? TryCreate(
                System.Windows.Controls.Image image,
                string path)
            {
                try
                {
                    // OnLoad decodes the whole file now, so later frame swaps do not go back to
                    // the file.
                    var frames = new GifBitmapDecoder(
                        new Uri(path),
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad).Frames.ToArray();
                    foreach (var frame in frames)
                    {
                        // Frozen frames are read-only and can be assigned to the image on every
                        // render pass without copying.
                        frame.Freeze();
                    }

                    var durations = frames
                        .Select(GetFrameDuration)
                        .ToArray();
                    // An empty decode returns null before the constructor would read frames[0].
                    return frames.Length == 0
                        ? null
                        : new AnimatedGifPlayer(image, frames, durations);
                }
                catch (Exception ex)
                {
                    // A missing or invalid file is logged and yields null, so the caller can go on
                    // without animation.
                    ClsLog.Error(ex);
                    return null;
                }
            }

            private static TimeSpan GetFrameDuration(BitmapFrame frame)
            {
                try
                {
                    var value = (frame.Metadata as BitmapMetadata)?
                        .GetQuery("/grctlext/Delay");
                    if (value is not null)
                    {
                        // The GIF delay is in hundredths of a second, so a value of 7 becomes 70
                        // ms.
                        var milliseconds = Convert.ToInt32(value) * 10;
                        if (milliseconds > 0)
                        {
                            return TimeSpan.FromMilliseconds(milliseconds);
                        }
                    }
                }
                catch (Exception)
                {
                }

                // A missing, zero or unreadable delay falls back to 100 ms per frame.
                return TimeSpan.FromMilliseconds(100);
            }

            private void OnRendering(object? sender, EventArgs e)
            {
                if (disposed || totalDurationTicks <= 0)
                {
                    return;
                }

                // The modulo loops playback, e.g. 2,300,000 elapsed ticks over a 1,500,000 tick
                // loop gives tick 800,000.
                var playbackTick = playbackClock.Elapsed.Ticks % totalDurationTicks;
                // Searching for tick plus one finds the first frame whose end is after the tick:
                // 800,001 is not found and its complement is 0, while tick 1,000,000 searches
                // 1,000,001 and lands on frame 1.
                var nextIndex = Array.BinarySearch(
                    frameEndTicks,
                    playbackTick + 1);
                if (nextIndex < 0)
                {
                    nextIndex = ~nextIndex;
                }
                // This clamp keeps the index inside the frame list.
                if (nextIndex >= frames.Count)
                {
                    nextIndex = frames.Count - 1;
                }
                // Most render passes fall inside the current frame, so the Source is only set when
                // the frame changes.
                if (nextIndex == index)
                {
                    return;
                }

                index = nextIndex;
                image.Source = frames[index];
            }

            private static long[] BuildFrameEndTicks(
                IReadOnlyList<TimeSpan> frameDurations)
            {
                var values = new long[frameDurations.Count];
                long total = 0;
                for (var i = 0; i < frameDurations.Count; i++)
                {
                    // At least one tick per frame keeps the end times strictly increasing, which
                    // the binary search relies on.
                    total += Math.Max(1, frameDurations[i].Ticks);
                    values[i] = total;
                }

                return values;
            }

            /// <summary>
            /// Repeated calls do nothing; the first call stops the clock and detaches from
            /// Rendering.
            /// </summary>
            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                playbackClock.Stop();
                System.Windows.Media.CompositionTarget.Rendering -= OnRendering;
            }
        }

        /// <summary>
        /// The bubble, its optional player and its hide timer are stored together so all three can
        /// be cleaned up at once.
        /// </summary>
        private sealed class ActiveAudioEvent
        {
            public ActiveAudioEvent(
                Border bubble,
                AnimatedGifPlayer? gifPlayer,
                DispatcherTimer hideTimer)
            {
                Bubble = bubble;
                GifPlayer = gifPlayer;
                HideTimer = hideTimer;
            }

            public Border Bubble { get; }

            public AnimatedGifPlayer? GifPlayer { get; }

            public DispatcherTimer HideTimer { get; }
        }

        /// <summary>
        /// Every field is fixed at creation except Prompt, which can be set after the request is
        /// built.
        /// </summary>
        private sealed class TranslationSpeechRequest
        {
            public required int RemarkId { get; init; }

            public required string Text { get; init; }

            public required LangEnumes Language { get; init; }

            public DisplayMessage? Message { get; init; }

            public Prompt? Prompt { get; set; }
        }

    }
}
