/*
 * Reads one piece of remote availability settings. A property list supplies the on/off switch, and
 * a JSON document supplies the minimum version. Each reader fills only its own half of the result.
 * ReadGroup leaves MinimumVersionIsValid false, and ReadVersion leaves CanUseApp null.
 * ApplicationAvailabilityPolicy.Apply therefore carries the untouched half over from the previous
 * policy.
 */
using System;
using System.Text.Json;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;

namespace ZalreLia.Services.Authentication;

internal sealed class ApplicationAvailabilityConfiguration
{
    /// <summary>
    /// Null means "no usable value", and Apply then keeps the previous switch.
    /// </summary>
    internal bool? CanUseApp { get; private set; }
    internal bool MinimumVersionIsValid { get; private set; }
    internal Version MinimumVersion { get; private set; }

    // An absent value keeps the app enabled.
    internal static ApplicationAvailabilityConfiguration ReadGroup(PropertyList plist)
    {
        var result = new ApplicationAvailabilityConfiguration();
        // The element's name decides the value, as in a plist true or false element. Any other
        // element leaves CanUseApp null rather than forcing a choice.
        if (!plist.TryGetElement("canUseApp", out var value))
            result.CanUseApp = true;
        else if (value?.Name.LocalName == "true")
            result.CanUseApp = true;
        else if (value?.Name.LocalName == "false")
            result.CanUseApp = false;
        return result;
    }

    // An absent value changes no policy and remains valid; an invalid value
    // keeps the last valid restriction.
    internal static ApplicationAvailabilityConfiguration ReadVersion(JsonElement root)
    {
        var result = new ApplicationAvailabilityConfiguration();
        // An absent property is valid but leaves MinimumVersion null.
        if (!root.TryGetProperty("desktopCaptionMinimumVersion", out var value))
            result.MinimumVersionIsValid = true;
        else if (value.ValueKind == JsonValueKind.String &&
            ApplicationVersion.TryParse(value.GetString(), out var version))
        {
            result.MinimumVersionIsValid = true;
            result.MinimumVersion = version;
        }
        else
            ClsLog.Warn("desktopCaptionMinimumVersion is invalid; retaining the last valid restriction, if any.");
        return result;
    }
}
