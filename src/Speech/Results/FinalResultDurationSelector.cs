/*
 * Rounds the saved audio length to whole seconds and uses 3 when nothing was saved.
 */
namespace ZalreLia.Speech.Results
{
    internal static class FinalResultDurationSelector
    {
        private const long FallbackDurationSeconds = 3L;

        public static long ToSendDurationSeconds(double savedAudioDurationSeconds)
        {
            if (savedAudioDurationSeconds == 0)
            {
                return FallbackDurationSeconds;
            }

            // Rounds half up for positive values. For example, 2.5 gives 3 and 2.4 gives 2.
            return (long)(savedAudioDurationSeconds + 0.5);
        }
    }
}
