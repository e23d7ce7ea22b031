/*
 * Connects the subtitle editor session to the live meeting. Incoming recording and final messages
 * are forwarded into the session, and row edits and summaries go back out through the meeting
 * transport. Session events hide or show rows and restyle script lines, and a newly registered
 * script replaces the matcher only if the document version and matcher reference have not changed.
 * Most entry points read subtitleEditorSession once and check it again with
 * IsSubtitleEditorCurrent after any dispatcher hop or await, so work for a closed session is
 * dropped. Synthesizer progress events feed a highlight timeline that a 20 ms dispatcher timer
 * polls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;

using ZalreLia.Audio.Mixer;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using static ZalreLia.Models.ParticipantsMeetingCommonModel;
using ZalreLia.Services.AI;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Speech;
using ZalreLia.Speech.AlternativeText;
using ZalreLia.UI.MessageEditing;

namespace ZalreLia;

public partial class PanelStream
	: ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend
{
	/// <summary>
	/// Word highlight of the translation being read aloud: the timeline of the current word, the
	/// clock started with the speech and the timer that repaints it.
	/// </summary>
	private TranslationSpeechHighlightTimeline translationSpeechHighlightTimeline;
	private Stopwatch translationSpeechHighlightClock;
	private DispatcherTimer translationSpeechHighlightTimer;

	/// <summary>
	/// Only two kinds of message go any further: in-progress speech (Recording, RemarkType 0) goes
	/// to the streaming preview, and Final messages with a positive RemarkID go to
	/// ObserveSubtitleEditorRemark.
	/// </summary>
	private void ObserveSubtitleEditorMessageWithCorrelation(
		DisplayMessage message,
		string? uid,
		string? correlatedStreamId)
	{
		var session = subtitleEditorSession;
		if (!IsSubtitleEditorCurrent(session) || message == null)
		{
			return;
		}

		if (message.Status == MessageStatusEnum.Recording
			&& message.RemarkType == 0)
		{
			string content = message.Content ?? string.Empty;
			if (content.EndsWith("\u200F…", StringComparison.Ordinal))
			{
				content = content[..^2];
			}
			else if (content.EndsWith("…", StringComparison.Ordinal))
			{
				content = content[..^1];
			}
			// Speaker order: a mixer label if the message has a slot, then the fixed literal for
			// the local user, then the participant's name, then a fixed fallback literal.
			string speaker = message.MixerInputSlot.HasValue && !string.IsNullOrWhiteSpace(message.Label)
				? message.Label
				: (message.UserCode == AppContext.User?.UserCode
					? "自分"
					: participants.FirstOrDefault(participant => participant.user_code == message.UserCode)?.Name ?? "発言者");
			ObserveSubtitleEditorStreaming(
				content,
				2,
				message.RawLanguage,
				GetSubtitleEditorStreamId(message),
				message.UserCode,
				speaker,
				message.DateTime,
				false);
			return;
		}

		if (message.RemarkID <= 0 || message.Status != MessageStatusEnum.Final)
		{
			return;
		}

		int id = message.RemarkID;
		int type = message.RemarkType;
		string? text = message.Content;
		string? language = message.RawLanguage;
		// An explicit uid from the caller wins; otherwise the message's recognition uid is used.
		uid = string.IsNullOrWhiteSpace(uid) ? message.RecognitionRemarkUid : uid;
		bool isLocal = message.UserCode == AppContext.User.UserCode;
		string? streamingId = correlatedStreamId ?? GetSubtitleEditorStreamId(message);
		string userCode = message.UserCode;
		string name = string.IsNullOrEmpty(message.Label)
			? message.UserName
			: message.Label;
		DateTime spokenAt = message.DateTime;

		// Every field was copied into a local first, so a callback queued to the dispatcher uses
		// the values as they were when the message was observed.
		if (Dispatcher.CheckAccess())
		{
			ObserveSubtitleEditorRemark(
				id, type, text, language, uid, isLocal, streamingId, userCode, name, spokenAt);
		}
		else
		{
			_ = Dispatcher.InvokeAsync(() => ObserveSubtitleEditorRemark(
				id, type, text, language, uid, isLocal, streamingId, userCode, name, spokenAt));
		}
	}

	private void ObserveSubtitleEditorDeletion(int remarkId)
	{
		var session = subtitleEditorSession;
		// The check runs both before queuing and inside the callback, because the session can be
		// closed or replaced between those two moments.
		if (!IsSubtitleEditorCurrent(session))
		{
			return;
		}

		_ = Dispatcher.InvokeAsync(() =>
		{
			if (IsSubtitleEditorCurrent(session))
			{
				session!.ObserveDeleted(remarkId);
			}
		});
	}

	private void ObserveSubtitleEditorSummaryEdit(int remarkId, string text)
	{
		var session = subtitleEditorSession;
		if (!IsSubtitleEditorCurrent(session))
		{
			return;
		}

		_ = Dispatcher.InvokeAsync(() =>
		{
			if (IsSubtitleEditorCurrent(session))
			{
				session!.ObserveSummary(remarkId, null, text);
			}
		});
	}

	private void CloseSubtitleEditorSession()
	{
		var session = subtitleEditorSession;
		// The field is cleared before the handlers are removed and the session disposed, so later
		// reads of subtitleEditorSession see null.
		subtitleEditorSession = null;
		if (session != null)
		{
			session.ScriptPresentationChanged -= RefreshSubtitleScriptPresentation;
			session.PropertyChanged -= SubtitleEditorPublicationModeChanged;
			session.UtteranceVisibilityChanged -= ApplySubtitleEditorVisibility;
		}
		session?.Dispose();
		if (meetingMessageStore?.Messages != null)
		{
			meetingMessageStore.Messages.CollectionChanged -= SubtitleEditorMessagesChanged;
		}
		var window = subtitleEditorWindow;
		if (window == null)
		{
			return;
		}
		if (Dispatcher.CheckAccess())
		{
			window.Close();
		}
		else
		{
			// The window has to be closed on its own dispatcher thread, so calls from other
			// threads queue the close instead.
			_ = Dispatcher.InvokeAsync(window.Close);
		}
	}

	/// <summary>
	/// A row with a RemarkId is edited in place. A pending row is sent as a new remark, and this
	/// fails when the session is not current or the transport is disconnected.
	/// </summary>
	bool ISubtitleEditorBackend.Apply(SubtitleEditorUtterance row, string text)
	{
		if (!IsSubtitleEditorCurrent(subtitleEditorSession) || !meetingTransport.IsConnected)
		{
			return false;
		}

		if (row.RemarkId is { } remarkId)
		{
			return meetingTransport.EditRemark(remarkId, text, row.Language);
		}

		string language = row.Pending.Language;
		// Language fallback: the recording setting's language, replaced by the mixer input's
		// source language when the row's submitted script maps to a live mixer slot, then
		// converted with GetSocketLang.
		if (string.IsNullOrWhiteSpace(language))
		{
			int source = GetEffectiveRecordingSetting().Lang;
			int? mixerSlot = subtitleEditorSession!.GetSubmittedScriptMixerSlot(row);
			if (mixerSlot.HasValue)
			{
				var input = GetMixerInputByUiSlot(mixerSlot.Value);
				if (input != null)
				{
					source = MixerLanguageCatalog.Source(input, source);
				}
			}
			language = source.GetSocketLang();
		}
		// The uid and streaming display id are cached as a pair before the send.
		CacheFinalStreamingDisplayId(row.Pending.Uid, row.Pending.StreamingDisplayId);

		var pending = row.Pending;
		return meetingTransport.SendRemark(
			pending.Uid,
			text,
			language,
			pending.Duration,
			pending.SpokenAt,
			0,
			false,
			pending.Speaker,
			pending.DictionaryResults.ToList(),
			pending.StreamingDisplayId);
	}

	/// <summary>
	/// Applies IsHiddenBySubtitleEditor to every row with this remark id, in the main store and in
	/// each open secondary panel. A collection without a Final row for the id is left unchanged.
	/// </summary>
	private void ApplySubtitleEditorVisibility(
		SubtitleEditorSession session,
		int remarkId,
		bool hidden)
	{
		if (!IsSubtitleEditorCurrent(session))
		{
			return;
		}

		ApplyVisibility(meetingMessageStore.Messages);
		foreach (var panel in mainWindow?.GetSecondaryPanelsSnapshot() ?? [])
		{
			if (panel is { IsClosed: false, SubMessages: not null })
			{
				ApplyVisibility(panel.SubMessages);
			}
		}

		void ApplyVisibility(
			ObservableCollectionEX<DisplayMessage> messages)
		{
			// Indexes come from this snapshot; rows is a lazy query over the snapshot, not over
			// the live collection.
			var active = messages.ToList();
			var target = active
				.LastOrDefault(message => message.RemarkID == remarkId
					&& message.Status == MessageStatusEnum.Final);
			if (target == null)
			{
				return;
			}
			var rows = active.Where(message => message.RemarkID == remarkId);
			foreach (var message in rows)
			{
				message.IsHiddenBySubtitleEditor = hidden;
				message.NotifyAllPropertiesChanged();
			}
			if (!hidden)
			{
				var diarization = rows.LastOrDefault(message =>
					message.Status == MessageStatusEnum.Diarization)
					?? rows.FirstOrDefault();
				int anchor = active.IndexOf(target);
				// When the row is shown again, the first Diarization row for the id is moved to
				// the index of the last Final row. Example: [D@0, X@1, F@2] gives Move(0, 2), so
				// the result is [X, F, D]. With no Diarization row, location equals anchor and the
				// move does nothing.
				int location = anchor >= 0 && diarization != null
					? active.Select(
						(message, index) => new { message, index })
						.Where(position => position.message.RemarkID == remarkId
							&& position.message.Status == MessageStatusEnum.Diarization)
						.Select(position => position.index)
						.FirstOrDefault(anchor)
					: anchor;
				if (location >= 0 && location < messages.Count())
				{
					messages.Move(location, anchor);
				}
			}
		}
	}

	bool ISubtitleEditorBackend.DisplaySummary(
		SubtitleEditorSummary summary,
		string text)
	{
		if (!IsSubtitleEditorCurrent(subtitleEditorSession))
		{
			return false;
		}

		// The default language is written into the summary object itself, so later calls with the
		// same summary keep it.
		summary.Language ??= GetEffectiveRecordingSetting().Lang.GetSocketLang();
		if (summary.RemarkId.HasValue)
		{
			return meetingTransport.EditRemark(
				summary.RemarkId.Value, text, summary.Language);
		}

		// New summaries are sent with type code 10, the current time and no speaker or dictionary
		// data.
		return meetingTransport.SendRemark(
			summary.Uid,
			text,
			summary.Language,
			0,
			DateTime.Now,
			10,
			false,
			"",
			null,
			"");
	}

	/// <summary>
	/// Streams a live summary. Closing the session surfaces as OperationCanceledException, and
	/// limit or length problems surface as SubtitleEditorOperationException. Usage is counted only
	/// when text comes back.
	/// </summary>
	async Task<string> ISubtitleLiveSummaryBackend.GenerateLiveAsync(
		IReadOnlyList<SubtitleEditorSource> sources,
		string? previousSummary,
		Func<string, Task> onTextDelta,
		CancellationToken token)
	{
		var session = subtitleEditorSession;
		if (!IsSubtitleEditorCurrent(session))
		{
			throw new OperationCanceledException(token);
		}
		var (allowed, reason, _) = AiUsageLimitService.Check();
		if (!allowed)
		{
			throw new SubtitleEditorOperationException(reason);
		}
		string input = LiveSummaryPrompt.BuildInput(sources, previousSummary, session!.LiveKeywords);
		// The built prompt input is limited to 100,000 characters; beyond that the user must
		// choose a later starting utterance.
		if (input.Length > 100000)
		{
			throw new SubtitleEditorOperationException(
				"対象の発言が長くなったため終了しました。新しい開始発言を選んでください。");
		}
		string basePrompt = ChatGPTManage.GetCurrentPrompt(
			ChatGPTManage.LoadSubtitlePrompt(AppConfig.SubtitleSummaryPromptPath));
		var result = await ChatGPTManage.CreateLunaSummaryClient().RequestStreamingAsync(
			input,
			LiveSummaryPrompt.BuildSystem(basePrompt),
			onTextDelta,
			token);
		token.ThrowIfCancellationRequested();
		// Checked again after the await, because the session may have closed while the stream was
		// running.
		if (!IsSubtitleEditorCurrent(session))
		{
			throw new OperationCanceledException(token);
		}
		if (result.TryGetText(out string? summary))
		{
			AiUsageLimitService.Increment();
			return summary!;
		}
		throw new SubtitleEditorOperationException(result.UserMessage, result.Failure, result.RetryAfter);
	}

	async Task<string> ISubtitleEditorBackend.GenerateAsync(
		IReadOnlyList<SubtitleEditorSource> sources,
		CancellationToken token)
	{
		// Each source becomes an ordinary remark (type 0) with its time in round-trip "O" format,
		// for the summary request.
		var remarks = sources.Select(source =>
			new GetRemarkListWithTranslationModel.Remark
			{
				content = source.Text,
				user_name = source.UserName,
				speeched_at = source.SpokenAt.ToString("O"),
				remark_type = 0
			}).ToList();
		var session = subtitleEditorSession;
		if (!IsSubtitleEditorCurrent(session))
		{
			throw new OperationCanceledException(token);
		}
		var (allowed, reason, _) = AiUsageLimitService.Check();
		if (!allowed)
		{
			ClsLog.SummaryError(MiniSummaryFailure.UsageLimitReached);
			throw new SubtitleEditorOperationException(reason);
		}
		// The built input is discarded; this call is used only for its flag that the input is over
		// the limit.
		ChatGPTManage.BuildSummaryInput(remarks, false, out bool exceedsInputLimit, out _);
		if (exceedsInputLimit)
		{
			ClsLog.SummaryError(MiniSummaryFailure.InputLimit);
			throw new SubtitleEditorOperationException(
				"対象の発言が長すぎます。要約範囲を短くしてください。");
		}
		var result = await ChatGPTManage.RequestSummaryResultAsync(
			remarks,
			token,
			ChatGPTManage.GetCurrentPrompt(
				ChatGPTManage.LoadSubtitlePrompt(AppConfig.SubtitleSummaryPromptPath)));
		token.ThrowIfCancellationRequested();
		if (!IsSubtitleEditorCurrent(session))
		{
			throw new OperationCanceledException(token);
		}
		if (result.TryGetText(out string? summary))
		{
			AiUsageLimitService.Increment();
			return summary!;
		}
		// A result without text is handed to CompleteMeetingSummary, and usage is not incremented
		// on this path.
		return ChatGPTManage.CompleteMeetingSummary(result);
	}

	private void AttachSubtitleScriptPresentation(DisplayMessage message)
	{
		var session = subtitleEditorSession;
		// Script styling is applied only in standard mode, and only to final ordinary remarks
		// spoken by the local user while an editor session is current.
		if (!UsesStandardModeFeatures
			|| !IsSubtitleEditorCurrent(session)
			|| message.Status != MessageStatusEnum.Final
			|| message.RemarkType != 0
			|| AppContext.User == null
			|| message.UserCode != AppContext.User.UserCode)
		{
			return;
		}

		if (session!.TryGetScriptPresentation(
			message.RemarkID,
			message.RecognitionRemarkUid,
			out string? color,
			out string? speaker,
			out bool translationEnabled,
			out string? translation,
			out string? avatar,
			out var displayMode))
		{
			message.IsScriptMessage = true;
			message.ScriptTextColorHex = color;
			message.ScriptSpeakerName = speaker;
			message.ScriptSpeakerIcon = avatar;
			message.ScriptSpeakerMode = displayMode;
			message.ScriptTranslationEnabled = translationEnabled;
			message.ScriptTranslationText = translation;
			// A published mixer slot takes precedence: the speaker is shown by name only and any
			// avatar is cleared, so the mixer input's identity is used.
			int? publishedSlot = session.GetPublishedScriptMixerSlot(
				message.RemarkID,
				message.RecognitionRemarkUid);
			if (publishedSlot.HasValue)
			{
				int uiSlot = publishedSlot.Value;
				message.MixerInputSlot = uiSlot;
				message.PrefersScriptSpeakerNameInMixer = session.UseScriptSpeakerNamesInMixer;
				message.UsesScriptSpeakerNameInMixer = ScriptSpeakerPresentation.UseScriptNameForMixer(
					message.PrefersScriptSpeakerNameInMixer,
					GetMixerInputByUiSlot(uiSlot)?.SpeakerName);
				message.ScriptSpeakerIcon = "None";
				message.ScriptSpeakerMode = ScriptSpeakerDisplayMode.Name;
				message.ScriptAvatarId = null;
				message.ScriptAvatarImage = null;
			}
			else if (session.TryGetScriptAvatar(
				message.RemarkID,
				message.RecognitionRemarkUid,
				out string? avatarId,
				out var asset))
			{
				// The image is reloaded only when the avatar id changes or an asset exists but no
				// image is loaded yet, which avoids decoding the PNG on every refresh.
				if (message.ScriptAvatarId != avatarId
					|| (message.ScriptAvatarImage == null && asset != null))
				{
					message.ScriptAvatarId = avatarId;
					try
					{
						message.ScriptAvatarImage = ScriptAvatarImageLoader.GetImage(asset?.PngData);
					}
					catch (Exception ex)
					{
						// A failed decode is logged and leaves the image null, so the message
						// still renders without an avatar.
						ClsLog.Error(ex);
						message.ScriptAvatarImage = null;
					}
				}
			}
		}
	}

	private void ApplySubtitleScriptPresentation(DisplayMessage message)
	{
		if (!UsesStandardModeFeatures || !message.IsScriptMessage)
		{
			return;
		}

		// The label is overwritten from the script only when no mixer slot is set or the mixer
		// uses script names. Otherwise the mixer's label is kept, but the text colour is still
		// applied.
		if (!message.MixerInputSlot.HasValue || message.UsesScriptSpeakerNameInMixer)
		{
			message.Label = message.ScriptSpeakerName ?? string.Empty;
			if (message.UsesScriptSpeakerNameInMixer)
			{
				message.UserName = message.Label;
			}
			bool speakerLabelVisible = message.ScriptSpeakerNameVisibility == "Visible"
				&& !string.IsNullOrWhiteSpace(message.Label);
			// The speaker header is Visible when a non-blank name is visible or an icon is
			// visible; otherwise it is Collapsed, and editing of the header is turned off.
			message.isDiarization = speakerLabelVisible
				|| message.ScriptSpeakerIconVisibility == "Visible"
					? "Visible"
					: "Collapsed";
			message.isEditDiarization = "False";
		}
		ApplySubtitleScriptTextColor(message);
	}

	private static void ApplySubtitleScriptTextColor(DisplayMessage message)
	{
		if (!message.IsScriptMessage)
		{
			return;
		}

		if (ScriptLineColor.TryNormalize(message.ScriptTextColorHex, out string? normalized)
			&& normalized != null)
		{
			// A frozen brush is immutable in WPF, so one instance can serve as both the text
			// colour and the translation colour.
			var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(normalized));
			brush.Freeze();
			message.PanelTextColor = brush;
			message.PanelTranslateTextColor = brush;
		}
	}

	private void RefreshSubtitleScriptPresentation()
	{
		var session = subtitleEditorSession;
		if (!IsSubtitleEditorCurrent(session))
		{
			return;
		}
		if (Dispatcher.CheckAccess())
		{
			RefreshPresentation();
		}
		else
		{
			_ = Dispatcher.InvokeAsync(RefreshPresentation);
		}

		void RefreshPresentation()
		{
			// Lists are snapshotted before iterating; secondary panels whose SubMessages is null
			// are skipped. Each message asks the session again for its script data, so colour,
			// speaker and icon edits reach captions already shown; script messages then get their
			// colour and mixer presentation re-applied and their bindings refreshed.
			foreach (var message in meetingMessageStore.Messages.ToArray())
			{
				AttachSubtitleScriptPresentation(message);
				if (!message.IsScriptMessage)
				{
					continue;
				}
				ApplyMessageDisplayColor(message);
				ApplyMixerMessagePresentation(message);
				message.NotifyAllPropertiesChanged();
			}
			foreach (var otherWindow in mainWindow?.GetSecondaryPanelsSnapshot() ?? [])
			{
				if (otherWindow?.SubMessages == null)
				{
					continue;
				}
				foreach (var message in otherWindow.SubMessages.ToArray())
				{
					AttachSubtitleScriptPresentation(message);
					if (!message.IsScriptMessage)
					{
						continue;
					}
					// Each secondary panel applies its own colour rules to its own copies.
					otherWindow.ApplyMessageDisplayColor(message);
					message.NotifyAllPropertiesChanged();
				}
			}
		}
	}

	ScriptMatcherState? ISubtitleScriptRegistrationBackend.GetState()
	{
		// Returns null when no editor session is current, even if a matcher exists.
		return IsSubtitleEditorCurrent(subtitleEditorSession)
			? matcher?.ExportState()
			: null;
	}

	async Task<bool> ISubtitleScriptRegistrationBackend.SaveAsync(IReadOnlyList<string> lines)
	{
		var session = subtitleEditorSession;
		if (!IsSubtitleEditorCurrent(session)
			|| !session!.CanReplaceScript
			|| matcher == null)
		{
			return false;
		}
		var previous = matcher;
		int version = session.ScriptDocumentVersion;
		// The candidate starts from a copy of the current state and then loads the new lines, so
		// the live matcher is untouched unless the commit succeeds.
		var candidate = new ScriptMatcher();
		candidate.ApplyState(previous.ExportState());
		await candidate.LoadScriptLinesAsync(lines?.ToList() ?? []).ConfigureAwait(true);
		return CommitSubtitleScriptDocument(session, previous, version, candidate);
	}

	async Task<bool> ISubtitleScriptRegistrationBackend.SaveStateAsync(ScriptMatcherState state)
	{
		var session = subtitleEditorSession;
		if (!IsSubtitleEditorCurrent(session)
			|| !session!.CanReplaceScript
			|| matcher == null
			|| state == null)
		{
			return false;
		}
		var previous = matcher;
		int version = session.ScriptDocumentVersion;
		// The incoming state is cloned so that later changes by the caller cannot affect
		// validation or the saved result.
		var snapshot = ScriptDocumentState.Clone(state);
		// Rejects more than 5,000 lines or any blank line by throwing, not by returning false.
		if (snapshot.ScriptLines.Count > 5_000
			|| snapshot.ScriptLines.Any(string.IsNullOrWhiteSpace))
		{
			throw new InvalidDataException(
				"セリフは空欄にせず、5,000件以内で登録してください。");
		}
		// Avatar validation runs on the thread pool; the session and version are checked again
		// afterwards because another save may have committed meanwhile.
		await Task.Run(
			() => Infrastructure.Storage.ScriptAvatarImageLoader.ValidateCatalog(
				snapshot.AvatarAssets))
			.ConfigureAwait(true);
		if (!IsSubtitleEditorCurrent(session) || session.ScriptDocumentVersion != version)
		{
			return false;
		}
		var candidate = new ScriptMatcher();
		candidate.ApplyState(snapshot);
		await candidate.LoadScriptLinesAsync(snapshot.ScriptLines).ConfigureAwait(true);
		var normalized = candidate.ExportState();
		// Per-line lists are indexed by line, so if loading changed the line count (for example 10
		// in and 9 out), every copied list would be misaligned and the save is refused.
		if (normalized.ScriptLines.Count != snapshot.ScriptLines.Count)
		{
			return false;
		}
		normalized.LineIds = snapshot.LineIds;
		normalized.LineColors = snapshot.LineColors;
		normalized.LineSpeakers = snapshot.LineSpeakers;
		normalized.MixerSpeakerAssignments = snapshot.MixerSpeakerAssignments;
		normalized.UseScriptSpeakerNamesInMixer = snapshot.UseScriptSpeakerNamesInMixer;
		normalized.LineSpeakerIcons = snapshot.LineSpeakerIcons;
		normalized.LineSpeakerDisplayModes = snapshot.LineSpeakerDisplayModes;
		normalized.LineAvatarIds = snapshot.LineAvatarIds;
		normalized.AvatarAssets = snapshot.AvatarAssets;
		normalized.LineTranslations = snapshot.LineTranslations;
		normalized.IncludeTranslation = snapshot.IncludeTranslation;
		// A line stays searchable only if both the loader and the caller allow it: [true, false]
		// AND [true, true] gives [true, false]. The mask is applied only when the lengths match.
		if (snapshot.SearchableMask.Count == normalized.ScriptLines.Count)
		{
			normalized.SearchableMask = normalized.SearchableMask
				.Select((allowed, i) => allowed && snapshot.SearchableMask[i])
				.ToList();
		}
		candidate.ApplyState(normalized);
		return CommitSubtitleScriptDocument(session, previous, version, candidate);
	}

	private bool CommitSubtitleScriptDocument(
		SubtitleEditorSession session,
		ScriptMatcher previous,
		int version,
		ScriptMatcher candidate)
	{
		// Optimistic check: the document version and the matcher reference must be exactly as they
		// were captured before the await, otherwise nothing is written.
		if (!IsSubtitleEditorCurrent(session)
			|| !session!.CanReplaceScript
			|| session.ScriptDocumentVersion != version
			|| matcher != previous)
		{
			return false;
		}
		// The state is saved to disk before the swap. IsAltTextActive is true exactly when the
		// committed script has at least one line.
		candidate.SaveStateToXml(AppConfig.AltTextSpeechPath);
		matcher = candidate;
		AppContext.Settings.RecordingSetting.IsAltTextActive = candidate.ExportState().ScriptLines.Count > 0;
		AppContext.SaveSettings();
		RefreshSubtitleScript();
		return true;
	}

	bool ISubtitleScriptRegistrationBackend.Delete()
	{
		// Unlike saving, deletion does not check the document version; it removes the file,
		// installs an empty matcher and turns the flag off.
		if (!IsSubtitleEditorCurrent(subtitleEditorSession)
			|| !subtitleEditorSession!.CanReplaceScript)
		{
			return false;
		}
		string path = AppConfig.AltTextSpeechPath;
		if (File.Exists(path))
		{
			File.Delete(path);
		}
		matcher = new ScriptMatcher();
		AppContext.Settings.RecordingSetting.IsAltTextActive = false;
		AppContext.SaveSettings();
		RefreshSubtitleScript();
		return true;
	}

	private void TranslationSynth_SpeakProgress(object? sender, SpeakProgressEventArgs e)
	{
		var request = currentTranslationSpeechRequest;
		// Progress from any prompt other than the current request is ignored.
		if (request == null || request.Prompt != e.Prompt)
		{
			return;
		}
		// Per-character time is 80 ms × 0.9^Rate: rate 0 gives 80 ms, rate 2 gives 64.8 ms and
		// rate −2 gives about 98.8 ms. Five characters at rate 0 span 400 ms.
		double characterDuration = 80d
			* Math.Pow(0.9, translationSynth!.Rate);
		TimeSpan lineDuration = TimeSpan.FromMilliseconds(
			e.CharacterCount * characterDuration);
		QueueTranslationSpeechHighlight(
			request,
			e.CharacterPosition,
			e.CharacterCount,
			lineDuration);
	}

	private void QueueTranslationSpeechHighlight(
		TranslationSpeechRequest request,
		int start,
		int length,
		TimeSpan duration)
	{
		// The clock starts before the dispatcher hop, so time spent waiting in the queue counts as
		// elapsed highlight time.
		var clock = Stopwatch.StartNew();
		if (Dispatcher.HasShutdownStarted)
		{
			return;
		}
		_ = Dispatcher.BeginInvoke(() =>
		{
			// Stale work is dropped: the panel is closing, speech is inactive or stopped by the
			// user, or a newer request has replaced this one.
			if (mIsDisposed || isMeetingClosing || !isTranslationSpeechActive
				|| translationSpeechStoppedByUser
				|| !ReferenceEquals(currentTranslationSpeechRequest, request))
			{
				return;
			}
			translationSpeechHighlightTimeline =
				new TranslationSpeechHighlightTimeline(
					request.Text, start, length, duration);
			translationSpeechHighlightClock = clock;
			// One Render-priority timer is created lazily and reused; each progress event only
			// swaps in a new timeline and clock.
			if (translationSpeechHighlightTimer == null)
			{
				translationSpeechHighlightTimer = new DispatcherTimer(
					DispatcherPriority.Render,
					Dispatcher)
				{
					Interval = TimeSpan.FromMilliseconds(20)
				};
				translationSpeechHighlightTimer.Tick += (_, _) =>
					UpdateTranslationSpeechHighlight();
			}
			UpdateTranslationSpeechHighlight();
			translationSpeechHighlightTimer.Start();
		});
	}

	private void UpdateTranslationSpeechHighlight()
	{
		var request = currentTranslationSpeechRequest;
		if (request == null || mIsDisposed || isMeetingClosing)
		{
			ClearTranslationSpeechHighlight();
			return;
		}
		// A missing timeline gives a null highlight, which clears the highlight on the rows and
		// stops the timer.
		var highlight = translationSpeechHighlightTimeline
			?.GetHighlight(translationSpeechHighlightClock!.Elapsed);
		request.Message.TranslationSpeechHighlight = highlight;
		// Every main-store row with the request's RemarkId gets the same highlight, so split rows
		// of one remark stay in step.
		foreach (var message in meetingMessageStore.Messages
			.Where(message => message.RemarkID == request.RemarkId))
		{
			message.TranslationSpeechHighlight = highlight;
		}
		if (highlight == null)
		{
			translationSpeechHighlightTimer?.Stop();
		}
	}

	private void ClearTranslationSpeechHighlight()
	{
		if (!Dispatcher.CheckAccess())
		{
			if (!Dispatcher.HasShutdownStarted)
			{
				// Invoke is synchronous, so the highlight is cleared by the time this returns;
				// during dispatcher shutdown nothing is done.
				Dispatcher.Invoke(ClearTranslationSpeechHighlight);
			}
			return;
		}
		translationSpeechHighlightTimer?.Stop();
		translationSpeechHighlightTimeline = null;
		translationSpeechHighlightClock = null;
		if (currentTranslationSpeechRequest != null)
		{
			currentTranslationSpeechRequest.Message.TranslationSpeechHighlight = null;
		}
		var messages = meetingMessageStore.Messages;
		if (messages == null)
		{
			return;
		}
		foreach (var message in messages)
		{
			if (message.TranslationSpeechHighlight != null)
			{
				message.TranslationSpeechHighlight = null;
			}
		}
	}

	private void CancelTranslationSpeechForPanelClose()
	{
		// The highlight is cleared while the request is still set, so its message is reset too.
		// Nulling the request and setting the stopped flag afterwards make any already-queued
		// highlight callbacks exit, and only then are the token and synthesizer cancelled.
		ClearTranslationSpeechHighlight();
		currentTranslationSpeechRequest = null;
		_translationSpeechQueue.Clear();
		isTranslationSpeechActive = false;
		translationSpeechStoppedByUser = true;
		translationSpeechResumeRequired = false;
		translationSpeechPausedRecognition = false;
		translationSpeechCancellationTokenSource?.Cancel();
		translationSynth?.SpeakAsyncCancelAll();
	}


	/// <summary>
	/// Hands a final remark (type 0) or summary (type 10) to the subtitle editor session; other
	/// remark types are not part of the editor's transcript.
	/// </summary>
	private void ObserveSubtitleEditorRemark(
		int id,
		int type,
		string? text,
		string? language,
		string? uid,
		bool isLocal,
		string? streamingId,
		string userCode,
		string name,
		DateTime spokenAt)
	{
		var session = subtitleEditorSession;
		if (!IsSubtitleEditorCurrent(session))
		{
			return;
		}
		if (type == 0)
		{
			session!.ObservePublished(id, uid, text, language, name, spokenAt, streamingId, isLocal, userCode);
		}
		else if (type == 10)
		{
			session!.ObserveSummary(id, uid, text);
		}
	}
}
