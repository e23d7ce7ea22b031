/*
 * Declares the outcome of a single test round: nullable response, first and final timings in
 * milliseconds, plus the round's failure value.
 */
using Grpc.Core;
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;
using ZalreLia.Speech.Streaming;
using Obnoza;

namespace ZalreLia.Services.Networking;

internal sealed record RecognitionTestRound(
    double? ResponseMilliseconds,
    double? FirstMilliseconds,
    double? FinalMilliseconds,
    RecognitionTestFailure Failure);
