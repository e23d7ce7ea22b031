/*
 * Builds the JSON text frames the client sends over the meeting WebSocket; nothing is sent here,
 * and each method only returns a string. Every frame has the same outer shape: a "command", an
 * "identifier" naming MeetingChannel and, for "message" commands, a "data" member holding an
 * "action" and its "content". identifier and data are serialized to text first and stored as
 * string values, so they appear as escaped JSON inside the outer object and must be parsed a
 * second time by the receiver. Optional fields such as remark UUID, stream id, dictionary words
 * and remark ids are left out entirely rather than sent empty.
 */
using System.Text.Json.Nodes;
using Websocket.Client;

namespace ZalreLia.Extensions;

/// <summary>
/// クラス:WebSocket拡張クラス<br />
/// Class: WebSocket extended class
/// </summary>
public static class WebSocketEx
{
    /// <summary>
    /// Null, empty or whitespace-only UUIDs add no key at all. JsonObject.Add throws if the key
    /// already exists, so each object must get at most one call.
    /// </summary>
    static void AddRemarkUuid(JsonObject content, string? remarkUuid)
    {
        if (!string.IsNullOrWhiteSpace(remarkUuid))
        {
            content.Add("remark_uuid", remarkUuid);
        }
    }

    /// <summary>
    /// WebSocketメッセージパース解析(会議接続)<br />
    /// WebSocket message parsing (conference connection)
    /// </summary>
    /// <param name="ws">WebSocket</param>
    /// <returns>JSON文字列<br />JSON string</returns>
    public static string ConnectMeeting(this WebsocketClient ws)
    {
        // Subscribe frame: there is no data member, only the command and the identifier, which is
        // the channel object's own JSON text stored as a string.
        var message = new JsonObject();
        var identifier = new JsonObject { { "channel", "MeetingChannel" } };
        message.Add("command", "subscribe");
        message.Add("identifier", identifier.ToString());
        return message.ToString();
    }

    /// <summary>
    /// WebSocketメッセージパース解析(会議切断)<br />
    /// WebSocket message parsing (conference disconnection)
    /// </summary>
    /// <param name="ws">WebSocket</param>
    /// <returns>JSON文字列<br />JSON string</returns>
    public static string DisconnectMeeting(this WebsocketClient ws)
    {
        // The same frame as ConnectMeeting with the command set to "unsubscribe"; the identifier
        // text is built identically.
        var message = new JsonObject();
        var identifier = new JsonObject { { "channel", "MeetingChannel" } };
        message.Add("command", "unsubscribe");
        message.Add("identifier", identifier.ToString());
        return message.ToString();
    }

