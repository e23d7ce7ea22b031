/*
 * Turns a mixer configuration into the WASAPI endpoints to open. Inputs on the same endpoint and
 * kind share one capture, listing their slots; render loopbacks are opened in loopback mode. When
 * any microphone uses AEC, the configured speaker output is marked as the echo reference, either
 * on the loopback that already captures it or as an extra loopback that feeds no slot.
 */
namespace ZalreLia.Audio.Mixer;

internal sealed record MixerCaptureEndpoint(string Id, bool Loopback, bool IsReference, int[] Slots);

internal static class MixerCapturePlan
{
    public static IReadOnlyList<MixerCaptureEndpoint> Create(MixerConfiguration configuration)
    {
        string reference = configuration.Inputs.Any(configuration.UsesAec) ? configuration.RenderEndpointId : string.Empty;
        var endpoints = configuration.Inputs
            .Select((input, slot) => (input, slot))
            .Where(x => x.input.Kind != MixerInputKind.Participant)
            .GroupBy(x => (x.input.EndpointId, Loopback: x.input.Kind == MixerInputKind.RenderLoopback))
            .Select(group => new MixerCaptureEndpoint(group.Key.EndpointId, group.Key.Loopback,
                group.Key.Loopback && !string.IsNullOrEmpty(reference) &&
                    string.Equals(group.Key.EndpointId, reference, StringComparison.OrdinalIgnoreCase),
                group.Select(x => x.slot).ToArray()))
            .ToList();
        if (!string.IsNullOrEmpty(reference) && !endpoints.Any(endpoint => endpoint.IsReference))
            endpoints.Add(new MixerCaptureEndpoint(reference, true, true, []));
        return endpoints;
    }
}
