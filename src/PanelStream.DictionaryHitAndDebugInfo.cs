/*
 * Decides whether a streamed caption matched a custom dictionary, and sends a diagnostic remark
 * over the meeting connection. TryGetStreamingDictionaryHit trusts a has_dictionary_hit flag in
 * the caption payload, which it finds through DoesPropertyExist. When the payload has no usable
 * flag, it reads a per-user cache guarded by _streamingDictionaryHitLock. The debug path starts at
 * the parameterless SendDebugInfo, which gathers mic state and the day and month totals. The next
 * overload has mainWindow format them into text. The static overload then sends that text only
 * when it is non-empty and the transport is connected.
 */
#pragma warning disable CA2007
#nullable disable
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Websocket.Client;
using Windows.UI.Notifications;
using WinRT;
using ZalreLia.Controls;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Models;
using Timer = System.Threading.Timer;
using System.Windows.Controls.Primitives;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using MenuItem = System.Windows.Controls.MenuItem;
using Label = System.Windows.Controls.Label;
using NAudio.Wave;
using ZalreLia.Services;
using System.Text.Json;
using ZalreLia.Speech.RenlaNorRecognition;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Settings;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Settings;
using ZalreLia.UI.Shared;

namespace ZalreLia
{
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend, IDisposable, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget
    {
        /// <summary>
        /// A payload flag always wins over the cache, so a payload saying "false" returns false
        /// even when the cache holds true for that user.
        /// </summary>
        private bool TryGetStreamingDictionaryHit(dynamic contentData, string userCode)
        {
            try
            {
                if (contentData != null)
                {
                    // DoesPropertyExist is bound dynamically, which is why its result is compared
                    // with == true. The value must parse as a bool; a JSON true prints as "True",
                    // which parses. Anything else falls through to the cache.
                    if ((bool)(DoesPropertyExist(contentData, "has_dictionary_hit") == true) && bool.TryParse((string)contentData["has_dictionary_hit"]?.ToString(), out bool hasHit))
                        return hasHit;
                }
            }
            catch
            {
            }

            // A blank userCode, a user with no cache entry, or a payload error swallowed above all
            // end here and count as a hit only if the cache says so.
            lock (_streamingDictionaryHitLock)
            {
                return !string.IsNullOrWhiteSpace(userCode)
                    && _streamingDictionaryHitByUser.TryGetValue(userCode, out var hasHit)
                    && hasHit;
            }
        }

        private void UnsubscribeWebsocket()
        {
            meetingTransport.Unsubscribe();
        }

        public void SendDebugInfo()
        {
            // With no recognizer instance the mic is reported as off.
            var micOff = speechToTextByRENLANOR?.isMicOff ?? true;
            // Settings may be null here and are passed on unchanged.
            SendDebugInfo(AppContext.Settings?.RecordingSetting, micOff, daySecDisplay, monthSecDisplay);
        }

        protected void SendDebugInfo(RecordingSetting setting, bool micOff, long dayTime, long monthTime)
        {
            var debugInfo = mainWindow.GetDebugInfo(setting, micOff, dayTime, monthTime);
            SendDebugInfo(debugInfo, meetingTransport);
        }

        internal static void SendDebugInfo(string debugInfo, IMeetingMessageTransport meetingTransport)
        {
            // An empty string or a disconnected transport means nothing is sent, with no queuing
            // or retry.
            if (debugInfo != string.Empty &&
                meetingTransport.IsConnected
            )
            {
                // The remark carries an empty first argument, the Japanese socket language code,
                // the current local time and the fixed values 0, 5 and false.
                meetingTransport.SendRemark(
                    string.Empty,
                    debugInfo,
                    EnumEx.GetSocketLang<LangEnumes>(LangEnumes.jp),
                    0,
                    DateTime.Now,
                    5,
                    false);
            }
        }
        /// <summary>
        /// Returns false for a null source and for any other source whose indexer throws.
        /// </summary>
        public static bool DoesPropertyExist(dynamic source, string name)
        {
            // JObject is tested before JToken because a JObject is also a JToken. A key whose
            // value is JSON null still counts as present here.
            if (source is JObject jO)
                return jO.Property(name) is not null;

            if (source is JToken jT)
                return jT[name] is not null;

            try
            {
                // Checking source != null first keeps the dynamic indexer from running on null. A
                // missing key may return null or throw, depending on the type, and both give
                // false.
                return source != null && source[name] != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