    /// <summary>
    /// WebSocketメッセージパース解析(会議組版)<br />
    /// WebSocket message parsing (conference typesetting)
    /// </summary>
    /// <param name="ws">WebSocket</param>
    /// <param name="uid">ユーザID</param>
    /// <param name="text">発言テキスト</param>
    /// <param name="language">発言言語</param>
    /// <param name="duration">音声ファイル長</param>
    /// <param name="jpDateNow">発言時間</param>
    /// <param name="type">発言タイプ</param>
    /// <param name="speaker">話者</param>
    /// <returns></returns>
    public static string PushRemark(this WebsocketClient ws, 
        string uid, string text, string language, long duration, DateTime jpDateNow, int type, bool isAutoCorrect = false, string speaker = "", List<string>? dictResult = null,
        string? streamingDisplayId = "", string? remarkUuid = null)
    {
        // Only the outer frame and dataKeyValu are stringified; valueToMap sits inside dataKeyValu
        // as a real nested object, so content is plain JSON within the data string.
        var variables = new JsonObject();
        var meetChanel = new JsonObject();
        var dataKeyValu = new JsonObject();
        var valueToMap = new JsonObject();
        meetChanel.Add("channel", "MeetingChannel");
        valueToMap.Add("uid", uid);
        AddRemarkUuid(valueToMap, remarkUuid);
        valueToMap.Add("text", text);
        valueToMap.Add("language", language);
        // DateTime converts implicitly to a JsonValue and serializes as an ISO 8601 string. No
        // time-zone conversion happens here; the value's Kind decides whether an offset or Z
        // suffix appears.
        valueToMap.Add("date", jpDateNow);
        valueToMap.Add("speech_duration", duration);
        valueToMap.Add("type", type);
        // Text remarks always carry 3 here, while PushImageRemark sends 4.
        valueToMap.Add("system_remark_type", 3);
        valueToMap.Add("auto_correct", isAutoCorrect);
        // diarization is always present; the default speaker "" is sent as an empty string, unlike
        // stream_id, which is dropped when blank.
        valueToMap.Add("diarization", speaker);
        // A null, empty or whitespace-only stream id omits stream_id.
        if (!string.IsNullOrWhiteSpace(streamingDisplayId))
        {
            valueToMap.Add("stream_id", streamingDisplayId);
        }

        // Null entries are dropped, and the key is only added if something remains. For example,
        // ["a", null, "b"] sends ["a","b"], while [null] or an empty list sends no
        // dictionary_words key.
        if (dictResult != null)
        {
            var words = new JsonArray();
            foreach (var item in dictResult.Where(item => item != null))
            {
                words.Add(item);
            }
            if (words.Count > 0)
            {
                valueToMap.Add("dictionary_words", words);
            }
        }
        // put_message is the same action PushImageRemark uses; system_remark_type is what
        // separates the two.
        dataKeyValu.Add("action", "put_message");
        dataKeyValu.Add("content", valueToMap);
        variables.Add("command", "message");
        variables.Add("identifier", meetChanel.ToString());
        variables.Add("data", dataKeyValu.ToString());
        return variables.ToString();
    }

    /// <summary>
    /// Frame for attaching audio to an existing remark. Its content keys are camelCase (remarkId,
    /// audioPath), unlike the snake_case remark_id used by EditRemark and PutTranslate.
    /// </summary>
    public static string AddRemarkAudio(this WebsocketClient ws, int remarkId, string audioPath)
    {
        var variables = new JsonObject();
        var meetChanel = new JsonObject();
        var dataKeyValu = new JsonObject();
        var valueToMap = new JsonObject();
        meetChanel.Add("channel", "MeetingChannel");
        valueToMap.Add("remarkId", remarkId);
        valueToMap.Add("audioPath", audioPath);
        dataKeyValu.Add("action", "add_remark_audio");
        dataKeyValu.Add("content", valueToMap);
        variables.Add("command", "message");
        variables.Add("identifier", meetChanel.ToString());
        variables.Add("data", dataKeyValu.ToString());
        return variables.ToString();
    }

    /// <summary>
    /// 状態更新<br />
    /// Update status
    /// </summary>
    /// <param name="ws"></param>
    /// <param name="text"></param>
    /// <param name="user_code"></param>
    /// <param name="status"></param>
    /// <param name="language"></param>
    /// <param name="translate"></param>
    /// <returns></returns>
    public static string UpdateStatusUser(this WebsocketClient ws,
        string text, string user_code, int status, string language, bool translate, bool hasDictionaryHit = false,
        string resultId ="", string? remarkUuid = null)
    {
        var variables = new JsonObject();
        var meetChanel = new JsonObject();
        var dataKeyValu = new JsonObject();
        var valueToMap = new JsonObject();
        meetChanel.Add("channel", "MeetingChannel");
        dataKeyValu.Add("action", "update_status_user");
        // The remark text goes under the key "content", which itself sits inside the data's
        // "content" object, giving content.content in the decoded data.
        valueToMap.Add("content", text);
        valueToMap.Add("user_code", user_code);
        valueToMap.Add("status", status);
        valueToMap.Add("language", language);
        valueToMap.Add("translate", translate);
        valueToMap.Add("has_dictionary_hit", hasDictionaryHit);
        AddRemarkUuid(valueToMap, remarkUuid);
        // The default resultId "" omits stream_id, as do null or whitespace.
        if (!string.IsNullOrWhiteSpace(resultId))
        {
            valueToMap.Add("stream_id", resultId);
        }
        dataKeyValu.Add("content", valueToMap);
        variables.Add("command", "message");
        variables.Add("identifier", meetChanel.ToString());
        variables.Add("data", dataKeyValu.ToString());
        return variables.ToString();
    }

