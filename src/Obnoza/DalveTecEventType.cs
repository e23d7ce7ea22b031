/*
 * Lists the speech event types carried in protobuf messages, from recognition, shortening,
 * revision and translation to heartbeat and server-ready. OriginalName maps each value to its
 * proto name, and an unset field reads as Unknown.
 */
using Google.Protobuf.Reflection;

namespace Obnoza;
public enum DalveTecEventType
{
    [OriginalName("UNKNOWN")]
    Unknown = 0,
    [OriginalName("ERROR")]
    Error = 1,
    [OriginalName("SPEECH_RECOGNIZED")]
    SpeechRecognized = 2,
    [OriginalName("TEXT_SHORTENED")]
    TextShortened = 3,
    [OriginalName("TEXT_REVISED")]
    TextRevised = 4,
    [OriginalName("TEXT_TRANSLATED")]
    TextTranslated = 5,
    [OriginalName("HEARTBEAT")]
    Heartbeat = 6,
    [OriginalName("SERVER_READY")]
    ServerReady = 7
}
