/*
 * Nested helpers that carry callbacks from mixer audio, speech recognition, uploads, restarts,
 * translation and extra panels back into the panel. Each helper captures the run, meeting or user
 * it was created for. Before touching shared panel state such as mixerStatus, meetingMessageStore
 * or MicButton, it checks that this capture is still current, and the speech callbacks make that
 * check on the UI dispatcher. Speech callbacks read the connection generation at notification
 * time, then drop their work if the run or the generation has moved on. Failures on these paths
 * uncheck MicButton, call StopMic and show mixerStatus.Overview in AudioInfoTxt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ZalreLia.Audio.Mixer;
using ZalreLia.Enumes;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.Speech;
using ZalreLia.Speech.Results;
using ZalreLia.Speech.RenlaNorRecognition;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.MultiWindow;
using ZalreLia.UI.Shared;

namespace ZalreLia
{
    public partial class PanelStream : ZalreLia.CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend
	{
		private sealed partial class MixerFatalError
		{
			/// <summary>
			/// Acts only while the panel's mixerCoordinator is still the coordinator this error
			/// came from and the input is active, so an error from a replaced coordinator leaves
			/// the current run alone. The error is recorded under the captured status epoch before
			/// the mic is stopped and the overview is shown.
			/// </summary>
			internal void Handle()
			{
				if(ReferenceEquals(run.context.panel.mixerCoordinator, run.context.coordinator) && run.IsActive())
				{
					run.context.panel.mixerStatus.Fail(run.context.statusEpoch, error);
					run.context.panel.MicButton.IsChecked = false;
					run.context.panel.StopMic();
					run.context.panel.AudioInfoTxt.Content = run.context.panel.mixerStatus.Overview;
				}
			}
		}

		/// <summary>
		/// A runtime failure of one mixer run, reported on the UI thread.
		/// </summary>
		private sealed partial class MixerFatalError(MixerRunScope run, Exception error)
		{
		}

		/// <summary>
		/// The panel, coordinator and status epoch one mixer start was made with.
		/// </summary>
		private sealed record MixerRunContext(PanelStream panel, MixerSessionCoordinator coordinator, long statusEpoch);

		/// <summary>
		/// One mixer start as its callbacks see it: active while the panel is open and its
		/// coordinator is still the panel's, current while the coordinator also still runs the
		/// session generation a slot was created in.
		/// </summary>
		private sealed class MixerRunScope(MixerRunContext context, string user)
		{
			internal readonly MixerRunContext context = context;
			internal readonly string user = user;

			internal bool IsActive()
				=> !context.panel.mIsDisposed && !context.panel.isMeetingClosing
					&& ReferenceEquals(context.panel.mixerCoordinator, context.coordinator);

			internal bool IsCurrent(long generation)
				=> IsActive() && context.coordinator.IsCurrent(generation);
		}

		/// <summary>
		/// Binds one mixer input slot and its speech session to the panel. IsActive needs both the
		/// run generation and the coordinator's current session for the slot to match, so late
		/// events from a replaced session are ignored.
		/// </summary>
		private sealed class MixerInputRecognition(
			MixerRunScope run,
			long generation,
			int slot,
			ZalreLia.Speech.RenlaNorRecognition.MixerRenlaNorSession session,
			string sessionId,
			ZalreLia.Speech.RenlaNorRecognition.SpeechToTextRENLANOR speech,
			MixerInput input)
		{
			internal bool IsActive()
				=> run.IsCurrent(generation) && run.context.coordinator.IsInputCurrent(slot, session);

			/// <summary>
			/// An empty id yields an empty identity, which the callers treat as nothing to show.
			/// Otherwise the connection number prefixes the id: connection 3 with id "a7" builds
			/// the identity from "3.a7". This keeps ids repeated after a reconnect apart from those
			/// of the earlier connection.
			/// </summary>
			internal string Identity(string? id, int connection)
			{
				return string.IsNullOrEmpty(id)
					? string.Empty
					: MixerResultIdentity.Streaming(sessionId, slot, $"{connection}.{id}");
			}

			/// <summary>
			/// The generation and PCM readiness are read before the dispatcher hop, so the UI-side
			/// check compares against the values at notification time.
			/// </summary>
			internal void AdvanceConnection()
			{
				var connection = speech.MixerConnectionGeneration;
				var ready = speech.MixerPcmReady;
				run.context.panel.Dispatcher.BeginInvoke(new Action(() =>
				{
					if(!IsActive() || connection != speech.MixerConnectionGeneration)
						return;
					if(ready)
						run.context.panel.mixerStatus.SetState(run.context.statusEpoch, slot, MixerInputState.Recognizing);
					// Removes this user's Recording messages for this slot, because their
					// identities carry an older connection number and no result from the new
					// connection can replace them. ToList lets the items be removed without
					// changing the collection while it is enumerated.
					run.context.panel.meetingMessageStore.Messages
						.Where(item => item.UserCode == run.user
							&& item.Status == MessageStatusEnum.Recording
							&& MixerResultIdentity.TrySlot(item.RecognitionResultId, out var itemSlot)
							&& itemSlot == slot)
						.ToList()
						.ForEach(item => run.context.panel.meetingMessageStore.Messages.Remove(item));
				}));
			}

			/// <summary>
			/// The error is read only for Reconnecting and is null for other states. The notice
			/// needs the input to be active both at notification and on the UI thread. The state
			/// change also needs the connection to be unchanged, so a stale connection's state
			/// cannot overwrite a newer one.
			/// </summary>
			internal void State(MixerInputState state)
			{
				var connection = speech.MixerConnectionGeneration;
				var activeAtNotification = IsActive();
				var error = state == MixerInputState.Reconnecting ? speech.MixerLastError : null;
				run.context.panel.Dispatcher.BeginInvoke(new Action(() =>
				{
					if(activeAtNotification && IsActive())
						run.context.panel.mixerStatus.Notify(run.context.statusEpoch, slot, error);
					if(IsActive() && connection == speech.MixerConnectionGeneration)
						run.context.panel.mixerStatus.SetState(run.context.statusEpoch, slot, state);
				}));
			}

			/// <summary>
			/// Posted without waiting. Updates with a status other than 2, blank text or an empty
			/// identity are dropped. A repeated update for the same identity keeps the earlier
			/// message's DateTime. MixerInputSlot prefers input.UiSlot over slot.
			/// </summary>
			internal void ProvisionalText(string text, int status, string language, bool hit, string? id)
			{
				var connection = speech.MixerConnectionGeneration;
				run.context.panel.Dispatcher.BeginInvoke(new Action(() =>
				{
					if(!IsActive() || connection != speech.MixerConnectionGeneration)
						return;
					if(status != 2 || string.IsNullOrWhiteSpace(text))
						return;
					var displayId = Identity(id, connection);
					if(string.IsNullOrEmpty(displayId))
						return;
					var previous = run.context.panel.meetingMessageStore.Messages.LastOrDefault(x => x.UserCode == run.user && x.RecognitionResultId == displayId);
					var speaker = run.context.panel.CurrentMixerInput(slot, input);
					var message = new DisplayMessage
					{
						MixerInputSlot = input.UiSlot ?? slot,
						UserCode = run.user,
						UserName = speaker.SpeakerName,
						RecognitionResultId = displayId,
						WebSocketRemarkOrder = run.context.panel.meetingTransport.ReserveRemarkOrder(displayId),
						Label = speaker.SpeakerName,
						isDiarization = Visibility.Visible.ToString(),
						isEditDiarization = false.ToString(),
						isAutoCorrect = Visibility.Collapsed.ToString(),
						RemarkType = RemarkTypeEnum.NonRemark,
						Content = AppendStreamingIndicator(text, language),
						RawContent = text,
						RawLanguage = language,
						HasDictionaryHit = hit,
						Status = MessageStatusEnum.Recording,
						DateTime = previous?.DateTime ?? DateTime.Now,
					};
					run.context.panel.SetDisplayMessage(message);
				}));
			}

			/// <summary>
			/// Runs synchronously on the dispatcher because the caller needs the send result. It
			/// returns false when the run or connection is stale. The dictionary is copied with
			/// ToList before the hop. The display identity uses streamId when it is non-blank and
			/// id otherwise, while id itself still goes to registration and sending.
			/// </summary>
			internal bool Final(string text, long duration, string language, string? id, string? recognitionId, List<string>? dictionary, string streamId)
			{
				var connection = speech.MixerConnectionGeneration;
				var words = dictionary?.ToList();
				return run.context.panel.Dispatcher.Invoke(new Func<bool>(() =>
				{
					if(!IsActive() || connection != speech.MixerConnectionGeneration)
						return false;
					var displayId = Identity(string.IsNullOrWhiteSpace(streamId) ? id : streamId, connection);
					var previous = run.context.panel.meetingMessageStore.Messages.LastOrDefault(x => x.UserCode == run.user && x.RecognitionResultId == displayId);
					var speaker = run.context.panel.CurrentMixerInput(slot, input);
					// Registration happens before sending and does not depend on whether
					// TrySendRecognitionText returns true.
					run.context.panel.RegisterMixerFinal(displayId, id, slot, speaker);
					return run.context.panel.TrySendRecognitionText(text, duration, language, id, speaker.SpeakerName, words, displayId, previous?.DateTime ?? DateTime.Now);
				}));
			}

			/// <summary>
			/// The closed callback runs in finally, so it runs even when the notice is skipped or
			/// throws. Status is only touched when the panel's epoch still equals the run's epoch.
			/// AudioInfoTxt is only overwritten while the mixer is running.
			/// </summary>
			internal void Failure(string message, Action closed)
			{
				var activeAtNotification = IsActive();
				run.context.panel.Dispatcher.BeginInvoke(new Action(() =>
				{
					try
					{
						if(activeAtNotification && IsActive() && run.context.panel.mixerStatus.Epoch == run.context.statusEpoch)
						{
							run.context.panel.mixerStatus.Notify(run.context.statusEpoch, slot, message);
							if(run.context.panel.mixerStatus.Running)
								run.context.panel.AudioInfoTxt.Content = $"{run.context.panel.CurrentMixerInput(slot, input).SpeakerName}: {message}";
						}
					}
					finally
					{
						closed();
					}
				}));
			}

			/// <summary>
			/// Every mode except Stopped is ignored. The detail is the last mixer error if there is
			/// one, otherwise a fixed message. The whole mixer is marked failed for this epoch.
			/// IsActive is checked again after Fail before the mic is stopped, and the overview is
			/// shown either way.
			/// </summary>
			internal void RecognitionStateChanged(ZalreLia.Speech.RecognitionMicIndicatorState state)
			{
				if(state.Mode != RecognitionMicIndicatorMode.MicOff)
					return;
				var activeAtNotification = IsActive();
				var detail = speech.MixerLastError ?? "認識が停止しました。";
				run.context.panel.Dispatcher.BeginInvoke(new Action(() =>
				{
					if(!activeAtNotification || !IsActive() || run.context.panel.mixerStatus.Epoch != run.context.statusEpoch)
						return;
					run.context.panel.mixerStatus.Fail(run.context.statusEpoch, MixerFailureException.Input(
						slot,
						"認識停止",
						new InvalidOperationException(detail)));
					if(IsActive())
					{
						run.context.panel.MicButton.IsChecked = false;
						run.context.panel.StopMic();
					}
					run.context.panel.AudioInfoTxt.Content = run.context.panel.mixerStatus.Overview;
				}));
			}

			/// <summary>
			/// Passes the error and url to the proxy authentication popup helper only while this
			/// input is still active.
			/// </summary>
			internal void Networking(Exception error, string url)
			{
				run.context.panel.Dispatcher.BeginInvoke(new Action(() =>
				{
					if(IsActive())
						ZalreLia.UI.Shared.PopupHelper.TryHandleProxyAuthenticationException(error, url);
				}));
			}

			/// <summary>
			/// Keyed by the speech instance, so SessionStopped removes exactly the entry that
			/// SessionStarted added for this recognizer.
			/// </summary>
			internal void SessionStarted()
				=> run.context.panel.mixerSpeechSessions.TryAdd(speech, session);

			internal void SessionStopped()
				=> run.context.panel.mixerSpeechSessions.TryRemove(speech, out _);
		}

		/// <summary>
		/// An upload that finishes after its run stopped being active is not recorded on the panel.
		/// </summary>
		private sealed class MixerUploadRecord(MixerRunScope run, S3UploadAudioData data, string value)
		{
			internal void Record()
			{
				if(run.IsActive())
					run.context.panel.RecordUploadedAudio(data, value);
			}
		}

		private sealed class MixerRestart(PanelStream panel, string meeting, ZalreLia.Models.UserInfo user)
		{
			/// <summary>
			/// True only while the panel is not disposed or closing, the mixer is enabled, the
			/// meeting and the exact user object are unchanged, and the mic button is checked. A
			/// null IsChecked counts as unchecked.
			/// </summary>
			internal bool IsCurrent()
			{
				if(!panel.mIsDisposed && !panel.isMeetingClosing && panel.MixerEnabled && panel.MeetingId == meeting && ReferenceEquals(user, AppContext.User))
					return panel.MicButton.IsChecked.GetValueOrDefault();
				return false;
			}

			internal async Task RestartAsync()
			{
				// The pending start task is captured before StopMixer(false), and mixerStopTask is
				// read after it. Waiting on both means the check below runs only after start and
				// stop have settled. If every configured input is muted, the mic is turned off
				// instead of staying checked with nothing to capture.
				var starting = panel.mixerStartTask;
				panel.StopMixer(false);
				await Task.WhenAll(starting, panel.mixerStopTask);
				if(IsCurrent() && !AppContext.Settings.RecordingSetting.Mixer.Inputs.Any(input => !input.Muted))
				{
					panel.MicButton.IsChecked = false;
					panel.StopMic();
				}
			}

			internal void HandleError(Exception error)
			{
				if(IsCurrent())
				{
					panel.ShowMixerError(error.Message);
					panel.MicButton.IsChecked = false;
					panel.StopMic();
				}
			}
		}

		/// <summary>
		/// Matches selects Final messages of the translation user whose result id is the same local
		/// mixer result as the request's key.
		/// </summary>
		private sealed class MixerTranslationScope(PanelStream panel, MixerTranslationRequest request, int target)
		{
			public PanelStream Panel => panel;
			public MixerTranslationRequest Request => request;
			public int Target => target;

			internal bool Matches(DisplayMessage x)
				=> x.UserCode == panel.mixerTranslationUser.UserCode &&
					x.Status == MessageStatusEnum.Final &&
					panel.SameLocalMixerResult(x.RecognitionResultId, request.Key.Result);
		}

		private sealed class MixerTranslationDelivery(
			MixerTranslationCoordinator translations,
			MixerTranslationResult result,
			MixerTranslationScope scope)
		{
			internal void Apply()
			{
				var owner = scope.Panel;
				var request = scope.Request;
				// The result is dropped if it was superseded, or if the meeting, mixer flag or
				// user changed, or if the panel is disposed or closing. A missing input counts as
				// muted through ?? true and also drops it.
				if(!translations.IsCurrent(result) ||
					owner.MeetingId != request.Key.Meeting ||
					!owner.MixerEnabled ||
					!ReferenceEquals(AppContext.User, owner.mixerTranslationUser) ||
					owner.mIsDisposed ||
					owner.isMeetingClosing ||
					(owner.GetMixerInput(request.Key.Input)?.Muted ?? true))
					return;
				var message = owner.meetingMessageStore.Messages.LastOrDefault(scope.Matches);
				// Also dropped when no message matches, a script translation is already present,
				// or the text differs from the requested text (RawContent, else Content). The text
				// can differ because the line changed after the request.
				if(message == null ||
					message.HasScriptTranslation ||
					(message.RawContent ?? message.Content) != request.Text ||
					!owner.IsLocalMixerFinal(message))
					return;
				var currentSetting = owner.GetEffectiveRecordingSetting();
				// The target is recomputed from the current settings, so a result for a target the
				// user has since changed is discarded.
				if(MixerLanguageCatalog.Target(owner.GetMixerInput(request.Key.Input), currentSetting.IsTranslationEnable, currentSetting.TranslationLang) != scope.Target)
					return;
				message.TranslateContent = result.Text;
				message.RawTranslateLanguage = (LangEnumes)scope.Target;
				message.IsTranslationDisplayReady = true;
				owner.ApplyMixerMessagePresentation(message);
				message.NotifyAllPropertiesChanged();
				// The remark translation is sent only for messages that already have a positive
				// RemarkID.
				if(message.RemarkID > 0)
					owner.SendRemarkTranslation(message, request.Target);
				owner.TryQueueTranslationSpeech(message);
				if(owner.AutoScroll)
					owner.RequestAutoScroll();
			}
		}

		sealed class MixerOwnershipObserver(
			PanelStream owner,
			ZalreLia.Models.UserInfo ownerUser,
			bool legacyEnabled)
		{
			/// <summary>
			/// IsCurrent ties control to the owning user object while the mixer is enabled.
			/// CanControl also requires an open meeting with a set id other than the one excluded
			/// literal, and a running WebSocket.
			/// </summary>
			public bool IsCurrent() => !owner.mIsDisposed && ReferenceEquals(ownerUser, AppContext.User) && owner.MixerEnabled;
			public bool CanControl() => IsCurrent() && !owner.isMeetingClosing && !owner.IsClosed && !string.IsNullOrWhiteSpace(owner.MeetingId) && owner.MeetingId != "{***}" && owner.IsWebSocketRunning;
			public MixerAudioRuntime? Runtime => owner.mixerAudio;
			public bool IsBusy => owner.MixerBusy;
			/// <summary>
			/// Throws OperationCanceledException when the user changed. The legacyEnabled flag
			/// captured at construction is applied with the new configuration.
			/// </summary>
			public void Start(MixerConfiguration next)
			{
				if(!IsCurrent())
					throw new OperationCanceledException("ユーザーが変更されました。");
				owner.ApplyMixerConfiguration(next, legacyEnabled);
				owner.mainWindow?.RefreshAdditionalMultiWindowDisplays();
			}
			/// <summary>
			/// While busy, a start request stops the mic instead. Unchecking first makes the final
			/// assignment a change from false to true, so Checked fires again even when the button
			/// was already on.
			/// </summary>
			public void RequestMasterStart()
			{
				if(!IsCurrent())
					return;
				if(owner.MixerBusy)
				{
					owner.MicButton.IsChecked = false;
					owner.StopMic();
					return;
				}
				if(!CanControl())
					throw new InvalidOperationException("会議一覧から会議を開いてください。");
				if(owner.MicButton.IsChecked == true)
					owner.MicButton.IsChecked = false;
				owner.MicButton.IsChecked = true;
			}
			public void SetInputAudio(int slot, double gain, bool muted)
			{
				if(!IsCurrent())
					return;
				// On failure the mixer is failed under the current epoch, the mic is stopped and
				// the error message is shown.
				try { owner.SetMixerInputAudio(slot, gain, muted); }
				catch(Exception error)
				{
					owner.mixerStatus.Fail(owner.mixerStatus.Epoch, error);
					owner.MicButton.IsChecked = false;
					owner.StopMic();
					owner.ShowMixerError(error.Message);
				}
			}
			public void SetCrosstalkMode(MixerCrosstalkMode mode)
			{
				if(!IsCurrent())
					return;
				try { owner.mixerAudio?.SetCrosstalkMode(mode); }
				catch(Exception error)
				{
					owner.mixerStatus.Fail(owner.mixerStatus.Epoch, error);
					owner.MicButton.IsChecked = false;
					owner.StopMic();
					owner.ShowMixerError(error.Message);
				}
				// The mode is saved to settings even when applying it failed or no runtime exists.
				// Suppression is enabled only for SpectralReduction.
				AppContext.Settings.RecordingSetting.Mixer.CrosstalkMode = mode;
				AppContext.Settings.RecordingSetting.Mixer.CrosstalkSuppressionEnabled = mode == MixerCrosstalkMode.SpectralReduction;
			}
			public int? RecognitionLanguage(bool translation)
			{
				var setting = owner.GetEffectiveRecordingSetting();
				// With translation it returns TranslationLang when translation is enabled and -1
				// otherwise. Without translation it returns Lang.
				return translation ? setting.IsTranslationEnable ? setting.TranslationLang : -1 : setting.Lang;
			}
			public bool IsReconfiguring => owner.MixerReconfiguring;
			public void OpenSettings()
			{
				if(IsCurrent())
					owner.mainWindow?.OpenMultiWindowManager(0);
			}
		}

		private sealed partial class AdditionalPanelScope(
			PanelStream panel,
			ZalreLia.Models.UserInfo owner,
			string meeting,
			ObservableCollectionEX<DisplayMessage> source,
			IMeetingMessageStore store,
			SecondaryPanelSetting profile,
			bool mixer,
			MixerDisplayMode layout,
			MixerInput[] inputs,
			(MixerInput, int)[] selected)
		{
			/// <summary>
			/// Also requires the store to still expose the same Messages collection instance, so
			/// replacing that collection ends this scope.
			/// </summary>
			internal bool IsActive()
				=> !panel.mIsDisposed && !panel.isMeetingClosing && !panel.IsClosed
					&& ReferenceEquals(owner, AppContext.User) && meeting == panel.MeetingId
					&& ReferenceEquals(source, store.Messages);

			internal bool AppliesTo(DisplayMessage message)
			{
				// The primary-panel flag passed to the policy is true only on the primary panel in
				// Integrated layout.
				return MultiWindowDisplayPolicy.Includes(
					profile,
					mixer,
					panel.IsPrimaryPanel && layout == MixerDisplayMode.Integrated,
					message,
					owner.UserCode,
					inputs);
			}
		}
	}
}
