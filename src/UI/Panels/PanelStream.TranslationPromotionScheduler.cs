/*
 * Delays showing a finished message's translation for a short window after its source text, so the
 * source appears first. The two public entry points only accept a message that has just become
 * final or arrived final, that displays translation only, and that carries translated text not yet
 * shown. Schedule then starts a fire-and-forget task. After PromotionDelayMilliseconds, the task
 * switches to the WPF dispatcher and finds the message again by RemarkID. It then sets
 * IsTranslationDisplayReady, raises change notifications, runs the caller's callback and, if
 * asked, requests auto-scroll.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;

namespace ZalreLia.UI.Panels;

internal static class PanelStreamTranslationPromotionScheduler
{
    /// <summary>
    /// Length of the window between showing the source and promoting its translation.
    /// </summary>
    private const int PromotionDelayMilliseconds = 80;

    /// <summary>
    /// final 受信後に翻訳文が到着した場合の表示昇格を予約する。
    /// </summary>
    public static void ScheduleForUpdatedMessage(
        ObservableCollection<DisplayMessage> messages,
        DisplayMessage? target,
        MessageStatusEnum previousStatus,
        DisplayMessage? incoming,
        Action<DisplayMessage>? onPromoted,
        Func<bool>? shouldAutoScroll,
        Action? requestAutoScroll)
    {
        if (target == null || incoming == null)
        {
            return;
        }

        // Only the Recording-to-Final transition triggers promotion; later updates to an already
        // final message do not.
        if (previousStatus != MessageStatusEnum.Recording || incoming.Status != MessageStatusEnum.Final)
        {
            return;
        }

        // target supplies the translation-only display mode; incoming supplies the readiness flag
        // and translated text being checked.
        if (!CanPromote(target, incoming))
        {
            return;
        }

        Schedule(messages, target.RemarkID, onPromoted, shouldAutoScroll, requestAutoScroll);
    }

    /// <summary>
    /// 最初から final かつ翻訳付きでメッセージが追加された場合でも、
    /// 余韻窓を通して原文 → 翻訳の表示順を守る。
    /// </summary>
    public static void ScheduleForInsertedFinal(
        ObservableCollection<DisplayMessage> messages,
        DisplayMessage? message,
        Action<DisplayMessage>? onPromoted,
        Func<bool>? shouldAutoScroll,
        Action? requestAutoScroll)
    {
        if (message == null)
        {
            return;
        }

        if (message.Status != MessageStatusEnum.Final)
        {
            return;
        }

        // On insertion, the same message is both the display target and the candidate.
        if (!CanPromote(message, message))
        {
            return;
        }

        Schedule(messages, message.RemarkID, onPromoted, shouldAutoScroll, requestAutoScroll);
    }

    /// <summary>
    /// 翻訳表示昇格を予約できるかを確認する。
    /// </summary>
    private static bool CanPromote(DisplayMessage target, DisplayMessage candidate)
    {
        // Messages that show the source alongside the translation need no delayed promotion.
        if (!target.GetIsOnlyTranslateForDisplay())
        {
            return false;
        }

        // 既に表示用翻訳文が確定済みの場合は、昇格タスクを重ねて起動しない。
        if (candidate.IsTranslationDisplayReady)
        {
            return false;
        }

        // Nothing to promote yet; no task starts until translated text is present.
        if (string.IsNullOrWhiteSpace(candidate.TranslateContent))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// UIスレッドで表示昇格を予約する。
    /// </summary>
    private static void Schedule(
        ObservableCollection<DisplayMessage> messages,
        int targetRemarkId,
        Action<DisplayMessage>? onPromoted,
        Func<bool>? shouldAutoScroll,
        Action? requestAutoScroll)
    {

        // 呼び出し元のスレッドに関わらず、常に遅延させてから昇格する。
        _ = ScheduleAsync(
            messages,
            targetRemarkId,
            onPromoted,
            shouldAutoScroll,
            requestAutoScroll);
    }

    /// <summary>
    /// 遅延後に UI スレッドで翻訳文の表示を確定させる。
    /// </summary>
    private static async Task ScheduleAsync(
        ObservableCollection<DisplayMessage> messages,
        int targetRemarkId,
        Action<DisplayMessage>? onPromoted,
        Func<bool>? shouldAutoScroll,
        Action? requestAutoScroll)
    {
        try
        {
            // ConfigureAwait(false) resumes on a pool thread, which is why the UI work below goes
            // through the dispatcher.
            await Task.Delay(PromotionDelayMilliseconds).ConfigureAwait(false);

            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            // Promotion is skipped without error once application shutdown has begun.
            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                return;
            }

            await dispatcher.InvokeAsync(() =>
            {
                // Looked up again by RemarkID because the collection may have changed during the
                // delay. With duplicate ids, the last one wins.
                DisplayMessage? current = messages?.LastOrDefault(x => x.RemarkID == targetRemarkId);
                if (current == null)
                {
                    return;
                }

                // Checked again on the UI thread because another promotion or a display update may
                // have finished first, so promoting twice has no effect.
                if (current.IsTranslationDisplayReady || string.IsNullOrWhiteSpace(current.TranslateContent))
                {
                    return;
                }

                current.IsTranslationDisplayReady = true;
                // Raises notifications for all properties so that bindings depending on readiness
                // refresh.
                current.NotifyAllPropertiesChanged();

                onPromoted?.Invoke(current);

                // messages is non-null here, because current was found in it.
                if (messages!.Count > 0)
                {
                    // The scroll decision is read when promotion happens, not when it was
                    // scheduled.
                    bool shouldScroll = shouldAutoScroll?.Invoke() ?? false;
                    if (shouldScroll)
                    {
                        requestAutoScroll?.Invoke();
                    }
                }
            });
        }
        catch (Exception ex)
        {
            // The task is never awaited, so failures are logged here instead of going unobserved.
            ClsLog.Error(ex);
        }
    }
}
