/*
 * Records one detected audio event with its score; DetectedAtUtc defaults to the creation time in
 * UTC, and SessionGeneration is internal.
 */
namespace ZalreLia.Models;

public sealed class AudioEventDetection
{
    public string EventKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ModelLabel { get; set; } = string.Empty;
    public double Score { get; set; }
    public DateTime DetectedAtUtc { get; set; } = DateTime.UtcNow;
    internal int SessionGeneration { get; set; }
}
