/*
 * First-in, first-out byte queue for PCM that grows as needed. AddRange appends, DequeueTo moves
 * the oldest bytes out into a caller's buffer. Not thread-safe: callers hold their own lock.
 */
namespace ZalreLia.Audio.Buffers;

internal sealed class AudioByteQueue
{
    private byte[] buffer = new byte[4096];
    private int head;

    public int Count { get; private set; }

    public void AddRange(byte[] data) => AddRange(data, 0, data?.Length ?? 0);

    public void AddRange(byte[] data, int offset, int count)
    {
        if (data is null || count <= 0) return;
        AddRange(data.AsSpan(offset, count));
    }

    public void AddRange(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return;
        if (Count + data.Length > buffer.Length)
        {
            // Doubles until the data fits and lays the held bytes out from index 0.
            int size = buffer.Length;
            while (size < Count + data.Length) size *= 2;
            var grown = new byte[size];
            CopyOut(grown, 0, Count);
            buffer = grown;
            head = 0;
        }
        int tail = (head + Count) % buffer.Length;
        int first = Math.Min(data.Length, buffer.Length - tail);
        data[..first].CopyTo(buffer.AsSpan(tail));
        data[first..].CopyTo(buffer);
        Count += data.Length;
    }

    /// <summary>
    /// Moves up to count of the oldest bytes into destination at offset and returns how many were
    /// moved.
    /// </summary>
    public int DequeueTo(byte[] destination, int offset, int count)
    {
        int taken = Math.Min(count, Count);
        CopyOut(destination, offset, taken);
        head = (head + taken) % buffer.Length;
        Count -= taken;
        if (Count == 0) head = 0;
        return taken;
    }

    public void Clear()
    {
        head = 0;
        Count = 0;
    }

    private void CopyOut(byte[] destination, int offset, int count)
    {
        int first = Math.Min(count, buffer.Length - head);
        Buffer.BlockCopy(buffer, head, destination, offset, first);
        Buffer.BlockCopy(buffer, 0, destination, offset + first, count - first);
    }
}
