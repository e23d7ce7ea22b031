/*
 * Plays silence for a short time on the render endpoint that pairs with a Bluetooth-looking
 * microphone. TryStart skips the target hearing aid and logs the skip to both the callback and the
 * protection log. It also skips microphones whose names don't look Bluetooth, then pairs a render
 * endpoint by a name token and starts playback on the thread pool. It returns before playback
 * ends, and every failure is reported through logInfo, never thrown.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Audio.Capture;

internal static class BluetoothMicWarmup
{
    public static void TryStart(MMDevice micDevice, string configuredRenderDeviceId, Action<string> logInfo)
    {
        try
        {
            if (micDevice == null)
            {
                return;
            }

            // Checked before the name test, so the hearing aid is skipped and logged even when its
            // name would pass as Bluetooth.
            HearingAidProtectionMatch hearingAidMatch =
                HearingAidProtection.TryMatchTargetHearingAid(micDevice);

            if (hearingAidMatch.IsTargetDevice)
            {
                string message =
                    "MicTrace[SpeechToTextRENLANOR.Warmup] skipped for target hearing aid. " +
                    $"{HearingAidProtection.DescribeMatch(hearingAidMatch)} " +
                    $"configuredRenderId='{configuredRenderDeviceId ?? string.Empty}'";

                logInfo?.Invoke(message);
                HearingAidProtectionLog.Write("warmup-skipped", message);
                return;
            }

            if (!IsLikelyBluetoothAudioDevice(micDevice.FriendlyName))
            {
                return;
            }

            MMDevice warmupDevice = ResolveWarmupRenderDevice(micDevice, configuredRenderDeviceId);
            if (warmupDevice == null)
            {
                logInfo?.Invoke(
                    "MicTrace[SpeechToTextRENLANOR.Warmup] skipped. No matching render device for mic='" +
                    micDevice.FriendlyName + "'.");
                return;
            }

            // Only the ID and name cross into the task; the task looks the endpoint up again by ID
            // and disposes that instance itself.
            string renderDeviceId = warmupDevice.ID;
            string renderDeviceName = warmupDevice.FriendlyName;

            logInfo?.Invoke(
                $"MicTrace[SpeechToTextRENLANOR.Warmup] starting silent render warmup. mic='{micDevice.FriendlyName}' render='{renderDeviceName}'.");

            // Not awaited: errors inside the task go to logInfo, and the outer catch only sees
            // failures that happen before the task is queued.
            Task.Run(
                async () =>
                {
                    WasapiOut warmupOut = null;
                    MMDevice outputDevice = null;
                    try
                    {
                        using var enumerator = new MMDeviceEnumerator();
                        outputDevice = enumerator.GetDevice(renderDeviceId);

                        var silence = new SilenceProvider(AudioCapturePipelineFactory.CreateRecognitionFormat());

                        // Opens in shared mode, event-driven, with 50 ms latency. The silence has
                        // the same wave format that recognition capture is built with, and it
                        // plays for 700 ms.
                        warmupOut = new WasapiOut(
                            outputDevice,
                            AudioClientShareMode.Shared,
                            true,
                            50);

                        warmupOut.Init(silence);
                        warmupOut.Play();

                        await Task.Delay(700).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        logInfo?.Invoke("MicTrace[SpeechToTextRENLANOR.Warmup] failed. " + ex.Message);
                    }
                    finally
                    {
                        // Stop errors are swallowed so that both Dispose calls and the finished
                        // log still run; 'finished' is logged after failures as well.
                        try
                        {
                            warmupOut?.Stop();
                        }
                        catch
                        {
                        }

                        warmupOut?.Dispose();
                        outputDevice?.Dispose();

                        logInfo?.Invoke("MicTrace[SpeechToTextRENLANOR.Warmup] finished.");
                    }
                });
        }
        catch (Exception ex)
        {
            logInfo?.Invoke("MicTrace[SpeechToTextRENLANOR.Warmup] exception before start. " + ex.Message);
        }
    }

    private static MMDevice ResolveWarmupRenderDevice(MMDevice micDevice, string configuredRenderDeviceId)
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            MMDeviceCollection renderDevices =
                enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);

            // The configured endpoint counts only if its name token also matches the microphone's;
            // otherwise the first active render endpoint whose token matches wins, or null.
            // Example: mic 'Microphone (Ear 2)' with configured 'Speakers (Desk)' fails the check,
            // and 'Headphones (Ear 2)' is picked instead.
            MMDevice exact =
                renderDevices.FirstOrDefault(x => x.ID.Equals(configuredRenderDeviceId));

            if (exact != null && ContainsComparableDeviceToken(exact.FriendlyName, micDevice.FriendlyName))
            {
                return exact;
            }

            MMDevice similar =
                renderDevices.FirstOrDefault(x => ContainsComparableDeviceToken(x.FriendlyName, micDevice.FriendlyName));

            return similar;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsLikelyBluetoothAudioDevice(string friendlyName)
    {
        if (string.IsNullOrWhiteSpace(friendlyName))
        {
            return false;
        }

        // Case-insensitive fragment test; a null or blank name gives false, so such microphones
        // get no warmup.
        return
            friendlyName.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase) ||
            friendlyName.Contains("Buds", StringComparison.OrdinalIgnoreCase) ||
            friendlyName.Contains("AirPods", StringComparison.OrdinalIgnoreCase) ||
            friendlyName.Contains("ヘッドセット", StringComparison.OrdinalIgnoreCase) ||
            friendlyName.Contains("イヤホン", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsComparableDeviceToken(string left, string right)
    {
        string leftToken = ExtractComparableDeviceToken(left);
        string rightToken = ExtractComparableDeviceToken(right);

        if (string.IsNullOrWhiteSpace(leftToken) || string.IsNullOrWhiteSpace(rightToken))
        {
            return false;
        }

        // Either token containing the other counts as a match, ignoring case. An empty token never
        // matches, so names that reduce to nothing never pair.
        return
            leftToken.IndexOf(rightToken, StringComparison.OrdinalIgnoreCase) >= 0 ||
            rightToken.IndexOf(leftToken, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string ExtractComparableDeviceToken(string friendlyName)
    {
        if (string.IsNullOrWhiteSpace(friendlyName))
        {
            return string.Empty;
        }

        // A name with a bracket pair yields the text between the first '(' and the last ')', for
        // example 'Ear 2'. Otherwise the listed fragments are removed from the whole name and the
        // rest is trimmed.
        int open = friendlyName.IndexOf('(');
        int close = friendlyName.LastIndexOf(')');

        if (open >= 0 && close > open)
        {
            return friendlyName.Substring(open + 1, close - open - 1).Trim();
        }

        return friendlyName
            .Replace("ヘッドセット", string.Empty)
            .Replace("ヘッドホン", string.Empty)
            .Replace("スピーカー", string.Empty)
            .Trim();
    }
}
