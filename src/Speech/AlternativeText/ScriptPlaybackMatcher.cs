/*
 * Matches one recognised utterance against a prepared script, looking only at the next few
 * speakable lines after the current position. The constructor normalises each line once and builds
 * a sorted list of speakable line indices. Match finds the first speakable line at or after
 * nextIndex and takes a window of up to three. It tries single lines and runs of consecutive lines
 * in that window, then returns the best candidate only if it is both similar enough and clearly
 * ahead of the runner-up.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalreLia.Speech.AlternativeText;

/// <summary>
/// 発話の連続性を利用して、行全体を再生アルゴリズムから切り離す。
/// 小さい index 辞書を 1,000 回生成せず、前方窓だけを走査する。
/// </summary>
sealed class ScriptPlaybackMatcher
{
    const int WindowLines = 3;
    const int MaxNormalizedLength = 1024;
    const int MaxRawLength = 4096;
    const double MinimumSimilarity = 0.88;
    const double AmbiguityMargin = 0.08;

    /// <summary>
    /// Indexed like Lines; an entry stays null for a line that is not speakable, and is "" for a
    /// speakable line whose normalisation came out empty.
    /// </summary>
    readonly string[] _normalized;
    readonly bool[] _speakable;
    /// <summary>
    /// Ascending line indices of speakable lines, which lets Match use Array.BinarySearch to find
    /// its window.
    /// </summary>
    readonly int[] _speakableIndices;

    public IReadOnlyList<string> Lines { get; }

    public ScriptPlaybackMatcher(ScriptMatcherState state)
    {
        if (state == null) throw new System.ArgumentNullException(nameof(state));
        string[] lines = (state.ScriptLines ?? new List<string>()).Select(line => line ?? "").ToArray();
        Lines = System.Array.AsReadOnly(lines);
        _normalized = new string[lines.Length];
        _speakable = new bool[lines.Length];
        var speakableIndices = new List<int>();
        for (int i = 0; i < lines.Length; i++)
        {
            string raw = lines[i].Trim();
            // A mask shorter than the script leaves the remaining lines searchable; only an
            // explicit false excludes a line.
            if (state.SearchableMask != null && i < state.SearchableMask.Count && !state.SearchableMask[i]) continue;
            // Blank lines and lines whose first character is one of these markers are never
            // speakable.
            if (raw.Length == 0 || raw[0] == '*' || raw[0] == '＊' || raw[0] == '※') continue;
            string stripped = ScriptMatcher.StripLeadingSpeakerIfAny(raw);
            string normalized = NormalizeSafely(stripped);
            // A line with letters or digits stays speakable even when its normalised form is
            // empty, for example when it is over the length caps. It then fills a window slot, but
            // Match stops at its empty text and never matches it.
            if (normalized.Length == 0 && !stripped.Any(char.IsLetterOrDigit)) continue;
            _speakable[i] = true;
            _normalized[i] = normalized;
            speakableIndices.Add(i);
        }
        _speakableIndices = speakableIndices.ToArray();
    }

    public bool IsSpeakable(int index) => index >= 0 && index < _normalized.Length && _speakable[index];

    public MatchResult Match(
        string recognizedText,
        int nextIndex,
        System.Func<int, bool> isEligible = null,
        System.Func<int, int, bool> canCombine = null)
    {
        if (nextIndex < 0 || nextIndex >= Lines.Count) return null;
        string recognized = NormalizeSafely(recognizedText);
        if (recognized.Length == 0) return null;

        int speakableStart = System.Array.BinarySearch(_speakableIndices, nextIndex);
        if (speakableStart < 0) speakableStart = ~speakableStart;
        if (speakableStart >= _speakableIndices.Length) return null;
        int speakableEnd = System.Math.Min(speakableStart + WindowLines, _speakableIndices.Length);
        var candidate = new List<int>(WindowLines);
        for (int sourcePosition = speakableStart; sourcePosition < speakableEnd; sourcePosition++)
        {
            int i = _speakableIndices[sourcePosition];
            // Ineligible lines are dropped, but they still count toward the three-line window and
            // are not replaced by later lines.
            if (isEligible == null || isEligible(i)) candidate.Add(i);
        }
        var matches = new List<MatchResult>();

        // Each start position grows a run of consecutive candidates. The run stops at the first
        // pair canCombine rejects, at an empty line, or when the joined normalised text passes
        // 1024 characters.
        for (int start = 0; start < candidate.Count; start++)
        {
            string combined = "";
            string combinedRaw = "";
            var indices = new List<int>();
            for (int offset = start; offset < candidate.Count; offset++)
            {
                int index = candidate[offset];
                if (offset > start && canCombine != null && !canCombine(candidate[offset - 1], index)) break;
                if (string.IsNullOrEmpty(_normalized[index])) break;
                combined += _normalized[index];
                if (combined.Length > MaxNormalizedLength) break;
                combinedRaw += Lines[index];
                indices.Add(index);
                bool exact = string.Equals(combined, recognized, System.StringComparison.Ordinal);
                // An exact match on the first window line alone returns at once with similarity 1
                // and skips ranking.
                if (exact && start == 0 && offset == 0) return new MatchResult(combinedRaw, 1, indices);

                // Non-exact matches are only accepted for a single line of at least
                // 8 normalized characters that is not a mere substring of the other.
                if (exact || indices.Count <= 1 && System.Math.Min(combined.Length, recognized.Length) >= 8)
                {
                    bool coveredBySubstring = combined.Contains(recognized, System.StringComparison.Ordinal)
                        || recognized.Contains(combined, System.StringComparison.Ordinal);
                    double lengthRatio = (double)System.Math.Min(combined.Length, recognized.Length)
                        / System.Math.Max(combined.Length, recognized.Length);
                    // The length ratio must be at least 0.88. Recognised text of 9 characters
                    // passes against a 10-character line (0.9), but 8 against 10 (0.8) does not.
                    if ((exact || !coveredBySubstring) && lengthRatio >= MinimumSimilarity)
                    {
                        double similarity = exact ? 1d
                            : 1d - (double)ScriptMatcher.Levenshtein(combined, recognized)
                                / System.Math.Max(combined.Length, recognized.Length);
                        if (similarity >= 0.80) matches.Add(new MatchResult(combinedRaw, similarity, indices));
                    }
                }
            }
        }

        // Ties on similarity go to the run that starts earlier in the script, then to the run with
        // fewer lines.
        var ranked = matches
            .OrderByDescending(candidate => candidate.Similarity)
            .ThenBy(candidate => candidate.Indices[0])
            .ThenBy(candidate => candidate.Indices.Count)
            .ToList();
        if (ranked.Count == 0 || ranked[0].Similarity < MinimumSimilarity) return null;
        // A top score of 0.95 against a runner-up of 0.90 differs by only 0.05, under the 0.08
        // margin, so the match is treated as ambiguous and nothing is returned.
        if (ranked.Count > 1 && ranked[0].Similarity - ranked[1].Similarity < AmbiguityMargin) return null;
        return ranked[0];
    }

    /// <summary>
    /// Collapses every failure to "": empty or null input, raw text over 4096 characters,
    /// normalised text over 1024, or an ArgumentException from ScriptMatcher.NormalizeText.
    /// </summary>
    static string NormalizeSafely(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Length > MaxRawLength) return "";
        try
        {
            string n = ScriptMatcher.NormalizeText(text);
            return n.Length <= MaxNormalizedLength ? n : "";
        }
        catch (System.ArgumentException)
        {
            return "";
        }
    }
}
