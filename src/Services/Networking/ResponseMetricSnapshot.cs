/*
 * Immutable value that groups one metric's health, delays, age, samples and sessions.
 */
namespace ZalreLia.Services.Networking;

internal sealed record ResponseMetricSnapshot(
    ResponseHealth Health,
    double? MedianMilliseconds,
    double? AgeSeconds,
    double[] Samples,
    int Sessions);
