/*
 * Maps result offsets from restarted recognition streams back onto the whole recording. Restart
 * records where each new stream began in the written PCM and keeps the last eight starts. Rebase
 * works out which stream a result belongs to, either by its interim id or by its following on from
 * that stream's last final result, and then shifts the offset by that stream's start. Observe
 * updates the per-origin state that both lookups read. Restart must therefore run at each
 * reconnect, and Rebase must run for every response in arrival order.
 */
using System;
using System.Collections.Generic;
using Obnoza;

namespace ZalreLia.Speech.Streaming
{
    internal sealed class GrpcRecognitionAudioOrigins
    {
        /// <summary>
        /// Converts PCM byte positions to milliseconds and back. For example, an origin starting at
        /// byte 64000 lies 2000 ms into the recording.
        /// </summary>
        private const int BytesPerMillisecond = 32;
        /// <summary>
        /// A final result may begin up to this many milliseconds before the previous final ended
        /// and still count as its continuation.
        /// </summary>
        private const int FinalOverlapToleranceMs = 200;
        private const int RetainedOrigins = 8;
        /// <summary>
        /// Starts with one origin at byte 0, so before any restart, offsets are already absolute.
        /// </summary>
        private readonly List<Origin> origins = new List<Origin> { new Origin(0) };

        /// <summary>
        /// Closes the current origin at writtenPcmEnd and opens a new one there. A restart at or
        /// before the current start is ignored, so repeated calls at the same position add nothing.
        /// Past eight origins the oldest is dropped, and results belonging to it can no longer be
        /// matched.
        /// </summary>
        internal void Restart(long writtenPcmEnd)
        {
            Origin current = origins[origins.Count - 1];
            if (writtenPcmEnd <= current.Start)
            {
                return;
            }

            current.End = writtenPcmEnd;
            origins.Add(new Origin(writtenPcmEnd));
            if (origins.Count > RetainedOrigins)
            {
                origins.RemoveAt(0);
            }
        }

        /// <summary>
        /// Returns the response unchanged when no rebasing is needed. Otherwise it returns a clone
        /// whose offset is absolute, or -1 when the owning origin is unclear. The caller's response
        /// object is never modified.
        /// </summary>
        internal StreamResponse Rebase(StreamResponse response, long availablePcmEnd)
        {
            StreamResult result = response?.Result;
            // Results with no timing or only blank text are passed through untouched and do not
            // update any origin state.
            if (result == null || result.Offset < 0 || result.Duration <= 0 || string.IsNullOrWhiteSpace(result.Transcript))
            {
                return response;
            }

            string id = string.IsNullOrEmpty(response.ResultId) ? result.ResultId : response.ResultId;
            long resultEndMs = result.Offset + (long)result.Duration;
            // With a single origin starting at 0, the offset is already absolute; only the
            // origin's state is updated.
            if (origins.Count == 1)
            {
                Observe(origins[0], result, id, resultEndMs);
                return response;
            }

            Origin finalMatch = null;
            Origin interimMatch = null;
            int finalMatches = 0;
            int interimMatches = 0;
            foreach (Origin origin in origins)
            {
                // Skips origins too short to hold the result. For example, an origin spanning
                // 320000 bytes (10000 ms) cannot own a result ending at 12000 ms, because 384000 >
                // 320000. Audio not yet written is excluded through availablePcmEnd.
                if (resultEndMs * BytesPerMillisecond > (Math.Min(origin.End, availablePcmEnd) - origin.Start))
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(id) && string.Equals(id, origin.InterimId, StringComparison.Ordinal))
                {
                    interimMatch = origin;
                    interimMatches++;
                }

                // A final continues an origin when it ends past that origin's last final and
                // starts no more than 200 ms before it. With FinalEndMs 5000, an offset of 4850
                // qualifies, but 4700 does not, because 4900 < 5000.
                if (resultEndMs > origin.FinalEndMs && result.Offset + (long)FinalOverlapToleranceMs >= origin.FinalEndMs)
                {
                    finalMatch = origin;
                    finalMatches++;
                }
            }

            // A unique interim-id match wins. A final-continuation match is used only when no
            // interim id matched. Any ambiguity leaves match null.
            Origin match = interimMatches == 1
                ? interimMatch
                : interimMatches == 0 && finalMatches == 1
                    ? finalMatch
                    : null;
            long absoluteOffset = -1;
            if (match != null)
            {
                Observe(match, result, id, resultEndMs);
                // Rebasing needs a start on a whole millisecond. Otherwise the offset stays -1.
                if (match.Start % BytesPerMillisecond == 0)
                {
                    long candidate = match.Start / BytesPerMillisecond + result.Offset;
                    if (candidate <= int.MaxValue)
                    {
                        absoluteOffset = candidate;
                    }
                }
            }

            // Result.Offset is never negative here, so an unmatched result always reaches the
            // clone and gets -1.
            if (absoluteOffset == result.Offset)
            {
                return response;
            }

            StreamResponse rebased = response.Clone();
            rebased.Result.Offset = absoluteOffset < 0
                ? -1
                : absoluteOffset <= int.MaxValue
                    ? (int)absoluteOffset
                    : -1;
            return rebased;
        }

        /// <summary>
        /// A final raises the origin's FinalEndMs and clears the interim id it completes. An
        /// interim with text becomes the origin's pending id.
        /// </summary>
        private static void Observe(Origin origin, StreamResult result, string id, long resultEndMs)
        {
            if (result.IsFinal)
            {
                origin.FinalEndMs = Math.Max(origin.FinalEndMs, resultEndMs);
                if (origin.InterimId == id)
                {
                    origin.InterimId = string.Empty;
                }
            }
            else if (!string.IsNullOrEmpty(result.Transcript))
            {
                origin.InterimId = id;
            }
        }

        private sealed class Origin
        {
            public Origin(long start)
            {
                Start = start;
                End = long.MaxValue;
                InterimId = string.Empty;
            }

            internal long Start { get; }
            internal long End { get; set; }
            internal long FinalEndMs { get; set; }
            internal string InterimId { get; set; }
        }
    }
}