    /// <summary>
    /// 削除リマークる送信<br />
    /// Delete remark send
    /// </summary>
    /// <param name="ws"></param>
    /// <param name="remarkId"></param>
    /// <returns></returns>
    public static string DeleteRemark(this WebsocketClient ws, int remarkId) 
    {
        // Sends edit_debug with the remark under key "id", not "remark_id", together with the
        // fixed type 4; there is no separate delete action.
        var variables = new JsonObject();
        var meetChanel = new JsonObject();
        var dataKeyValu = new JsonObject();
        var valueToMap = new JsonObject();
        meetChanel.Add("channel", "MeetingChannel");
        dataKeyValu.Add("action", "edit_debug");
        valueToMap.Add("id", remarkId);
        valueToMap.Add("type", 4);
        dataKeyValu.Add("content", valueToMap);
        variables.Add("command", "message");
        variables.Add("identifier", meetChanel.ToString());
        variables.Add("data", dataKeyValu.ToString());
        return variables.ToString();
    }

    /// <summary>
    /// 閉会メッセージ送信<br />
    /// Closing message transmission
    /// </summary>
    /// <returns></returns>
    public static string FinishMeeting() 
    {
        // Not an extension method, so it needs no client and always returns the same text.
        // JsonObject keeps insertion order, so content comes before action in this frame only.
        var variables = new JsonObject();
        var meetChanel = new JsonObject();
        var dataKeyValu = new JsonObject();
        var valueToMap = new JsonObject();
        meetChanel.Add("channel", "MeetingChannel");
        valueToMap.Add("editType", "later");
        dataKeyValu.Add("content", valueToMap);
        dataKeyValu.Add("action", "edit_meeting");
        variables.Add("command", "message");
        variables.Add("identifier", meetChanel.ToString());
        variables.Add("data", dataKeyValu.ToString());
        return variables.ToString();
    }

    /// <summary>
    /// メモ編集<br />
    /// edit note
    /// </summary>
    /// <param name="ws"></param>
    /// <param name="remarkId"></param>
    /// <param name="new_content"></param>
    /// <param name="language"></param>
    /// <returns></returns>
    public static string EditRemark(this WebsocketClient ws, int remarkId, string new_content, string language, string? remarkUuid = null)
    {
        // remark_id is always sent; remark_uuid is added beside it only when given, so both
        // identifiers can appear together.
        var variables = new JsonObject();
        var meetChanel = new JsonObject();
        var dataKeyValu = new JsonObject();
        var valueToMap = new JsonObject();
        meetChanel.Add("channel", "MeetingChannel");
        dataKeyValu.Add("action", "edit_remark");
        valueToMap.Add("remark_id", remarkId);
        AddRemarkUuid(valueToMap, remarkUuid);
        valueToMap.Add("new_content", new_content);
        valueToMap.Add("language", language);
        dataKeyValu.Add("content", valueToMap);
        variables.Add("command", "message");
        variables.Add("identifier", meetChanel.ToString());
        variables.Add("data", dataKeyValu.ToString());
        return variables.ToString();
    }

