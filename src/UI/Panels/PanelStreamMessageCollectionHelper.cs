/*
 * Keeps an observable list of caption rows in display order while interim and final recognition
 * results arrive. An incoming result is first matched to an existing Recording row by RemarkID,
 * then RemarkOrder, then result id, and finally by text prefix. A match is merged in place;
 * otherwise the result is added as a new row. Interim results that arrive after their final has
 * already been shown are detected so they can be dropped. The list is sorted by a stable multi-key
 * order, and each RemarkOrder group is renumbered within the slots it already holds. The oldest
 * rows are removed once the list passes the cap.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZalreLia.Models;

namespace ZalreLia.UI.Panels;

internal static class PanelStreamMessageCollectionHelper
{
  /// <summary>
  /// Cap used by TrimOldMessages; rows beyond it are removed from the front of the list.
  /// </summary>
  public const int MaxMessageCount = 300;

  /// <summary>
  /// Used twice by IsLateInterim: as the maximum age of a final, and as the maximum gap between an
  /// interim's time and its final's time.
  /// </summary>
  private static readonly TimeSpan LateInterimWindow = TimeSpan.FromSeconds(5);

  /// <summary>
  /// Marks at most one Recording row of this user so that later interim results skip it and a final
  /// can claim it. Nothing happens when no row matches.
  /// </summary>
  public static void MarkAwaitingFinal(ObservableCollection<DisplayMessage> messages, string userCode, string resultId, RemarkOrder? order = null)
  {
    if (messages == null || string.IsNullOrWhiteSpace(userCode)) return;
    var recording = messages.Where(message =>
      message.UserCode == userCode
      && message.Status == ZalreLia.Enumes.MessageStatusEnum.Recording);
    // With an order, a row holding the same order wins; otherwise an unordered row with the same
    // result id is used. Without an order, a row with the same result id wins, then a row with no
    // result id. With neither order nor result id, the newest Recording row of the user is taken.
    var target = order.HasValue
      ? recording.LastOrDefault(message => message.WebSocketRemarkOrder == order)
        ?? recording.LastOrDefault(message => !message.WebSocketRemarkOrder.HasValue && !string.IsNullOrWhiteSpace(resultId) && message.RecognitionResultId == resultId)
      : !string.IsNullOrWhiteSpace(resultId)
        ? recording.LastOrDefault(message => message.RecognitionResultId == resultId)
          ?? recording.LastOrDefault(message => string.IsNullOrWhiteSpace(message.RecognitionResultId))
        : recording.LastOrDefault();
    if (target != null) target.IsAwaitingFinal = true;
  }

  /// <summary>
  /// Returns the existing row that incoming should update, or null when incoming needs a new row.
  /// For finals, a row with the same RemarkID is returned first, whatever its status.
  /// </summary>
  public static DisplayMessage? FindRecordingMessage(ObservableCollection<DisplayMessage> messages, DisplayMessage incoming)
  {
    if (messages == null || incoming == null) return null;
    var isFinal = incoming.Status == ZalreLia.Enumes.MessageStatusEnum.Final;
    if (isFinal)
    {
      var indexMatch = FindLastByRemarkId(messages, incoming.RemarkID);
      if (indexMatch != null) return indexMatch;
    }
    var candidates = messages.Where(message =>
      message.UserCode == incoming.UserCode
      && message.Status == ZalreLia.Enumes.MessageStatusEnum.Recording);
    // A server order is authoritative: an interim only ever matches a row with the same order, and
    // returns null when there is none.
    if (incoming.WebSocketRemarkOrder.HasValue)
    {
      var order = incoming.WebSocketRemarkOrder.GetValueOrDefault();
      var orderMatch = candidates.LastOrDefault(message => message.WebSocketRemarkOrder == order);
      if (orderMatch != null || !isFinal)
      {
        return orderMatch;
      }
      // A final with an order but no ordered match falls back to unordered rows whose body is a
      // non-empty prefix of its own body. An exact match is preferred, then the row closest in
      // time. Example: for a final "hello world" with candidates "hello" and "hello world", "hello
      // world" wins.
      var body = MessageBody(incoming);
      return candidates
        .Where(message => !message.WebSocketRemarkOrder.HasValue)
        .Select(message => new { Message = message, Body = MessageBody(message) })
        .Where(candidate => candidate.Body.Length > 0 && body.StartsWith(candidate.Body, StringComparison.Ordinal))
        .OrderByDescending(candidate => candidate.Body == body)
        .ThenBy(candidate => (candidate.Message.DateTime - incoming.DateTime).Duration())
        .Select(candidate => candidate.Message)
        .FirstOrDefault();
    }

    // Reviewed finals without an order match only by exact result id and never fall back to text
    // matching.
    if (isFinal && incoming.ReviewedUtteranceNumber.HasValue)
    {
      return string.IsNullOrWhiteSpace(incoming.RecognitionResultId)
        ? null
        : candidates.LastOrDefault(message => message.RecognitionResultId == incoming.RecognitionResultId);
    }

    // Rows that already carry an order are excluded unless they share incoming's result id.
    candidates = candidates.Where(message =>
      !message.WebSocketRemarkOrder.HasValue
      || (!string.IsNullOrWhiteSpace(incoming.RecognitionResultId)
          && message.RecognitionResultId == incoming.RecognitionResultId));
    // With a result id, rows sharing it are used. Without any, an interim gets no match and so
    // creates its own row, while a final may still take a row that has no result id yet.
    if (!string.IsNullOrWhiteSpace(incoming.RecognitionResultId))
    {
      var sameResult = candidates.Where(message => message.RecognitionResultId == incoming.RecognitionResultId).ToArray();
      if (sameResult.Length > 0)
      {
        candidates = sameResult;
      }
      else if (!isFinal)
      {
        return null;
      }
      else
      {
        candidates = candidates.Where(message => string.IsNullOrWhiteSpace(message.RecognitionResultId));
      }
    }

    var ordered = candidates.ToArray();
    // Interims update the newest row not already waiting for its final.
    if (!isFinal)
    {
      return ordered.LastOrDefault(message => !message.IsAwaitingFinal);
    }

    // For a final, a row whose streaming text is a prefix of the final, or the reverse, is
    // preferred, with the longest shared length winning. Example: for a final "abc def", the rows
    // "abc" and "abc de" give 3 and 6, so "abc de" is picked. Otherwise the oldest awaiting row is
    // used, then the newest candidate.
    var legacyText = StreamingBody(incoming.Content);
    var legacyMatch = ordered
      .Where(message => StreamingBody(message.Content) is var existing
        && existing.Length > 0 && legacyText.Length > 0
        && (legacyText.StartsWith(existing, StringComparison.Ordinal)
            || existing.StartsWith(legacyText, StringComparison.Ordinal)))
      .OrderByDescending(message => Math.Min(StreamingBody(message.Content).Length, legacyText.Length))
      .FirstOrDefault();
    return legacyMatch
      ?? ordered.FirstOrDefault(message => message.IsAwaitingFinal)
      ?? ordered.LastOrDefault();
  }

  /// <summary>
  /// True when an interim belongs to an utterance of the same user that is already final, so it
  /// must not reopen or duplicate that row.
  /// </summary>
  public static bool IsLateInterim(ObservableCollection<DisplayMessage> messages, DisplayMessage incoming)
  {
    if (incoming.Status != ZalreLia.Enumes.MessageStatusEnum.Recording) return false;
    var finals = messages.Where(message =>
      message.Status == ZalreLia.Enumes.MessageStatusEnum.Final
      && message.UserCode == incoming.UserCode);
    // With an order, any final of that user with the same order is enough.
    if (incoming.WebSocketRemarkOrder.HasValue)
    {
      var order = incoming.WebSocketRemarkOrder.GetValueOrDefault();
      return finals.Any(message => message.WebSocketRemarkOrder == order);
    }

    // Without an order, only ordered finals received within the last five seconds are compared. An
    // empty interim body never counts as late.
    var body = MessageBody(incoming);
    if (body.Length == 0) return false;
    var now = DateTime.UtcNow;
    return finals.Any(message =>
    {
      if (!message.WebSocketRemarkOrder.HasValue
          || !message.FinalReceivedAtUtc.HasValue
          || now - message.FinalReceivedAtUtc.GetValueOrDefault() > LateInterimWindow)
      {
        return false;
      }
      var existingBody = message.FinalReceivedSource?.Trim() ?? MessageBody(message);
      // If either side lacks a server timestamp, the bodies must be equal. Otherwise the interim
      // must be no later than the final and at most five seconds older, and the final body must
      // start with the interim body. Example: an interim "hello" at 10:00:01 and a final "hello
      // world" at 10:00:04 count as late.
      return !incoming.HasServerMessageTime || !message.HasServerMessageTime
        ? existingBody == body
        : incoming.DateTime <= message.DateTime
          && message.DateTime - incoming.DateTime <= LateInterimWindow
          && existingBody.StartsWith(body, StringComparison.Ordinal);
    });
  }

  /// <summary>
  /// RawContent wins whenever it is non-null, even if it trims to empty. Only a null RawContent
  /// falls back to Content, and that Content is stripped of streaming marks for Recording rows.
  /// </summary>
  private static string MessageBody(DisplayMessage message)
  {
    return message.RawContent?.Trim()
      ?? (message.Status == ZalreLia.Enumes.MessageStatusEnum.Recording
        ? StreamingBody(message.Content)
        : (message.Content ?? string.Empty).Trim());
  }

  /// <summary>
  /// Trims, then removes any trailing run of '…' and U+200F characters, then trims again. For
  /// example, "hi …" becomes "hi".
  /// </summary>
  private static string StreamingBody(string? content)
  {
    return (content ?? string.Empty).Trim().TrimEnd('…', '\u200F').TrimEnd();
  }

  /// <summary>
  /// Sort keys, in order: unordered Recording rows last; then time, where unordered rows use
  /// ReviewedDisplayOrderTime when set; then reviewed utterance number; then RemarkID. OrderBy is
  /// stable, so full ties keep their current relative order.
  /// </summary>
  private static DisplayMessage[] GetDisplayOrder(IEnumerable<DisplayMessage> source)
  {
    var ordered = source
      .OrderBy(message => message.Status == ZalreLia.Enumes.MessageStatusEnum.Recording && !message.WebSocketRemarkOrder.HasValue)
      .ThenBy(message => !message.WebSocketRemarkOrder.HasValue ? message.ReviewedDisplayOrderTime ?? message.DateTime : message.DateTime)
      .ThenBy(message => !message.WebSocketRemarkOrder.HasValue ? message.ReviewedUtteranceNumber ?? 0 : 0)
      .ThenBy(message => message.RemarkID)
      .ToArray();

    // Rows sharing an order Group keep the slots they were sorted into, but are reassigned to
    // those slots by ascending Number. Example: slots 2 and 5 hold Numbers 4 and 3, so slot 2 gets
    // Number 3 and slot 5 gets Number 4.
    foreach (var group in ordered
      .Select((message, index) => new { Message = message, Index = index })
      .Where(row => row.Message.WebSocketRemarkOrder.HasValue)
      .GroupBy(row => row.Message.WebSocketRemarkOrder!.GetValueOrDefault().Group)
      .ToArray())
    {
      var groupMessages = group
        .OrderBy(row => row.Message.WebSocketRemarkOrder!.GetValueOrDefault().Number)
        .ToArray();
      var groupIndex = 0;
      foreach (var row in group)
      {
        ordered[row.Index] = groupMessages[groupIndex++].Message;
      }
    }

    return ordered;
  }

  /// <summary>
  /// Requires order to hold exactly the rows of messages. Each step moves the wanted row into
  /// place, so earlier slots are already final and the remaining rows shift down.
  /// </summary>
  private static void ApplyDisplayOrder(ObservableCollection<DisplayMessage> messages, DisplayMessage[] order)
  {
    for (var index = 0; index < order.Length; index++)
    {
      if (!ReferenceEquals(messages[index], order[index]))
      {
        messages.Move(messages.IndexOf(order[index]), index);
      }
    }
  }

  /// <summary>
  /// The index is only checked for range; a valid index triggers a reorder of the whole list.
  /// </summary>
  public static void RelocateIfOutOfOrder(ObservableCollection<DisplayMessage> messages, int index)
  {
    if (messages == null) return;
    if (index < 0 || index >= messages.Count)
    {
      return;
    }

    ReorderMessages(messages);
  }

  public static void ReorderMessages(ObservableCollection<DisplayMessage> messages)
  {
    ApplyDisplayOrder(messages, GetDisplayOrder(messages));
  }

  /// <summary>
  /// The sort is computed with data included, so data is inserted straight at its final slot. The
  /// following pass then fixes any other rows that were out of order.
  /// </summary>
  public static void InsertByDateTime(ObservableCollection<DisplayMessage> messages, DisplayMessage data)
  {
    if (messages == null || data == null) return;
    var ordered = GetDisplayOrder(messages.Append(data));
    var insertionIndex = Array.IndexOf(ordered, data);
    messages.Insert(insertionIndex, data);
    ApplyDisplayOrder(messages, ordered);
  }

  /// <summary>
  /// An order is assigned only once; a row that already has one keeps it. A reorder runs only for
  /// rows that are in the list.
  /// </summary>
  public static void SetRemarkOrder(ObservableCollection<DisplayMessage> messages, DisplayMessage message, RemarkOrder order)
  {
    if (message.WebSocketRemarkOrder.HasValue) return;
    message.WebSocketRemarkOrder = order;
    if (messages.Contains(message))
    {
      ReorderMessages(messages);
    }
  }

  /// <summary>
  /// Fills only blank identity fields of an already-final row and never touches its text. Returns
  /// true only when an order was newly assigned, which tells the caller the list needs reordering.
  /// </summary>
  public static bool MergeFinalRemarkIdentity(DisplayMessage existing, DisplayMessage incoming)
  {
    existing.FinalReceivedAtUtc ??= incoming.FinalReceivedAtUtc;
    existing.FinalReceivedSource ??= incoming.FinalReceivedSource;
    if (string.IsNullOrWhiteSpace(existing.RecognitionRemarkUid))
    {
      existing.RecognitionRemarkUid = incoming.RecognitionRemarkUid;
    }

    if (string.IsNullOrWhiteSpace(existing.RecognitionResultId))
    {
      existing.RecognitionResultId = incoming.RecognitionResultId;
    }

    if (existing.WebSocketRemarkOrder.HasValue || !incoming.WebSocketRemarkOrder.HasValue)
    {
      return false;
    }

    existing.WebSocketRemarkOrder = incoming.WebSocketRemarkOrder;
    return true;
  }

  /// <summary>
  /// A row with no match is appended at the end without sorting, and only when allowInsert is set.
  /// The return value is the row now shown, or null.
  /// </summary>
  public static DisplayMessage? MergeHistoricalMessage(ObservableCollection<DisplayMessage> messages, DisplayMessage incoming, bool allowInsert = true)
  {
    if (messages == null) return null;
    var existing = FindRecordingMessage(messages, incoming);
    if (existing == null)
    {
      if (allowInsert) messages.Add(incoming);
      return allowInsert ? incoming : null;
    }

    if (existing.Status == ZalreLia.Enumes.MessageStatusEnum.Final)
    {
      MergeFinalRemarkIdentity(existing, incoming);
      return existing;
    }

    // Missing fields are first filled into incoming from the existing row, and then everything is
    // copied back. The existing object therefore stays in the list with its fields combined, and
    // bindings see one full change notification.
    MergeMissingDisplayMessageFields(existing, incoming);
    CopyDisplayMessage(existing, incoming);
    existing.NotifyAllPropertiesChanged();
    return existing;
  }

  public static void TrimOldMessages(ObservableCollection<DisplayMessage> messages)
  {
    if (messages == null) return;
    // Removes from the front, which the display order makes the oldest rows.
    while (messages.Count > MaxMessageCount)
    {
      messages.RemoveAt(0);
    }
  }

  /// <summary>
  /// Find last message with given RemarkID.
  /// </summary>
  public static DisplayMessage? FindLastByRemarkId(ObservableCollection<DisplayMessage> messages, int remarkId)
  {
    // A RemarkID of 0 means no id and never matches; the last match wins when ids repeat.
    if (messages == null || remarkId == 0) return null;
    return messages.LastOrDefault(x => x.RemarkID == remarkId);
  }

  public static int IndexOfLastByRemarkId(ObservableCollection<DisplayMessage> messages, int remarkId)
  {
    var m = FindLastByRemarkId(messages, remarkId);
    // Returns -1 when there is no match, including for id 0.
    return m == null ? -1 : messages.IndexOf(m);
  }

  public static bool ContainsRemarkId(ObservableCollection<DisplayMessage> messages, int remarkId)
  {
    return FindLastByRemarkId(messages, remarkId) != null;
  }

  /// <summary>根据 RemarkID 删除消息（先定位再删除，避免索引漂移）。</summary>
  public static bool RemoveByRemarkId(ObservableCollection<DisplayMessage> messages, int remarkId)
  {
    var m = FindLastByRemarkId(messages, remarkId);
    if (m == null) return false;
    messages.Remove(m);
    return true;
  }

  /// <summary>Recording → Final 时保持消息位置且不触发滚动。</summary>
  public static bool ShouldKeepLatestMessagePosition(
    ZalreLia.Enumes.MessageStatusEnum previousStatus,
    ZalreLia.Enumes.MessageStatusEnum incomingStatus,
    bool wasLatestMessage)
  {
    // Returns true only for the Recording to Final transition.
    return previousStatus == ZalreLia.Enumes.MessageStatusEnum.Recording
           && incomingStatus == ZalreLia.Enumes.MessageStatusEnum.Final;
  }

  /// <summary>
  /// 全量复制 DisplayMessage 属性，并将 FirstEmoji 置空。
  /// </summary>
  public static void CopyDisplayMessage(DisplayMessage? target, DisplayMessage? source)
  {
    if (target == null || source == null) return;
    target.EditRemark = source.EditRemark;
    target.IsOperatorSummary = source.IsOperatorSummary;
    target.RecognitionRemarkUid = source.RecognitionRemarkUid;
    target.WebSocketRemarkOrder = source.WebSocketRemarkOrder;
    target.FinalReceivedAtUtc = source.FinalReceivedAtUtc;
    target.FinalReceivedSource = source.FinalReceivedSource;
    target.HasServerMessageTime = source.HasServerMessageTime;
    target.ReviewedUtteranceNumber = source.ReviewedUtteranceNumber;
    target.ReviewedDisplayOrderTime = source.ReviewedDisplayOrderTime;
    target.IsScriptMessage = source.IsScriptMessage;
    target.ScriptTextColorHex = source.ScriptTextColorHex;
    target.ScriptSpeakerName = source.ScriptSpeakerName;
    target.PrefersScriptSpeakerNameInMixer = source.PrefersScriptSpeakerNameInMixer;
    target.UsesScriptSpeakerNameInMixer = source.UsesScriptSpeakerNameInMixer;
    target.ScriptSpeakerIcon = source.ScriptSpeakerIcon;
    target.ScriptSpeakerMode = source.ScriptSpeakerMode;
    target.ScriptTranslationEnabled = source.ScriptTranslationEnabled;
    target.ScriptTranslationText = source.ScriptTranslationText;
    target.Editing = source.Editing;
    target.isGptEdit = source.isGptEdit;
    target.AutoCorrectColor = source.AutoCorrectColor;
    target.isAutoCorrect = source.isAutoCorrect;
    target.Index = source.Index;
    target.RemarkID = source.RemarkID;
    target.RecognitionResultId = source.RecognitionResultId;
    target.IsAwaitingFinal = source.IsAwaitingFinal;
    target.IsMixerParticipantDisplaySuppressed = source.IsMixerParticipantDisplaySuppressed;
    target.IsHiddenBySubtitleEditor = source.IsHiddenBySubtitleEditor;
    target.RemarkType = source.RemarkType;
    target.UserName = source.UserName;
    target.UserCode = source.UserCode;
    target.Label = source.Label;
    target.OriginalLabel = source.OriginalLabel;
    target.isDiarization = source.isDiarization;
    target.isEditDiarization = source.isEditDiarization;
    target.Avatar = source.Avatar;
    target.ScriptAvatarId = source.ScriptAvatarId;
    target.ScriptAvatarImage = source.ScriptAvatarImage;
    target.Content = source.Content;
    target.TranslateContent = source.TranslateContent;
    target.IsTranslationDisplayReady = source.IsTranslationDisplayReady;
    target.IsTranslationSpeechHandled = source.IsTranslationSpeechHandled;
    target.DisplayIsTranslationEnable = source.DisplayIsTranslationEnable;
    target.DisplayIsOnlyTranslate = source.DisplayIsOnlyTranslate;
    target.DisplayIsSourceHidden = source.DisplayIsSourceHidden;
    target.DisplaySourceUsesTranslationFontSize = source.DisplaySourceUsesTranslationFontSize;
    target.DisplayTranslationUsesRecognitionFontSize = source.DisplayTranslationUsesRecognitionFontSize;
    target.DisplayIsAutoLangDetect = source.DisplayIsAutoLangDetect;
    target.DisplayIsLanguageFlagVisible = source.DisplayIsLanguageFlagVisible;
    target.DisplayTranslationLang = source.DisplayTranslationLang;
    target.RawContent = source.RawContent;
    target.HasDictionaryHit = source.HasDictionaryHit;
    target.IsTransparentConversationReverseSides = source.IsTransparentConversationReverseSides;
    target.IsTransparentConversationSideResolved = source.IsTransparentConversationSideResolved;
    target.RawLanguage = source.RawLanguage;
    target.RawTranslateLanguage = source.RawTranslateLanguage;
    target.Status = source.Status;
    target.FaceImageSrc = source.FaceImageSrc;
    target.CodeColor = source.CodeColor;
    target.Background = source.Background;
    target.IsMeetingHistory = source.IsMeetingHistory;
    target.MixerInputSlot = source.MixerInputSlot;
    target.MixerSpeakerIcon = source.MixerSpeakerIcon;
    target.MixerTextSize = source.MixerTextSize;
    target.MixerTextFont = source.MixerTextFont;
    target.MixerTextBrush = source.MixerTextBrush;
    target.PanelTextColor = source.PanelTextColor;
    target.PanelTranslateTextColor = source.PanelTranslateTextColor;
    target.DateTime = source.DateTime;
    target.SpeededAt = source.SpeededAt;
    target.AudioPath = source.AudioPath;
    target.ImageFileName = source.ImageFileName;
    target.ImageS3Key = source.ImageS3Key;
    target.ImageDisplayHeight = source.ImageDisplayHeight;
    target.ImageOriginalHeight = source.ImageOriginalHeight;
    target.FirstEmoji = null;
  }

  /// <summary>
  /// 全量复制后将 FirstEmoji 设为空字符串。
  /// </summary>
  public static void CopyDisplayMessageExceptEmoji(DisplayMessage? target, DisplayMessage? source)
  {
    // FirstEmoji is cleared to null by the copy and then set to empty.
    CopyDisplayMessage(target, source);
    if (target != null)
    {
      target.FirstEmoji = string.Empty;
    }
  }

  /// <summary>
  /// 用已有消息补齐 incoming 中缺失的字段。
  /// </summary>
  public static void MergeMissingDisplayMessageFields(DisplayMessage? existing, DisplayMessage? incoming)
  {
    if (existing == null || incoming == null) return;
    // Only fields that incoming lacks are filled, so newer values always win. Translation text,
    // its language and its font flag move together so they stay consistent.
    incoming.WebSocketRemarkOrder ??= existing.WebSocketRemarkOrder;
    if (string.IsNullOrWhiteSpace(incoming.TranslateContent) && !string.IsNullOrWhiteSpace(existing.TranslateContent))
    {
      incoming.TranslateContent = existing.TranslateContent;
      incoming.RawTranslateLanguage = existing.RawTranslateLanguage;
      incoming.DisplayTranslationUsesRecognitionFontSize = existing.DisplayTranslationUsesRecognitionFontSize;
    }

    // Flags that are ORed here can be turned on by a merge but never turned off.
    incoming.IsTranslationDisplayReady = incoming.IsTranslationDisplayReady || existing.IsTranslationDisplayReady;
    if (string.IsNullOrWhiteSpace(incoming.RawContent) && !string.IsNullOrWhiteSpace(existing.RawContent))
    {
      incoming.RawContent = existing.RawContent;
    }
    // Script styling is copied as one unit, and only when incoming is not already a script
    // message, so values from two sources are never mixed.
    if (!incoming.IsScriptMessage && existing.IsScriptMessage)
    {
      incoming.IsScriptMessage = true;
      incoming.ScriptTextColorHex = existing.ScriptTextColorHex;
      incoming.ScriptSpeakerName = existing.ScriptSpeakerName;
      incoming.PrefersScriptSpeakerNameInMixer = existing.PrefersScriptSpeakerNameInMixer;
      incoming.UsesScriptSpeakerNameInMixer = existing.UsesScriptSpeakerNameInMixer;
      incoming.ScriptSpeakerIcon = existing.ScriptSpeakerIcon;
      incoming.ScriptSpeakerMode = existing.ScriptSpeakerMode;
      incoming.ScriptAvatarId = existing.ScriptAvatarId;
      incoming.ScriptAvatarImage = existing.ScriptAvatarImage;
      incoming.ScriptTranslationEnabled = existing.ScriptTranslationEnabled;
      incoming.ScriptTranslationText = existing.ScriptTranslationText;
    }
    incoming.HasDictionaryHit = incoming.HasDictionaryHit || existing.HasDictionaryHit;
    incoming.IsMeetingHistory |= existing.IsMeetingHistory;
    incoming.MixerInputSlot ??= existing.MixerInputSlot;
    // A resolved conversation side is kept only when incoming has not resolved one of its own.
    if (!incoming.IsTransparentConversationSideResolved && existing.IsTransparentConversationSideResolved)
    {
      incoming.IsTransparentConversationReverseSides = existing.IsTransparentConversationReverseSides;
      incoming.IsTransparentConversationSideResolved = true;
    }
    incoming.PanelTextColor ??= existing.PanelTextColor;
    incoming.PanelTranslateTextColor ??= existing.PanelTranslateTextColor;
    incoming.Avatar ??= existing.Avatar;
  }
}
