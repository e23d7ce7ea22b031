/*
 * Builds a streaming preview by splicing the arriving prefix onto the previous summary. It shows
 * the stream up to the last aligned point, followed by the rest of the old summary the stream has
 * not yet reached. Text is compared as grapheme elements so combined characters never split. Both
 * cursors persist between calls and only advance, so each call should pass a longer prefix of the
 * same reply. LiveSummaryTextDiff.Align supplies the alignment used to resynchronize after an
 * edit.
 */
using System.Globalization;

namespace ZalreLia.Services.AI;

/// <summary>
/// Converts a raw model prefix into the eventual body while the model is still typing. A body that
/// begins at the previous summary advances that text; a wholesale rewrite starts with no current
/// overlap and holds until the first anchored phrase.
/// </summary>
internal sealed class LiveSummaryStreamProjection
{
    private readonly string[] original;
    private int originalCursor;
    private int incomingCursor;

    /// <summary>
    /// Splits the previous summary into grapheme elements once; every Update walks against this
    /// fixed array.
    /// </summary>
    internal LiveSummaryStreamProjection(string previous)
    {
        original = LiveSummaryTextDiff.Elements(previous);
    }

    internal string Update(string prefix)
    {
        // A streamed body can end with a lone UTF-16 high surrogate. It is neither a displayable
        // element for preview nor a valid complete string to encode or compare, so hold it until
        // the paired chunk arrives.
        if (prefix.Length > 0 && char.IsHighSurrogate(prefix[^1]))
            prefix = prefix[..^1];
        string[] incoming = LiveSummaryTextDiff.Elements(prefix);
        // Walks both sequences together while elements match. For a previous summary "今日は晴れ。" and
        // prefix "今日は", both cursors advance by 3 and the preview is "今日は" plus "晴れ。".
        while (originalCursor < original.Length && incomingCursor < incoming.Length)
        {
            if (original[originalCursor] == incoming[incomingCursor])
            {
                originalCursor++;
                incomingCursor++;
                continue;
            }
            // A trailing sentence mark may still join its complete sentence; otherwise the
            // unmatched suffix may have been shortened, rewritten, or deleted. Show only the
            // stable current suffix until the aligned suffix appears.
            if (original.Skip(originalCursor).All(IsTerminalPunctuation))
            {
                originalCursor = original.Length;
                break;
            }
            // On a mismatch, aligns the rest of the old summary with the rest of the stream to
            // find a run it can jump to.
            string[] suffix = original.Skip(originalCursor).ToArray();
            IReadOnlyList<LiveSummaryTextElement> alignment = LiveSummaryTextDiff.Align(
                string.Concat(suffix),
                string.Concat(incoming.Skip(incomingCursor)));
            bool anchored = false;
            // Scans the alignment in stream order. A run continues while the matched old index
            // rises by one with each stream element.
            for (int index = 0; index < alignment.Count; index++)
            {
                if (alignment[index].PreviousIndex < 0) continue;
                int start = index;
                int first = alignment[index].PreviousIndex;
                while (index + 1 < alignment.Count &&
                    alignment[index + 1].PreviousIndex == first + index + 1 - start) index++;
                int length = index - start + 1;
                // A run qualifies only if it has at least four elements, contains a letter or
                // digit, and occurs once in the old remainder. The first qualifying run moves both
                // cursors past it, so text inserted before it comes from the stream.
                if (length >= 4 && UniqueAnchor(suffix, first, length))
                {
                    originalCursor += first + length;
                    incomingCursor += start + length;
                    anchored = true;
                    break;
                }
            }
            // Without an anchor, the diverging stream text stays hidden, and the preview holds at
            // the last aligned point plus the old remainder.
            if (!anchored)
                break;
        }
        // Once the old summary is used up, the rest of the stream is new text and is shown in
        // full.
        if (originalCursor == original.Length) incomingCursor = incoming.Length;
        return string.Concat(incoming.Take(incomingCursor)) +
            string.Concat(original.Skip(originalCursor));
    }

