/*
 * Opens the meeting WebSocket, passes each incoming message to the registered type handlers, shows
 * disconnects and errors in the main window on the UI dispatcher, and sends recognized speech to
 * the meeting. InitWebsocket first disposes the previous socket, then builds a client wired to the
 * four callbacks, attaches it to meetingTransport and starts it. The callbacks share the
 * isMeetingClosing, mIsDisposed, isPowerSuspended and powerRecoveryInProgress flags, which silence
 * them during shutdown or suspend/resume. Final text goes through SendTextCore, which may hold the
 * remark, substitute alternative text or request auto-correction before sending, and sets
 * recordSent, which SetRecordingTime later consumes. Streaming updates cache the language,
 * dictionary hit and result id for each user.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Websocket.Client;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.Network.Clients;
using ZalreLia.Services.AI;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Networking;
using ZalreLia.Speech.AlternativeText;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Shared;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Services.Audio;
using ZalreLia.UI.Settings;

namespace ZalreLia
{
	public partial class PanelStream
		: CWindowBase,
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
			ITranscriptionBoardMessageEditingTarget
	{
		/// <summary>
		/// Set when the board starts closing or the meeting is finished; handlers still queued check
		/// them and return.
		/// </summary>
		private volatile bool isMeetingClosing;
		private bool isMeetingFinish;
		/// <summary>
		/// Set between a power suspend and the end of the recovery that follows the resume; the
		/// recovery flag is 1 while a recovery runs.
		/// </summary>
		private volatile bool isPowerSuspended;
		private int powerRecoveryInProgress;
		private DateTime startRecordingTime;

		public void InitWebsocket(string meetingId, string userCode, bool initializeAudioUpload = true)
		{
			// Both flags are cleared before the new client exists, because OnMessage drops every
			// message while either one is true.
			isMeetingFinish = false;
			isMeetingClosing = false;
			// The previous socket is torn down before the new meeting id and user code replace the
			// current ones.
			DisposeWebSocket();

			currentWebSocketMeetingId = meetingId;
			currentWebSocketUserCode = userCode;
			var websocketUrl = ResolveWebSocketUrl(meetingId, userCode);

			try
			{
				// The disconnect and error handlers pass this URL to the lifecycle helper when
				// they report a problem.
				currentWebSocketUrl = websocketUrl;
				var client = MeetingWebSocketClientFactory.Create(
					websocketUrl,
					OnMessage,
					OnReconnected,
					OnDisconnected,
					OnError);

				meetingTransport.Attach(client, meetingId, userCode);
				// The start task is handed to ObserveWebSocketStartAsync and is not awaited, so
				// this method returns before the connection is up.
				ObserveWebSocketStartAsync(meetingTransport.StartAsync());
			}
			catch (Exception e1)
			{
				ClsLog.Error(e1);
				// If creating or attaching the client throws, the error is only logged, and audio
				// upload tracking and the upload thread are left untouched.
				return;
			}

			if (initializeAudioUpload)
			{
				ClearAudioUploadTracking();

				// Tracking is cleared whenever initializeAudioUpload is true, but the upload
				// thread starts only when SeltaVia.YYAppSettingData.sendVoiceData is also set.
				if (SeltaVia.YYAppSettingData.sendVoiceData)
				{
					StartAudioUploadThread();
				}
			}
		}

		private string ResolveWebSocketUrl(string meetingId, string userCode)
		{
			return MeetingWebSocketUrlResolver.Resolve(
				AppContext.User.Version,
				AppContext.User.isUseWSHttps,
				meetingId,
				userCode);
		}

		private void OnMessage(ResponseMessage response)
		{
			try
			{
				// Messages that arrive after the meeting has finished or while it is closing are
				// dropped without routing.
				if (isMeetingFinish || isMeetingClosing)
				{
					return;
				}

				meetingMessageRouter.Route(response.Text);
			}
			catch (Exception e1)
			{
				// A failure while routing or handling is reported as a WebSocket error and logged,
				// so the exception does not leave the client's message callback.
				WebsocketHandleError(e1);
				ClsLog.Error(e1);
			}
		}

		private void OnReconnected(ReconnectionInfo info)
		{
			try
			{
				// The log line comes before the closing check, so every reconnection is logged,
				// even during shutdown.
				ClsLog.Info($"WebSocket connected. Type={info?.Type}");
				if (isMeetingClosing || mIsDisposed)
				{
					return;
				}

				// Closing the warning is queued on the UI dispatcher and not awaited, while Open
				// runs directly on the callback thread.
				_ = DispatchWebSocketUiAsync(() =>
				{
					mainWindow?.CloseWebSocketWarningMessage();
				});
				this.Open();
			}
			catch (Exception e1)
			{
				ClsLog.Error(e1);
			}
		}

		private void OnDisconnected(DisconnectionInfo info)
		{
			// Same guard as OnError and WebsocketHandleError. Nothing is shown while closing,
			// disposed, suspended or while powerRecoveryInProgress is 1. Volatile.Read makes a
			// value written on another thread visible here.
			if (isMeetingClosing || mIsDisposed || isPowerSuspended || Volatile.Read(ref powerRecoveryInProgress) == 1)
			{
				ClsLog.Info("WebSocket disconnected during suspend/resume recovery. Detail=" + info?.CloseStatusDescription);
				return;
			}

			// The helper receives the URL and a callback that shows the detail text on the UI
			// thread.
			MeetingWebSocketLifecycleHelper.HandleDisconnected(info, currentWebSocketUrl, (detail) =>
			{
				_ = DispatchWebSocketUiAsync(() =>
				{
					mainWindow?.ShowWebsocketOnCloseErrorMessage(detail);
				});
			});
		}

		private void OnError(Exception ex)
		{
			if (isMeetingClosing || mIsDisposed || isPowerSuspended || Volatile.Read(ref powerRecoveryInProgress) == 1)
			{
				return;
			}

			MeetingWebSocketLifecycleHelper.HandleError(ex, currentWebSocketUrl, "ws.OnError Error : ", (message) =>
			{
				_ = DispatchWebSocketUiAsync(() =>
				{
					mainWindow?.ShowWebsocketOnErrorMessage(message);
				});
			});
		}

		/// <summary>
		/// Public error path used by the catch blocks in OnMessage and DisconnectWebsocket. It
		/// differs from OnError only in its log prefix.
		/// </summary>
		public void WebsocketHandleError(Exception ex)
		{
			if (isMeetingClosing || mIsDisposed || isPowerSuspended || Volatile.Read(ref powerRecoveryInProgress) == 1)
			{
				return;
			}

			MeetingWebSocketLifecycleHelper.HandleError(ex, currentWebSocketUrl, "Websocket Error : ", (message) =>
			{
				_ = DispatchWebSocketUiAsync(() =>
				{
					mainWindow?.ShowWebsocketOnErrorMessage(message);
				});
			});
		}

		/// <summary>
		/// Callers discard the returned task, so exceptions from the action are caught and logged
		/// here. The action is skipped when there is no application or the dispatcher is shutting
		/// down.
		/// </summary>
		private static async Task DispatchWebSocketUiAsync(Action action)
		{
			try
			{
				var dispatcher = Application.Current?.Dispatcher;
				if (dispatcher == null || dispatcher.HasShutdownStarted)
				{
					return;
				}

				await dispatcher.InvokeAsync(action);
			}
			catch (Exception ex)
			{
				ClsLog.Error(ex);
			}
		}

		public void DisconnectWebsocket()
		{
			try
			{
				// A failure to stop is passed to WebsocketHandleError, which stays silent while
				// the closing or suspend flags are set.
				meetingTransport.Stop();
			}
			catch (Exception e1)
			{
				WebsocketHandleError(e1);
				ClsLog.Error(e1);
			}
		}

		/// <summary>
		/// Moves the start time forward once per sent remark. After a send has set recordSent, the
		/// first call stamps the current time and returns true. Later calls return false until the
		/// next non-empty send.
		/// </summary>
		public bool SetRecordingTime()
		{
			if (recordSent)
			{
				startRecordingTime = DateTime.Now;
				recordSent = false;
				return true;
			}

			return false;
		}

		public DateTime SendText(string finalText, long duration, string lang, string resultId, string speaker, List<string> dictResult = null, string streamingDisplayId = "", DateTime? recognitionStartedAt = null)
		{
			// Drops the submitted flag and returns the timestamp the remark was stamped with, or
			// the current time when the text is null.
			return SendTextCore(finalText, duration, lang, resultId, speaker, dictResult, streamingDisplayId, out _, recognitionStartedAt);
		}

		protected bool TrySendRecognitionText(string finalText, long duration, string lang, string resultId, string speaker, List<string> dictResult, string streamingDisplayId, DateTime? recognitionStartedAt = null)
		{
			// Unlike SendText, this rejects blank result ids and reports whether the remark was
			// held or accepted by the transport.
			if (mIsDisposed || isMeetingClosing || string.IsNullOrWhiteSpace(resultId))
			{
				return false;
			}

			SendTextCore(finalText, duration, lang, resultId, speaker, dictResult, streamingDisplayId, out bool remarkSubmitted, recognitionStartedAt);
			return remarkSubmitted;
		}

		private DateTime SendTextCore(string finalText, long duration, string lang, string resultId, string speaker, List<string> dictResult, string streamingDisplayId, out bool remarkSubmitted, DateTime? recognitionStartedAt = null)
		{
			remarkSubmitted = false;
			var altTxtFindFlag = false;
			var isAutoCorrect = false;
			// Without an explicit start time, the start time last set by SetRecordingTime is used.
			var recognitionStartedAtUtc = recognitionStartedAt ?? startRecordingTime;

			if (resultId == "-1")
			{
				// The placeholder id "-1" becomes a 14-digit year-to-second stamp, so two such
				// results started in the same second get the same id.
				resultId = recognitionStartedAtUtc.ToString("yyyyMMddHHmmss");
			}

			string language = ((string.IsNullOrEmpty(lang)) ? ZalreLia.Extensions.EnumEx.GetSocketLang(GetEffectiveRecordingSetting().Lang) : lang);
			// Null text returns the current time and leaves recordSent unchanged. Empty text skips
			// sending, also leaves recordSent unchanged, and returns the start time.
			if (finalText == null)
			{
				return DateTime.Now;
			}

			if (finalText.Length > 0)
			{
				// Remarks starting with "keyboard" in any case, or with the keyboard symbol, skip
				// alternative text and auto-correction and pass false as the last hold argument.
				var isKeyboardRemark = finalText.StartsWith("keyboard", StringComparison.OrdinalIgnoreCase) ||
					finalText.StartsWith("⌨", StringComparison.Ordinal);

				// In script mode, or when disconnected, a successful hold counts as submitted. If
				// disconnected and the hold fails, nothing is sent, but recordSent is still set
				// below.
				if ((IsSubtitleScriptMode || !meetingTransport.IsConnected) &&
					TryHoldSubtitleRemark(resultId, finalText, language, duration, recognitionStartedAtUtc, speaker, dictResult, streamingDisplayId, !isKeyboardRemark))
				{
					remarkSubmitted = true;
					recordSent = true;
					return recognitionStartedAtUtc;
				}

				if (meetingTransport.IsConnected)
				{
					// The display id is cached under the result id before any text substitution.
					CacheFinalStreamingDisplayId(resultId, streamingDisplayId);
					var recordingSetting = GetEffectiveRecordingSetting();
					if (UsesStandardModeFeatures &&
						recordingSetting.IsAltTextFeatureEnable &&
						recordingSetting.IsAltTextActive &&
						!isKeyboardRemark)
					{
						var matches = matcher.SearchWithMultiStage(finalText, 3, 3);
						if (matches.Count > 0)
						{
							// The first match replaces the whole recognized text, and the flag
							// then rules out auto-correction.
							finalText = matches[0].FindText;
							altTxtFindFlag = true;
						}
					}

					// A second hold attempt runs on the possibly substituted text and always
					// passes false.
					if (TryHoldSubtitleRemark(resultId, finalText, language, duration, recognitionStartedAtUtc, speaker, dictResult, streamingDisplayId, false))
					{
						remarkSubmitted = true;
						recordSent = true;
						return recognitionStartedAtUtc;
					}

					if (!altTxtFindFlag && !isKeyboardRemark)
					{
						isAutoCorrect = UsesStandardModeFeatures && recordingSetting.IsAutoCorrect;
						var limitResult = AiUsageLimitService.Check();
						var (limitAllowed, limitMessage, current) = limitResult;
						if (limitAllowed && isAutoCorrect)
						{
							// Short texts are not corrected and do not use quota. A 5-character
							// text sends isAutoCorrect false without calling Increment, while a
							// 12-character text calls Increment and requests correction.
							if (finalText.Length < 8)
							{
								isAutoCorrect = false;
							}

							if (isAutoCorrect)
							{
								AiUsageLimitService.Increment();
							}
						}
						else
						{
							isAutoCorrect = false;
						}
					}

					// Whether the transport accepted the remark becomes the caller's submitted
					// result.
					remarkSubmitted = meetingTransport.SendRemark(
						resultId,
						finalText,
						language,
						duration,
						recognitionStartedAtUtc,
						0,
						isAutoCorrect,
						speaker,
						dictResult,
						streamingDisplayId);

					if (isAutoCorrect)
					{
						// Records the corrected result id and a window of 20 seconds from now for
						// tracing its correction.
						_lastAutoCorrectTraceUid = resultId;
						_autoCorrectTraceUntilUtc = DateTime.UtcNow.AddSeconds(20);
					}
				}

				// Set for every non-empty text that was not held, even when no connection existed.
				recordSent = true;
			}

			return recognitionStartedAtUtc;
		}

		public void SendStreamingText(string streamingText, int status, bool hasDictionaryHit = false, string resultId = "")
		{
			SendStreamingText(streamingText, status, null, hasDictionaryHit, resultId);
		}

		public void SendStreamingText(string streamingText, int status, string language, bool hasDictionaryHit, string resultId)
		{
			// Every update reaches the subtitle editor observer before any confirmation check or
			// sending.
			ObserveSubtitleEditorStreaming(streamingText, status, language, resultId, AppContext.User?.UserCode, "自分", DateTime.Now, fromLocalRecognition: true);

			// When confirmation is required, non-empty text is never sent live. Status 2 only
			// reserves an order slot for the result id.
			if (IsSubtitleConfirmationRequired && !string.IsNullOrEmpty(streamingText))
			{
				if (status == 2)
				{
					meetingTransport.ReserveRemarkOrder(resultId, null);
				}

				return;
			}

			if (string.IsNullOrWhiteSpace(language))
			{
				language = ZalreLia.Extensions.EnumEx.GetSocketLang(GetEffectiveRecordingSetting().Lang);
			}

			// Status 2 caches the language, dictionary hit and result id for this user. Any other
			// status clears the language and hit, but not the result id.
			if (status == 2)
			{
				CacheStreamingLanguage(AppContext.User.UserCode, language, resultId);
				CacheStreamingDictionaryHit(AppContext.User.UserCode, hasDictionaryHit);
				CacheStreamingResultId(streamingText, resultId);
			}
			else
			{
				ClearStreamingLanguage(AppContext.User.UserCode);
				ClearStreamingDictionaryHit(AppContext.User.UserCode);
			}

			// The caches change even when disconnected; only the network send is skipped.
			if (meetingTransport.IsConnected)
			{
				meetingTransport.SendStreamingStatus(streamingText, AppContext.User.UserCode, status, language, false, hasDictionaryHit, resultId);
			}
		}

		protected virtual void ApplyDisplayModeMessageLayout(DisplayMessage message)
		{
		}

		private void RegisterMeetingMessageHandlers()
		{
			// Each message type string maps to one handler that the router calls with the parsed
			// message.
			meetingMessageRouter.Register("update_status_user", data => MessageContentTypeUpdateStatusUser(data));
			meetingMessageRouter.Register("remark", data => MessageContentTypeRemark(data));
			meetingMessageRouter.Register("edit_remark", data => MessageContentTypeEditRemark(data));
			meetingMessageRouter.Register("update_present_participants", data =>
			{
				// If any level of message.content.data is missing, the null-conditional chain
				// yields an empty participant list.
				var presentedPersons = data["message"]?["content"]?["data"]?.ToObject<List<string>>() ?? new List<string>();
				MessageContentTypeUpdatePresentParticipants(presentedPersons);
			});
			meetingMessageRouter.Register("finish_meeting", data => MessageContentTypeFinishMeeting(data));
			meetingMessageRouter.Register("edit_debug", data => MessageContentTypeEditDebug(data));
			meetingMessageRouter.Register("analytics_meeting_broadcast", data => MessageContentTypeAnalyticsBroadcast(data));
			meetingMessageRouter.Register("put_translated_remark", data => MessageContentTypePutTranslated(data));
			meetingMessageRouter.Register("edit_diarization_label", data => MessageContentTypeEditDiarization(data));
			meetingMessageRouter.Register("intervene_microphone_control", data => MessageContentTypControlMicrophone(data));
		}

		private void CacheStreamingLanguage(string userCode, string language, string resultId = "")
		{
			if (string.IsNullOrWhiteSpace(userCode) || string.IsNullOrWhiteSpace(language))
			{
				return;
			}

			// Both language maps share the lock used by the dictionary-hit cache.
			lock (_streamingDictionaryHitLock)
			{
				_streamingLanguageByUser[userCode] = language;
				if (!string.IsNullOrWhiteSpace(resultId))
				{
					// Keeps the map at 128 entries or fewer. A new id arriving at 128 clears every
					// entry first, so the 129th distinct id leaves only itself. Updating an
					// existing id never clears the map.
					if (_streamingLanguageByResultId.Count >= 128 &&
						!_streamingLanguageByResultId.ContainsKey(resultId))
					{
						_streamingLanguageByResultId.Clear();
					}

					_streamingLanguageByResultId[resultId] = language;
				}
			}
		}
	}
}
