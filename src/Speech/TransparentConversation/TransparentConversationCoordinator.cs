/*
 * Runs speech recognition for a two-person conversation and reports every streaming and final
 * result tagged with speaker side A or B. Two separate microphones get one recognition session
 * each. One shared microphone gets a single session, which uses automatic language detection when
 * the two languages differ and sorts results by detected language. Start begins usage-time
 * measurement before any session starts. Stop and the usage-limit callbacks stop the measurement
 * and shut the sessions down, and Dispose finally unhooks and releases the measurement object.
 */
using System;
using System.Collections.Generic;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Services.Usage;
using ZalreLia.Speech.RenlaNorRecognition;
using WebRtcVadSharp;

namespace ZalreLia.Speech.TransparentConversation;

/// <summary>
/// 認識結果のうち、表示・状態更新を行う最小情報。
/// </summary>
sealed class TransparentConversationStreamingResult
{
    public ConversationSide SpeakerSide { get; set; }
    public string Text { get; set; } = string.Empty;
    public int Status { get; set; }
    public string Language { get; set; } = string.Empty;
    public bool HasDictionaryHit { get; set; }
    public string ResultId { get; set; } = string.Empty;
}

/// <summary>
/// 透かし表示と受付WebSocketへ送る確定結果。
/// </summary>
sealed class TransparentConversationFinalResult
{
    public ConversationSide SpeakerSide { get; set; }
    public string Text { get; set; } = string.Empty;
    public long Duration { get; set; }
    public string Language { get; set; } = string.Empty;
    public string ResultId { get; set; } = string.Empty;
    public List<string>? DictionaryResults { get; set; }
    public string StreamingDisplayId { get; set; } = string.Empty;
}

/// <summary>
/// 2人の会話を話者ごとの音声認識セッションで認識し、話者側付きの結果として通知する。
/// 同じマイクを共有する場合は1セッションで認識し、言語が異なれば言語自動判定で話者を分ける。
/// </summary>
sealed class TransparentConversationCoordinator : IDisposable
{
    /// <summary>
    /// sessionB stays null whenever both sides share one microphone, and several methods use that
    /// to detect single-session mode.
    /// </summary>
    SpeechToTextRENLANOR? sessionA;
    SpeechToTextRENLANOR? sessionB;
    MeasureRecognitionUsageTime? usageTime;
    /// <summary>
    /// True only between a successful MeasurementTotalRecognitionStart and the matching stop, so
    /// Stop calls the stop methods once per start.
    /// </summary>
    bool usageMeasurementActive;
    bool disposed;
    /// <summary>
    /// Read each time a result arrives by the side resolver built in Start, so UpdateLanguages
    /// changes how later results are assigned to sides.
    /// </summary>
    LangEnumes currentLanguageB;
    bool currentAutoDetect;

    public event Action<TransparentConversationStreamingResult>? StreamingTextReceived;
    public event Action<TransparentConversationFinalResult>? FinalTextReceived;
    /// <summary>
    /// When set, this handler replaces the FinalTextReceived event, and its return value goes
    /// straight back to the session.
    /// </summary>
    public Func<TransparentConversationFinalResult, bool>? FinalTextAcceptedHandler { get; set; }
    public event Action<ConversationSide, double>? MicrophoneLevelChanged;
    public event Action<S3UploadAudioData, string>? UploadedAudioReceived;
    public event Action<string>? StatusChanged;
    public event Action<string>? UsageLimitReached;
    public Func<bool>? SetRecordingTimeHandler { get; set; }
    public Func<string>? MeetingIdProvider { get; set; }
    public bool IsRunning { get; private set; }