    /// <summary>
    /// 編集開始<br />
    /// start editing
    /// </summary>
    /// <param name="ws"></param>
    /// <param name="remarkId"></param>
    /// <param name="user_code"></param>
    /// <returns></returns>
    public static string EditStart(this WebsocketClient ws, int remarkId, string user_code)
    {
        // Wrapped in analytics_meeting_broadcast: content holds a "type" of select_start plus a
        // nested "data" object. This inner data is a real object, not a string like the outer one.
        // actKind is fixed at 0.
        var message = new JsonObject();
        var identifier = new JsonObject();
        identifier.Add("channel", "MeetingChannel");

        var messageContent = new JsonObject();
        messageContent.Add("remark_id", remarkId);
        messageContent.Add("user_code", user_code);
        messageContent.Add("actKind", 0);

        var dataContent = new JsonObject();
        dataContent.Add("type", "select_start");
        dataContent.Add("data", messageContent);

        var dataKeyValu = new JsonObject();
        dataKeyValu.Add("action", "analytics_meeting_broadcast");
        dataKeyValu.Add("content", dataContent);

        message.Add("command", "message");
        message.Add("identifier", identifier.ToString());
        message.Add("data", dataKeyValu.ToString());
        return message.ToString();
    }

    /// <summary>
    /// 編集終了送信<br />
    /// Edit end send
    /// </summary>
    /// <param name="ws"></param>
    /// <param name="remarkId"></param>
    /// <param name="user_code"></param>
    /// <returns></returns>
    public static string EditEnd(this WebsocketClient ws, int remarkId, string user_code)
    {
        // The counterpart of EditStart: the same remark_id and user_code with type select_end and
        // a fixed isReverse of 0.
        var message = new JsonObject();
        var identifier = new JsonObject();
        identifier.Add("channel", "MeetingChannel");

        var messageContent = new JsonObject();
        messageContent.Add("remark_id", remarkId);
        messageContent.Add("user_code", user_code);
        messageContent.Add("isReverse", 0);

        var dataContent = new JsonObject();
        dataContent.Add("type", "select_end");
        dataContent.Add("data", messageContent);

        var dataKeyValu = new JsonObject();
        dataKeyValu.Add("action", "analytics_meeting_broadcast");
        dataKeyValu.Add("content", dataContent);

        message.Add("command", "message");
        message.Add("identifier", identifier.ToString());
        message.Add("data", dataKeyValu.ToString());
        return message.ToString();
    }


    /// <summary>
    /// メモ編集写し<br />
    /// memo editing copy
    /// </summary>
    /// <param name="ws"></param>
    /// <param name="remarkId"></param>
    /// <param name="new_content"></param>
    /// <param name="language"></param>
    /// <returns></returns>
    public static string MeetingChanelEditRemark(this WebsocketClient ws, int remarkId, string new_content, string language, string? remarkUuid = null)
    {
        // Produces exactly the same frame as EditRemark with the same arguments.
        return EditRemark(ws, remarkId, new_content, language, remarkUuid);
    }

    /// <summary>
    /// WebSocketメッセージパース解析(会議組版画像)<br />
    /// WebSocket message parsing (conference typing image)
    /// </summary>
    /// <param name="ws">WebSocket</param>
    /// <param name="uid">ユーザID</param>
    /// <param name="language">発言言語</param>
    /// <param name="jpDateNow">発言時間</param>
    /// <param name="type">発言タイプ</param>
    /// <param name="image">スクリーンショットURL</param>
    /// <returns></returns>
    public static string PushImageRemark(this WebsocketClient ws, string uid, string language, DateTime jpDateNow, int type, string image)
    {
        // Image remark: text is always "", the image string is sent as given, and
        // system_remark_type is 4. No duration, auto_correct, diarization, stream id or UUID are
        // included.
        var variables = new JsonObject();
        var meetChanel = new JsonObject();
        var dataKeyValu = new JsonObject();
        var valueToMap = new JsonObject();
        meetChanel.Add("channel", "MeetingChannel");
        valueToMap.Add("uid", uid);
        valueToMap.Add("text", "");
        valueToMap.Add("language", language);
        valueToMap.Add("date", jpDateNow);
        valueToMap.Add("type", type);
        valueToMap.Add("image", image);
        valueToMap.Add("system_remark_type", 4);
        dataKeyValu.Add("action", "put_message");
        dataKeyValu.Add("content", valueToMap);
        variables.Add("command", "message");
        variables.Add("identifier", meetChanel.ToString());
        variables.Add("data", dataKeyValu.ToString());
        return variables.ToString();
    }

