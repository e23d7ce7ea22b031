/*
 * Turns Windows Core Audio device notifications into .NET events that carry the device id, the
 * looked-up device where one is found, and either the new state or the flow and role. Each
 * callback runs inside RunSafely and raises through RaiseSafely, so no exception returns to the
 * notifying thread, and a throwing subscriber does not stop the remaining ones. Lookups go through
 * the enumerator passed in; a failed lookup is logged and yields a null device rather than
 * dropping the event.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Audio.Capture;

/// <summary>
/// Flow and DeviceRole are set only by the default-device constructor, and NewState only by the
/// other one, so handlers must know which event they are in before reading them.
/// </summary>
public sealed class AudioDeviceEventArgs : EventArgs
{
    public string DeviceId { get; }
    public MMDevice Device { get; }
    public DeviceState NewState { get; }
    public DataFlow? Flow { get; }
    public Role? DeviceRole { get; }

    public AudioDeviceEventArgs(string id, MMDevice device = null, DeviceState state = default)
    {
        DeviceId = id;
        Device = device;
        NewState = state;
    }

    public AudioDeviceEventArgs(string id, MMDevice device, DataFlow flow, Role role)
    {
        DeviceId = id;
        Device = device;
        Flow = flow;
        DeviceRole = role;
    }
}

public sealed class AudioDeviceNotificationClient : IMMNotificationClient
{
    private readonly MMDeviceEnumerator enumerator;

    public AudioDeviceNotificationClient(MMDeviceEnumerator enumerator)
    {
        this.enumerator = enumerator;
    }

    public event EventHandler<AudioDeviceEventArgs> DeviceAdded;
    public event EventHandler<AudioDeviceEventArgs> DeviceRemoved;
    public event EventHandler<AudioDeviceEventArgs> DeviceStateChanged;
    public event EventHandler<AudioDeviceEventArgs> DefaultDeviceChanged;

    public void OnDeviceAdded(string deviceId)
    {
        RunSafely(nameof(OnDeviceAdded), () =>
        {
            MMDevice device = TryGetDevice(deviceId);
            RaiseSafely(DeviceAdded, new AudioDeviceEventArgs(deviceId, device), nameof(DeviceAdded));
        });
    }

    public void OnDeviceRemoved(string deviceId)
    {
        RunSafely(nameof(OnDeviceRemoved), () =>
        {
            // No lookup here: a removed device is reported by id alone, with Device null.
            RaiseSafely(DeviceRemoved, new AudioDeviceEventArgs(deviceId), nameof(DeviceRemoved));
        });
    }

    public void OnDeviceStateChanged(string deviceId, DeviceState newState)
    {
        RunSafely(nameof(OnDeviceStateChanged), () =>
        {
            MMDevice device = TryGetDevice(deviceId);
            RaiseSafely(DeviceStateChanged, new AudioDeviceEventArgs(deviceId, device, newState), nameof(DeviceStateChanged));
        });
    }

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        RunSafely(nameof(OnDefaultDeviceChanged), () =>
        {
            MMDevice device = TryGetDevice(defaultDeviceId);
            RaiseSafely(DefaultDeviceChanged,
                new AudioDeviceEventArgs(defaultDeviceId, device, flow, role),
                nameof(DefaultDeviceChanged));
        });
    }

    public void OnPropertyValueChanged(string deviceId, PropertyKey key)
    {
        // Recording settings track device presence and default-device changes only.
    }

    private MMDevice TryGetDevice(string deviceId)
    {
        // Blank ids skip the enumerator entirely and yield a null device.
        if (string.IsNullOrWhiteSpace(deviceId)) return null;

        try
        {
            return enumerator.GetDevice(deviceId);
        }
        catch (Exception ex)
        {
            ClsLog.Warn($"Audio device lookup failed. deviceId={deviceId}: {ex}");
            return null;
        }
    }

    private void RaiseSafely(EventHandler<AudioDeviceEventArgs> handlers,
                             AudioDeviceEventArgs args,
                             string eventName)
    {
        if (handlers == null) return;

        // Invoking each subscriber separately, instead of the multicast delegate at once, lets the
        // rest still run after one throws.
        foreach (EventHandler<AudioDeviceEventArgs> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(this, args);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }
    }

    private static void RunSafely(string callbackName, Action callback)
    {
        try
        {
            // Catches failures outside the handlers, such as building the event arguments, so they
            // are logged instead of propagating into the notification caller.
            callback();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }
}
