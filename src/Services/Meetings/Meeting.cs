/*
 * Turns caption socket payloads into validated remark updates, maps language codes onto the socket
 * codes of LangEnumes, and decides whether an update's order value fits the current meeting and
 * speaker. Updates that cannot be applied yet are held in PendingRemarkUpdates. It keeps the
 * latest update per remark, language and kind, drops the oldest once 512 keys are held, and hands
 * back a remark's updates with source edits first. SessionMeetingMessageStore keeps the session's
 * messages, summaries and participants in memory.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Models;
namespace ZalreLia.Services.Meetings
{
    internal sealed record ReceivedRemarkUpdate(
        int RemarkId,
        string OrderValue,
        string Language,
        string Text,
        bool IsTranslation,
        bool IsGptEdit)
    {
        /// <summary>
        /// Socket codes of every LangEnumes value, compared without regard to case by
        /// IsKnownLanguage.
        /// </summary>
        private static readonly HashSet<string> languages = new(
            Enum.GetValues<LangEnumes>().Select(value => value.GetSocketLang()),
            StringComparer.OrdinalIgnoreCase);

        public static int ReadId(JObject? payload)
        {
            JToken? rawId = payload?["remarkId"] ?? payload?["remark_id"];
            // Only integer or string tokens are read, and NumberStyles.None rejects signs and
            // surrounding spaces, so "-3", " 7" and values past int.MaxValue all give 0, as do
            // zero and a missing id; 0 means no usable id.
            return rawId?.Type is JTokenType.Integer or JTokenType.String
                && int.TryParse(rawId.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out int id)
                && id > 0 ? id : 0;
        }

        public static ReceivedRemarkUpdate? Parse(JObject payload, bool isTranslation)
        {
            int remarkId = ReadId(payload);
            if (remarkId == 0)
                return null;
            // Translations carry their text under "text" and source edits under "contents"; a
            // source edit may be blank but a translation needs visible text, and a language that
            // is present must be a string or null.
            JToken? text = payload[isTranslation ? "text" : "contents"];
            JToken? language = payload["language"];
            if (text?.Type != JTokenType.String
                || isTranslation && string.IsNullOrWhiteSpace((string?)text)
                || language is not null && language.Type is not JTokenType.String and not JTokenType.Null)
                return null;
            // gpt_edit counts only when its text parses as a true boolean, so a JSON true or the
            // string "true" qualifies while 1 does not.
            return new ReceivedRemarkUpdate(
                remarkId,
                ReadOrderValue(payload),
                NormalizeLanguage((string?)language),
                (string)text,
                isTranslation,
                bool.TryParse(payload["gpt_edit"]?.ToString(), out bool gptEdit) && gptEdit);
        }

        public bool TryResolveOrder(string meetingId, DisplayMessage message, out RemarkOrder? order)
        {
            // The order is first read against this meeting and speaker; when that works, it is
            // accepted unless the message already holds a different websocket order.
            order = RemarkOrder.Parse(OrderValue, meetingId, message.UserCode);
            if (order is not null)
                return message.WebSocketRemarkOrder is not { } expected || expected == order;

            // A different room or speaker is not the room's subtitle sequence.
            if (RemarkOrder.Parse(OrderValue, meetingId, null) is not null
                || RemarkOrder.Parse(OrderValue, null, null) is not null)
                return false;
            // A value that parses under no scope is accepted, leaving order null.
            return true;
        }

        /// <summary>
        /// Only a string remark_uuid counts; a number, object or missing field gives null.
        /// </summary>
        public static string? ReadOrderValue(JToken payload)
            => payload is JObject remark
                && remark["remark_uuid"] is JValue { Type: JTokenType.String } uuid
                    ? (string)uuid
                    : null;

        public static bool IsKnownLanguage(string language) => languages.Contains(language);

        /// <summary>
        /// A source edit with no language applies to any source language, and translations never
        /// edit the source.
        /// </summary>
        public bool EditsSource(string language)
            => !IsTranslation
                && (Language.Length == 0 || string.Equals(Language, language, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Blank input gives an empty string, and input that matches no language comes back trimmed
        /// but otherwise unchanged.
        /// </summary>
        public static string NormalizeLanguage(string? language)
        {
            if (string.IsNullOrWhiteSpace(language))
                return string.Empty;
            string value = language.Trim();
            string? matchedLanguage = null;
            bool ambiguous = false;

            foreach (LangEnumes supported in Enum.GetValues<LangEnumes>())
            {
                string protocol = supported.GetSocketLang();
                string speech = supported.GetSpeechToTextLang()?.Trim() ?? string.Empty;
                // An exact match on the socket or speech code wins at once, even after earlier
                // partial matches.
                if (string.Equals(value, protocol, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(value, speech, StringComparison.OrdinalIgnoreCase))
                    return protocol;
                // Otherwise only the part of the speech code before '-' is compared, so "xx"
                // matches a speech code "xx-VELVERO".
                if (!string.Equals(value, speech.Split('-')[0], StringComparison.OrdinalIgnoreCase))
                    continue;

                if (matchedLanguage is null)
                    matchedLanguage = protocol;
                else if (!string.Equals(matchedLanguage, protocol, StringComparison.OrdinalIgnoreCase))
                    ambiguous = true;
            }
            // A single distinct socket code among the partial matches is returned; if "xx-VELVERO"
            // and "xx-ZZ" map to different socket codes, the trimmed input is kept.
            return matchedLanguage is null || ambiguous ? value : matchedLanguage;
        }
    }

    internal sealed class PendingRemarkUpdates
    {
        private const int Capacity = 512;
        /// <summary>
        /// The dictionary finds a key's node in the arrival list without a scan; both structures
        /// must always hold the same entries.
        /// </summary>
        private readonly Dictionary<(int RemarkId, string? Language, bool Translation), LinkedListNode<ReceivedRemarkUpdate>> byKey = new();
        private readonly LinkedList<ReceivedRemarkUpdate> byArrival = new();

        public void Remember(ReceivedRemarkUpdate update)
        {
            var key = GetKey(update);
            // Replacing a key moves it to the newest end without evicting anything; only a new key
            // at capacity drops the oldest, so the 513th distinct key removes the first one
            // remembered.
            if (byKey.Remove(key, out LinkedListNode<ReceivedRemarkUpdate>? old))
                byArrival.Remove(old);
            else if (byKey.Count >= Capacity)
            {
                byKey.Remove(GetKey(byArrival.First!.Value));
                byArrival.RemoveFirst();
            }
            byKey.Add(key, byArrival.AddLast(update));
        }

        public ReceivedRemarkUpdate[] Take(int remarkId, string? sourceLanguage = null)
        {
            if (byKey.Count == 0)
                return Array.Empty<ReceivedRemarkUpdate>();
            // Collects every update for the remark in arrival order, then removes each one from
            // both structures.
            var updates = byArrival.Where(update => update.RemarkId == remarkId).ToArray();
            foreach (var update in updates)
            {
                byKey.Remove(GetKey(update), out var node);
                byArrival.Remove(node!);
            }
            // OrderByDescending on a bool is stable, so source edits come first and each group
            // keeps its arrival order.
            return sourceLanguage is null ? updates
                : updates.OrderByDescending(update => update.EditsSource(sourceLanguage)).ToArray();
        }

        public void Clear()
        {
            byKey.Clear();
            byArrival.Clear();
        }

        /// <summary>
        /// A translation and a source edit naming the same language share a key, so the later one
        /// replaces the earlier; with an empty language the flag keeps them apart.
        /// </summary>
        private static (int, string?, bool) GetKey(ReceivedRemarkUpdate update)
            => (update.RemarkId, update.Language, update.IsTranslation && update.Language.Length == 0);
    }

    /// <summary>
    /// In-memory store whose collections last only as long as the instance.
    /// </summary>
    internal sealed class SessionMeetingMessageStore : IMeetingMessageStore
    {
        public ObservableCollectionEX<DisplayMessage> Messages { get; set; } = new();
        public ObservableCollectionEX<DisplayMessage> Summaries { get; set; } = new();
        public List<ParticipantsMeetingCommonModel.Participant> Users { get; set; } = new();
        public List<string> ParticipationUserCodeList { get; set; } = new();
    }
}
