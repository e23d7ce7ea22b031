/*
 * Keeps a generation counter so that only the most recently begun debug-info notification can
 * still be sent. Begin and Cancel both advance the counter, which leaves every earlier Operation
 * stale. Each Operation sends at most once, and only while both its generation and the caller's
 * condition still hold.
 */
namespace ZalreLia.Features.TransparentConversation.Presentation;

/// <summary>
/// 受付デバッグ情報の遅延通知の世代管理。
/// 新しい開始や取り消しが前の保留通知をすべて無効化し、古い通知は
/// <see cref="Operation.TrySend"/> で破棄される。
/// </summary>
sealed class ReceptionDebugInfoNotifications
{
    long generation;

    /// <summary>世代を進めて保留中の通知を無効にする。</summary>
    public void Cancel()
    {
        // unchecked lets the counter wrap at long.MaxValue rather than throw.
        unchecked { generation++; }
    }

    public Operation Begin(Func<bool> isCurrent)
    {
        long current = unchecked(generation + 1);
        generation = current;
        // The captured value is compared with the live field, so any later Begin or Cancel makes
        // this operation stale.
        return new Operation(() => current == generation && isCurrent());
    }

    /// <summary>1回だけ条件を見て送る通知。</summary>
    public sealed class Operation
    {
        readonly Func<bool> isCurrent;
        bool completed;

        internal Operation(Func<bool> isCurrent)
        {
            this.isCurrent = isCurrent;
        }

        public bool IsCurrent => !completed && isCurrent();

        public void TrySend(Action send)
        {
            if (completed) return;
            // Marked completed before the check, so a stale operation is used up and never sends
            // on a later call either.
            completed = true;
            if (isCurrent()) send();
        }
    }
}
