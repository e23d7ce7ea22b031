/*
 * Keeps short-lived, lock-guarded caches that tie streaming recognition results to their language,
 * their source text and their display lines, plus a per-speaker dictionary-hit flag. Lookups
 * answer only for the local user and return an empty string on a miss. The language maps and the
 * dictionary-hit map share one lock, and the two result-id maps share another. Both id maps stay
 * bounded by being cleared wholesale when a new key arrives at their cap.
 */
using System;
using System.Threading.Tasks;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia
{
	public partial class PanelStream : CWindowBase , ZalreLia.Services.Meetings.ISubtitleEditorBackend, ZalreLia.Services.Meetings.ISubtitleLiveSummaryBackend, ZalreLia.UI.MessageEditing.ISubtitleScriptRegistrationBackend
	{
		/// <summary>
		/// Picks a language in a fixed order: for the local user, the per-result cache keyed by
		/// stream_id (or result_id when that is blank); then the payload's own language field; then
		/// the local user's per-user cache; and finally the recording setting's language. Other
		/// speakers skip both caches.
		/// </summary>
		private string ResolveStreamingLanguage(dynamic contentData, string userCode)
		{
			if (string.Equals(userCode, AppContext.User.UserCode, StringComparison.Ordinal))
			{
				string streamId = GetDynamicStringValue(contentData, "stream_id");
				if (string.IsNullOrWhiteSpace(streamId))
				{
					streamId = GetDynamicStringValue(contentData, "result_id");
				}

				lock (this._streamingDictionaryHitLock)
				{
					if (!string.IsNullOrWhiteSpace(streamId) &&
						this._streamingLanguageByResultId.TryGetValue(streamId, out string cachedResultLanguage) &&
						!string.IsNullOrWhiteSpace(cachedResultLanguage))
					{
						return cachedResultLanguage;
					}
				}
			}

			// Indexing a dynamic payload can throw when it has no such member or isn't indexable,
			// so the failure is swallowed and resolution falls through to the next source.
			try
			{
				var payloadLanguage = contentData?["language"]?.ToString();
				if (!string.IsNullOrWhiteSpace(payloadLanguage))
				{
					return payloadLanguage;
				}
			}
			catch
			{
			}

			if (string.Equals(userCode, AppContext.User.UserCode, StringComparison.Ordinal))
			{
				lock (this._streamingDictionaryHitLock)
				{
					if (this._streamingLanguageByUser.TryGetValue(userCode, out var cachedLanguage) &&
						!string.IsNullOrWhiteSpace(cachedLanguage))
					{
						return cachedLanguage;
					}
				}
			}

			return EnumEx.GetSocketLang(this.GetEffectiveRecordingSetting().Lang);
		}

		private void ClearStreamingLanguage(string userCode)
		{
			if (string.IsNullOrWhiteSpace(userCode))
			{
				return;
			}

			lock (this._streamingDictionaryHitLock)
			{
				this._streamingLanguageByUser.Remove(userCode);
			}
		}

		/// <summary>
		/// 记录原文与 result_id 的短期配对。
		/// </summary>
		private void CacheStreamingResultId(string content, string resultId)
		{
			if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(resultId))
			{
				return;
			}

			lock (this._streamingResultIdLock)
			{
				// When the map is full and the text is new, the whole map is emptied instead of
				// evicting one entry. For example, the 129th distinct text leaves a single pair,
				// while overwriting an existing text never clears.
				if (this._streamingResultIdByContent.Count >= 128 &&
					!this._streamingResultIdByContent.ContainsKey(content))
				{
					this._streamingResultIdByContent.Clear();
				}

				this._streamingResultIdByContent[content] = resultId;
			}
		}

		/// <summary>
		/// Awaits a fire-and-forget start task so that its failure is logged here rather than left
		/// unobserved.
		/// </summary>
		private static async Task ObserveWebSocketStartAsync(Task startTask)
		{
			try
			{
				await startTask.ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				ClsLog.Error(ex);
			}
		}

		private string GetCachedStreamingResultId(string userCode, string content)
		{
			if (!string.Equals(userCode, AppContext.User.UserCode, StringComparison.Ordinal) ||
				string.IsNullOrWhiteSpace(content))
			{
				return string.Empty;
			}

			lock (this._streamingResultIdLock)
			{
				return this._streamingResultIdByContent.TryGetValue(content, out var resultId) ? resultId : string.Empty;
			}
		}

		private void CacheFinalStreamingDisplayId(string resultId, string streamingDisplayId)
		{
			if (string.IsNullOrWhiteSpace(resultId) || string.IsNullOrWhiteSpace(streamingDisplayId))
			{
				return;
			}

			lock (this._streamingResultIdLock)
			{
				// Same wholesale reset as the text cache, but at 64 entries.
				if (this._streamingDisplayIdByFinalResultId.Count >= 64 &&
					!this._streamingDisplayIdByFinalResultId.ContainsKey(resultId))
				{
					this._streamingDisplayIdByFinalResultId.Clear();
				}

				this._streamingDisplayIdByFinalResultId[resultId] = streamingDisplayId;
			}
		}

		private string GetCachedFinalStreamingDisplayId(string userCode, string resultId)
		{
			if (!string.Equals(userCode, AppContext.User.UserCode, StringComparison.Ordinal) ||
				string.IsNullOrWhiteSpace(resultId))
			{
				return string.Empty;
			}

			lock (this._streamingResultIdLock)
			{
				return this._streamingDisplayIdByFinalResultId.TryGetValue(resultId, out var displayId) ? displayId : string.Empty;
			}
		}

		private void CacheStreamingDictionaryHit(string userCode, bool hasDictionaryHit)
		{
			if (string.IsNullOrWhiteSpace(userCode))
			{
				return;
			}

			lock (this._streamingDictionaryHitLock)
			{
				// Only true is stored, and false removes the key, so a missing entry means no hit.
				if (hasDictionaryHit)
				{
					this._streamingDictionaryHitByUser[userCode] = true;
				}
				else
				{
					this._streamingDictionaryHitByUser.Remove(userCode);
				}
			}
		}

		private void ClearStreamingDictionaryHit(string userCode)
		{
			if (string.IsNullOrWhiteSpace(userCode))
			{
				return;
			}

			lock (this._streamingDictionaryHitLock)
			{
				this._streamingDictionaryHitByUser.Remove(userCode);
			}
		}
	}
}
