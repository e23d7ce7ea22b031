/*
 * Tracks which keyword-triggered media entry is currently showing, driven by final recognized
 * messages. Accept ignores anything that is not a plain final message, drops duplicates by an
 * identity key, and then either hides the active entry on a clear phrase or makes the settings'
 * match active. The boolean results tell the caller whether the visible state changed.
 */
using System.Collections.Generic;
using System.Linq;
using ZalreLia.Models;

namespace ZalreLia.Features.KeywordMedia;

internal sealed class KeywordMediaPlayback
{
    private readonly HashSet<string> seen = new HashSet<string>();
    private readonly Queue<string> order = new Queue<string>();

    internal KeywordMediaEntry? Active { get; private set; }

    internal bool Accept(DisplayMessage? message, KeywordMediaSettings? settings)
    {
        if (message == null ||
            message.Status != Enumes.MessageStatusEnum.Final ||
            message.RemarkType != RemarkTypeEnum.NonRemark ||
            message.EditRemark ||
            message.isGptEdit)
        {
            return false;
        }

        var content = string.IsNullOrWhiteSpace(message.RawContent) ? message.Content : message.RawContent;
        // The identity prefers the remark id, then the recognition result id, then timestamp ticks
        // plus the text. The user code prefix keeps identical ids from different speakers apart.
        // For example, user u1 with RemarkID 12 gives "u1:id:12".
        var identity = message.UserCode + ":" + (message.RemarkID > 0
            ? "id:" + message.RemarkID
            : !string.IsNullOrEmpty(message.RecognitionResultId)
                ? "recognition:" + message.RecognitionResultId
                : "text:" + message.DateTime.Ticks + ":" + content);
        if (!seen.Add(identity))
        {
            return false;
        }

        order.Enqueue(identity);
        // Only the newest 256 identities are remembered. An older message evicted from the queue
        // would be accepted again if it reappeared.
        while (order.Count > 256)
        {
            seen.Remove(order.Dequeue());
        }

        // A clear phrase is checked before keyword matching, so a message containing both hides
        // the media instead of showing a new entry.
        if (IsClearCommand(content))
        {
            var wasActive = Active != null;
            Hide();
            // Reports a change only when something was actually hidden.
            return wasActive;
        }

        var display = settings?.FindMatch(content);
        if (display == null)
        {
            return false;
        }

        Active = display;
        return true;
    }

    internal static bool IsClearCommand(string? text)
    {
        // Ordinal substring match against fixed phrases, so a phrase appearing anywhere in the
        // message counts.
        return text != null && new[] { "画像をクリア", "画像を削除", "動画をクリア", "動画を削除" }
            .Any(command => text.Contains(command, System.StringComparison.Ordinal));
    }

    internal void Hide() => Active = null;

    /// <summary>
    /// Returns false while the active entry is still present in the settings entries. Otherwise it
    /// clears the active entry and returns true, which includes the case where nothing was active.
    /// </summary>
    internal bool RemoveDeleted(KeywordMediaSettings? settings)
    {
        if (Active != null && settings?.Entries?.Contains(Active) == true)
        {
            return false;
        }

        Active = null;
        return true;
    }

    internal void Clear()
    {
        Active = null;
        seen.Clear();
        order.Clear();
    }
}
