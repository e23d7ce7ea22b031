/*
 * Builds the performance log lines for slow or dropped writes to the streaming queue, in key=value
 * form.
 */
namespace ZalreLia.Speech.Streaming
{
    internal static class GrpcStreamingLogMessages
    {
        public static string SlowAudioWrite(int bytes, long queueWaitMs, long writeMs, int queueAtEnqueue)
        {
            return $"YYAPIsPerf[SlowWrite] type=audio bytes={bytes} queueWaitMs={queueWaitMs} writeMs={writeMs} queueAtEnqueue={queueAtEnqueue}";
        }

        public static string SlowConfigWrite(long queueWaitMs, long writeMs, int queueAtEnqueue)
        {
            return $"YYAPIsPerf[SlowWrite] type=config queueWaitMs={queueWaitMs} writeMs={writeMs} queueAtEnqueue={queueAtEnqueue}";
        }

        /// <summary>
        /// The capacity shown is the literal 128 written in the text and is not read from any
        /// queue.
        /// </summary>
        public static string AudioQueueDrop(int bytes, int queueCount, long dropped)
        {
            return $"YYAPIsPerf[QueueDrop] type=audio bytes={bytes} queue={queueCount} capacity=128 dropped={dropped}";
        }

        public static string ConfigQueueDrop(int queueCount)
        {
            return $"YYAPIsPerf[QueueDrop] type=config queue={queueCount} capacity=128";
        }
    }
}
