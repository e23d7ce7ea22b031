/*
 * Plain arithmetic for the mixer loop's tick length and how many frames each tick handles.
 */
using System;

namespace ZalreLia.Audio.Processing
{
    internal static class MixerLoopPlanner
    {
        public static int GetTickMilliseconds(
            int frameMilliseconds,
            int minTickFrameCount)
        {
            // For example, 10 ms frames with a minimum of 2 frames give a 20 ms tick.
            return frameMilliseconds * minTickFrameCount;
        }

        /// <summary>
        /// Never returns less than minTickFrameCount, even when fewer frames are available. With
        /// catch-up enabled, it takes the backlog up to maxTickFrameCount: with min 2 and max 5, 7
        /// available gives 5, 3 gives 3 and 1 gives 2.
        /// </summary>
        public static int GetFramesToProcess(
            int availableFrames,
            bool enableVariableCatchUp,
            int minTickFrameCount,
            int maxTickFrameCount)
        {
            if (!enableVariableCatchUp)
            {
                return minTickFrameCount;
            }

            if (availableFrames <= minTickFrameCount)
            {
                return minTickFrameCount;
            }

            return Math.Min(availableFrames, maxTickFrameCount);
        }

        public static int GetAvailableFrameCount(
            bool micEnabled,
            int micBufferBytes,
            bool systemEnabled,
            int systemBufferBytes,
            int frameBytes)
        {
            // Counts whole frames per enabled source and returns the larger count. For example,
            // 3200 and 1600 bytes with 640-byte frames give 5.
            int micFrameCount = micEnabled ? micBufferBytes / frameBytes : 0;
            int systemFrameCount = systemEnabled ? systemBufferBytes / frameBytes : 0;
            return Math.Max(micFrameCount, systemFrameCount);
        }
    }
}