    private static bool IsTerminalPunctuation(string text) =>
        text.All(c => char.IsWhiteSpace(c) || "。．.!！?？…".Contains(c));

    /// <summary>
    /// Rejects a run that also starts at another position in the old remainder, because a repeated
    /// phrase cannot show which occurrence the stream has reached.
    /// </summary>
    private static bool UniqueAnchor(string[] text, int start, int length)
    {
        if (!text.Skip(start).Take(length).Any(element => element.Any(char.IsLetterOrDigit)))
            return false;
        for (int index = 0; index + length <= text.Length; index++)
        {
            if (index == start) continue;
            int offset = 0;
            while (offset < length && text[index + offset] == text[start + offset]) offset++;
            if (offset == length) return false;
        }
        return true;
    }
}

internal sealed record LiveSummaryTextElement(string Text, int PreviousIndex);

internal static class LiveSummaryTextDiff
{
    internal static string[] Elements(string text)
    {
        List<string> elements = [];
        TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(text ?? string.Empty);
        while (enumerator.MoveNext()) elements.Add(enumerator.GetTextElement());
        return [.. elements];
    }

    /// <summary>
    /// Returns one entry per element of next, giving the index of its match in previous, or -1 for
    /// text with no match. The common prefix and suffix are matched directly; only the middle goes
    /// through a longest-common-subsequence table.
    /// </summary>
    internal static IReadOnlyList<LiveSummaryTextElement> Align(string previous, string next)
    {
        string[] before = Elements(previous);
        string[] after = Elements(next);
        int[] matches = Enumerable.Repeat(-1, after.Length).ToArray();
        int prefix = 0;
        int suffix = 0;
        while (prefix < Math.Min(before.Length, after.Length) && before[prefix] == after[prefix])
        {
            matches[prefix] = prefix;
            prefix++;
        }
        // The suffix is bounded by what the prefix leaves, so the two never overlap. For "abc" and
        // "abXc", the prefix is 2 and the suffix is 1.
        while (suffix < Math.Min(before.Length, after.Length) - prefix &&
            before[before.Length - suffix - 1] == after[after.Length - suffix - 1])
        {
            suffix++;
            matches[after.Length - suffix] = before.Length - suffix;
        }
        int beforeLength = before.Length - prefix - suffix;
        int afterLength = after.Length - prefix - suffix;
        // The table is built only when both middles are non-empty and their sizes multiply to at
        // most one million cells. Otherwise every middle element keeps -1.
        if ((long)beforeLength * afterLength <= 1_000_000 && beforeLength > 0 && afterLength > 0)
        {
            int[,] length = new int[beforeLength + 1, afterLength + 1];
            // Fills the table from the end, so each cell holds the common-subsequence length of
            // the two remaining tails.
            for (int beforeIndex = beforeLength - 1; beforeIndex >= 0; beforeIndex--)
            {
                for (int afterIndex = afterLength - 1; afterIndex >= 0; afterIndex--)
                {
                    length[beforeIndex, afterIndex] = before[prefix + beforeIndex] ==
                        after[prefix + afterIndex]
                        ? length[beforeIndex + 1, afterIndex + 1] + 1
                        : Math.Max(
                            length[beforeIndex + 1, afterIndex],
                            length[beforeIndex, afterIndex + 1]);
                }
            }
            int leftIndex = 0, rightIndex = 0;
            while (leftIndex < beforeLength && rightIndex < afterLength)
            {
                if (before[prefix + leftIndex] == after[prefix + rightIndex])
                {
                    matches[prefix + rightIndex] = prefix + leftIndex;
                    leftIndex++;
                    rightIndex++;
                }
                else if (length[leftIndex + 1, rightIndex] >= length[leftIndex, rightIndex + 1])
                {
                    leftIndex++;
                }
                else
                {
                    rightIndex++;
                }
            }
        }
        return after.Select((text, index) => new LiveSummaryTextElement(
            text, matches[index])).ToArray();
    }
}
