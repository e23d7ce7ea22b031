/*
 * Rules the caption board applies to the configuration of a running mixer: a snapshot with every
 * input's recognition language resolved, whether an edited configuration needs the sessions
 * restarted, which configuration slot a strip position shows, and adding newly added inputs to a
 * board's input selection.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalreLia.Audio.Mixer;

internal static class MixerLiveConfiguration
{
    /// <summary>
    /// A copy of the configuration in which each input states the language it is recognised in;
    /// an input without one takes the board's common language.
    /// </summary>
    internal static MixerConfiguration Snapshot(MixerConfiguration configuration, int commonLanguage)
    {
        var snapshot = configuration.Clone();
        foreach (var input in snapshot.Inputs)
            input.RecognitionLanguage = MixerLanguageCatalog.Source(input, commonLanguage);
        return snapshot;
    }

    /// <summary>
    /// Gain, mute and display settings change on the running mixer; a different set of inputs,
    /// device, channel, capture backend, echo setting or recognition language needs new sessions.
    /// With nothing running, a restart is always needed.
    /// </summary>
    internal static bool RequiresRestart(MixerConfiguration? running, MixerConfiguration next, int commonLanguage)
    {
        if (running is null || running.Inputs.Count != next.Inputs.Count || running.AecEnabled != next.AecEnabled)
            return true;
        return running.Inputs.Zip(next.Inputs).Any(pair =>
            pair.First.Kind != pair.Second.Kind
            || pair.First.EndpointId != pair.Second.EndpointId
            || pair.First.ChannelIndex != pair.Second.ChannelIndex
            || pair.First.Backend != pair.Second.Backend
            || pair.First.AecEnabled != pair.Second.AecEnabled
            || pair.First.ReferenceDelayMilliseconds != pair.Second.ReferenceDelayMilliseconds
            || MixerLanguageCatalog.Source(pair.First, commonLanguage) != MixerLanguageCatalog.Source(pair.Second, commonLanguage));
    }

    /// <summary>
    /// The configuration slot shown at a strip position (UiSlot, or the list position when unset),
    /// or -1.
    /// </summary>
    internal static int SlotForUi(MixerConfiguration? configuration, int uiSlot)
    {
        var inputs = configuration?.Inputs;
        if (inputs is null)
            return -1;
        for (int slot = 0; slot < inputs.Count; slot++)
            if ((inputs[slot].UiSlot ?? slot) == uiSlot)
                return slot;
        return -1;
    }

    /// <summary>
    /// A board that shows only selected inputs also shows inputs added since the previous
    /// configuration; a null selection already shows every input.
    /// </summary>
    internal static void IncludeAddedDisplayInputs(List<int>? selectedMixerInputs, MixerConfiguration? previous, MixerConfiguration next)
    {
        if (selectedMixerInputs is null)
            return;
        var before = (previous?.Inputs ?? []).Select((input, index) => input.UiSlot ?? index).ToHashSet();
        foreach (var uiSlot in next.Inputs.Select((input, index) => input.UiSlot ?? index))
            if (!before.Contains(uiSlot) && !selectedMixerInputs.Contains(uiSlot))
                selectedMixerInputs.Add(uiSlot);
    }
}
