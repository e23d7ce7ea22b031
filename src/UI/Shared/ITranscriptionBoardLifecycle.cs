/*
 * Controls a transcription board's lifecycle. Init sets the meeting identity and InitWebsocket
 * connects for a meeting and user. After that, callers adjust visibility, topmost state,
 * recognition, languages and network availability until Hide, RequestClose, replacement or
 * disposal ends it.
 */
using System;
using System.Collections.Generic;
using static ZalreLia.Controls.CLimitedNewMeeting;
using ZalreLia.Enumes;

namespace ZalreLia.UI.Shared;

/// <summary>
/// 文字起こしボードの依存を妥当な対象に限定する生成方法から参照する。
/// </summary>
internal interface ITranscriptionBoardLifecycle : IDisposable
{
    string MeetingId { get; }
    /// <summary>
    /// The password is set-only, so callers can supply it but can never read it back through this
    /// interface.
    /// </summary>
    string Password { set; }
    bool IsVisible { get; }
    bool IsClosed { get; }
    bool IsRecognitionEnabled { get; }
    bool Topmost { get; set; }
    bool IsPrimaryPanel { get; set; }

    void Init(string meetingCreatedUserCode, string meetingId, string meetingName, List<SearchedUser>? limitUsers = null);
    void ActivateDisplayMode();
    void InitWebsocket(string meetingId, string userCode, bool initializeAudioUpload = true);
    void UpdateUI(bool isClearContent = false);
    void Hide();
    void DisposeAndCloseForReplacement();
    bool SetRecognitionEnabled(bool enabled);
    void ApplyRecognitionLanguages(LangEnumes sourceLanguage, LangEnumes? translationLanguage);
    void RefreshTranslationMirrorSetting();
    void ChangeNetworkAvailability(bool isAvailable);
    void ForcedTermination();
    void TopMostFallBack();
    void RequestClose();
}
