/*
 * Produces new ScriptMatcherState snapshots without changing the input. Clone copies every list,
 * Reconcile carries line ids and settings over to edited text, and OrderByIds and Reorder permute
 * the lines. Every per-line list is indexed in step with ScriptLines, so any move must be applied
 * to each list alike. NormalizeIds keeps ids in GUID "N" form, and At turns out-of-range reads
 * into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreLia.Speech.AlternativeText;

internal static class ScriptDocumentState
{
    /// <summary>
    /// Trims names and drops blank ones. When two names trim alike, the first one enumerated is
    /// kept, since TryAdd ignores later keys. Negative channels become null.
    /// </summary>
    internal static Dictionary<string, int?> CopyMixerSpeakerAssignments(Dictionary<string, int?>? assignments)
    {
        var copy = new Dictionary<string, int?>(StringComparer.Ordinal);
        if (assignments != null)
            foreach (var (name, channel) in assignments)
                if (!string.IsNullOrWhiteSpace(name))
                    copy.TryAdd(name.Trim(), channel is >= 0 ? channel : null);
        return copy;
    }

    /// <summary>
    /// Returns exactly count ids. Parseable GUIDs are rewritten in "N" form, so differently
    /// formatted copies of one GUID compare equal. Missing, unparseable or repeated entries get a
    /// fresh GUID: ["x", g, g] with count 4 gives [new, g, new, new].
    /// </summary>
    internal static List<string> NormalizeIds(IReadOnlyList<string>? ids, int count)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>(count);
        for (var i = 0; i < count; i++)
        {
            var id = ids != null && i < ids.Count && Guid.TryParse(ids[i], out var guid)
                ? guid.ToString("N")
                : null;
            if (id == null || !seen.Add(id))
            {
                id = Guid.NewGuid().ToString("N");
                seen.Add(id);
            }
            result.Add(id);
        }
        return result;
    }

    /// <summary>
    /// Null lists become empty. LineIds is rebuilt for ScriptLines.Count rather than copied, so the
    /// copy has one unique id per line even when other lists are shorter.
    /// </summary>
    internal static ScriptMatcherState Clone(ScriptMatcherState state) => new()
    {
        ScriptLines = state.ScriptLines?.ToList() ?? [],
        NormalizedScriptLines = state.NormalizedScriptLines?.ToList() ?? [],
        SearchableMask = state.SearchableMask?.ToList() ?? [],
        LineColors = state.LineColors?.ToList() ?? [],
        LineSpeakers = state.LineSpeakers?.ToList() ?? [],
        MixerSpeakerAssignments = CopyMixerSpeakerAssignments(state.MixerSpeakerAssignments),
        UseScriptSpeakerNamesInMixer = state.UseScriptSpeakerNamesInMixer,
        LineTranslations = state.LineTranslations?.ToList() ?? [],
        LineIds = NormalizeIds(state.LineIds, state.ScriptLines?.Count ?? 0),
        LineAvatarIds = state.LineAvatarIds?.ToList() ?? [],
        AvatarAssets = ScriptAvatarAsset.CloneCatalog(state.AvatarAssets),
        LineSpeakerIcons = state.LineSpeakerIcons?.ToList() ?? [],
        LineSpeakerDisplayModes = state.LineSpeakerDisplayModes?.ToList() ?? [],
        IncludeTranslation = state.IncludeTranslation,
        LimitLines = state.LimitLines,
        Version = state.Version
    };

    private static string? At(IReadOnlyList<string>? values, int i) =>
        values != null && i >= 0 && i < values.Count ? values[i] : null;

    /// <summary>
    /// Matches each new line to at most one previous line, in stages: common prefix, common suffix,
    /// exact text among the rest, then leftovers by position. A matched line takes that previous
    /// line's id and settings. An unmatched line gets a new GUID and the values produced for a
    /// missing entry. NormalizedScriptLines and SearchableMask are left empty.
    /// </summary>
    internal static ScriptMatcherState Reconcile(ScriptMatcherState previous, IReadOnlyList<string> lines)
    {
        previous ??= new ScriptMatcherState();
        var previousLines = previous.ScriptLines ?? [];
        var ids = NormalizeIds(previous.LineIds, previousLines.Count);
        // map[i] holds the previous index for new line i, or -1 while unmatched; used stops a
        // previous line from being claimed twice.
        var map = Enumerable.Repeat(-1, lines.Count).ToArray();
        var used = new bool[previousLines.Count];

        var prefix = 0;
        while (prefix < previousLines.Count && prefix < lines.Count && previousLines[prefix] == lines[prefix])
        {
            map[prefix] = prefix;
            used[prefix] = true;
            prefix++;
        }
        // Both suffix indices stop at prefix, so no line is matched twice. Old [A,B,C] and new
        // [A,X,C] give prefix 1, and the suffix maps 2 to 2, leaving B and X.
        var suffix = previousLines.Count - 1;
        var suffixLine = lines.Count - 1;
        while (suffix >= prefix && suffixLine >= prefix && previousLines[suffix] == lines[suffixLine])
        {
            map[suffixLine--] = suffix;
            used[suffix--] = true;
        }

        // Queues hold indices in ascending order, so repeated texts match first to first; null
        // text is pooled as empty.
        var pool = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
        for (var i = 0; i < previousLines.Count; i++)
            if (!used[i])
            {
                var text = previousLines[i] ?? string.Empty;
                if (!pool.TryGetValue(text, out var queue))
                    pool[text] = queue = new Queue<int>();
                queue.Enqueue(i);
            }
        for (var i = 0; i < lines.Count; i++)
            if (map[i] < 0 && pool.TryGetValue(lines[i] ?? string.Empty, out var queue) && queue.Count > 0)
            {
                map[i] = queue.Dequeue();
                used[map[i]] = true;
            }

        // Leftovers are paired by position only when their counts agree, which treats them as
        // edited in place. In the example above, X inherits B's id and settings.
        var remaining = Enumerable.Range(0, previousLines.Count).Where(i => !used[i]).ToArray();
        var newLines = Enumerable.Range(0, lines.Count).Where(i => map[i] < 0).ToArray();
        if (remaining.Length == newLines.Length)
            for (var i = 0; i < remaining.Length; i++)
                map[newLines[i]] = remaining[i];

        return new()
        {
            ScriptLines = lines.ToList(),
            LineIds = map.Select(i => i >= 0 ? ids[i] : Guid.NewGuid().ToString("N")).ToList(),
            LineColors = map.Select(i => At(previous.LineColors, i)).ToList(),
            LineSpeakers = map.Select(i => At(previous.LineSpeakers, i) ?? string.Empty).ToList(),
            MixerSpeakerAssignments = CopyMixerSpeakerAssignments(previous.MixerSpeakerAssignments),
            UseScriptSpeakerNamesInMixer = previous.UseScriptSpeakerNamesInMixer,
            LineTranslations = map.Select(i => At(previous.LineTranslations, i) ?? string.Empty).ToList(),
            LineAvatarIds = map.Select(i => At(previous.LineAvatarIds, i) ?? string.Empty).ToList(),
            AvatarAssets = ScriptAvatarAsset.CloneCatalog(previous.AvatarAssets),
            LineSpeakerIcons = map.Select(i => ScriptSpeakerPresentation.NormalizeIcon(At(previous.LineSpeakerIcons, i))).ToList(),
            LineSpeakerDisplayModes = map.Select(i => ScriptSpeakerPresentation.NormalizeMode(At(previous.LineSpeakerDisplayModes, i)).ToString()).ToList(),
            IncludeTranslation = previous.IncludeTranslation,
            LimitLines = previous.LimitLines,
            Version = previous.Version
        };
    }

    /// <summary>
    /// The order must list each line id once. A wrong count or a duplicate throws
    /// ArgumentException, and an unknown id throws KeyNotFoundException from the lookup. Values are
    /// read from the original state through At, so short lists fill with defaults.
    /// NormalizedScriptLines is cleared, and missing SearchableMask entries count as searchable.
    /// </summary>
    internal static ScriptMatcherState OrderByIds(ScriptMatcherState state, IReadOnlyList<string> order)
    {
        var snapshot = Clone(state);
        if (order.Count != snapshot.ScriptLines.Count || order.Distinct(StringComparer.Ordinal).Count() != order.Count)
            throw new ArgumentException("Invalid script item order.");
        var indices = snapshot.LineIds.Select((id, index) => (id, index)).ToDictionary(x => x.id, x => x.index, StringComparer.Ordinal);
        var selected = order.Select(id => indices[id]).ToArray();
        snapshot.ScriptLines = selected.Select(i => snapshot.ScriptLines[i]).ToList();
        snapshot.LineIds = order.ToList();
        snapshot.LineAvatarIds = selected.Select(i => At(state.LineAvatarIds, i) ?? string.Empty).ToList();
        snapshot.LineColors = selected.Select(i => At(state.LineColors, i)).ToList();
        snapshot.LineSpeakers = selected.Select(i => At(state.LineSpeakers, i) ?? "").ToList();
        snapshot.LineTranslations = selected.Select(i => At(state.LineTranslations, i) ?? "").ToList();
        snapshot.LineSpeakerIcons = selected.Select(i => ScriptSpeakerPresentation.NormalizeIcon(At(state.LineSpeakerIcons, i))).ToList();
        snapshot.LineSpeakerDisplayModes = selected.Select(i => ScriptSpeakerPresentation.NormalizeMode(At(state.LineSpeakerDisplayModes, i)).ToString()).ToList();
        snapshot.NormalizedScriptLines = [];
        snapshot.SearchableMask = selected.Select(i => state.SearchableMask == null || i >= state.SearchableMask.Count || state.SearchableMask[i]).ToList();
        return snapshot;
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException unless both indices lie within ScriptLines.
    /// </summary>
    internal static ScriptMatcherState Reorder(ScriptMatcherState state, int from, int to)
    {
        var snapshot = Clone(state);
        var count = snapshot.ScriptLines.Count;
        if (from < 0 || from >= count || to < 0 || to >= count) throw new ArgumentOutOfRangeException();
        // Pads short lists with the fallback first, so every list has the moved index. Moving 0 to
        // 2 in [A,B,C] gives [B,C,A].
        void Move<T>(List<T> values, T fallback)
        {
            while (values.Count < count) values.Add(fallback);
            var value = values[from];
            values.RemoveAt(from);
            values.Insert(to, value);
        }
        Move(snapshot.ScriptLines, "");
        Move(snapshot.LineIds, "");
        Move(snapshot.LineColors, (string?)null);
        Move(snapshot.LineSpeakers, "");
        Move(snapshot.LineTranslations, "");
        Move(snapshot.LineAvatarIds, "");
        Move(snapshot.LineSpeakerIcons, "Account");
        Move(snapshot.LineSpeakerDisplayModes, "Name");
        Move(snapshot.NormalizedScriptLines, "");
        Move(snapshot.SearchableMask, true);
        return snapshot;
    }
}
