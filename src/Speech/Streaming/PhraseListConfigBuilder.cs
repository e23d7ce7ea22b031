/*
 * Builds a streaming config holding only phrase hints and reports how many phrases were sent out
 * of how many were given. Phrases are trimmed, blanks are dropped, and duplicates are removed
 * without regard to case before the count limit applies. The result's WasTrimmed flag tells the
 * caller whether anything was left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obnoza;

namespace ZalreLia.Speech.Streaming
{
    internal static class PhraseListConfigBuilder
    {
        public static PhraseListConfigBuildResult Build(
            IReadOnlyCollection<string> phraseList,
            int maxPhraseCount)
        {
            StreamingConfig config = new StreamingConfig();
            // Counts the raw input, blanks and duplicates included, so WasTrimmed is also true
            // when only duplicates or blanks were removed.
            int originalCount = phraseList?.Count ?? 0;
            // For example, ["Foo", " foo ", "", "Bar"] with a limit of 5 sends ["Foo", "Bar"],
            // with OriginalCount 4 and SentCount 2. The first spelling seen is kept. A negative
            // limit sends nothing.
            List<string> uniquePhrases = phraseList?
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(0, maxPhraseCount))
                .ToList() ?? new List<string>();
            int sentCount = uniquePhrases.Count;

            // With no phrases, no empty context is added.
            if (sentCount > 0)
            {
                PhraseContext context = new PhraseContext();
                foreach (string phrase in uniquePhrases)
                {
                    context.Phrases.Add(new Phrase { Value = phrase });
                }

                config.PhraseContexts.Add(context);
            }

            return new PhraseListConfigBuildResult
            {
                Config = config,
                OriginalCount = originalCount,
                SentCount = sentCount
            };
        }
    }

    internal sealed class PhraseListConfigBuildResult
    {
        public StreamingConfig Config { get; set; }
        public int OriginalCount { get; set; }
        public int SentCount { get; set; }
        public bool WasTrimmed => OriginalCount > SentCount;
    }
}