    /// <summary>
    /// 話者ラベル編集<br />
    /// Edit speaker label
    /// </summary>
    /// <param name="ws"></param>
    /// <param name="label"></param>
    /// <param name="originalLabel"></param>
    /// <param name="remarkID"></param>
    /// <returns></returns>
    public static string EditDiarization(this WebsocketClient ws, string label, string originalLabel, string remarkID = "")
    {
        // remark_ids is added only when remarkID is not exactly "". The array then holds one
        // element, the ToInt conversion of remarkID. A whitespace-only id still counts as present.
        var remarkIDs = new JsonArray();
        if (remarkID != "")
            remarkIDs.Add(remarkID.ToInt());
        var contentObj = new JsonObject();
        contentObj.Add("diarization_label", label);
        contentObj.Add("before_label", originalLabel);
        if (remarkID != "")
            contentObj.Add("remark_ids", remarkIDs);
        var content = new JsonObject();
        content.Add("action", "edit_diarization_label");
        content.Add("content", contentObj);
        var meetChanel = new JsonObject();
        meetChanel.Add("channel", "MeetingChannel");
        var result = new JsonObject();
        result.Add("command", "message");
        result.Add("identifier", meetChanel.ToString());
        result.Add("data", content.ToString());
        return result.ToString();
    }

    /// <summary>
    /// マイクコントロール送信<br />
    /// Mic Control Send
    /// </summary>
    /// <param name="ws"></param>
    /// <param name="userCode"></param>
    /// <param name="state"></param>
    /// <returns></returns>
    public static string ControlMicrohpne(this WebsocketClient ws, string userCode, bool state)
    {
        // mic_state is sent as a JSON true or false together with the target user's code under
        // intervene_microphone_control.
        var meetChanel = new JsonObject();
        meetChanel.Add("channel", "MeetingChannel");
        var contentObject = new JsonObject();
        contentObject.Add("user_code", userCode);
        contentObject.Add("mic_state",state);
        var dataObject = new JsonObject();
        dataObject.Add("action", "intervene_microphone_control");
        dataObject.Add("content", contentObject);
        var obj = new JsonObject();
        obj.Add("command", "message");
        obj.Add("identifier", meetChanel.ToString());
        obj.Add("data", dataObject.ToString());
        return obj.ToString();
    }

    /// <summary>
    /// 発言更新送信<br />
    /// Statement update sent
    /// </summary>
    /// <param name="ws"></param>
    /// <param name="remarkId"></param>
    /// <param name="new_content"></param>
    /// <param name="language"></param>
    /// <returns></returns>
    public static string PutTranslate(this WebsocketClient ws, int remarkId, string new_content, string language, string? remarkUuid = null)
    {
        // Same shape as EditRemark, but the action is put_translated_remark and the text goes
        // under "text" instead of "new_content".
        var variables = new JsonObject();
        var meetChanel = new JsonObject();
        var dataKeyValu = new JsonObject();
        var valueToMap = new JsonObject();
        meetChanel.Add("channel", "MeetingChannel");
        dataKeyValu.Add("action", "put_translated_remark");
        valueToMap.Add("remark_id", remarkId);
        AddRemarkUuid(valueToMap, remarkUuid);
        valueToMap.Add("text", new_content);
        valueToMap.Add("language", language);
        dataKeyValu.Add("content", valueToMap);
        variables.Add("command", "message");
        variables.Add("identifier", meetChanel.ToString());
        variables.Add("data", dataKeyValu.ToString());
        return variables.ToString();
    }


}
