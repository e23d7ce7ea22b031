/*
 * Holds the auto-scroll flags and two UTC deadlines that separate programmatic scrolling from user
 * scrolling. SuppressUserScrollDetection opens an ignore window around a programmatic scroll.
 * MarkUserScrollIntent closes that window and opens a user-intent window. The query methods
 * compare both deadlines with the current time.
 */
using System;

namespace ZalreLia.UI.Panels;

internal sealed class PanelStreamAutoScrollState
{

    public static readonly TimeSpan ThrottleInterval = TimeSpan.FromMilliseconds(33);
    public static readonly TimeSpan ProgrammaticIgnoreInterval = TimeSpan.FromMilliseconds(200);
    public static readonly TimeSpan UserIntentInterval = TimeSpan.FromMilliseconds(600);

    private DateTime ignoreUserScrollUntilUtc = DateTime.MinValue;
    private DateTime userScrollIntentUntilUtc = DateTime.MinValue;

    public bool IsEnabled { get; set; } = true;
    public bool IsIconOn { get; set; } = true;
    public bool IsPending { get; set; }

    public void SuppressUserScrollDetection(TimeSpan duration)
    {
        ExtendUntil(ref ignoreUserScrollUntilUtc, duration);
    }

    public void MarkUserScrollIntent(TimeSpan? duration = null)
    {
        // A user action cancels any pending ignore window, so the user's scrolling is detected at
        // once.
        ignoreUserScrollUntilUtc = DateTime.MinValue;
        ExtendUntil(ref userScrollIntentUntilUtc, duration ?? UserIntentInterval);
    }

    public bool ShouldIgnoreUserScrollDetection(bool isAnimatingScroll, bool isEditing)
    {
        return isAnimatingScroll || isEditing || DateTime.UtcNow < ignoreUserScrollUntilUtc;
    }

    public bool HasRecentUserScrollIntent()
    {
        return DateTime.UtcNow < userScrollIntentUntilUtc;
    }

    /// <summary>
    /// Deadlines only ever move later; a shorter request never shortens a window already open.
    /// </summary>
    private static void ExtendUntil(ref DateTime targetUtc, TimeSpan duration)
    {
        DateTime candidate = DateTime.UtcNow.Add(duration);
        if (candidate > targetUtc)
        {
            targetUtc = candidate;
        }
    }
}