    public bool Start(
        string microphoneAId,
        string microphoneAName,
        LangEnumes languageA,
        string microphoneBId,
        string microphoneBName,
        LangEnumes languageB,
        double microphoneAGain,
        double microphoneBGain)
    {
        ApplicationModePolicy.RequireActive(AppContext.User, ApplicationStartupMode.Reception);
        if (disposed) throw new ObjectDisposedException(nameof(TransparentConversationCoordinator));
        // A running coordinator returns true at once and keeps its current microphones and
        // languages.
        if (IsRunning) return true;
        if (string.IsNullOrWhiteSpace(microphoneAId) || string.IsNullOrWhiteSpace(microphoneBId))
            throw new InvalidOperationException("2本のマイクを選択してください。");

        // Clears any sessions left from a failed or partial earlier run before usage measurement
        // starts again.
        Stop();
        InitializeUsageMeasurement();
        // A non-empty string from the measurement start means recognition may not begin, so no
        // session is created.
        string startError = usageTime!.MeasurementTotalRecognitionStart();
        if (!string.IsNullOrWhiteSpace(startError)) throw new InvalidOperationException(startError);
        usageTime.MonitorRecognitionTimeStart();
        usageMeasurementActive = true;
        try
        {
            bool sameMicrophone = string.Equals(microphoneAId, microphoneBId, StringComparison.OrdinalIgnoreCase);
            // One microphone with the same language on both sides uses a single session without
            // detection, so every result is reported as side A.
            bool useSingleAutoDetectSession = sameMicrophone && languageA != languageB;
            currentLanguageB = languageB;
            currentAutoDetect = useSingleAutoDetectSession;
            // With auto-detect, a result whose language equals side B's socket language goes to B,
            // and every other language, including an empty one, goes to A.
            Func<string, ConversationSide> resolveSide = language =>
                currentAutoDetect
                && string.Equals(language, currentLanguageB.GetSocketLang(), StringComparison.OrdinalIgnoreCase)
                    ? ConversationSide.B
                    : ConversationSide.A;

            // In auto-detect mode, side A's level is also reported as side B's, because both
            // speakers use the same microphone.
            sessionA = CreateSession(ConversationSide.A, microphoneAId, microphoneAName, languageA, languageB,
                useSingleAutoDetectSession, resolveSide, useSingleAutoDetectSession, microphoneAGain);
            if (!sameMicrophone)
            {
                sessionB = CreateSession(ConversationSide.B, microphoneBId, microphoneBName, languageB, languageA,
                    false, _ => ConversationSide.B, false, microphoneBGain);
            }

            StatusChanged?.Invoke("話者Aの音声認識を開始しています…");
            sessionA.isMicOff = false;
            if (!sessionA.SpeechStart())
                throw new InvalidOperationException("話者Aの音声認識セッションを開始できませんでした。");
            if (sessionB != null)
            {
                StatusChanged?.Invoke("話者Bの音声認識を開始しています…");
                sessionB.isMicOff = false;
                if (!sessionB.SpeechStart())
                    throw new InvalidOperationException("話者Bの音声認識セッションを開始できませんでした。");
            }

            IsRunning = true;
            string mode = sameMicrophone
                ? (useSingleAutoDetectSession ? "single-auto-detect" : "single-language")
                : "dual-session";
            ClsLog.Info($"TransparentConversation[started] mode={mode} micA='{microphoneAName}' langA='{languageA}' micB='{microphoneBName}' langB='{languageB}'");
            StatusChanged?.Invoke(sameMicrophone
                ? (useSingleAutoDetectSession ? "1本のマイクで言語自動判定による音声認識中です" : "1本のマイクで音声認識中です")
                : "2本のマイクで音声認識中です");
            return true;
        }
        catch
        {
            Stop();
            throw;
        }
    }

    /// <summary>
    /// Cannot switch between one and two sessions. With a single session it only turns detection on
    /// or off, for example off when both languages become the same.
    /// </summary>
    public bool UpdateLanguages(LangEnumes languageA, LangEnumes languageB)
    {
        if (!IsRunning || sessionA == null) return false;
        currentLanguageB = languageB;
        bool singleSession = sessionB == null;
        bool autoDetect = singleSession && languageA != languageB;
        currentAutoDetect = autoDetect;
        sessionA.UpdateRecognitionLanguages(languageA, languageB, autoDetect);
        sessionB?.UpdateRecognitionLanguages(languageB, languageA, false);
        string mode = singleSession
            ? (autoDetect ? "single-auto-detect" : "single-language")
            : "dual-session";
        ClsLog.Info($"TransparentConversation[languages-updated] mode={mode} langA='{languageA}' langB='{languageB}'");
        return true;
    }

    public void UpdateMicrophoneSoftwareGain(ConversationSide side, double gain)
    {
        // With a single session the gain for either side goes to session A, since only one
        // microphone is open.
        if (side == ConversationSide.A || sessionB == null)
        {
            sessionA?.SetMicrophoneSoftwareGain(gain);
            return;
        }
        sessionB.SetMicrophoneSoftwareGain(gain);
    }

