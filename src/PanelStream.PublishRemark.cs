/*
 * Handles one incoming remark by reading its uid, then showing the message, queuing it for mixer
 * translation and tagging its audio with that uid, in that fixed order.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Process = System.Diagnostics.Process;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using MaterialDesignThemes.Wpf;
using Color = System.Windows.Media.Color;
using Grpc.Core;
using Microsoft.CognitiveServices.Speech;
using Microsoft.Win32;
using Newtonsoft.Json;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Shared;
using Service = Grpc.Core;
using ZalreLia.Services;


namespace ZalreLia
{
    /// <summary>
    /// PanelStream.xaml 的交互逻辑
    /// </summary>
    public partial class PanelStream : CWindowBase,
        ZalreLia.Services.Meetings.ISubtitleEditorBackend,
        ZalreLia.Services.Meetings.ISubtitleLiveSummaryBackend,
        ZalreLia.UI.MessageEditing.ISubtitleScriptRegistrationBackend,
        IDisposable,
        ITranscriptionBoardLifecycle,
        ITranscriptionBoardSettingsTarget,
        ITranscriptionBoardDialogHost,
        ITranscriptionBoardMeetingDialogHost,
        ITranscriptionBoardDictionaryTarget,
        ITranscriptionBoardAlternativeTextTarget,
        ITranscriptionBoardMessageEditingTarget
    {
        /// <summary>
        /// contentData is dynamic, so the lookup of its message node is only resolved at run time,
        /// when the method is called.
        /// </summary>
        private void PublishRemark(DisplayMessage message, dynamic? contentData)
        {
            // The uid is read before any other step, so if contentData or its message node is
            // null, the failure happens here and the message is never shown, queued or linked to
            // audio.
            string remarkUid = GetDynamicStringValue(contentData["message"], "uid");

            SetDisplayMessage(message);
            QueueMixerTranslation(message);
            // This gets the same message object that was displayed and queued, and ties its audio
            // to the uid read above.
            S3AudioDataSetRemarkId(message, remarkUid);
        }
    }
}
