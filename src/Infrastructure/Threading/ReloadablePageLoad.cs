/*
 * Pairs a version counter with a pending flag, so stale load results can be recognised and a
 * reload can run once after the view returns.
 */
namespace ZalreLia.Infrastructure.Threading
{
    /// <summary>
    /// Tracks one page load and requests at most one follow-up reload when
    /// the view returns while that load is still pending. The caller keeps
    /// access serialized.
    /// </summary>
    internal sealed class ReloadablePageLoad
    {
        private volatile int version;
        private bool reloadRequired;

        internal bool IsPending { get; private set; }

        internal bool ShouldReload => reloadRequired && !IsPending;

        /// <summary>
        /// Example: with version 0, TryBegin gives 1. Unload makes version 2 and sets the reload
        /// flag, so IsCurrent(1) is false. After Complete, ShouldReload is true, and the next
        /// TryBegin clears it.
        /// </summary>
        internal bool TryBegin(out int requestVersion)
        {
            requestVersion = version;
            if (IsPending) return false;
            IsPending = true;
            reloadRequired = false;
            requestVersion = ++version;
            return true;
        }

        internal bool IsCurrent(int requestVersion) => requestVersion == version;

        internal void Unload()
        {
            version++;
            if (IsPending) reloadRequired = true;
        }

        internal void Complete() => IsPending = false;
    }
}
