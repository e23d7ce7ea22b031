/*
 * Sends meeting messages through one attached WebsocketClient and stamps remarks with a
 * RemarkOrder taken from a per-group sequence held in a RemarkSequenceStore. Attach must run
 * before StartAsync or any send. It binds the client, derives the remark group and wires
 * response-health tracking to the client's message, reconnection and disconnection streams. Every
 * send goes through Send, which builds and transmits the message under the same lock that guards
 * the order dictionaries, so reserving an order and sending it happen together. DisposeConnection
 * detaches the client but keeps ordering state, so reattaching to the same group continues the
 * sequence.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Websocket.Client;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Services.Networking;

namespace ZalreLia.Services.Meetings;
/// <summary>
/// Serializes WebSocket access and per-remark ordering for one live session.
/// </summary>
#pragma warning disable CS0436
internal sealed class MeetingWebSocketTransport : IMeetingMessageTransport
{
    private readonly RemarkSequenceStore sequenceStore;
    /// <summary>
    /// Order per streaming id; Published becomes true once the order has gone out as a final remark
    /// or a Speaking status, and only published entries are reported by
    /// GetSentStreamingRemarkOrder.
    /// </summary>
    private readonly Dictionary<string, (RemarkOrder Order, bool Published)> streamOrders = new(StringComparer.Ordinal);
    /// <summary>
    /// Orders reserved by uid before the remark is sent; GetFinalRemarkOrder removes them when the
    /// final remark goes out.
    /// </summary>
    private readonly Dictionary<string, RemarkOrder> draftRemarkOrders = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RemarkOrder> sentRemarkOrders = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by server remark id, so translations and edits reuse the order the server reported for
    /// that remark.
    /// </summary>
    private readonly Dictionary<int, RemarkOrder> receivedRemarkOrders = [];
    private readonly object syncRoot = new();
    private string remarkGroup;
    /// <summary>
    /// Highest order number reserved or observed for the current group; reset to 0 only when the
    /// group changes.
    /// </summary>
    private long confirmedSequence;
    /// <summary>
    /// Order shared by consecutive Speaking updates that carry no stream id, until a Start or End
    /// status clears it.
    /// </summary>
    private RemarkOrder? activeSpeechOrder;
    private RemarkOrder? typingOrder;
    private WebsocketClient socket;
    private ServiceResponseMonitor.WebSocketSession responseMetric;
    private CompositeDisposable responseSubscriptions;

    public MeetingWebSocketTransport() : this(RemarkSequenceStore.OpenDefault())
    {
    }

    internal MeetingWebSocketTransport(RemarkSequenceStore sequenceStore)
        => this.sequenceStore = sequenceStore;

    public bool IsConnected
    {
        get
        {
            lock (syncRoot)
                return socket?.IsRunning == true;
        }
    }

    public void Attach(WebsocketClient client, string meetingId = null, string userCode = null)
    {
        // A second client cannot be attached until DisposeConnection clears the current one.
        ArgumentNullException.ThrowIfNull(client);
        lock (syncRoot)
        {
            if (socket != null)
                throw new InvalidOperationException("A meeting WebSocket is already attached.");
            // If either value is blank the group is null, and NextRemarkOrder then produces no
            // orders at all.
            var nextGroup = string.IsNullOrWhiteSpace(meetingId) || string.IsNullOrWhiteSpace(userCode)
                ? null
                : $"{meetingId}_3_{userCode}";
            // State is cleared only when the group changes; reattaching with the same meeting and
            // user keeps every reserved order, so display order survives reconnects.
            if (remarkGroup != nextGroup)
            {
                remarkGroup = nextGroup;
                confirmedSequence = 0;
                streamOrders.Clear();
                draftRemarkOrders.Clear();
                sentRemarkOrders.Clear();
                receivedRemarkOrders.Clear();
                activeSpeechOrder = null;
                typingOrder = null;
            }
            socket = client;
            // The callbacks capture the local metric rather than the field, which
            // DisposeConnection sets to null.
            var metric = responseMetric = ServiceResponseMonitor.Shared.BeginWebSocket();
            responseSubscriptions = new CompositeDisposable(
                client.MessageReceived.Subscribe(message => metric.MessageReceived(message.Text), _ => metric.SetInterrupted(true)),
                client.ReconnectionHappened.Subscribe(_ => metric.SetInterrupted(false), _ => metric.SetInterrupted(true)),
                client.DisconnectionHappened.Subscribe(_ => metric.SetInterrupted(true), _ => metric.SetInterrupted(true)));
        }
    }

    /// <summary>
    /// The client is read under the lock but started outside it; with no client attached this
    /// completes at once.
    /// </summary>
    public Task StartAsync()
    {
        WebsocketClient current;
        lock (syncRoot)
            current = socket;
        return current?.Start() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Only closes the socket; the client stays attached and its reconnection setting is untouched.
    /// </summary>
    public void Stop()
    {
        WebsocketClient current;
        lock (syncRoot)
            current = socket;
        if (current?.IsRunning == true)
            current.Stop(WebSocketCloseStatus.NormalClosure, string.Empty);
    }

    public void DisposeConnection()
    {
        WebsocketClient current;
        // Clearing the field under the lock makes any later Send return false before the client is
        // stopped and disposed outside the lock.
        lock (syncRoot)
        {
            current = socket;
            socket = null;
            responseMetric?.Dispose();
            responseMetric = null;
            responseSubscriptions?.Dispose();
            responseSubscriptions = null;
        }
        if (current == null)
            return;
        try
        {
            // Reconnection is turned off before stopping, so the detached client is left without
            // automatic reconnection.
            current.IsReconnectionEnabled = false;
            if (current.IsRunning)
                current.Stop(WebSocketCloseStatus.NormalClosure, string.Empty);
        }
        catch (Exception exception)
        {
            // A stop failure is only logged so that Dispose below still runs.
            ClsLog.Info("WebSocket stop skipped: " + exception.Message);
        }

        try
        {
            current.Dispose();
        }
        catch (Exception exception)
        {
            ClsLog.Info("WebSocket dispose skipped: " + exception.Message);
        }
    }

    public bool Subscribe() => Send(client => client.ConnectMeeting());

    public bool Unsubscribe() => Send(client => client.DisconnectMeeting());

    public bool DeleteRemark(int remarkId) => Send(client => client.DeleteRemark(remarkId));

    public bool AddRemarkAudio(int remarkId, string audioPath) => Send(client => client.AddRemarkAudio(remarkId, audioPath));

    /// <summary>
    /// The order comes from RememberRemarkOrder; if none was remembered for this id, null is
    /// passed.
    /// </summary>
    public bool PutTranslation(int remarkId, string text, string language) => Send(client => client.PutTranslate(remarkId, text, language, GetReceivedRemarkOrder(remarkId)?.Value));

    public bool EditRemark(int remarkId, string text, string language) => Send(client => client.EditRemark(remarkId, text, language, GetReceivedRemarkOrder(remarkId)?.Value));

    public bool EditDiarization(string label, string originalLabel, string remarkId) => Send(client => client.EditDiarization(label, originalLabel, remarkId));

    public bool NotifyEditStarted(int remarkId, string userCode) => Send(client => client.EditStart(remarkId, userCode));

    public bool NotifyEditEnded(int remarkId, string userCode) => Send(client => client.EditEnd(remarkId, userCode));

    /// <summary>
    /// The client argument is ignored; the message comes from the static WebSocketEx.FinishMeeting.
    /// </summary>
    public bool FinishMeeting() => Send(_ => WebSocketEx.FinishMeeting());

    /// <summary>
    /// The order is computed inside the factory, so nothing is reserved when the socket is not
    /// running. Type 5 gets no order, and only type 0 hands the uid to the response metric.
    /// </summary>
    public bool SendRemark(string uid, string text, string language, long duration, DateTime spokenAt, int type, bool isAutoCorrect = false, string speaker = "", List<string> dictionaryResults = null, string streamingDisplayId = "")
        => Send(
            client => client.PushRemark(uid, text, language, duration, spokenAt, type, isAutoCorrect, speaker, dictionaryResults, streamingDisplayId, type != 5 ? GetFinalRemarkOrder(uid, streamingDisplayId, text)?.Value : null),
            type == 0 ? uid : null);

    public bool SendStreamingStatus(string text, string userCode, int status, string language, bool translate, bool hasDictionaryHit, string resultId)
        => Send(client => client.UpdateStatusUser(text, userCode, status, language, translate, hasDictionaryHit, resultId, GetStatusRemarkOrder(text, status, resultId)?.Value));

    /// <summary>
    /// Precedence: an order already sent for uid, then the stream's order (reserved unpublished),
    /// then an earlier draft for uid, then a new one. For example, with uid "a", no stream and no
    /// prior entries, a fresh order is stored as a draft, and GetFinalRemarkOrder later moves it to
    /// the sent set.
    /// </summary>
    public RemarkOrder? ReserveRemarkOrder(string streamId, string uid = null, bool keyboard = false)
    {
        lock (syncRoot)
        {
            if (!string.IsNullOrWhiteSpace(uid) && sentRemarkOrders.TryGetValue(uid, out var sentOrder))
                return sentOrder;
            if (!string.IsNullOrWhiteSpace(streamId))
                return GetStreamOrder(streamId, false);
            if (string.IsNullOrWhiteSpace(uid))
                return null;
            if (draftRemarkOrders.TryGetValue(uid, out var reservedOrder))
                return reservedOrder;
            // A keyboard reservation first takes the pending typing order, so a typed remark keeps
            // the slot its typing status already used.
            var order = (keyboard ? TakeTypingOrder() : null) ?? NextRemarkOrder();
            if (order is not { } reserved)
                return null;
            draftRemarkOrders.Add(uid, reserved);
            return reserved;
        }
    }

    public RemarkOrder? GetSentRemarkOrder(string uid)
    {
        lock (syncRoot)
            return !string.IsNullOrWhiteSpace(uid) && sentRemarkOrders.TryGetValue(uid, out var order) ? order : null;
    }

    public RemarkOrder? GetSentStreamingRemarkOrder(string streamId)
    {
        lock (syncRoot)
            return !string.IsNullOrWhiteSpace(streamId) && streamOrders.TryGetValue(streamId, out var order) && order.Published
                ? order.Order
                : null;
    }

    public void RememberRemarkOrder(int remarkId, RemarkOrder? order)
    {
        // Non-positive ids and null orders are ignored. TryAdd keeps the first order seen for an
        // id and observes only that one.
        if (remarkId <= 0 || order == null)
            return;
        lock (syncRoot)
        {
            if (receivedRemarkOrders.TryAdd(remarkId, order.Value))
                ObserveRemarkOrder(order);
        }
    }

    public RemarkOrder? GetReceivedRemarkOrder(int remarkId)
    {
        lock (syncRoot)
            return receivedRemarkOrders.TryGetValue(remarkId, out var order) ? order : null;
    }

    public void ObserveRemarkOrder(RemarkOrder? received)
    {
        lock (syncRoot)
        {
            // Only newer numbers in the current group count. For example, with 7 confirmed, 5 is
            // ignored, while 9 becomes confirmed and is then handed to the store.
            if (received is not { } order || order.Group != remarkGroup || order.Number <= confirmedSequence)
                return;
            confirmedSequence = order.Number;
            try
            {
                // The store may return a different number, which replaces the in-memory value. On
                // a storage error the received number stays confirmed in memory.
                confirmedSequence = sequenceStore.Observe(remarkGroup, confirmedSequence);
            }
            catch (Exception exception) when (RemarkSequenceStore.IsStorageError(exception))
            {
                ClsLog.Error(exception);
            }
        }
    }

    /// <summary>
    /// Callers hold syncRoot. Returns null when there is no group or the store fails, so the remark
    /// goes out without an order.
    /// </summary>
    private RemarkOrder? NextRemarkOrder()
    {
        if (remarkGroup == null)
            return null;
        try
        {
            confirmedSequence = sequenceStore.Reserve(remarkGroup, confirmedSequence);
            return new RemarkOrder(remarkGroup, confirmedSequence);
        }
        catch (Exception exception) when (RemarkSequenceStore.IsStorageError(exception))
        {
            ClsLog.Error(exception);
            return null;
        }
    }

    private RemarkOrder? GetStreamOrder(string streamId, bool published)
    {
        if (streamOrders.TryGetValue(streamId, out var order))
        {
            // Published only moves from false to true; a final send or Speaking status marks a
            // stream reserved earlier.
            if (published && !order.Published)
                streamOrders[streamId] = (order.Order, true);
            return order.Order;
        }
        if (NextRemarkOrder() is not { } reserved)
            return null;
        streamOrders[streamId] = (reserved, published);
        return reserved;
    }

    /// <summary>
    /// Precedence: an order already sent for uid, then the stream's order (now published), then the
    /// uid's draft, then the pending typing order for text starting with the checked character,
    /// then a new order. The result is recorded under uid so a resend keeps the same order.
    /// </summary>
    private RemarkOrder? GetFinalRemarkOrder(string uid, string streamId, string text)
    {
        var sent = GetSentRemarkOrder(uid);
        if (sent != null)
            return sent;
        if (!string.IsNullOrWhiteSpace(streamId))
            sent = GetStreamOrder(streamId, true);
        // The draft is always removed even when the stream supplied the order, so it cannot be
        // reused.
        if (!string.IsNullOrWhiteSpace(uid) && draftRemarkOrders.Remove(uid, out var reserved))
            sent ??= reserved;
        if (sent == null && text?.StartsWith("\u2328", StringComparison.Ordinal) == true)
            sent = TakeTypingOrder();
        sent ??= NextRemarkOrder();
        if (sent != null && !string.IsNullOrWhiteSpace(uid))
            sentRemarkOrders.Add(uid, sent.Value);
        return sent;
    }

    private RemarkOrder? TakeTypingOrder()
    {
        // Returns the pending typing order at most once and clears it.
        var order = typingOrder;
        typingOrder = null;
        return order;
    }

    private RemarkOrder? GetStatusRemarkOrder(string text, int status, string streamId)
    {
        const int Start = 0, End = 1, Speaking = 2, TypingStart = 3, TypingEnd = 4;
        // Speaking with text reuses the stream's order, or without a stream id the active order or
        // a new one, and remembers it as the active speech.
        if (status == Speaking && !string.IsNullOrWhiteSpace(text))
            return activeSpeechOrder = !string.IsNullOrWhiteSpace(streamId)
                ? GetStreamOrder(streamId, true)
                : activeSpeechOrder ?? NextRemarkOrder();
        if (status is Start or End)
        {
            var current = !string.IsNullOrWhiteSpace(streamId)
                ? streamOrders.TryGetValue(streamId, out var stream) && stream.Published ? (RemarkOrder?)stream.Order : null
                : activeSpeechOrder;
            // Start and End return the current order and clear the active speech only when it is
            // the same order.
            if (current == activeSpeechOrder)
                activeSpeechOrder = null;
            return current;
        }
        if (status is TypingStart or TypingEnd)
            return !string.IsNullOrWhiteSpace(text) ? typingOrder ??= NextRemarkOrder() : TakeTypingOrder();
        return null;
    }

    private bool Send(Func<WebsocketClient, string> messageFactory, string remarkUid = null)
    {
        lock (syncRoot)
        {
            // Not-running or detached sockets make every public send return false without building
            // a message.
            if (socket?.IsRunning != true)
                return false;
            var message = messageFactory(socket);
            // The metric is told before the send and again if it fails; the exception is rethrown
            // to the caller.
            responseMetric?.MessageSending(remarkUid);
            try
            {
                socket.Send(message);
            }
            catch
            {
                responseMetric?.SendFailed(remarkUid);
                throw;
            }
            return true;
        }
    }
}
#pragma warning restore CS0436
