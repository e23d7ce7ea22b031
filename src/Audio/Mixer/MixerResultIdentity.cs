/*
 * Builds result identifiers. A final one is the first 16 bytes of a SHA-256 over run, slot,
 * connection generation and source, giving 32 lowercase hex characters. A streaming one is a
 * readable "mx:" string that TrySlot parses back.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZalreLia.Audio.Mixer;

internal static class MixerResultIdentity
{
    public static string Final(string runId, int slot, int connectionGeneration, string sourceId)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{runId}:{slot}:{connectionGeneration}:{sourceId}")), 0, 16).ToLowerInvariant();
    public static string Streaming(string runId, int slot, string sourceId) => $"mx:{runId}:{slot}:{sourceId}";
    public static bool TrySlot(string? id, out int slot)
    {
        slot = -1;
        // Limiting the split to four parts leaves any colons in the source id inside the last
        // part.
        var parts = id?.Split(':', 4);
        return parts is { Length: 4 } && parts[0] == "mx" && Guid.TryParseExact(parts[1], "N", out _)
            && int.TryParse(parts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out slot) && slot is >= 0 and < 5
            && !string.IsNullOrEmpty(parts[3]);
    }
}
