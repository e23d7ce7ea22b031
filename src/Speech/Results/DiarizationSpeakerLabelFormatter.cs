/*
 * Turns a raw speaker id into display labels such as "Speaker-3 / Speaker-4". It strips guest
 * prefixes, splits on spaces, and offsets each number by the count of existing labels. It prefers
 * a name registered in labelMap and registers any new label in that shared map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreLia.Speech.Results
{
    internal static class DiarizationSpeakerLabelFormatter
    {
        private const string UnknownSpeakerId = "Unknown";
        private const string GuestPrefix = "Guest-";

        public static string Format(
            string speakerId,
            bool diarizationEnabled,
            int existingLabelCount,
            IDictionary<string, string> labelMap,
            string localizedSpeakerName)
        {
            // Returns an empty label when diarization is off, the id is blank, or the id is
            // "Unknown" in any case.
            if (!diarizationEnabled || string.IsNullOrWhiteSpace(speakerId) || string.Equals(speakerId.Trim(), UnknownSpeakerId, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            // For example, "Guest-1 Guest-2" becomes ["1", "2"]. With existingLabelCount 2 and the
            // name "Speaker", these give "Speaker-3 / Speaker-4".
            string[] speakerIds = speakerId
                .Replace(GuestPrefix, string.Empty, StringComparison.OrdinalIgnoreCase)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (speakerIds.Length == 0)
            {
                return string.Empty;
            }

            string[] labels = speakerIds
                .Select(token => FormatLabel(token, existingLabelCount, labelMap, localizedSpeakerName))
                .ToArray();

            return string.Join(" / ", labels);
        }

        private static string FormatLabel(
            string speakerId,
            int existingLabelCount,
            IDictionary<string, string> labelMap,
            string localizedSpeakerName)
        {
            int parsedSpeakerId;
            // A token that does not parse as a number is shown as "Unknown" and is not registered.
            if (!int.TryParse(speakerId.Trim(), out parsedSpeakerId))
            {
                return UnknownSpeakerId;
            }

            string speakerNameTemp = $"{localizedSpeakerName}-{parsedSpeakerId + existingLabelCount}";
            if (labelMap == null)
            {
                return speakerNameTemp;
            }

            string registeredName;
            // A registered non-blank name replaces the generated label. A blank one falls back to
            // the generated label.
            if (labelMap.TryGetValue(speakerNameTemp, out registeredName))
            {
                return string.IsNullOrWhiteSpace(registeredName)
                    ? speakerNameTemp
                    : registeredName;
            }

            // New labels are stored mapped to themselves, so labelMap grows as speakers appear.
            // The earlier lookup prevents a duplicate-key error.
            labelMap.Add(speakerNameTemp, speakerNameTemp);
            return speakerNameTemp;
        }
    }
}
