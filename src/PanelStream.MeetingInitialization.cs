/*
 * Prepares a meeting panel when it opens and reacts to one remote command. The meeting state,
 * speech and message-state setup store the meeting identity, reset paging and rebuild the language
 * list and collections. The menu setup then shows or hides menu items by plan version and
 * ownership. The owner's saved password is read from a local encrypted JSON file during menu
 * setup. A remote microphone command mutes the local user only when it targets them and carries a
 * false state.
 */
using System.Windows;
using ZalreLia.Controls;
using ZalreLia.Enumes;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Shared;

namespace ZalreLia;

public partial class PanelStream : CWindowBase,
    ISubtitleEditorBackend,
    ISubtitleLiveSummaryBackend,
    ISubtitleScriptRegistrationBackend,
    IDisposable,
    ITranscriptionBoardLifecycle,
    ITranscriptionBoardSettingsTarget,
    ITranscriptionBoardDialogHost,
    ITranscriptionBoardMeetingDialogHost,
    ITranscriptionBoardDictionaryTarget,
    ITranscriptionBoardAlternativeTextTarget,
    ITranscriptionBoardMessageEditingTarget {
    /// <summary>
    /// Whether the signed-in user created this meeting; owner-only menu items follow it.
    /// </summary>
    private bool isOwner;
    private int tempOffset;

    /// <summary>
    /// Reads the nested path message.content.data.content; a missing key or a failed bool cast is
    /// caught and logged, so a malformed command is ignored.
    /// </summary>
    private void MessageContentTypControlMicrophone(dynamic data) {
        try {
            var messageContent = data["message"]["content"]["data"]["content"];
            string messageUserCode = messageContent["user_code"].ToString();
            bool messageState = (bool)messageContent["mic_state"];

            // Only a command addressed to this user with mic_state false stops the microphone;
            // mic_state true never turns it back on here.
            if (AppContext.User.UserCode == messageUserCode && !messageState) {
                StopMic();
            }
        } catch (System.Exception ex) {
            ClsLog.Error(ex);
        }
    }

    private void InitializeMeetingState(
        string createdUserCode,
        string id,
        string name,
        List<CLimitedNewMeeting.SearchedUser>? limitedUsers) {
        this.meetingId = id;
        this.meetingCreatedUserCode = createdUserCode;
        MeetingName.Text = name;

        // Resets paging so older messages load from scratch: more old messages are assumed to
        // exist, and the offsets restart at 1 and 0.
        moreOldMsg = true;
        totalOffset = 1;
        tempOffset = 0;
        // A fresh TaskCompletionSource is created so that code awaiting first initialization waits
        // on this meeting, not on an earlier one.
        firstInitialized = new TaskCompletionSource<bool>();

        // Cleared before refilling, so repeated setup does not duplicate names; there is one entry
        // per LangEnumes value, in declaration order.
        listLangText.Clear();
        foreach (Enumes.LangEnumes lang in Enum.GetValues(typeof(Enumes.LangEnumes))) {
            listLangText.Add(ZalreLia.Extensions.EnumEx.GetLangName<Enumes.LangEnumes>(lang));
        }

        if (UsesStandardModeFeatures) {
            this.panelRecordingSetting = CloneRecordingSetting(AppContext.Settings.RecordingSetting);
            this.usePanelRecordingSetting = false;
        }

        // InitializeMeetingMenus reads isOwner and limit_participants, so this method must run
        // before it.
        isOwner = createdUserCode == AppContext.User.UserCode;
        limit_participants = limitedUsers;
        this.meetingMessageStore.Users = new List<ZalreLia.Models.ParticipantsMeetingCommonModel.Participant>();
        this.meetingMessageStore.ParticipationUserCodeList = new List<string>();
        TextFromVoice.Text = string.Empty;
    }

    private void InitializeSpeechAndMessageState() {
        // Synthesizers and their event handlers are created only in standard mode, while the
        // message and summary collections below are replaced in every mode.
        if (UsesStandardModeFeatures) {
            synth = new();
            translationSynth = new System.Speech.Synthesis.SpeechSynthesizer();
            translationSynth.SpeakCompleted += TranslationSynth_SpeakCompleted;
            translationSynth.SpeakProgress += TranslationSynth_SpeakProgress;
            this.speechToTextByRENLANOR.labelMap.Clear();
        }

        this.meetingMessageStore.Messages = new ObservableCollectionEX<ZalreLia.Models.DisplayMessage>();
        this.meetingMessageStore.Summaries = new ObservableCollectionEX<ZalreLia.Models.DisplayMessage>();
    }

    private void InitializeMeetingMenus(string meetingId) {
        // In Lite, only the invitation code is offered, and the owner sees Finish instead of
        // Close. In other versions, Close is always shown, Add Participants needs a non-null
        // limited list, and Lock and Finish are owner-only.
        if (AppContext.User.Version.Equals(SchemaVersionEnum.Lite)) {
            LockMenu.Visibility = Visibility.Collapsed;
            ShowPwMenu.Visibility = Visibility.Collapsed;
            InvitationCodeMenu.Visibility = Visibility.Visible;
            AddParticipants.Visibility = Visibility.Collapsed;
            InvitationDeepLink.Visibility = Visibility.Collapsed;
            FinishChannelMenu.Visibility = isOwner ? Visibility.Visible : Visibility.Collapsed;
            CloseMenu.Visibility = isOwner ? Visibility.Collapsed : Visibility.Visible;
        } else {
            InvitationCodeMenu.Visibility = Visibility.Collapsed;
            InvitationDeepLink.Visibility = Visibility.Visible;
            CloseMenu.Visibility = Visibility.Visible;
            AddParticipants.Visibility = limit_participants == null ? Visibility.Collapsed : Visibility.Visible;
            LockMenu.Visibility = isOwner ? Visibility.Visible : Visibility.Collapsed;
            FinishChannelMenu.Visibility = isOwner ? Visibility.Visible : Visibility.Collapsed;
            if (isOwner) {
                // A password set at creation is kept; otherwise the saved one is loaded before the
                // refresh, because the refresh hides the menu when the password is blank.
                if (string.IsNullOrEmpty(password)) password = LoadMeetingPassword(meetingId);
            }
            RefreshMeetingPasswordMenuVisibility();
        }

        var chatGptMenuVisibility = AppContext.User.isUseChatGPT ? Visibility.Visible : Visibility.Collapsed;
        RequestSummaryMenu.Visibility = chatGptMenuVisibility;
        RequestAIGrarecoMenu.Visibility = chatGptMenuVisibility;
    }

    internal void RefreshMeetingPasswordMenuVisibility() {
        // All three must hold: not Lite, owner, and a non-blank password; an owner with no stored
        // entry gets an empty string, so the menu stays hidden.
        ShowPwMenu.Visibility = AppContext.User.Version != SchemaVersionEnum.Lite && isOwner && !string.IsNullOrWhiteSpace(password) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Every failure path shown returns an empty string instead of throwing: a missing file, which
    /// is created empty, empty content, or a parse or decrypt exception.
    /// </summary>
    private static string LoadMeetingPassword(string meetingId) {
        string pathfile = Contanst.AppConfig.MeetingPasswordPath;
        if (!File.Exists(pathfile)) {
            File.Create(pathfile).Dispose(); return string.Empty;
        }
        try {
            string json = File.ReadAllText(pathfile);
            if (String.IsNullOrEmpty(json)) { return string.Empty; }

            var list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MeetingPasswordInfo>>(json);
            // The user code and meeting id of each entry are decrypted in turn until the first
            // match, so the earliest duplicate entry wins.
            var info = list?.FirstOrDefault(info => ZalreLia.Infrastructure.Security.EncryptionHelper.Decrypt(info.UserCode) == AppContext.User.UserCode && ZalreLia.Infrastructure.Security.EncryptionHelper.Decrypt(info.MeetingId) == meetingId);

            return info == null ? string.Empty : ZalreLia.Infrastructure.Security.EncryptionHelper.Decrypt(info.Password);
        } catch (Exception ex) {
            ZalreLia.Infrastructure.Logging.ClsLog.Error(ex);
            return string.Empty;
        }
    }

    /// <summary>
    /// Explicit interface member: a dictionary reload request is handed to SetEditDictionary.
    /// </summary>
    void ITranscriptionBoardDictionaryTarget.ReloadDictionary() {
        SetEditDictionary();
    }
}
