/*
 * Sends a meeting socket JSON payload to at most one registered handler chosen by message type,
 * and reports whether one ran. Types match exactly and case-sensitively, and registering a type
 * again replaces its handler. Route ignores blank payloads and control messages. It reads the type
 * from message.content.type, with a root-level fallback for a single type. The handler receives
 * the whole root object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZalreLia.Services.Networking;

/// <summary>
/// Keeps meeting payload side effects out of the socket client.
/// </summary>
internal sealed class MeetingWebSocketMessageRouter
{
    private readonly Dictionary<string, Action<JObject>> handlers = new(StringComparer.Ordinal);

    public void Register(string messageType, Action<JObject> handler)
    {
        if (string.IsNullOrWhiteSpace(messageType))
        {
            throw new ArgumentException("A message type is required.", nameof(messageType));
        }

        if (handler == null)
        {
            throw new ArgumentNullException(nameof(handler));
        }

        handlers[messageType] = handler;
    }

    public bool Route(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return false;
        }

        // Malformed JSON, or JSON that is not an object, throws here rather than returning false.
        var root = JsonConvert.DeserializeObject<JObject>(payload);
        if (root == null || WebSocketControlMessageFilter.IsControlMessage(root))
        {
            return false;
        }

        // Full server messages wrap the payload under message.content.type.
        string? messageType = root.SelectToken("message.content.type")?.ToString();

        // Some payloads put the discriminator directly on the root. Accept that
        // only for the translated-remark message.
        if (messageType == null &&
            root["message"] == null &&
            root["type"] is JValue typeToken &&
            typeToken.Type == JTokenType.String &&
            string.Equals((string?)typeToken, "put_translated_remark", StringComparison.Ordinal))
        {
            // For example, {"type":"put_translated_remark"} with no message property routes here.
            // The same root with a message property does not.
            messageType = "put_translated_remark";
        }

        if (string.IsNullOrWhiteSpace(messageType) ||
            !handlers.TryGetValue(messageType, out Action<JObject>? handler))
        {
            return false;
        }

        // Exceptions thrown by the handler are not caught and reach the caller of Route.
        handler(root);
        return true;
    }
}
