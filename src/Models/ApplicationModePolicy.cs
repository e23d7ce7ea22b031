/*
 * Decides which startup mode (standard, reception or mixer) a user may run and which one a login
 * turns on. Reception and mixer need a corporate schema version that ApplyForLogin recorded and
 * that still matches the user's version. ApplyForLogin resolves the saved mode, or the older
 * reception and mixer flags, into the user's two mode flags. IsActive and RequireActive then check
 * those flags, and Invalidate clears them.
 */
using ZalreLia.Audio.Mixer;
using ZalreLia.Enumes;

namespace ZalreLia.Models;

public static class ApplicationModePolicy
{
    public static bool IsCorporateVersion(SchemaVersionEnum? version) => version is SchemaVersionEnum.__ or SchemaVersionEnum.ObnoZa2019;
    /// <summary>
    /// Because ApplicationModeVersion must equal the current Version, a user whose version changed
    /// after ApplyForLogin loses corporate modes until the next login.
    /// </summary>
    public static bool CanUseCorporateModes(UserInfo? user) => user != null && !string.IsNullOrWhiteSpace(user.UserCode) && user.ApplicationModeVersion is not null && user.ApplicationModeVersion == user.Version && IsCorporateVersion(user.ApplicationModeVersion);
    public static bool IsAllowed(UserInfo? user, ApplicationStartupMode mode) => mode == ApplicationStartupMode.Standard || mode is ApplicationStartupMode.Reception or ApplicationStartupMode.Mixer && CanUseCorporateModes(user);
    /// <summary>
    /// Standard never counts as active here, since only the Reception and Mixer branches can return
    /// true.
    /// </summary>
    public static bool IsActive(UserInfo? user, ApplicationStartupMode mode) => IsAllowed(user, mode) && (mode == ApplicationStartupMode.Reception ? user?.isTransparentConversationEnabled == true : mode == ApplicationStartupMode.Mixer && user?.isMixerModeEnabled == true);
    public static void RequireActive(UserInfo? user, ApplicationStartupMode mode) { if (!IsActive(user, mode)) throw new InvalidOperationException("受付・ミキサーモードは法人版でログインした場合のみ利用できます。"); }
    /// <summary>
    /// A saved mode wins, and an undefined saved value becomes Standard. Only when nothing is saved
    /// do the legacy flags decide, with reception checked first. Example: saved is null and both
    /// flags are true, which gives Reception.
    /// </summary>
    public static ApplicationStartupMode Requested(ApplicationStartupMode? saved, bool legacyReception, bool legacyMixer) => saved is { } mode ? Enum.IsDefined(mode) ? mode : ApplicationStartupMode.Standard : legacyReception ? ApplicationStartupMode.Reception : legacyMixer ? ApplicationStartupMode.Mixer : ApplicationStartupMode.Standard;
    /// <summary>
    /// A corporate group for which ReceptionModeGroupPolicy.IsForced is true always gets Reception,
    /// ignoring saved choices.
    /// </summary>
    public static ApplicationStartupMode Resolve(SchemaVersionEnum? version, string? groupCode, ApplicationStartupMode? saved, bool legacyReception, bool legacyMixer) => IsCorporateVersion(version) ? ReceptionModeGroupPolicy.IsForced(groupCode) ? ApplicationStartupMode.Reception : Requested(saved, legacyReception, legacyMixer) : ApplicationStartupMode.Standard;
    public static void Invalidate(UserInfo? user) { if (user == null) return; user.ApplicationModeVersion = null; user.isTransparentConversationEnabled = user.isMixerModeEnabled = false; }
    public static void ApplyForLogin(UserInfo user, SettingsRoot settings)
    {
        if (user == null) throw new ArgumentNullException(nameof(user));
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        // For Lite logins, the saved startup mode and the reception flag are reset in settings
        // before the mode is resolved.
        if (user.Version == SchemaVersionEnum.Lite && (Requested(settings.StartupMode, settings.TransparentConversation.IsReceptionModeEnabled, settings.RecordingSetting.Mixer?.Enabled == true) != ApplicationStartupMode.Standard || settings.TransparentConversation.IsReceptionModeEnabled))
        { settings.StartupMode = ApplicationStartupMode.Standard; settings.TransparentConversation.IsReceptionModeEnabled = false; }
        user.ApplicationModeVersion = Enum.IsDefined(user.Version) ? user.Version : null;
        var mode = Resolve(user.ApplicationModeVersion, user.GroupCode, settings.StartupMode, settings.TransparentConversation.IsReceptionModeEnabled, settings.RecordingSetting.Mixer?.Enabled == true);
        user.isTransparentConversationEnabled = mode == ApplicationStartupMode.Reception;
        user.isMixerModeEnabled = mode == ApplicationStartupMode.Mixer;
    }
    public static MixerConfiguration MixerInputs(MixerConfiguration saved)
    {
        var configuration = saved?.Clone() ?? new MixerConfiguration();
        configuration.Enabled = true;
        return configuration;
    }
}
