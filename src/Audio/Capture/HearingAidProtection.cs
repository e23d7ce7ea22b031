/*
 * Recognises a target hearing aid by its microphone's friendly name, chooses which render endpoint
 * output should use for it, and can keep a helper capture open on a same-container microphone.
 * TryMatchTargetHearingAid compares a normalised name with a fixed token list and records the
 * device's container ID. ResolvePreferredRenderDevice uses that ID to pick a replacement when the
 * configured render endpoint is no longer active. PcConnectionPrioritySession finds a capture
 * endpoint sharing a render device's container ID and records from it, discarding the data; its
 * single capture is guarded by a lock because the stop event can arrive on another thread. The
 * describe and snapshot helpers turn endpoints into log text and swallow property read errors.
 */
using System.Text;
using NAudio.CoreAudioApi;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Audio.Capture;

/// <summary>
/// Holds at most one helper capture. helperCapture and activeCaptureDeviceId are set and cleared
/// together under syncRoot, and whichever path clears them owns stopping and disposing that
/// capture; Dispose is the same as Stop.
/// </summary>
internal sealed class PcConnectionPrioritySession : IDisposable
{
    private readonly object syncRoot = new object();
    private WasapiCapture? helperCapture;
    private string? activeCaptureDeviceId;

    /// <summary>
    /// Picks the active capture endpoint whose container ID equals the render device's and keeps it
    /// recording. It logs and returns when the render device has no container ID or no capture
    /// matches. When the pick is the configured microphone, any helper is stopped instead, since
    /// the app's own capture is on it. onStarted runs only after recording has started.
    /// </summary>
    public void Start(
        MMDevice renderDevice,
        string? configuredMicrophoneId,
        Action? onStarted,
        Action<string>? logInfo,
        Action<Exception>? logError)
    {
        if (renderDevice == null)
        {
            return;
        }

        string renderContainerId = HearingAidProtection.GetContainerId(renderDevice);
        if (string.IsNullOrWhiteSpace(renderContainerId))
        {
            logInfo?.Invoke(
                "PC connection priority mode skipped. Render endpoint has no container ID. " +
                $"render='{HearingAidProtection.DescribeEndpoint(renderDevice)}'");
            return;
        }

        MMDevice? helperCaptureDevice;
        using (var enumerator = new MMDeviceEnumerator())
        {
            // OrderByDescending on a bool puts true first and is stable, so the first headset or
            // hands-free named endpoint in enumeration order wins; otherwise the first matching
            // endpoint of any name wins.
            helperCaptureDevice = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Cast<MMDevice>()
                .Where(device =>
                    string.Equals(
                        HearingAidProtection.GetContainerId(device),
                        renderContainerId,
                        StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(IsLikelyHandsFreeCapture)
                .FirstOrDefault();
        }

        if (helperCaptureDevice == null)
        {
            logInfo?.Invoke(
                "PC connection priority mode skipped. No same-container capture endpoint was found. " +
                $"render='{HearingAidProtection.DescribeEndpoint(renderDevice)}'");
            return;
        }

        string helperCaptureId = helperCaptureDevice.ID;
        if (string.Equals(helperCaptureId, configuredMicrophoneId, StringComparison.OrdinalIgnoreCase))
        {
            Stop(logError);
            logInfo?.Invoke(
                "PC connection priority mode is already active through the configured Bluetooth microphone. " +
                $"capture='{HearingAidProtection.DescribeEndpoint(helperCaptureDevice)}'");
            return;
        }

        lock (syncRoot)
        {
            // A helper already running on this endpoint is kept, so repeated calls don't restart
            // recording.
            if (helperCapture != null &&
                string.Equals(activeCaptureDeviceId, helperCaptureId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // A helper on another endpoint is released before the new one opens.
        Stop(logError);

        WasapiCapture? capture = null;
        try
        {
            capture = new WasapiCapture(helperCaptureDevice);
            capture.DataAvailable += DiscardHelperCaptureData;
            capture.RecordingStopped += HelperCaptureStopped;

            lock (syncRoot)
            {
                // The fields are set before StartRecording inside the lock, so a stop event raised
                // early waits for the lock and then finds this capture as its own.
                helperCapture = capture;
                activeCaptureDeviceId = helperCaptureId;
                capture.StartRecording();
            }

            logInfo?.Invoke(
                "PC connection priority mode started by holding the Bluetooth hands-free microphone. " +
                $"capture='{HearingAidProtection.DescribeEndpoint(helperCaptureDevice)}'");
            onStarted?.Invoke();
        }
        catch (Exception ex)
        {
            lock (syncRoot)
            {
                // Fields are cleared only if they still hold this capture, so another call's
                // helper is not dropped. Handlers come off before Dispose so no late event reaches
                // the session.
                if (ReferenceEquals(helperCapture, capture))
                {
                    helperCapture = null;
                    activeCaptureDeviceId = null;
                }
            }

            if (capture != null)
            {
                capture.DataAvailable -= DiscardHelperCaptureData;
                capture.RecordingStopped -= HelperCaptureStopped;
                capture.Dispose();
            }

            logError?.Invoke(ex);
        }
    }

    public void Stop(Action<Exception>? logError = null)
    {
        WasapiCapture? toStop;
        // The capture is taken out under the lock but stopped outside it. Detaching
        // RecordingStopped first keeps HelperCaptureStopped from also disposing it. With nothing
        // held the method returns at once, so repeated calls do nothing.
        lock (syncRoot)
        {
            toStop = helperCapture;
            helperCapture = null;
            activeCaptureDeviceId = null;
        }

        if (toStop == null)
        {
            return;
        }

        try
        {
            toStop.DataAvailable -= DiscardHelperCaptureData;
            toStop.RecordingStopped -= HelperCaptureStopped;
            toStop.StopRecording();
        }
        catch (Exception ex)
        {
            logError?.Invoke(ex);
        }
        finally
        {
            toStop.Dispose();
        }
    }

    public void Dispose()
    {
        Stop(logError: null);
    }

    private static bool IsLikelyHandsFreeCapture(MMDevice device)
    {
        string name = device?.FriendlyName ?? string.Empty;
        // Names with one of these fragments sort first in Start; a null device reads as an empty
        // name.
        return name.IndexOf("headset", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("hands-free", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("ヘッドセット", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// The audio is dropped; nothing from the helper capture is used.
    /// </summary>
    private static void DiscardHelperCaptureData(object sender, NAudio.Wave.WaveInEventArgs e)
    {
    }

    /// <summary>
    /// Reached only when the helper stops without Stop, because Stop detaches this handler first;
    /// an example is a device error carried in e.Exception. A sender that is no longer
    /// helperCapture was replaced and is ignored. Dispose is queued to the thread pool instead of
    /// running inside the capture's own stop callback, and any failure it raises is logged.
    /// </summary>
    private void HelperCaptureStopped(object sender, NAudio.Wave.StoppedEventArgs e)
    {
        WasapiCapture? stopped;
        lock (syncRoot)
        {
            if (!ReferenceEquals(sender, helperCapture))
            {
                return;
            }

            stopped = helperCapture;
            helperCapture = null;
            activeCaptureDeviceId = null;
        }

        stopped.DataAvailable -= DiscardHelperCaptureData;
        stopped.RecordingStopped -= HelperCaptureStopped;
        _ = Task.Run(() =>
        {
            try
            {
                stopped.Dispose();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        });

        if (e.Exception != null)
        {
            ClsLog.Error(e.Exception);
        }
    }
}

/// <summary>
/// Result of TryMatchTargetHearingAid. None is one shared instance with IsTargetDevice false and
/// null strings, returned for every non-match, so setting its properties would change all of them.
/// </summary>
internal sealed class HearingAidProtectionMatch
{
    public bool IsTargetDevice { get; set; }

    public string MatchReason { get; set; }

    public string DeviceName { get; set; }

    public string DeviceId { get; set; }

    public string ContainerId { get; set; }

    public static readonly HearingAidProtectionMatch None = new HearingAidProtectionMatch();
}

/// <summary>
/// Result and log details of ResolvePreferredRenderDevice. Its ID and summary strings are never
/// null, but SelectedDevice and SelectedReason stay null when nothing is chosen.
/// </summary>
internal sealed class HearingAidRenderResolution
{
    public MMDevice? SelectedDevice { get; set; }

    public string SelectedReason { get; set; }

    public string ConfiguredRenderDeviceId { get; set; }

    public bool ConfiguredRenderDeviceIsActive { get; set; }

    public string CurrentLoopbackRenderDeviceId { get; set; }

    public bool LoopbackDeviceChanged { get; set; }

    public string DefaultRenderDeviceId { get; set; }

    public string ActiveRenderSummary { get; set; }

    public string SameContainerRenderSummary { get; set; }
}

internal static class HearingAidProtection
{
    /// <summary>
    /// Compared after the same normalisation as device names, so case, spaces, hyphens, underscores
    /// and brackets on either side don't affect a match.
    /// </summary>
    private static readonly string[] KnownDeviceTokens =
    [
        "phonak補聴器",
        "naidapupw",
        "ナイーダpupw"
    ];

    /// <summary>
    /// Property that GetContainerId reads; its value is compared between capture and render
    /// endpoints to tie them to one device.
    /// </summary>
    private static readonly PropertyKey ContainerIdPropertyKey = new PropertyKey(
        new Guid("8C7ED206-3F8A-4827-B3AB-AE9E1FAEFC6C"),
        2);

    /// <summary>
    /// Returns a filled match for the first token found in the normalised friendly name, otherwise
    /// the shared None. Example: 'Hands-Free (Ear 2)' normalises to 'handsfreeear2', and each
    /// normalised token is then looked for ordinally in that lowercase text.
    /// </summary>
    public static HearingAidProtectionMatch TryMatchTargetHearingAid(MMDevice micDevice)
    {
        if (micDevice == null)
        {
            return HearingAidProtectionMatch.None;
        }

        string name = SafeFriendlyName(micDevice);
        string normalizedName = NormalizeForTargetMatch(name);

        foreach (string token in KnownDeviceTokens)
        {
            string normalizedToken = NormalizeForTargetMatch(token);
            if (normalizedName.Contains(normalizedToken, StringComparison.Ordinal))
            {
                return new HearingAidProtectionMatch
                {
                    IsTargetDevice = true,
                    MatchReason = "normalizedFriendlyName contains '" + token + "'",
                    DeviceName = name,
                    DeviceId = SafeDeviceId(micDevice),
                    ContainerId = GetContainerId(micDevice)
                };
            }
        }

        return HearingAidProtectionMatch.None;
    }

    /// <summary>
    /// Choice order: the configured ID if it is among active renders, compared ignoring case;
    /// otherwise the same-container endpoint ranked by GetEndpointPriority and then by name;
    /// otherwise nothing. The same-container summary is built whenever a container ID exists, even
    /// when the configured endpoint was kept, so the logs show the alternatives.
    /// </summary>
    public static HearingAidRenderResolution ResolvePreferredRenderDevice(
        HearingAidProtectionMatch match,
        string configuredRenderDeviceId,
        string currentLoopbackRenderDeviceId)
    {
        using var enumerator = new MMDeviceEnumerator();
        List<MMDevice> activeRenders =
            enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .Cast<MMDevice>()
                .ToList();

        var resolution = new HearingAidRenderResolution
        {
            ConfiguredRenderDeviceId = configuredRenderDeviceId ?? string.Empty,
            CurrentLoopbackRenderDeviceId = currentLoopbackRenderDeviceId ?? string.Empty,
            ActiveRenderSummary = BuildEndpointSummary(activeRenders)
        };

        try
        {
            // A missing or unreadable default endpoint leaves an empty ID instead of failing the
            // whole resolution.
            resolution.DefaultRenderDeviceId =
                enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console)?.ID ?? string.Empty;
        }
        catch
        {
            resolution.DefaultRenderDeviceId = string.Empty;
        }

        MMDevice configured = activeRenders.FirstOrDefault(device =>
            string.Equals(device.ID, configuredRenderDeviceId, StringComparison.OrdinalIgnoreCase));

        resolution.ConfiguredRenderDeviceIsActive = configured != null;

        if (configured != null)
        {
            resolution.SelectedDevice = configured;
            resolution.SelectedReason = "configured render endpoint is still active";
        }

        if (!string.IsNullOrWhiteSpace(match?.ContainerId))
        {
            List<MMDevice> sameContainer = activeRenders
                .Where(device =>
                    string.Equals(
                        HearingAidProtection.GetContainerId(device),
                        match.ContainerId,
                        StringComparison.OrdinalIgnoreCase))
                .ToList();

            resolution.SameContainerRenderSummary = BuildEndpointSummary(sameContainer);

            if (resolution.SelectedDevice == null && sameContainer.Count > 0)
            {
                // Example: 'Headset (Ear 2)' scores 1 and 'Headphones (Ear 2)' scores 3, so the
                // headphone endpoint is chosen; equal scores fall back to name order ignoring
                // case.
                resolution.SelectedDevice = sameContainer
                    .OrderByDescending(GetEndpointPriority)
                    .ThenBy(device => SafeFriendlyName(device), StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                resolution.SelectedReason =
                    "configured render endpoint became inactive; selected same-container active render endpoint";
            }
        }
        else
        {
            resolution.SameContainerRenderSummary = "containerId=<empty>";
        }

        if (resolution.SelectedDevice == null && configured != null)
        {
            resolution.SelectedDevice = configured;
            resolution.SelectedReason = "falling back to configured render endpoint";
        }

        // True only when something was selected, a loopback ID is known, and the two differ
        // ignoring case; an empty loopback ID always gives false.
        resolution.LoopbackDeviceChanged =
            resolution.SelectedDevice != null &&
            !string.IsNullOrWhiteSpace(currentLoopbackRenderDeviceId) &&
            !string.Equals(
                resolution.SelectedDevice.ID,
                currentLoopbackRenderDeviceId,
                StringComparison.OrdinalIgnoreCase);

        return resolution;
    }

    /// <summary>
    /// Builds one log line of space-separated key=value parts. Null arguments print as empty
    /// quotes, and a default endpoint that cannot be read prints as '&lt;unavailable&gt;'.
    /// </summary>
    public static string BuildProtectionSnapshot(
        HearingAidProtectionMatch match,
        string configuredMicId,
        string configuredMicName,
        string configuredRenderId,
        string configuredRenderName,
        string preferredRenderId,
        string currentLoopbackRenderId)
    {
        using var enumerator = new MMDeviceEnumerator();
        List<MMDevice> captures =
            enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Cast<MMDevice>()
                .ToList();
        List<MMDevice> renders =
            enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .Cast<MMDevice>()
                .ToList();

        var builder = new List<string>
        {
            "match=" + DescribeMatch(match),
            "configuredMicId='" + (configuredMicId ?? string.Empty) + "'",
            "configuredMicName='" + (configuredMicName ?? string.Empty) + "'",
            "configuredRenderId='" + (configuredRenderId ?? string.Empty) + "'",
            "configuredRenderName='" + (configuredRenderName ?? string.Empty) + "'",
            "preferredRenderId='" + (preferredRenderId ?? string.Empty) + "'",
            "currentLoopbackRenderId='" + (currentLoopbackRenderId ?? string.Empty) + "'",
            "activeCapture=[" + BuildEndpointSummary(captures) + "]",
            "activeRender=[" + BuildEndpointSummary(renders) + "]"
        };

        try
        {
            MMDevice defaultCapture = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            builder.Add("defaultCapture='" + DescribeEndpoint(defaultCapture) + "'");
        }
        catch
        {
            builder.Add("defaultCapture='<unavailable>'");
        }

        try
        {
            MMDevice defaultRender = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
            builder.Add("defaultRender='" + DescribeEndpoint(defaultRender) + "'");
        }
        catch
        {
            builder.Add("defaultRender='<unavailable>'");
        }

        return string.Join(" ", builder);
    }

    /// <summary>
    /// A null device, no property store, a missing key or any read error all give an empty string.
    /// Start and ResolvePreferredRenderDevice treat that as having no container.
    /// </summary>
    public static string GetContainerId(MMDevice device)
    {
        try
        {
            if (device?.Properties == null)
            {
                return string.Empty;
            }

            if (!device.Properties.Contains(ContainerIdPropertyKey))
            {
                return string.Empty;
            }

            return device.Properties[ContainerIdPropertyKey].Value?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public static string DescribeEndpoint(MMDevice device)
    {
        if (device == null)
        {
            return "null";
        }

        return
            $"{SafeFriendlyName(device)} [{SafeDeviceId(device)}] " +
            $"container='{GetContainerId(device)}' " +
            $"role={GetEndpointRole(device)} " +
            $"state={SafeState(device)}";
    }

    public static string DescribeMatch(HearingAidProtectionMatch match)
    {
        if (match == null || !match.IsTargetDevice)
        {
            return "none";
        }

        return
            $"target name='{match.DeviceName}' id='{match.DeviceId}' " +
            $"container='{match.ContainerId}' reason='{match.MatchReason}'";
    }

    private static string BuildEndpointSummary(IEnumerable<MMDevice> devices)
    {
        return string.Join("; ", devices.Select(DescribeEndpoint));
    }

    /// <summary>
    /// Higher wins: headphone-named endpoints come before other names, which come before
    /// headset-named ones.
    /// </summary>
    private static int GetEndpointPriority(MMDevice device)
    {
        string role = GetEndpointRole(device);
        return role switch
        {
            "Headphone" => 3,
            "Other" => 2,
            "Headset" => 1,
            _ => 0
        };
    }

    private static string GetEndpointRole(MMDevice device)
    {
        string name = SafeFriendlyName(device);
        // Headphone is tested first, so a name containing both words counts as Headphone.
        if (name.IndexOf("headphone", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("ヘッドホン", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Headphone";
        }

        if (name.IndexOf("headset", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("ヘッドセット", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Headset";
        }

        return "Other";
    }

    /// <summary>
    /// These wrappers turn a null device or a throwing property read into an empty string, so
    /// describing an endpoint never throws.
    /// </summary>
    private static string SafeFriendlyName(MMDevice device)
    {
        try
        {
            return device?.FriendlyName ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string SafeDeviceId(MMDevice device)
    {
        try
        {
            return device?.ID ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string SafeState(MMDevice device)
    {
        try
        {
            return device?.State.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Drops whitespace, including the full-width space, and the listed ASCII and full-width
    /// brackets, hyphen and underscore, lowercasing the rest invariantly. For example, 'Ear-2 [L]'
    /// becomes 'ear2l', and null or blank input gives an empty string.
    /// </summary>
    private static string NormalizeForTargetMatch(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (char ch in value)
        {
            if (char.IsWhiteSpace(ch))
            {
                continue;
            }

            switch (ch)
            {
                case '(':
                case ')':
                case '-':
                case '[':
                case ']':
                case '_':
                case '（':
                case '）':
                case '［':
                case '］':
                case '　':
                    continue;
                default:
                    builder.Append(char.ToLowerInvariant(ch));
                    break;
            }
        }

        return builder.ToString();
    }
}