    public void Stop()
    {
        // The fields are cleared before the sessions are shut down, so a Stop re-entered from a
        // usage-limit callback or a failed Start finds nothing left to stop twice.
        SpeechToTextRENLANOR? stoppedA = sessionA;
        SpeechToTextRENLANOR? stoppedB = sessionB;
        sessionA = null;
        sessionB = null;
        IsRunning = false;
        if (usageTime != null && usageMeasurementActive)
        {
            usageMeasurementActive = false;
            usageTime.MonitorRecognitionTimeStop();
            usageTime.MeasurementToalRecognitionStop();
        }
        StopAndDispose(stoppedA, ConversationSide.A);
        StopAndDispose(stoppedB, ConversationSide.B);
        // The status is reported only when a session was actually running, so calling Stop while
        // idle stays silent.
        if (stoppedA != null || stoppedB != null)
        {
            ClsLog.Info("TransparentConversation[stopped]");
            StatusChanged?.Invoke("停止しました");
        }
    }

    SpeechToTextRENLANOR CreateSession(
        ConversationSide side,
        string microphoneId,
        string microphoneName,
        LangEnumes sourceLanguage,
        LangEnumes targetLanguage,
        bool enableAutoLanguageDetection,
        Func<string, ConversationSide> sideResolver,
        bool mirrorLevelToBothSides,
        double microphoneSoftwareGain)
    {
        var session = new SpeechToTextRENLANOR(
            CreateRecordingSetting(AppContext.Settings.RecordingSetting, microphoneId, microphoneName, sourceLanguage, targetLanguage, enableAutoLanguageDetection),
            false,
            false,
            microphoneSoftwareGain,
            OperatingMode.Aggressive)
        {
            StreamingTextHandler = (text, status, language, hasDictionaryHit, resultId) =>
            {
                StreamingTextReceived?.Invoke(new TransparentConversationStreamingResult
                {
                    SpeakerSide = sideResolver(language),
                    Text = text,
                    Status = status,
                    Language = language,
                    HasDictionaryHit = hasDictionaryHit,
                    ResultId = resultId
                });
            },
            FinalTextAcceptedHandler = (text, duration, language, resultId, speaker, dictionaryResults, streamingDisplayId) =>
            {
                var result = new TransparentConversationFinalResult
                {
                    SpeakerSide = sideResolver(language),
                    Text = text,
                    Duration = duration,
                    Language = language,
                    ResultId = resultId,
                    DictionaryResults = dictionaryResults,
                    StreamingDisplayId = streamingDisplayId
                };
                // Returns false whenever no handler is set, even after FinalTextReceived has been
                // raised.
                if (FinalTextAcceptedHandler != null) return FinalTextAcceptedHandler(result);
                FinalTextReceived?.Invoke(result);
                return false;
            },
            MicIndicatorHandler = state =>
            {
                MicrophoneLevelChanged?.Invoke(side, state.Dbfs);
                if (mirrorLevelToBothSides) MicrophoneLevelChanged?.Invoke(ConversationSide.B, state.Dbfs);
            }
        };
        UserInfo ownerUser = AppContext.User;
        // Captures the user present when the session is created; recognition is refused once the
        // signed-in user changes or the Reception mode is no longer active.
        session.RecognitionSessionAllowedHandler = () => ReferenceEquals(ownerUser, AppContext.User)
            && ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception);
        session.UploadedAudioHandler = (data, key) => UploadedAudioReceived?.Invoke(data, key);
        // Audio upload is allowed only while something subscribes to UploadedAudioReceived.
        session.AudioUploadAllowedHandler = () => UploadedAudioReceived != null;
        session.SetRecordingTimeHandler = () => SetRecordingTimeHandler?.Invoke() ?? true;
        session.IsEditPlayingHandler = () => false;
        session.IsSpeechOutputActiveHandler = () => false;
        session.MeetingIdProvider = () => MeetingIdProvider?.Invoke() ?? string.Empty;
        session.UserNotificationHandler = (message, closed) =>
        {
            ClsLog.Warn($"TransparentConversation[{side}][notification] {message}");
            StatusChanged?.Invoke($"話者{side}: {message}");
            closed?.Invoke();
        };
        session.ProxyAuthenticationFailureHandler = (exception, message) =>
        {
            ClsLog.Error(exception);
            StatusChanged?.Invoke($"話者{side}: {message}");
        };
        return session;
    }

    /// <summary>
    /// All changes are made on template.Clone(), not on template itself. Microphone input only is
    /// enabled, with system output, diarization, speech output and audio events turned off.
    /// Translation is on only when the two languages differ.
    /// </summary>
    internal static RecordingSetting CreateRecordingSetting(
        RecordingSetting template,
        string microphoneId,
        string microphoneName,
        LangEnumes sourceLanguage,
        LangEnumes targetLanguage,
        bool enableAutoLanguageDetection)
    {
        RecordingSetting setting = template.Clone();
        setting.Id = microphoneId;
        setting.MicName = microphoneName;
        setting.IsMicEnable = true;
        setting.SystemOutId = "null";
        setting.SystemOutName = string.Empty;
        setting.IsSystemOutEnable = false;
        setting.Lang = (int)sourceLanguage;
        setting.IsTranslationEnable = sourceLanguage != targetLanguage;
        setting.TranslationLang = (int)targetLanguage;
        setting.IsOnlyTranslate = false;
        // Detection needs both the flag and two different languages, so equal languages never
        // enable it.
        setting.IsAutoLangDetect = enableAutoLanguageDetection && sourceLanguage != targetLanguage;
        setting.IsDiarization = false;
        setting.IsSpeakTranslatedText = false;
        setting.IsAudioEventRecognitionEnabled = false;
        setting.IsUseMyEngine = false;
        setting.MyEngineEndpointId = "0";
        setting.SelectedSpeechEndpointId = "0";
        return setting;
    }

    /// <summary>
    /// Creates the measurement object if none exists, so remaining time can be read before any
    /// Start.
    /// </summary>
    internal (long, long) GetDebugRemainingTime()
    {
        InitializeUsageMeasurement();
        return usageTime!.GetRemainingRecognitionSeconds();
    }

    void InitializeUsageMeasurement()
    {
        if (usageTime != null) return;
        // The four limits come from the application settings. Only the continuous, per-day and
        // per-month timers get handlers here.
        usageTime = new MeasureRecognitionUsageTime(
            (long)SeltaVia.YYAppSettingData.maxRecordingSec,
            (long)SeltaVia.YYAppSettingData.maxRecordingSecPerDay,
            (long)SeltaVia.YYAppSettingData.maxRecordingSecPerMonth,
            (long)SeltaVia.YYAppSettingData.maxRecordingSecDiarizationPerDay);
        usageTime.RecordingSecTimerPassed += ContinuousUsageLimitReached;
        usageTime.RecordingPerDayTimerPassed += TotalUsageLimitReached;
        usageTime.RecordingPerMonthTimerPassed += TotalUsageLimitReached;
    }

    /// <summary>
    /// Stop also stops measurement here, because usageMeasurementActive is still true.
    /// </summary>
    void ContinuousUsageLimitReached(object? sender, EventArgs e)
    {
        ClsLog.Warn("TransparentConversation[usage-limit-reached]");
        Stop();
        StatusChanged?.Invoke("音声認識の利用可能時間に達したため停止しました。");
        UsageLimitReached?.Invoke("音声認識の利用可能時間に達したため停止しました。");
    }

    void TotalUsageLimitReached(object? sender, EventArgs e)
    {
        // Clearing the flag first makes Stop skip MonitorRecognitionTimeStop and
        // MeasurementToalRecognitionStop for per-day and per-month limits.
        usageMeasurementActive = false;
        ClsLog.Warn("TransparentConversation[total-usage-limit-reached]");
        Stop();
        StatusChanged?.Invoke("音声認識の利用可能時間に達したため停止しました。");
        UsageLimitReached?.Invoke("音声認識の利用可能時間に達したため停止しました。");
    }

    static void StopAndDispose(SpeechToTextRENLANOR? session, ConversationSide side)
    {
        if (session == null) return;
        // The two calls have separate try blocks, so a failing TurnOff is logged as a warning and
        // Dispose still runs.
        try
        {
            session.TurnOff();
        }
        catch (Exception ex)
        {
            ClsLog.Warn($"TransparentConversation[{side}][stop] {ex.Message}");
        }
        try
        {
            session.Dispose();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary>
    /// Idempotent. After Dispose, a later Start throws ObjectDisposedException once the Reception
    /// mode check passes.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Stop();
        if (usageTime != null)
        {
            usageTime.RecordingSecTimerPassed -= ContinuousUsageLimitReached;
            usageTime.RecordingPerDayTimerPassed -= TotalUsageLimitReached;
            usageTime.RecordingPerMonthTimerPassed -= TotalUsageLimitReached;
            usageTime.Dispose();
            usageTime = null;
        }
    }
}
