/*
 * Decides which captions appear on a mixer-based caption board. SpeakerKey groups messages by
 * speaker or mixer input, and InputSlot maps a message to an input slot. Includes checks that slot
 * against a board's selected inputs; outside mixer mode, every caption not hidden by the subtitle
 * editor is shown.
 */
namespace ZalreLia.UI.MultiWindow;

using System;
using System.Collections.Generic;
using System.Linq;
using ZalreLia.Models;

/// <summary>Splits canonical display states into independent boards.</summary>
internal static class MultiWindowDisplayPolicy
{
    internal static string? SpeakerKey(DisplayMessage message, bool mixer)
    {
        if (message.IsOperatorSummary || message.RemarkType != ZalreLia.RemarkTypeEnum.NonRemark) return null;
        if (mixer)
        {
            if (!message.MixerInputSlot.HasValue) return null;
            int slot = message.MixerInputSlot.Value;
            return message.UsesScriptSpeakerNameInMixer
                ? $"input:{slot}:script:{message.ScriptSpeakerName}"
                : $"input:{slot}";
        }

        // Example: user u1 with label A gives u1, a newline and A; a null user code with a label
        // gives an empty prefix.
        return string.IsNullOrWhiteSpace(message.UserCode) && string.IsNullOrWhiteSpace(message.Label)
            ? null
            : (message.UserCode ?? string.Empty) + "\n" + message.Label;
    }

    internal static int? InputSlot(DisplayMessage message, string user, IReadOnlyList<Audio.Mixer.MixerInput> inputs)
    {
        // Other users' messages map to the UiSlot of the participant input with their user code,
        // or to null when none matches.
        if (message.UserCode != user)
            return inputs.FirstOrDefault(input => input.Kind == Audio.Mixer.MixerInputKind.Participant && input.ParticipantUserCode == message.UserCode)?.UiSlot;
        Audio.Mixer.MixerInput[] local = inputs.Where(input => input.Kind != Audio.Mixer.MixerInputKind.Participant).ToArray();
        if (message.MixerInputSlot.HasValue)
            return local.Select((input, index) => input.UiSlot ?? index).Any(slot => slot == message.MixerInputSlot.Value) ? message.MixerInputSlot : null;
        // Otherwise, an index taken from the recognition result id picks a local input when it is
        // in range.
        if (Audio.Mixer.MixerResultIdentity.TrySlot(message.RecognitionResultId, out int slot) && slot >= 0 && slot < local.Length) return local[slot].UiSlot ?? slot;
        if (message.IsMeetingHistory && !string.IsNullOrWhiteSpace(message.Label))
        {
            int? matched = default;
            for (int index = 0; index < local.Length; index++)
            {
                if (!string.Equals(local[index].SpeakerName, message.Label, StringComparison.Ordinal)) continue;
                if (matched.HasValue) return null; // 表示名による救済は一候補だけ許し、同姓同名へ履歴を振り分けない。
                matched = local[index].UiSlot ?? index;
            }
            return matched;
        }
        return null;
    }

    internal static bool Includes(SecondaryPanelSetting setting, bool mixer, bool includeUnassignedHistory, DisplayMessage message, string user, IReadOnlyList<Audio.Mixer.MixerInput> inputs)
    {
        if (message.IsHiddenBySubtitleEditor) return false;
        if (!mixer) return true;
        int? slot = InputSlot(message, user, inputs);
        if (message.IsMixerParticipantDisplaySuppressed) return false;
        // A message with no slot shows only if it is the user's own meeting history and the caller
        // allows it. A null selection includes every input.
        if (!slot.HasValue) return includeUnassignedHistory && message.IsMeetingHistory && message.UserCode == user;
        return setting.SelectedMixerInputs is null || setting.SelectedMixerInputs.Contains(slot.Value);
    }
}
