/*
 * Turns one server-pushed remark into a DisplayMessage and publishes it. MessageContentTypeRemark
 * takes the data node and builds the entry through CreateRemarkMessage. It drops remarks whose id
 * is 0 or whose type is LastMessage, then resolves an ordering key and records it on
 * meetingTransport. Normal or summary handling runs before PublishRemark, and normal remarks then
 * get the summary and typing follow-ups. Any exception is logged and the remark is dropped.
 */
using System;
using Newtonsoft.Json.Linq;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.MessageEditing;

namespace ZalreLia
{
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend
    {
        private DisplayMessage CreateRemarkMessage(dynamic contentData)
        {
            // The auto-correct and diarization flags use string values and start collapsed or
            // false, so those markers begin hidden.
            var message = new DisplayMessage();
            message.RemarkType = contentData["message"]["type"];
            // ReadId reads the id from the raw object, and an id of 0 makes the caller discard the
            // remark.
            message.RemarkID = ReceivedRemarkUpdate.ReadId((JObject)contentData);
            message.UserCode = contentData["user"]["code"].ToString();
            message.UserName = GetDynamicStringValue(contentData["user"], "name");
            message.AutoCorrectColor = AppContext.Settings.StreammingPanelProperties.TextBrush;
            message.isAutoCorrect = "Collapsed";
            message.isDiarization = "Collapsed";
            message.isEditDiarization = "False";
            return message;
        }
        private void MessageContentTypeRemark(dynamic data)
        {
            try
            {
                var contentData = data["message"]["content"]["data"];
                DisplayMessage message = this.CreateRemarkMessage(contentData);
                if (message.RemarkID == 0 || message.RemarkType == (int)CaptionType.ChangeDetection)
                    return;
                var jsonObj = (JObject)contentData;
                // A null result falls through to the next source: first the order meetingTransport
                // already holds for this id, then one in the message node, then one at the data
                // root.
                message.WebSocketRemarkOrder = RemarkOrder.Parse(meetingTransport.GetReceivedRemarkOrder(message.RemarkID)?.Value, meetingId, message.UserCode) ??
                    ReadRemarkOrder(jsonObj["message"], message.UserCode) ?? ReadRemarkOrder(jsonObj, message.UserCode);
                message.FinalReceivedAtUtc = DateTime.UtcNow;
                // Only the signed-in account's own remarks fall back to the order recorded at send
                // time, looked up by the message uid.
                if (!message.WebSocketRemarkOrder.HasValue && IsSignedInAccount(message.UserCode))
                    message.WebSocketRemarkOrder = meetingTransport.GetSentRemarkOrder(GetDynamicStringValue(jsonObj["message"], "uid"));
                // The order is passed on under the remark id even when it is still null.
                meetingTransport.RememberRemarkOrder(message.RemarkID, message.WebSocketRemarkOrder);
                if (message.RemarkType == (int)CaptionType.Speech)
                {
                    ApplyNormalRemark(message, contentData);
                }
                else if (message.RemarkType == (int)CaptionType.Summary)
                {
                    // A false result means the summary was not applied, so nothing is published.
                    if (!ApplySummaryRemark(message, contentData))
                        return;
                }
                else
                {
                    // Remark types other than Normal and Summary are ignored.
                    return;
                }
                PublishRemark(message, contentData);
                if (message.RemarkType == (int)CaptionType.Speech)
                {
                    TryApplyRemarkDecoration(delegate ()
                    {
                        // The summary request is sent only when the effective recording setting
                        // enables it.
                        if (GetEffectiveRecordingSetting().IsChatGPTSummarize)
                            SendChatGPT(message.Content);
                    });
                    TryApplyRemarkDecoration(delegate ()
                    {
                        // Every participant matching the speaker's code is cleared, duplicates
                        // included, before ShowTyping is called.
                        participants.ForEach(participant => { if (participant.user_code == message.UserCode) participant.isTyping = false; });
                        ShowTyping();
                    });
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }
    }
}
