/*
 * Immutable snapshot of the mode, policy, meeting and AI state that ToolCard reads; Refresh swaps
 * in a new one.
 */
using ZalreLia.Models;

namespace ZalreLia.UI.ToolCenter;

public sealed record ToolCenterContext(
    ApplicationStartupMode ActiveMode = ApplicationStartupMode.Standard,
    ApplicationStartupMode NextMode = ApplicationStartupMode.Standard,
    bool CanSwitchModes = true,
    bool ReceptionForced = false,
    bool HasMeeting = true,
    bool CanUseAi = true);
