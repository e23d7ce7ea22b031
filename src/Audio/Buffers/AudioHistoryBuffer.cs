/*
 * Keeps the newest bytes of a PCM stream up to a fixed capacity while counting absolute stream
 * offsets. EndOffset is the number of bytes appended since the last Clear, StartOffset the offset
 * of the oldest byte still held, so a range is available while it lies between the two. Clear
 * empties the window and restarts both offsets at zero. Not thread-safe: callers hold their lock.
 */
namespace ZalreLia.Audio.Buffers;

internal sealed class AudioHistoryBuffer
{
    private readonly byte[] buffer;

    public AudioHistoryBuffer(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        buffer = new byte[capacity];
    }

    public int Count { get; private set; }

    public long EndOffset { get; private set; }

    public long StartOffset => EndOffset - Count;

    public void AddRange(ReadOnlySpan<byte> data)
    {
        // Only the newest capacity bytes of an oversized append can be kept.
        if (data.Length > buffer.Length)
        {
            EndOffset += data.Length - buffer.Length;
            data = data[^buffer.Length..];
        }
        int position = (int)(EndOffset % buffer.Length);
        int first = Math.Min(data.Length, buffer.Length - position);
        data[..first].CopyTo(buffer.AsSpan(position));
        data[first..].CopyTo(buffer);
        EndOffset += data.Length;
        Count = Math.Min(buffer.Length, Count + data.Length);
    }

    /// <summary>
    /// Copies length bytes starting at the absolute offset start; the range must lie inside
    /// StartOffset..EndOffset.
    /// </summary>
    public byte[] CopyRange(long start, int length)
    {
        if (length < 0 || start < StartOffset || start + length > EndOffset)
            throw new ArgumentOutOfRangeException(nameof(start));
        var result = new byte[length];
        int position = (int)(start % buffer.Length);
        int first = Math.Min(length, buffer.Length - position);
        Buffer.BlockCopy(buffer, position, result, 0, first);
        Buffer.BlockCopy(buffer, 0, result, first, length - first);
        return result;
    }

    public byte[] ToArray() => CopyRange(StartOffset, Count);

    public void Clear()
    {
        Count = 0;
        EndOffset = 0;
    }
}
