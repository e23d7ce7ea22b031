/*
 * Settings sections in mixer mode. The mixer console replaces only the device rows inside the
 * voice recognition section (UpdateModeSpecificSettingsVisibility hides them), so every section
 * stays reachable and the key passes through unchanged.
 */
using ZalreLia.Contanst;

namespace ZalreLia.UI.Shared;

internal static class MixerMenuPolicy
{
    internal static SettingsSectionKey ResolveSection(bool mixerModeActive, SettingsSectionKey section) => section;
}
