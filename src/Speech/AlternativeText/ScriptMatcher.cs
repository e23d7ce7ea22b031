/*
 * Holds a loaded script with its per-line metadata and finds which script lines a recognized
 * utterance corresponds to. Loading, through LoadScriptLinesAsync or ApplyState, turns each line
 * into a letters-and-digits key, marks which lines are searchable, sizes every metadata list to
 * the line count and rebuilds a BK-tree over the keys, all under one state lock. The TrySave
 * setters change one line's metadata only when no load is running and the caller's line list still
 * equals the loaded one. They write a full snapshot to disk through a temp file, then commit it to
 * memory. Searching runs in stages: single lines, then joined consecutive lines, then two-line
 * composites, then concatenations of recent unmatched utterances, with duplicate results folded
 * together by the keys of the lines they cover.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using ZalreLia.Speech;
using static ZalreLia.Speech.AlternativeText.DevConfig;

namespace ZalreLia.Speech.AlternativeText
{
    /// <summary>
    /// Loading and the setters replace whole list instances instead of editing them in place. A
    /// snapshot or list reference taken earlier therefore keeps describing the state it was taken
    /// from.
    /// </summary>
    public sealed class ScriptMatcher
    {
        /// <summary>
        /// Longest head token, in chars, that StripLeadingSpeakerIfAny accepts as a speaker label.
        /// A 9-char head before a separator is kept as body text.
        /// </summary>
        private const int SpeakerMaxTokenLen = 8;
        private const int MinimumInputLength = 4;
        /// <summary>
        /// Set while any load is in flight. It is recomputed from _loadingCount, so overlapping
        /// loads keep it set until the last one ends. While it is set, FindBestMatchesAsync returns
        /// nothing and every setter returns false. Being volatile lets the unlocked early checks
        /// see the latest value.
        /// </summary>
        private volatile bool _nowInitData;

        /// <summary>
        /// Cap on how many input lines a load keeps. ApplyState restores it from a snapshot and
        /// falls back to 5000 when the saved value is zero or negative.
        /// </summary>
        private int _limitLines = 5000;
        /// <summary>
        /// Count of loads currently running; it only changes while _stateLock is held.
        /// </summary>
        private int _loadingCount;
        private readonly object _stateLock = new object();
        /// <summary>
        /// One entry per script line, parallel to _scriptLines, holding a normalized colour or null
        /// where the line has none or an invalid one.
        /// </summary>
        private List<string> _lineColors = new List<string>();
        private List<string> _lineSpeakers = new List<string>();
        /// <summary>
        /// Copied as a whole through ScriptDocumentState on apply and export, with ordinal keys.
        /// Unlike the per-line lists, it is not resized to the line count.
        /// </summary>
        private Dictionary<string, int?> _mixerSpeakerAssignments =
            new Dictionary<string, int?>(StringComparer.Ordinal);
        private bool _useScriptSpeakerNamesInMixer;
        private List<string> _lineTranslations = new List<string>();
        private bool _includeTranslation;
        /// <summary>
        /// Per-line ids, taken from ScriptDocumentState.Reconcile on load and from
        /// ScriptDocumentState.NormalizeIds on apply.
        /// </summary>
        private List<string> _lineIds = new List<string>();
        private List<string> _lineSpeakerIcons = new List<string>();
        private List<string> _lineSpeakerDisplayModes = new List<string>();
        /// <summary>
        /// Each entry is empty, "none", or the id of an asset in _avatarAssets.
        /// NormalizeLineAvatarIds blanks any other value.
        /// </summary>
        private List<string> _lineAvatarIds = new List<string>();
        private List<ScriptAvatarAsset> _avatarAssets = new List<ScriptAvatarAsset>();

        /// <summary>
        /// Raw lines as loaded, with empty strings removed. Display text and every per-line index
        /// refer to this list.
        /// </summary>
        private List<string> _scriptLines = new List<string>();
        /// <summary>
        /// Search keys parallel to _scriptLines: NormalizeText applied after the speaker label is
        /// stripped, or "" for lines that are not searchable.
        /// </summary>
        private List<string> _normalizedScriptLines = new List<string>();
        /// <summary>
        /// False for lines that start with a marker char or whose key comes out empty. Masked lines
        /// stay in the script but are never offered as single-line or approximate merged matches.
        /// </summary>
        private List<bool> _searchableMask = new List<bool>();

        /// <summary>
        /// Root of the BK-tree over searchable keys. It is null when no line has a searchable
        /// non-empty key, and FindBestMatchesAsync then returns nothing.
        /// </summary>
        private BKNode _bkRoot;

        /// <summary>
        /// Recent utterances that found no match, oldest first. Any successful stage of
        /// SearchWithMultiStageAsync clears it; a full failure replaces it with the trimmed
        /// history.
        /// </summary>
        private List<string> _previousUnmatchedInputs = new List<string>();


        /// <summary>
        /// Replaces the script with the first _limitLines entries of lines; a null list yields an
        /// empty script. The load counter is raised under the lock first, so searches return empty
        /// and setters refuse for the whole load. Normalization runs on a worker thread. All new
        /// lists and the tree are then committed in one locked step, and completion runs only if
        /// the load did not throw.
        /// </summary>
        public async Task LoadScriptLinesAsync(IList<string> lines, Action completion = null)
        {
            lock (_stateLock)
            {
                _loadingCount++;
                _nowInitData = true;
            }

            try
            {
                // The cap is applied before empty strings are dropped. With a cap of 5000 and ten
                // empty entries among the first 5000, only 4990 lines are kept.
                var limited = lines == null
                    ? new List<string>()
                    : lines.Take(_limitLines).ToList();

                await Task.Run(() =>
                {
                    var sw = Stopwatch.StartNew();
                    // Dropping empty strings here means every stored index refers to the filtered
                    // list. Whitespace-only lines survive and are masked as not searchable further
                    // down.
                    var filtered = limited.Where(s => !string.IsNullOrEmpty(s)).ToList();
                    var n = filtered.Count;

                    // Pre-sized arrays let each parallel iteration write only its own slot, so no
                    // locking is needed inside the loop.
                    var normalizedTemp = Enumerable.Repeat("", n).ToArray();
                    var maskTemp = Enumerable.Repeat(true, n).ToArray();

                    Parallel.For(0, n, i =>
                    {
                        var raw = filtered[i] ?? "";
                        // Lines whose trimmed first char is a marker stay in the script for
                        // display but get no search key.
                        if (!IsSearchableScriptLine(raw))
                        {
                            maskTemp[i] = false;
                            normalizedTemp[i] = "";
                            return;
                        }

                        // The speaker label is removed only for the key; the raw line with its
                        // label is what gets stored and shown.
                        var body = StripLeadingSpeakerIfAny(raw);
                        var normalized = NormalizeText(body);
                        // A line made only of punctuation or symbols normalizes to "" and is
                        // masked out, because an empty key would be a substring of every input.
                        if (string.IsNullOrEmpty(normalized))
                        {
                            maskTemp[i] = false;
                            normalizedTemp[i] = "";
                            return;
                        }

                        maskTemp[i] = true;
                        normalizedTemp[i] = normalized;
                    });

                    lock (_stateLock)
                    {
                        // ExportState takes the same lock again, which a Monitor allows on the
                        // thread that already holds it, so it captures the state being replaced.
                        // Whatever lists Reconcile returns are then padded or cut to the new line
                        // count by the normalize helpers.
                        var reconciled = ScriptDocumentState.Reconcile(ExportState(), filtered);
                        _lineIds = reconciled.LineIds;
                        // The avatar catalog is cloned before the line avatar ids are checked,
                        // because ids naming assets outside this catalog are blanked.
                        _avatarAssets = ScriptAvatarAsset.CloneCatalog(reconciled.AvatarAssets);
                        _lineAvatarIds = NormalizeLineAvatarIds(
                            reconciled.LineAvatarIds,
                            filtered.Count,
                            _avatarAssets);
                        _lineSpeakerIcons = NormalizeLineTextMetadata(
                                reconciled.LineSpeakerIcons,
                                filtered.Count)
                            .Select(ScriptSpeakerPresentation.NormalizeIcon)
                            .ToList();
                        _lineSpeakerDisplayModes = NormalizeLineTextMetadata(
                                reconciled.LineSpeakerDisplayModes,
                                filtered.Count)
                            .Select(value => ScriptSpeakerPresentation.NormalizeMode(value).ToString())
                            .ToList();
                        _lineColors = NormalizeLineColors(
                            reconciled.LineColors,
                            filtered.Count);
                        _lineSpeakers =
                            NormalizeLineTextMetadata(
                                reconciled.LineSpeakers,
                                filtered.Count);
                        _lineTranslations =
                            NormalizeLineTextMetadata(
                                reconciled.LineTranslations,
                                filtered.Count);

                        // Lines, keys and mask are swapped together with the tree rebuild inside
                        // one lock. A setter, which also locks, therefore never sees lines from
                        // one load with a mask or tree from another.
                        _scriptLines = filtered;
                        _normalizedScriptLines = normalizedTemp.ToList();
                        _searchableMask = maskTemp.ToList();

                        // The tree stores line indices, so it has to be rebuilt against the lists
                        // just assigned.
                        RebuildBkTree();
                    }

                    sw.Stop();
                });
            }
            finally
            {
                // The counter drops even when the load throws, and the flag clears only once the
                // last overlapping load has finished.
                lock (_stateLock)
                {
                    _loadingCount--;
                    _nowInitData = _loadingCount > 0;
                }
            }

            // Reached only on success: if the load throws, the exception leaves after the finally
            // block and completion is skipped.
            completion?.Invoke();
        }

        /// <summary>
        /// Writes a snapshot while holding the lock, so no setter can change state between the
        /// snapshot and the write. Write errors propagate to the caller.
        /// </summary>
        public void SaveStateToXml(string filePath)
        {
            lock (_stateLock)
                WriteStateToXml(ExportState(), filePath);
        }

        /// <summary>
        /// Returns false without writing when a load is running, when index is out of range, or
        /// when expectedLines differs from the loaded lines element by element under ordinal
        /// comparison. The last check means a UI holding an outdated line list cannot colour the
        /// wrong line. It also returns false when ScriptLineColor rejects the colour. The file is
        /// written before memory is updated, so a failed write throws and leaves the in-memory
        /// colours unchanged.
        /// </summary>
        public bool TrySaveLineColor(
            IReadOnlyList<string> expectedLines,
            int index,
            string color,
            string filePath)
        {
            // A cheap unlocked early exit; the same flag is checked again inside the lock because
            // a load can start in between.
            if (_nowInitData)
                return false;

            lock (_stateLock)
            {
                if (_nowInitData ||
                    expectedLines == null ||
                    index < 0 ||
                    index >= _scriptLines.Count ||
                    !_scriptLines.SequenceEqual(expectedLines, StringComparer.Ordinal) ||
                    !ScriptLineColor.TryNormalize(color, out var normalizedColor))
                {
                    return false;
                }

                // The edit goes into a fresh snapshot whose lists ExportState has already sized to
                // the line count, so indexing by a validated index cannot go out of range.
                var state = ExportState();
                state.LineColors[index] = normalizedColor;
                WriteStateToXml(state, filePath);
                _lineColors = state.LineColors;
                return true;
            }
        }

        /// <summary>
        /// Uses the same gate as TrySaveLineColor. The speaker is trimmed, null is stored as an
        /// empty string, and the text is not otherwise validated.
        /// </summary>
        public bool TrySaveLineSpeaker(
            IReadOnlyList<string> expectedLines,
            int index,
            string speaker,
            string filePath)
        {
            if (_nowInitData)
                return false;

            lock (_stateLock)
            {
                if (_nowInitData ||
                    expectedLines == null ||
                    index < 0 ||
                    index >= _scriptLines.Count ||
                    !_scriptLines.SequenceEqual(expectedLines, StringComparer.Ordinal))
                {
                    return false;
                }

                var state = ExportState();
                state.LineSpeakers[index] = speaker?.Trim() ?? string.Empty;
                WriteStateToXml(state, filePath);
                _lineSpeakers = state.LineSpeakers;
                return true;
            }
        }

        /// <summary>
        /// Assigns or clears a line's avatar with the same gate as the speaker/translation setters.
        /// The id must name an existing asset (or be empty/"none").
        /// </summary>
        public bool TrySaveLineAvatar(
            IReadOnlyList<string> expectedLines,
            int index,
            string id,
            string filePath)
        {
            if (_nowInitData)
                return false;

            lock (_stateLock)
            {
                if (_nowInitData ||
                    expectedLines == null ||
                    index < 0 ||
                    index >= _scriptLines.Count ||
                    !_scriptLines.SequenceEqual(expectedLines, StringComparer.Ordinal))
                {
                    return false;
                }

                // Null is treated as empty, which clears the avatar. "none" is accepted even
                // though no asset carries that id, matching the set that NormalizeLineAvatarIds
                // keeps.
                id = id ?? string.Empty;
                if (id.Length > 0 && id != "none"
                    && !_avatarAssets.Any(asset => asset.Id == id))
                {
                    return false;
                }

                var state = ExportState();
                state.LineAvatarIds[index] = id;
                WriteStateToXml(state, filePath);
                _lineAvatarIds = state.LineAvatarIds;
                return true;
            }
        }

        /// <summary>
        /// Returns exactly count entries, keeping an id only when it is "none" or names an asset.
        /// For example, ids ["a","x",null] with assets {a} and count 4 give ["a","","",""].
        /// </summary>
        private static List<string> NormalizeLineAvatarIds(
            IReadOnlyList<string> ids,
            int count,
            IReadOnlyList<ScriptAvatarAsset> assets)
        {
            var known = new HashSet<string>(
                assets.Select(asset => asset.Id),
                StringComparer.Ordinal)
            {
                "none"
            };
            return Enumerable.Range(0, count)
                .Select(i => ids != null && i < ids.Count && ids[i] != null && known.Contains(ids[i])
                    ? ids[i]
                    : string.Empty)
                .ToList();
        }

        /// <summary>
        /// Applies the same gate as the other setters and stores icon and mode through
        /// ScriptSpeakerPresentation. The mode is kept as the string form of its normalized value.
        /// Both fields are written in one save, so they never reach the file separately.
        /// </summary>
        public bool TrySaveLineSpeakerAppearance(
            IReadOnlyList<string> expectedLines,
            int index,
            string icon,
            string mode,
            string filePath)
        {
            if (_nowInitData)
                return false;

            lock (_stateLock)
            {
                if (_nowInitData ||
                    expectedLines == null ||
                    index < 0 ||
                    index >= _scriptLines.Count ||
                    !_scriptLines.SequenceEqual(expectedLines, StringComparer.Ordinal))
                {
                    return false;
                }

                var state = ExportState();
                state.LineSpeakerIcons[index] = ScriptSpeakerPresentation.NormalizeIcon(icon);
                state.LineSpeakerDisplayModes[index] =
                    ScriptSpeakerPresentation.NormalizeMode(mode).ToString();
                WriteStateToXml(state, filePath);
                _lineSpeakerIcons = state.LineSpeakerIcons;
                _lineSpeakerDisplayModes = state.LineSpeakerDisplayModes;
                return true;
            }
        }

        /// <summary>
        /// Uses the same gate as TrySaveLineSpeaker. The translation is trimmed, and null is stored
        /// as an empty string.
        /// </summary>
        public bool TrySaveLineTranslation(
            IReadOnlyList<string> expectedLines,
            int index,
            string translation,
            string filePath)
        {
            if (_nowInitData)
                return false;

            lock (_stateLock)
            {
                if (_nowInitData ||
                    expectedLines == null ||
                    index < 0 ||
                    index >= _scriptLines.Count ||
                    !_scriptLines.SequenceEqual(expectedLines, StringComparer.Ordinal))
                {
                    return false;
                }

                var state = ExportState();
                state.LineTranslations[index] = translation?.Trim() ?? string.Empty;
                WriteStateToXml(state, filePath);
                _lineTranslations = state.LineTranslations;
                return true;
            }
        }

        /// <summary>
        /// A script-wide flag, so there is no line-list or index check, but it is still refused
        /// while a load is running.
        /// </summary>
        public bool TrySaveIncludeTranslation(bool enabled, string filePath)
        {
            if (_nowInitData)
                return false;

            lock (_stateLock)
            {
                if (_nowInitData)
                    return false;

                var state = ExportState();
                state.IncludeTranslation = enabled;
                WriteStateToXml(state, filePath);
                _includeTranslation = enabled;
                return true;
            }
        }

        /// <summary>
        /// Pads or cuts any per-line text list to count, trimming each value and turning null into
        /// an empty string. For example, ["  A ", null] with count 3 gives ["A","",""].
        /// </summary>
        private static List<string> NormalizeLineTextMetadata(
            IReadOnlyList<string> speakers,
            int count)
        {
            return Enumerable.Range(0, count)
                .Select(index => speakers != null && index < speakers.Count
                    ? speakers[index]?.Trim() ?? string.Empty
                    : string.Empty)
                .ToList();
        }

        /// <summary>
        /// Same sizing as the text helper, but missing or invalid colours become null rather than
        /// an empty string, so "no colour" stays distinct from any colour value.
        /// </summary>
        private static List<string> NormalizeLineColors(
            IReadOnlyList<string> colors,
            int count)
        {
            var normalized = new List<string>(count);
            for (var index = 0; index < count; index++)
            {
                var value = colors != null && index < colors.Count
                    ? colors[index]
                    : null;
                normalized.Add(ScriptLineColor.TryNormalize(value, out var color)
                    ? color
                    : null);
            }
            return normalized;
        }

        /// <summary>
        /// Replaces the file in one step. The snapshot is serialized to a uniquely named temp file
        /// beside the target, flushed to disk, then moved over the target. The finally block
        /// deletes the temp only when the move did not happen, so a failed write leaves the
        /// previous file intact while the exception reaches the caller. A missing target directory
        /// is created first.
        /// </summary>
        private static void WriteStateToXml(ScriptMatcherState state, string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            // A fresh GUID per call keeps two writes to the same target from sharing a temp file.
            var tempPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var serializer = new DataContractSerializer(typeof(ScriptMatcherState));
                using (var stream = File.Create(tempPath))
                {
                    serializer.WriteObject(stream, state);
                    // Forces the bytes to disk before the rename, so the renamed file is never
                    // only partly written.
                    stream.Flush(flushToDisk: true);
                }

                File.Move(tempPath, filePath, overwrite: true);
            }
            finally
            {
                // After a successful move the temp path no longer exists, so this only cleans up
                // after a failure.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }

        /// <summary>
        /// Reads a saved state document, preferring the current format and falling back
        /// to the legacy schema. With rewriteLegacy, a legacy document is rewritten in
        /// the current format after it has been loaded. Without allowScriptWithoutIds, a document
        /// that lacks an id for each line is refused.
        /// </summary>
        public static ScriptMatcher LoadStateFromXml(string filePath, bool rewriteLegacy = true, bool allowScriptWithoutIds = true)
        {
            ScriptMatcherState state;
            bool loadedLegacy = false;
            try
            {
                // Only a SerializationException triggers the legacy attempt; an I/O error such as
                // a missing file propagates from here unchanged.
                state = ReadState<ScriptMatcherState>(filePath);
            }
            catch (SerializationException currentFormatException)
            {
                try
                {
                    state = ReadState<LegacyScriptMatcherState>(filePath).ToCurrentState();
                    loadedLegacy = true;
                }
                catch (Exception legacyFormatException)
                {
                    // Both failures are kept as inner exceptions so the caller can see why each
                    // format was rejected.
                    throw new SerializationException(
                        "The saved alternative-text state is neither the current nor the legacy format.",
                        new AggregateException(currentFormatException, legacyFormatException));
                }
            }

            if (!allowScriptWithoutIds && (state.LineIds?.Count ?? 0) < (state.ScriptLines?.Count ?? 0))
                throw new SerializationException("The saved script state has no line ids.");

            var matcher = new ScriptMatcher();
            // ApplyState repairs list lengths, so a legacy conversion does not need to produce
            // perfectly sized lists.
            matcher.ApplyState(state);

            // Only a document read in the legacy format is rewritten, so loading never modifies a
            // file that is already in the current format.
            if (loadedLegacy && rewriteLegacy)
            {
                try
                {
                    matcher.SaveStateToXml(filePath);
                }
                catch (Exception)
                {
                    // The migrated state is already in memory; the next successful save
                    // persists it.
                }
            }

            return matcher;
        }

        /// <summary>
        /// A document whose root does not fit T makes ReadObject throw, and LoadStateFromXml relies
        /// on that to choose between the formats. The stream is closed before the method returns.
        /// </summary>
        private static T ReadState<T>(string filePath)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var stream = File.OpenRead(filePath))
            {
                return (T)serializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// Replaces all loaded script metadata from a snapshot and rebuilds the
        /// search index under the state lock.
        /// </summary>
        public void ApplyState(ScriptMatcherState state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));

            lock (_stateLock)
            {
                // Zero or negative limits from old or damaged snapshots fall back to 5000.
                _limitLines = state.LimitLines > 0 ? state.LimitLines : 5000;
                _scriptLines = state.ScriptLines?.ToList() ?? new List<string>();
                _normalizedScriptLines = state.NormalizedScriptLines?.ToList() ?? new List<string>();

                // A saved mask is used only when its length equals the line count. Otherwise every
                // line is treated as searchable, including lines with marker chars, because the
                // mask is not recomputed from the text.
                if (state.SearchableMask != null && state.SearchableMask.Count == _scriptLines.Count)
                    _searchableMask = state.SearchableMask.ToList();
                else
                    _searchableMask = Enumerable.Repeat(true, _scriptLines.Count).ToList();

                // Keys are padded with "" or cut to the line count, not recomputed from the lines.
                // Lines padded this way get no tree entry, since RebuildBkTree skips empty keys.
                if (_normalizedScriptLines.Count != _scriptLines.Count)
                {
                    _normalizedScriptLines = Enumerable.Range(0, _scriptLines.Count)
                        .Select(i => i < _normalizedScriptLines.Count
                            ? _normalizedScriptLines[i] ?? ""
                            : "")
                        .ToList();
                }

                _lineColors = NormalizeLineColors(
                    state.LineColors,
                    _scriptLines.Count);
                _lineSpeakers =
                    NormalizeLineTextMetadata(
                        state.LineSpeakers,
                        _scriptLines.Count);
                _mixerSpeakerAssignments = ScriptDocumentState
                    .CopyMixerSpeakerAssignments(state.MixerSpeakerAssignments);
                _useScriptSpeakerNamesInMixer =
                    state.UseScriptSpeakerNamesInMixer;
                _lineTranslations =
                    NormalizeLineTextMetadata(
                        state.LineTranslations,
                        _scriptLines.Count);
                _includeTranslation = state.IncludeTranslation;
                _lineIds = ScriptDocumentState.NormalizeIds(
                    state.LineIds,
                    _scriptLines.Count);
                // The catalog is cloned first because the line avatar ids that follow are checked
                // against it.
                _avatarAssets = ScriptAvatarAsset.CloneCatalog(state.AvatarAssets);
                _lineAvatarIds = NormalizeLineAvatarIds(
                    state.LineAvatarIds,
                    _scriptLines.Count,
                    _avatarAssets);
                _lineSpeakerIcons = NormalizeLineTextMetadata(
                        state.LineSpeakerIcons,
                        _scriptLines.Count)
                    .Select(ScriptSpeakerPresentation.NormalizeIcon)
                    .ToList();
                _lineSpeakerDisplayModes = NormalizeLineTextMetadata(
                        state.LineSpeakerDisplayModes,
                        _scriptLines.Count)
                    .Select(value => ScriptSpeakerPresentation.NormalizeMode(value).ToString())
                    .ToList();

                // Rebuilt last, so the tree matches the keys and mask assigned above.
                RebuildBkTree();
            }
        }

        /// <summary>
        /// Captures an isolated snapshot of the currently committed loaded-script state. List.ToList()
        /// gives callers a new top-level container; their element values are independent strings.
        /// </summary>
        public ScriptMatcherState ExportState()
        {
            // Colour, speaker and translation lists are resized to the line count on the way out.
            // Ids, avatar ids, icons and modes are copied as they are, and load and apply already
            // sized them to the line count. The setters depend on this when they index snapshot
            // lists. Version is always written as 1.
            lock (_stateLock)
            {
                return new ScriptMatcherState
                {
                    ScriptLines = _scriptLines.ToList(),
                    NormalizedScriptLines = _normalizedScriptLines.ToList(),
                    SearchableMask = _searchableMask.ToList(),
                    LineColors = NormalizeLineColors(
                        _lineColors,
                        _scriptLines.Count),
                    LineSpeakers =
                        NormalizeLineTextMetadata(
                            _lineSpeakers,
                            _scriptLines.Count),
                    MixerSpeakerAssignments = ScriptDocumentState
                        .CopyMixerSpeakerAssignments(_mixerSpeakerAssignments),
                    UseScriptSpeakerNamesInMixer =
                        _useScriptSpeakerNamesInMixer,
                    LineTranslations =
                        NormalizeLineTextMetadata(
                            _lineTranslations,
                            _scriptLines.Count),
                    IncludeTranslation = _includeTranslation,
                    LineIds = _lineIds.ToList(),
                    LineAvatarIds = _lineAvatarIds.ToList(),
                    AvatarAssets = ScriptAvatarAsset.CloneCatalog(_avatarAssets),
                    LineSpeakerIcons = _lineSpeakerIcons.ToList(),
                    LineSpeakerDisplayModes = _lineSpeakerDisplayModes.ToList(),
                    LimitLines = _limitLines,
                    Version = 1
                };
            }
        }







        /// <summary>
        /// Tries progressively looser stages and returns the first that yields results. First comes
        /// single-line search, refined into merged lines or a two-line composite when the top score
        /// suggests the utterance spans lines. Next come windows of up to maxMerge consecutive
        /// lines. Last, the current utterance is joined with up to maxCombineCount recent unmatched
        /// ones. Any success clears the unmatched history; a full failure stores it.
        /// </summary>
        public async Task<List<MatchResult>> SearchWithMultiStageAsync(string currentInput, int maxMerge, int maxCombineCount)
        {
            var totalSw = Stopwatch.StartNew();

            // Common exit for the paths that log their result and stop the timer.
            List<MatchResult> Finish(List<MatchResult> found)
            {
                LogTopSim("MultiFinal", found);
                totalSw.Stop();
                return found;
            }

            LogALTMode("searchWithMultiStage");
            var r1 = await FindBestMatchesAsync(currentInput).ConfigureAwait(false);
            if (r1.Count > 0)
            {
                // Any hit means earlier leftover utterances no longer need joining.
                _previousUnmatchedInputs.Clear();
                var topSim = r1[0].Similarity;
                // The utterance counts as multi-clause when it splits into two or more chunks
                // whose normalized length is at least 6 chars.
                bool isMultiClause = SplitIntoMeaningfulChunks(currentInput).Count >= 2;
                bool adjacentOnly = DevConfig.Instance.ALTTextSearchType == ALTTextSearchType.AdjacentOnly;

                // A weak best score, or a multi-clause utterance under 0.85 in AdjacentOnly mode,
                // sends the search to merged lines; r1 is returned when that finds nothing. For
                // example, a top score of 0.55 triggers the merged search in any mode.
                if (topSim < 0.6 || (adjacentOnly && isMultiClause && topSim < 0.85))
                {
                    var withMerged = await FindBestMatchesIncludingMergedLinesAsync(currentInput, maxMerge).ConfigureAwait(false);
                    if (withMerged.Count > 0)
                        return Finish(MergeResultsPreservingOrder(withMerged));
                    return Finish(MergeResultsPreservingOrder(r1));
                }

                // From 0.53 upward, the best line becomes an anchor, and the code checks whether
                // the utterance is that line plus more text before or after it.
                if (topSim >= 0.53 && r1[0].Indices.Count > 0)
                {
                    int anchor = r1[0].Indices[0];
                    var normInput = NormalizeText(currentInput);
                    var normAnchor = SafeGetNorm(anchor);

                    // Compares the first anchor-length chars of the input with the anchor key. For
                    // a 30-char input and a 12-char anchor, it scores input[0..12] against the
                    // anchor.
                    int headLen = Math.Min(normInput.Length, normAnchor.Length);
                    double headSim = headLen > 0
                        ? SymmetricSim(normInput.Substring(0, headLen), normAnchor)
                        : 0.0;
                    if (normInput.StartsWith(normAnchor) || headSim >= 0.8)
                    {
                        // Whatever follows the anchor must be at least 8 chars to justify
                        // searching for a second line.
                        var rest = normInput.Substring(Math.Min(normAnchor.Length, normInput.Length));
                        if (rest.Length >= 8)
                        {
                            var composite = await BuildCompositeAsync(CompositeKind.Suffix, anchor, rest, normInput).ConfigureAwait(false);
                            if (composite != null && composite.Similarity > 0.5)
                            {
                                var withComposite = new List<MatchResult>(r1);
                                withComposite.Insert(0, composite);
                                return Finish(MergeResultsPreservingOrder(withComposite));
                            }
                            // Once the remainder is long enough, this branch returns r1 even
                            // without a good composite, so the prefix case below is not tried.
                            return Finish(MergeResultsPreservingOrder(r1));
                        }
                    }

                    // Mirror of the head check, using the last anchor-length chars of the input.
                    int tailLen = Math.Min(normInput.Length, normAnchor.Length);
                    double tailSim = tailLen > 0
                        ? SymmetricSim(normInput.Substring(normInput.Length - tailLen), normAnchor)
                        : 0.0;
                    if (normInput.EndsWith(normAnchor) || tailSim >= 0.8)
                    {
                        // Text before the anchor, which a Prefix composite places in front of the
                        // anchor line.
                        var head = normInput.Substring(0, Math.Max(0, normInput.Length - normAnchor.Length));
                        if (head.Length >= 8)
                        {
                            var composite = await BuildCompositeAsync(CompositeKind.Prefix, anchor, head, normInput).ConfigureAwait(false);
                            if (composite != null && composite.Similarity > 0.5)
                            {
                                var withComposite = new List<MatchResult>(r1);
                                withComposite.Insert(0, composite);
                                return Finish(MergeResultsPreservingOrder(withComposite));
                            }
                            return Finish(MergeResultsPreservingOrder(r1));
                        }
                    }
                }

                return Finish(MergeResultsPreservingOrder(r1));
            }
            // Reached only when single-line search found nothing; the same single-line search runs
            // again inside before windows of consecutive lines are tried.
            var r2 = await FindBestMatchesIncludingMergedLinesAsync(currentInput, maxMerge).ConfigureAwait(false);
            if (r2.Count > 0)
            {
                _previousUnmatchedInputs.Clear();
                var r = MergeResultsPreservingOrder(r2);
                LogTopSim("MultiFinal", r);
                totalSw.Stop();
                return r;
            }
            // The current utterance is appended unless its key equals that of the newest entry.
            // The list is then cut to the newest maxCombineCount items.
            var next = new List<string>(_previousUnmatchedInputs);
            var normCurrentInput = NormalizeText(currentInput);
            if (next.Count == 0 || NormalizeText(next[^1]) != normCurrentInput)
                next.Add(currentInput);
            while (next.Count > maxCombineCount)
                next.RemoveAt(0);
            // Longest combination first, down to pairs. With maxCombineCount 3, history [A,B] and
            // input C, it tries "ABC" and then "BC". With maxCombineCount below 2 nothing is
            // tried, and the history is only stored.
            for (int combineN = Math.Min(maxCombineCount, next.Count); combineN >= 2; combineN--)
            {
                if (next.Count < combineN) continue;
                var sentence = string.Concat(next.Skip(next.Count - combineN));
                // When the two newest entries normalize alike, the pair search uses the newest one
                // alone instead of a doubled string.
                if (combineN == 2)
                {
                    var last2 = next.Skip(next.Count - 2).ToArray();
                    if (last2.Length == 2 && NormalizeText(last2[0]) == NormalizeText(last2[1]))
                        sentence = last2[1];
                }
                var r = await FindBestMatchesAsync(sentence).ConfigureAwait(false);
                var merged = MergeResultsPreservingOrder(r);
                if (merged.Count > 0)
                {
                    _previousUnmatchedInputs.Clear();
                    LogTopSim("MultiFinal", merged);
                    totalSw.Stop();
                    return merged;
                }
            }
            // The stored history already includes the current utterance, so the next call can join
            // onto it.
            _previousUnmatchedInputs = next;
            return Finish(new List<MatchResult>());
        }

        /// <summary>
        /// Blocks until the async search finishes. The awaits inside use ConfigureAwait(false), so
        /// their continuations do not need the calling thread's context.
        /// </summary>
        public List<MatchResult> SearchWithMultiStage(string currentInput, int maxMerge, int maxCombineCount)
        {
            return SearchWithMultiStageAsync(currentInput, maxMerge, maxCombineCount).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the single-line results directly when the best one scores at least 0.53.
        /// Otherwise it searches windows of 2 to maxMerge consecutive lines. An exact key match
        /// returns at once with score 2, and only after that does the approximate Levenshtein
        /// scoring run.
        /// </summary>
        public async Task<List<MatchResult>> FindBestMatchesIncludingMergedLinesAsync(string recognition, int maxMerge = 3)
        {
            var baseResults = await FindBestMatchesAsync(recognition).ConfigureAwait(false);

            if (baseResults.Count > 0)
            {
                var top = baseResults[0];
                if (top.Similarity >= 0.53 && top.Indices.Count > 0)
                    return MergeResultsPreservingOrder(baseResults);
            }

            return await Task.Run(() =>
            {
                var normRecognition = NormalizeText(recognition);
                var recognitionLen = normRecognition.Length;
                // Keys of 4 chars or fewer are too short to match reliably and give no results.
                if (recognitionLen <= 4)
                    return new List<MatchResult>();

                // Length band for approximate candidates. For a 20-char key, windows must
                // normalize to 16 to 26 chars.
                int minLen = (int)(recognitionLen * 0.8);
                int maxLen = (int)(recognitionLen * 1.3);
                // Lines and mask are read together under the lock, so both passes work on one
                // committed load.
                List<string> scriptLines;
                List<bool> searchableMask;
                lock (_stateLock)
                {
                    scriptLines = _scriptLines;
                    searchableMask = _searchableMask;
                }
                if (scriptLines.Count >= 2)
                {
                    for (int m = 2; m <= maxMerge; m++)
                    {
                        if (scriptLines.Count < m)
                        {
                            break;
                        }

                        // This exact pass ignores the searchable mask, so a window that includes a
                        // marker line can still match when its stripped text equals the utterance
                        // exactly.
                        for (int i = 0; i <= scriptLines.Count - m; i++)
                        {
                            // Exact match against consecutive lines; speaker prefixes are
                            // stripped before comparing.
                            var mergedNorm = NormalizeText(string.Concat(
                                scriptLines.Skip(i).Take(m).Select(StripLeadingSpeakerIfAny)));
                            if (mergedNorm == normRecognition)
                            {
                                var indices = Enumerable.Range(i, m).ToList();
                                var joinedOrig = string.Concat(scriptLines.Skip(i).Take(m));
                                // Score 2 is the same value as ScoreCfg.ExactFixed, so an exact
                                // window ranks like an exact single line.
                                var result = new MatchResult(joinedOrig, 2, indices);
                                return MergeResultsPreservingOrder(new List<MatchResult> { result });
                            }
                        }
                    }
                }

                // Approximate matching against merged consecutive lines.
                var chunks = SplitIntoMeaningfulChunks(recognition);
                var merged = new List<(string Text, string Norm, List<int> Indices)>();
                int totalLines = scriptLines.Count;
                for (int m = 2; m <= maxMerge; m++)
                {
                    if (totalLines < m)
                        break;

                    for (int i = 0; i <= totalLines - m; i++)
                    {
                        var indicesCand = Enumerable.Range(i, m).ToList();
                        // The approximate pass skips any window that contains a non-searchable
                        // line.
                        if (indicesCand.Any(x => x < searchableMask.Count && !searchableMask[x]))
                            continue;

                        var panCand = scriptLines.Skip(i).Take(m).ToList();
                        // Strip each line's speaker prefix before normalising,
                        // so a merged candidate never carries a
                        // "speaker + separator" leading token into the
                        // similarity score.
                        var normCand = NormalizeText(string.Concat(
                            panCand.Select(StripLeadingSpeakerIfAny)));
                        if (string.IsNullOrEmpty(normCand))
                            continue;

                        var origCand = string.Concat(panCand);
                        var candLen = normCand.Length;

                        if (candLen < minLen || candLen > maxLen)
                            continue;
                        bool isPrefix = origCand.StartsWith(recognition ?? "") || normCand.StartsWith(normRecognition);
                        bool isSuffix = origCand.EndsWith(recognition ?? "") || normCand.EndsWith(normRecognition);
                        // A window longer than the utterance that starts or ends with the whole
                        // utterance is dropped here.
                        if ((isPrefix || isSuffix) && candLen > recognitionLen)
                            continue;

                        merged.Add((origCand, normCand, indicesCand));
                    }
                }

                var results = new List<MatchResult>();
                foreach (var x in merged)
                {
                    // Plain edit-distance similarity. For a distance of 4 between keys of 22 and
                    // 20 chars, sim = 1 - 4/22 ≈ 0.818.
                    var dist = Levenshtein(x.Norm, normRecognition);
                    var maxLenPair = Math.Max(x.Norm.Length, recognitionLen);
                    if (maxLenPair == 0)
                        continue;

                    var sim = 1.0 - (double)dist / maxLenPair;
                    var nonEmptyChunks = chunks;

                    // For a multi-clause recognition, a candidate is only kept
                    // when enough meaningful clauses appear in the candidate or
                    // strongly resemble it, or when the whole similarity is high.
                    bool belongsAsSecondary = true;
                    // Chunks under 8 chars are not counted. Two chunks need one that matches the
                    // window, three or more need two, and a whole-string score of 0.62 passes
                    // regardless.
                    if (nonEmptyChunks.Count >= 2)
                    {
                        int similarChunkCount = 0;
                        foreach (var chunk in nonEmptyChunks)
                        {
                            if (chunk.Length < 8)
                                continue;
                            bool chunkLikeCandidate =
                                SymmetricSim(chunk, x.Norm) >= 0.35 ||
                                x.Norm.Contains(chunk);
                            if (chunkLikeCandidate)
                                similarChunkCount++;
                        }
                        int requiredChunks = nonEmptyChunks.Count == 2 ? 1 : 2;
                        belongsAsSecondary =
                            similarChunkCount >= requiredChunks || sim >= 0.62;
                    }

                    if (!belongsAsSecondary)
                        continue;

                    // The score is clamped to 1.0 and an exact match is fixed at 2.0. A window
                    // containing the utterance gains at most half of SubstrBonusMax, since windows
                    // always cover two or more lines. For a 24-char window around a 20-char
                    // utterance, 0.06 × 0.5 × (1 - 4/24) ≈ +0.025.
                    var similarity = sim;
                    if (similarity > ScoreCfg.BaseClamp) similarity = ScoreCfg.BaseClamp;
                    bool isExact = x.Norm == normRecognition || x.Text == recognition;
                    bool substrMatch = x.Norm.Contains(normRecognition) || x.Text.Contains(recognition);
                    if (isExact)
                        similarity = ScoreCfg.ExactFixed;
                    else if (substrMatch)
                    {
                        int lenDiff = Math.Abs(x.Norm.Length - recognitionLen);
                        int maxLenD = Math.Max(x.Norm.Length, recognitionLen);
                        double inverseLen = maxLenD > 0 ? Math.Max(0, 1.0 - (double)lenDiff / maxLenD) : 1.0;
                        double partialWeight = x.Indices.Count >= 2 ? 0.5 : 1.0;
                        similarity += ScoreCfg.SubstrBonusMax * partialWeight * inverseLen;
                    }
                    // Only scores above 0.5 are kept.
                    if (similarity > 0.5)
                        results.Add(new MatchResult(x.Text, similarity, x.Indices));
                }

                return MergeResultsPreservingOrder(results
                    .OrderByDescending(x => x.Similarity)
                    .ToList());
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Scores single script lines against the utterance. It returns nothing during a load, for
        /// keys of 4 chars or fewer, or when no tree exists. Candidates come from a linear
        /// substring scan plus a BK-tree query bounded by edit distance. They are deduplicated by
        /// line index and scored in parallel, and the results come back sorted and merged.
        /// </summary>
        public async Task<List<MatchResult>> FindBestMatchesAsync(string recognition)
        {
            if (_nowInitData)
                return new List<MatchResult>();

            return await Task.Run(() =>
            {
                var normRecognition = NormalizeText(recognition);
                if (normRecognition.Length <= 4) return new List<MatchResult>();

                // Lines, keys, mask and tree are read together under the lock, so the scan below
                // works on one committed load even if another load replaces them meanwhile.
                List<string> scriptLinesSnap;
                List<string> normLinesSnap;
                List<bool> maskSnap;
                BKNode rootSnap;
                lock (_stateLock)
                {
                    scriptLinesSnap = _scriptLines;
                    normLinesSnap = _normalizedScriptLines;
                    maskSnap = _searchableMask;
                    rootSnap = _bkRoot;
                }
                if (rootSnap == null) return new List<MatchResult>();

                var chunks = SplitIntoMeaningfulChunks(recognition);
                bool isMultiClause = chunks.Count >= 2;
                bool adjacentMultiClauseMode = DevConfig.Instance.ALTTextSearchType == ALTTextSearchType.AdjacentOnly;

                // For a 20-char key, the band gives minLen 16 and maxLen 30, and maxDist is
                // (int)(20 × 0.4) = 8.
                var p = DynamicParams(normRecognition.Length);
                var sLen = normRecognition.Length;
                var minLen = (int)(sLen * p.minLenRate);
                var maxLen = (int)(sLen * p.maxLenRate);
                var maxDist = (int)(sLen * (1 - p.similarityThreshold));

                var candidates = new List<(int idx, int dist)>();

                // The linear scan catches lines that contain the utterance or sit inside it, which
                // the distance bound of the tree can miss when lengths differ a lot.
                for (int i = 0; i < normLinesSnap.Count; i++)
                {
                    if (i < maskSnap.Count && !maskSnap[i])
                        continue;

                    var sNorm = normLinesSnap[i] ?? "";
                    var raw = i < scriptLinesSnap.Count ? scriptLinesSnap[i] ?? "" : "";
                    var cLen = sNorm.Length;

                    bool containsExact = sNorm.Contains(normRecognition) ||
                                         raw.Contains(recognition);

                    bool sub = normRecognition.Contains(sNorm) ||
                               (recognition ?? "").Contains(raw);

                    // A line containing the utterance is kept unless it is longer than maxLen.
                    if (containsExact)
                    {
                        if (cLen <= maxLen)
                            candidates.Add((i, 0));
                    }
                    else if (sub)
                    {
                        // A line found inside the utterance must be at least 85% as long as it,
                        // and is refused in AdjacentOnly mode for multi-clause input. For a
                        // 20-char utterance, a 17-char line passes (0.85) and a 16-char line fails
                        // (0.8).
                        var containedRatio = sLen > 0
                            ? (double)cLen / sLen
                            : 0.0;

                        if (!(adjacentMultiClauseMode && isMultiClause) && containedRatio >= 0.85)
                        {
                            candidates.Add((i, 0));
                        }
                    }
                }

                // Tree hits are kept when their length falls in the band, or when the line is
                // inside the utterance with at least 85% of its length, outside AdjacentOnly
                // multi-clause mode.
                Query(
                    rootSnap,
                    normRecognition,
                    maxDist,
                    candidates,
                    idx =>
                    {
                        var sNorm = idx < normLinesSnap.Count ? normLinesSnap[idx] ?? "" : "";
                        var raw = idx < scriptLinesSnap.Count ? scriptLinesSnap[idx] ?? "" : "";
                        var cLen = sNorm.Length;

                        bool lenOk = cLen >= minLen && cLen <= maxLen;

                        bool sub = normRecognition.Contains(sNorm) ||
                                   (recognition ?? "").Contains(raw);

                        var containedRatio = sLen > 0
                            ? (double)cLen / sLen
                            : 0.0;

                        bool lenLooseOk = containedRatio >= 0.85;

                        bool exactFound = !(adjacentMultiClauseMode && isMultiClause);

                        return lenOk || ((exactFound && sub && lenLooseOk));
                    },
                    recognition
                );
                // Keeps the first entry per line index. The stored distances are discarded because
                // scoring recomputes them.
                var seen = new HashSet<int>();
                candidates = candidates.Where(c => seen.Add(c.idx)).ToList();

                // One slot per candidate so the parallel loop writes without locking; null slots
                // are filtered out afterwards.
                var results = new MatchResult[candidates.Count];

                Parallel.For(0, candidates.Count, i =>
                {
                    var tup = candidates[i];
                    var idx = tup.idx;
                    var raw = idx < scriptLinesSnap.Count ? scriptLinesSnap[idx] ?? "" : "";
                    var sNorm = idx < normLinesSnap.Count ? normLinesSnap[idx] ?? "" : "";
                    var dist = Levenshtein(sNorm, normRecognition);

                    bool exact = raw == (recognition ?? "");
                    bool sub = sNorm.Contains(normRecognition) ||
                               raw.Contains(recognition ?? "");
                    bool sup = normRecognition.Contains(sNorm) ||
                               (recognition ?? "").Contains(raw);

                    double sim;
                    {
                    int maxLenPair = Math.Max(normRecognition.Length, sNorm.Length);
                    if (maxLenPair != 0)
                        sim = 1 - (double)dist / maxLenPair;
                    else
                        sim = 0;
                }
                    // When the utterance is at least 4 chars longer than the line, the best window
                    // match of the line inside the utterance may replace the whole-string score.
                    // That score is capped at 0.58 in AdjacentOnly multi-clause mode, and capped
                    // lower the shorter the line is.
                    if (normRecognition.Length >= sNorm.Length + 4)
                    {
                        var pSim = PartialSimilarity(normRecognition, sNorm);

                        if (adjacentMultiClauseMode && isMultiClause)
                            pSim = Math.Min(pSim, 0.58);

                        int sLen2 = sNorm.Length;
                        if (sLen2 <= 2) pSim = Math.Min(pSim, 0.65);
                        else if (sLen2 <= 3) pSim = Math.Min(pSim, 0.75);
                        else if (sLen2 <= 4) pSim = Math.Min(pSim, 0.85);

                        if (pSim > sim) sim = pSim;
                    }
                    // Clamping to 1.0 before the bonuses lets a bonus lift a strong match above 1,
                    // while exact matches still sit at 2.0.
                    if (sim > ScoreCfg.BaseClamp) sim = ScoreCfg.BaseClamp;

                    // Exactness is judged on the raw text, not the normalized key.
                    if (exact)
                    {
                        sim = ScoreCfg.ExactFixed;
                    }
                    else if (sub)
                    {
                        // A line containing the utterance gains up to 0.06, scaled by how close
                        // the lengths are. For a 25-char line around a 20-char utterance, the gain
                        // is 0.06 × (1 - 5/25) = 0.048.
                        int lenDiff = Math.Abs(sNorm.Length - normRecognition.Length);
                        int maxLen = Math.Max(sNorm.Length, normRecognition.Length);
                        double inverseLen = maxLen > 0
                            ? Math.Max(0, 1.0 - (double)lenDiff / maxLen)
                            : 1.0;
                        sim += ScoreCfg.SubstrBonusMax * inverseLen;
                    }
                    else if (sup && !(adjacentMultiClauseMode && isMultiClause))
                    {
                        // A line found inside the utterance gains up to 0.04, scaled by line
                        // length over utterance length.
                        double lenScale = normRecognition.Length > 0
                            ? (double)sNorm.Length / normRecognition.Length
                            : 0.0;
                        sim += ScoreCfg.InverseBonusMax * Math.Max(0, Math.Min(1.0, lenScale));
                    }

                    if (!exact && sub && sim >= 1.32)
                        sim = ScoreCfg.NonExactCapNearExact;

                    if (!exact && sim > ScoreCfg.FinalCap)
                        sim = ScoreCfg.FinalCap;

                    results[i] = new MatchResult(raw, sim, new List<int> { idx });
                });

                // Ties in score go to the earlier script line, and then duplicates are folded
                // together.
                return MergeResultsPreservingOrder(results
                    .Where(r => r != null)
                    .OrderByDescending(r => r.Similarity)
                    .ThenBy(r => r.Indices.Count > 0 ? r.Indices[0] : int.MaxValue)
                    .ToList());
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Called only while _stateLock is held. The first searchable line with a non-empty key
        /// becomes the root, and the rest are inserted in line order.
        /// </summary>
        private void RebuildBkTree()
        {
            _bkRoot = null;
            for (int i = 0; i < _normalizedScriptLines.Count; i++)
            {
                if (i >= _searchableMask.Count || !_searchableMask[i])
                    continue;

                var norm = _normalizedScriptLines[i];
                if (string.IsNullOrEmpty(norm))
                    continue;

                if (_bkRoot == null)
                    _bkRoot = new BKNode(i, norm);
                else
                    Insert(_bkRoot, i, norm);
            }
        }

        private struct DynParams
        {
            public double minLenRate;
            public double maxLenRate;
            public double similarityThreshold;
        }

        /// <summary>
        /// Picks the length band and similarity threshold from the key length. Short keys need a
        /// higher similarity but allow lines up to twice as long. A 9-char key uses a 0.70
        /// threshold and a 2.0 upper band, while a 60-char key uses 0.50 and 1.3.
        /// </summary>
        private DynParams DynamicParams(int len)
        {
            if (len < 10)
                return new DynParams { minLenRate = 0.90, maxLenRate = 2.0, similarityThreshold = 0.70 };

            if (len < 30)
                return new DynParams { minLenRate = 0.80, maxLenRate = 1.5, similarityThreshold = 0.60 };

            if (len < 50)
                return new DynParams { minLenRate = 0.70, maxLenRate = 1.4, similarityThreshold = 0.50 };

            return new DynParams { minLenRate = 0.70, maxLenRate = 1.3, similarityThreshold = 0.50 };
        }

        private void LogALTMode(string place)
        {
            var mode = DevConfig.Instance.ALTTextSearchType;
        }

        private void LogTopSim(string place, List<MatchResult> results)
        {
            if (results != null && results.Count > 0)
            {
                var topSimilarity = results[0].Similarity;
            }
        }

        /// <summary>
        /// Out-of-range indices give an empty string instead of throwing; SafeGetNorm follows the
        /// same rule for keys.
        /// </summary>
        private string SafeGetLine(int idx)
        {
            if (idx < 0 || idx >= _scriptLines.Count) return "";
            return _scriptLines[idx] ?? "";
        }

        private string SafeGetNorm(int idx)
        {
            if (idx < 0 || idx >= _normalizedScriptLines.Count) return "";
            return _normalizedScriptLines[idx] ?? "";
        }

        /// <summary>
        /// ExactFixed at 2.0 sits above every non-exact score the searches can produce: 1.0 plus at
        /// most 0.06 for single lines, 0.03 for windows and 0.2 for composites. Exact matches
        /// therefore always sort first.
        /// </summary>
        private static class ScoreCfg
        {
            public const double ExactFixed = 2.0;
            public const double BaseClamp = 1.0;
            public const double ExactBonus = 0.32;
            public const double SubstrBonusMax = 0.06;
            public const double InverseBonusMax = 0.04;
            public const double NonExactCapNearExact = 1.299;
            public const double FinalCap = 10.0;
        }

        /// <summary>
        /// A line whose trimmed first char is one of these is kept for display but never searched.
        /// </summary>
        private static readonly char[] NonSearchableHeadChars = new[]
        {
            '＊', '※', '*'
        };

        /// <summary>
        /// Ends a speaker label: an ASCII space, an ideographic space, an ASCII colon or a
        /// full-width colon.
        /// </summary>
        private static readonly char[] SpeakerSeparators = new[]
        {
            ' ', '\u3000', ':', '：'
        };

        /// <summary>
        /// Null, empty and whitespace-only lines are never searchable.
        /// </summary>
        internal static bool IsSearchableScriptLine(string raw)
        {
            var value = (raw ?? "").Trim();
            if (value.Length == 0)
                return false;

            char first = value[0];
            return Array.IndexOf(NonSearchableHeadChars, first) < 0;
        }

        /// <summary>
        /// Drops a leading "speaker label + separator" prefix from a script line for
        /// searching only, so the speaker label does not distort the similarity of the line.
        /// Display keeps the original raw line because the strip only happens inside
        /// match-time normalisation. Returned unchanged when no short letter-only token
        /// sits before a space/colon at the head.
        /// </summary>
        internal static string StripLeadingSpeakerIfAny(string raw)
        {
            if (raw == null)
                return "";

            // Tokens are read from the trimmed text. When nothing is stripped, the original
            // untrimmed raw string is returned.
            var trimmed = raw.Trim();
            if (trimmed.Length == 0)
                return raw;

            // Read a run of speaker-token chars terminated by a separator.
            var headToks = new StringBuilder();
            int idx = 0;
            int afterSep = -1;
            // Collects chars up to the first separator. A line with no separator never leaves this
            // loop early, and it is returned unchanged.
            while (idx < trimmed.Length)
            {
                char c = trimmed[idx];
                if (Array.IndexOf(SpeakerSeparators, c) >= 0)
                {
                    afterSep = idx + 1;
                    break;
                }

                headToks.Append(c);
                idx++;
            }

            // A head that is empty, as in a line starting with a colon, or a missing separator
            // leaves the line untouched.
            if (headToks.Length == 0 || afterSep < 0)
                return raw;

            // Move past the run of separators (e.g. a single space) to the body.
            int afterSep2 = afterSep;
            // In "A: hello", the colon ends the label, and the following space is skipped as well,
            // so the body starts at "hello".
            while (afterSep2 < trimmed.Length &&
                   Array.IndexOf(SpeakerSeparators, trimmed[afterSep2]) >= 0)
            {
                afterSep2++;
            }

            var rest = afterSep2 < trimmed.Length
                ? trimmed.Substring(afterSep2)
                : "";

            // Strict speaker-like shape: 1..8 chars of letters/ideographs only (no
            // digits or punctuation) ⇒ treat as a speaker label. Anything else
            // (e.g. a clause body fragment "駅名のアナウンスは") is left untouched
            // so user-typed odd-case text still participates in matching.
            if (headToks.Length == 0 || headToks.Length > SpeakerMaxTokenLen)
                return raw;

            bool hasNonSpeakerChar = headToks.ToString().Any(char.IsDigit);
            if (hasNonSpeakerChar)
                return raw;

            // Any char that is not a letter, including punctuation and symbols, keeps the head as
            // body text.
            bool canTreatAsLetter = headToks.ToString().Any(c => !char.IsLetter(c));
            if (canTreatAsLetter)
                return raw;

            // A label with nothing after it, such as "A:" alone, is returned unchanged so the line
            // does not become empty.
            return string.IsNullOrEmpty(rest) ? raw : rest;
        }

        /// <summary>
        /// Canonical key for matching: NFKC-normalize, keep only letters/digits (full/half width
        /// are equal after NFKC), and drop every other character including whitespace and
        /// control codes.
        /// </summary>
        public static string NormalizeText(string input)
        {
            // Null or empty input gives "". For example, "Ａ-1 b" becomes "A1b", because NFKC folds
            // the full-width letter and only letters and digits survive.
            if (string.IsNullOrEmpty(input)) return "";

            var normalized = input.Normalize(NormalizationForm.FormKC);
            var sb = new StringBuilder(normalized.Length);

            foreach (var ch in normalized)
            {
                if (char.IsLetterOrDigit(ch))
                    sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Splits raw text at sentence punctuation and spaces, then around a fixed list of endings,
        /// which are kept as pieces of their own. Every piece is normalized, and pieces under 6
        /// chars are dropped. Callers use the count to decide whether input is multi-clause, and
        /// the chunks themselves to test merged windows.
        /// </summary>
        private List<string> SplitIntoMeaningfulChunks(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return new List<string>();

            var endings = new[] { "お乗り換えができます", "できます", "です" };

            var coarse = raw
                .Split(new[]
                {
                    '。', '.', '!', '?', '？', '！', '\u3000', ' '
                }, StringSplitOptions.RemoveEmptyEntries)
                .ToList();

            var result = new List<string>();

            foreach (var part in coarse)
            {
                var acc = new List<string> { part };

                foreach (var ending in endings)
                {
                    var next = new List<string>();

                    foreach (var piece in acc)
                    {
                        // Each ending is split out in list order, so a longer ending listed
                        // earlier is separated before the shorter endings it contains. Empty
                        // pieces are skipped while the ending between them is still added.
                        var split = (piece ?? "").Split(new[] { ending }, StringSplitOptions.None);
                        if (split.Length > 1)
                        {
                            for (int i = 0; i < split.Length; i++)
                            {
                                if (!string.IsNullOrEmpty(split[i]))
                                    next.Add(split[i]);
                                if (i < split.Length - 1)
                                    next.Add(ending);
                            }
                        }
                        else
                        {
                            next.Add(piece);
                        }
                    }

                    acc = next;
                }

                result.AddRange(acc);
            }

            return result
                .Select(NormalizeText)
                .Where(x => x.Length >= 6)
                .ToList();
        }

        /// <summary>
        /// Similarity of 1 - 2·distance / (sum of lengths). "abcd" vs "abce" gives 1 - 2/8 = 0.75.
        /// The result can go below zero when lengths differ a lot: "a" vs "xyz" gives 1 - 6/4 =
        /// -0.5.
        /// </summary>
        private double SymmetricSim(string a, string b)
        {
            var dist = Levenshtein(a ?? "", b ?? "");
            var total = (a?.Length ?? 0) + (b?.Length ?? 0);
            if (total == 0) return 0.0;
            return 1.0 - (2.0 * dist / total);
        }

        /// <summary>
        /// When a is not longer than b, this is the plain edit-distance similarity. Otherwise a
        /// window the size of b slides over a, and the best score is kept. For a = "xxabcdyy" and b
        /// = "abcd", the window at offset 2 gives 1.0. Beyond 160 chars of a, the result is the
        /// whole-string similarity instead.
        /// </summary>
        private double PartialSimilarity(string a, string b)
        {
            a = a ?? "";
            b = b ?? "";

            int aLen = a.Length;
            int bLen = b.Length;

            if (aLen == 0 || bLen == 0)
                return 0;

            if (aLen <= bLen)
            {
                var dist = Levenshtein(a, b);
                int maxL = Math.Max(aLen, bLen);
                return 1.0 - (double)dist / maxL;
            }

            int winLen = bLen;
            if (winLen == 0)
                return 0;

            // The window scan below is expensive for long inputs; past this
            // limit, fall back to one whole-string distance.
            const int CubicCostLimit = 160;
            if (aLen > CubicCostLimit)
            {
                var longDist = Levenshtein(a, b);
                int longMax = Math.Max(aLen, bLen);
                return 1.0 - (double)longDist / longMax;
            }

            double best = 0.0;

            for (int i = 0; i + winLen <= aLen; i++)
            {
                var sub = a.Substring(i, winLen);
                var dist = Levenshtein(sub, b);
                var score = 1.0 - (double)dist / winLen;
                if (score > best)
                    best = score;
            }

            return best;
        }


        /// <summary>
        /// Suffix puts the anchor line first and the found line after it; Prefix puts the found
        /// line first.
        /// </summary>
        private enum CompositeKind
        {
            Suffix,
            Prefix
        }

        /// <summary>
        /// Only Global mode builds composites; any other mode returns null. The leftover text is
        /// searched as a single line, and the composite is rejected when nothing is found or the
        /// same line comes back. The joined key is scored against the full utterance, plus a flat
        /// 0.1, plus up to 0.1 for how far the other line scored above 0.5. With a base of 0.8 and
        /// another line at 0.55, the score is 0.8 + 0.1 + 0.05 = 0.95.
        /// </summary>
        private async Task<MatchResult> BuildCompositeAsync(
            CompositeKind kind,
            int anchorIndex,
            string otherInputNorm,
            string normInput)
        {
            var mode = DevConfig.Instance.ALTTextSearchType;
            var text1 = SafeGetLine(anchorIndex);
            var norm1 = SafeGetNorm(anchorIndex);

            if (mode == ALTTextSearchType.Global)
            {
                var list = await FindBestMatchesAsync(otherInputNorm).ConfigureAwait(false);
                if (list.Count == 0)
                    return null;
                int otherIndex = list[0].Indices.Count > 0 ? list[0].Indices[0] : -1;
                if (otherIndex < 0 || otherIndex == anchorIndex)
                    return null;
                var text2 = SafeGetLine(otherIndex);
                var norm2 = SafeGetNorm(otherIndex);
                var comp = kind == CompositeKind.Suffix ? text1 + text2 : text2 + text1;
                var compNorm = kind == CompositeKind.Suffix ? norm1 + norm2 : norm2 + norm1;
                var dist = Levenshtein(compNorm, normInput);
                int maxL = Math.Max(compNorm.Length, normInput.Length);
                if (maxL == 0)
                    return null;
                double sim = 1.0 - (double)dist / maxL;
                sim += 0.1;
                sim += Math.Min(0.1, Math.Max(0, list[0].Similarity - 0.5));
                var indices = kind == CompositeKind.Suffix
                    ? new List<int> { anchorIndex, otherIndex }
                    : new List<int> { otherIndex, anchorIndex };
                return new MatchResult(comp, sim, indices);
            }
            return null;
        }







        /// <summary>
        /// BK-tree insertion: each child is keyed by its edit distance to the parent, and an
        /// occupied key means descending into that child. Identical keys go under distance 0, so
        /// every line stays reachable even when several lines normalize alike.
        /// </summary>
        private void Insert(BKNode node, int index, string term)
        {
            var dist = Levenshtein(node.Term, term);

            if (node.Children.TryGetValue(dist, out var child))
                Insert(child, index, term);
            else
                node.Children[dist] = new BKNode(index, term);
        }

        /// <summary>
        /// Walks the BK-tree and adds every node within maxDist of the term, or whose key or raw
        /// line contains the input, provided it is searchable and passes lengthFilter. By the
        /// triangle inequality, only children whose edge lies within dist ± maxDist can qualify. A
        /// substring hit explores all children, since containment is not bounded by distance.
        /// </summary>
        private void Query(BKNode node, string term, int maxDist,
                           List<(int, int)> results, Func<int, bool> lengthFilter,
                           string recognition)
        {
            if (node == null) return;
            var dist = Levenshtein(node.Term, term);
            var rawLine = SafeGetLine(node.Index);
            bool isSubstrMatch = (node.Term?.Contains(term) ?? false) ||
                (!string.IsNullOrEmpty(recognition) && rawLine.Contains(recognition));
            if (dist <= maxDist || isSubstrMatch)
            {
                if (node.Index >= _searchableMask.Count || _searchableMask[node.Index])
                {
                    if (lengthFilter == null || lengthFilter(node.Index))
                        results.Add((node.Index, dist));
                }
            }
            if (isSubstrMatch)
            {
                foreach (var child in node.Children.Values)
                    Query(child, term, maxDist, results, lengthFilter, recognition);
            }
            else
            {
                foreach (var kv in node.Children)
                {
                    int edge = kv.Key;
                    if (edge >= dist - maxDist && edge <= dist + maxDist)
                        Query(kv.Value, term, maxDist, results, lengthFilter, recognition);
                }
            }
        }

        private List<MatchResult> MergeResultsPreservingOrder(List<MatchResult> sorted)
        {
            string KeyOf(MatchResult r)
            {
                // Results are keyed by the normalised text of the script lines their
                // indices cover.
                if (r.Indices != null && r.Indices.Count > 0)
                {
                    var keyBuilder = new StringBuilder();
                    foreach (var i in r.Indices)
                        keyBuilder.Append(SafeGetNorm(i));
                    var byIndices = keyBuilder.ToString();
                    if (!string.IsNullOrEmpty(byIndices))
                        return byIndices;
                }

                // Otherwise fall back to the result's own text without a speaker prefix.
                return NormalizeText(StripLeadingSpeakerIfAny(r.FindText));
            }

            var merged = new List<MatchResult>();
            var keyToIndex = new Dictionary<string, int>();

            foreach (var r in sorted ?? new List<MatchResult>())
            {
                var key = KeyOf(r);
                if (keyToIndex.TryGetValue(key, out int idx))
                {
                    var m = merged[idx];
                    var set = new HashSet<int>(m.Indices);
                    foreach (var i in r.Indices)
                    {
                        if (set.Add(i))
                            m.Indices.Add(i);
                    }
                    if (r.Similarity > m.Similarity)
                        m.Similarity = r.Similarity;
                    merged[idx] = m;
                }
                else
                {
                    keyToIndex[key] = merged.Count;
                    merged.Add(r);
                }
            }

            return merged;
        }

        /// <summary>
        /// Unit-cost edit distance, computed with two rolling rows: O(n·m) time and O(m) memory.
        /// Null counts as empty, and an empty side returns the other's length; "kitten" vs
        /// "sitting" gives 3.
        /// </summary>
        internal static int Levenshtein(string a, string b)
        {
            a = a ?? "";
            b = b ?? "";
            var n = a.Length;
            var m = b.Length;

            if (n == 0) return m;
            if (m == 0) return n;

            var prev = new int[m + 1];
            var curr = new int[m + 1];

            for (int j = 0; j <= m; j++)
                prev[j] = j;

            for (int i = 1; i <= n; i++)
            {
                curr[0] = i;
                var ca = a[i - 1];

                for (int j = 1; j <= m; j++)
                {
                    int cost = (ca == b[j - 1]) ? 0 : 1;
                    int del = prev[j] + 1;
                    int ins = curr[j - 1] + 1;
                    int sub = prev[j - 1] + cost;
                    curr[j] = Math.Min(del, Math.Min(ins, sub));
                }

                // The rows are swapped instead of copied, so after the last pass the final row
                // sits in prev.
                var tmp = prev;
                prev = curr;
                curr = tmp;
            }

            return prev[m];
        }
    }
}
