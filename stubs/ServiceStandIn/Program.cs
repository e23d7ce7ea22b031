/*
 * A stand-in, on this machine, for the servers the program calls: its web API (all three
 * editions), S3, the meeting WebSocket (/cable), the speech server (gRPC RecognizeStream over
 * HTTP/2 without TLS, on a port of its own), translation and the AI services. State lives in
 * memory for the run; S3 objects in a folder under the working directory. Sign-in, recognition,
 * translation and AI are plain stand-ins that answer from their input. Start it with
 * `dotnet run --project stubs/ServiceStandIn` (ports 5080 and 5081; --Port and --SpeechPort
 * change them) and point the program's ServiceOrigin and SpeechServiceOrigin settings at it.
 */
using ServiceStandIn;

var app = StandInHost.Build(args);
app.Run();
