/*
 * Tracks a quiet mode for the panel that turns on either automatically, when the layout qualifies,
 * or manually, and that can be woken for a while. Configure recomputes the automatic part only
 * when layout eligibility changes. Wake and Touch record activity on a clock supplied by the
 * caller, and Tick puts the panel back to sleep after IdleTimeout without activity. The static
 * geometry checks test whether a window fills a screen or whether two windows split it side by
 * side.
 */
using System;
using System.Windows;

namespace ZalreLia.UI.Panels;

internal sealed class PanelQuietState
{
    internal static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(8);
    private bool automatic, manual, layoutEligible;
    private TimeSpan lastActivity;
    internal bool Active => automatic || manual;
    internal bool Awake { get; private set; }
    internal bool Suppressed => Active && !Awake;
    internal void Configure(bool preference, bool eligible)
    {
        // Runs only when eligibility changes, so a changed preference alone has no effect until
        // eligibility flips.
        if (layoutEligible == eligible) return;
        layoutEligible = eligible;
        bool before = Active;
        // Manual mode blocks automatic mode; manual is cleared only through Exit or Reset.
        automatic = eligible && preference && !manual;
        // Any wake is cancelled whenever quiet mode turns on or off.
        if (before != Active) Awake = false;
    }
    internal void Enter() { manual = true; Awake = false; }
    internal void Wake(TimeSpan now) { if (Active) { Awake = true; lastActivity = now; } }
    internal void Touch(TimeSpan now) { if (Awake) lastActivity = now; }
    internal void Sleep() { Awake = false; }
    internal void Exit() { automatic = manual = Awake = false; }
    internal void Reset() { Exit(); layoutEligible = false; }
    internal bool Tick(TimeSpan now, bool busy)
    {
        if (!Awake) return false;
        if (busy) lastActivity = now;
        // Example: last activity at 10 s and now 17 s → stays awake; at 18 s the 8 s timeout is
        // reached, so it sleeps and returns true.
        if (now - lastActivity < IdleTimeout) return false;
        Sleep();
        return true;
    }
    internal static bool Fills(Rect bounds, Rect screen, double tolerance) =>
        Near(bounds.Left, screen.Left, tolerance) && Near(bounds.Top, screen.Top, tolerance) &&
        Near(bounds.Right, screen.Right, tolerance) && Near(bounds.Bottom, screen.Bottom, tolerance);
    internal static bool FormsHorizontalSplit(Rect first, Rect second, Rect screen, double tolerance)
    {
        Rect left = first.Left <= second.Left ? first : second;
        Rect right = first.Left <= second.Left ? second : first;
        // Both windows must be wider than twice the tolerance. The gap between them may reach
        // max(tolerance, 10% of screen width), and the overlap may reach the tolerance. Example:
        // screen width 1920 and tolerance 8 → a gap of 0 to 192 passes, and an overlap of up to 8
        // passes.
        return left.Width > tolerance * 2 && right.Width > tolerance * 2 &&
               Near(left.Left, screen.Left, tolerance) && Near(right.Right, screen.Right, tolerance) &&
               right.Left - left.Right >= -tolerance && right.Left - left.Right <= Math.Max(tolerance, screen.Width * .1) &&
               Near(left.Top, screen.Top, tolerance) && Near(right.Top, screen.Top, tolerance) &&
               Near(left.Bottom, screen.Bottom, tolerance) && Near(right.Bottom, screen.Bottom, tolerance);
    }
    private static bool Near(double first, double second, double tolerance) => Math.Abs(first - second) <= tolerance;
}
