/*
 * A minimal client for the back end's WebSocket protocol, whose messages are JSON arrays. Connect
 * opens the socket and reads the first message as a welcome carrying the connection id. It then
 * starts a background loop that does all further receiving. Call registers a TaskCompletionSource
 * under a fresh id before sending, and the loop completes it when a type 2 or 3 reply with that id
 * arrives. Events of type 6 go into a shared list that WaitForEvent and Events read under a lock.
 * One 60-second token bounds every wait, and disposal cancels it to end the loop.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BpimBackEnd.Tests;

/// <summary>A call answered [3, id, type, summary, details]: the exception type and its summary.</summary>
public sealed class BpimCallException(string type, string message) : Exception(message)
{
    /// <summary>
    /// The server's exception type name, for example "System.InvalidOperationException".
    /// </summary>
    public string Type { get; } = type;
}

/// <summary>
/// A client of the back end's WebSocket protocol: calls [1,id,name,args...] answered by
/// [2,id,result] or [3,id,type,summary,details]; events [6,name,args...] to subscribers ([4,name]).
/// </summary>
internal sealed class BpimClient : IAsyncDisposable
{
    private readonly ClientWebSocket m_socket = new();
    /// <summary>
    /// The timeout starts when the client is created, not for each call, so every send, receive and
    /// reply wait gives up at most 60 s after construction.
    /// </summary>
    private readonly CancellationTokenSource m_cts = new(TimeSpan.FromSeconds(60));
    /// <summary>
    /// Pending calls keyed by call id; callers add entries and the receive loop removes them, so it
    /// must be a concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonArray>> m_calls = new();
    private readonly List<JsonArray> m_events = [];
    /// <summary>
    /// ClientWebSocket allows only one send in progress at a time; this semaphore serialises sends
    /// from concurrent calls and subscriptions.
    /// </summary>
    private readonly SemaphoreSlim m_sendLock = new(1, 1);
    private Task? m_receiving;
    private int m_callId;

    public string ConnectionId { get; private set; } = "";

    public static async Task<BpimClient> Connect(int port)
    {
        var client = new BpimClient();
        await client.m_socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), client.m_cts.Token);
        // The welcome is read here, before the loop starts, so the loop never sees it; element 1
        // of the welcome is the connection id.
        var welcome = await client.Receive();
        client.ConnectionId = (string)welcome[1]!;
        client.m_receiving = Task.Run(client.ReceiveLoop);
        return client;
    }

    public async Task<JsonNode?> Call(string name, params object[] args)
    {
        // Interlocked gives ids "c1", "c2" and so on, unique within this client even when calls
        // run concurrently.
        string id = "c" + Interlocked.Increment(ref m_callId);
        // RunContinuationsAsynchronously keeps the awaiting test code off the receive loop's
        // thread, so TrySetResult returns at once and the loop keeps reading.
        var reply = new TaskCompletionSource<JsonArray>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so a reply that arrives at once still finds its
        // waiter.
        m_calls[id] = reply;
        var message = new JsonArray(1, id, name);
        // Each argument is serialised to JSON; for example, Call("Attach", 3) sends
        // [1,"c1","Attach",3].
        foreach (var arg in args)
            message.Add(JsonSerializer.SerializeToNode(arg));
        await Send(message.ToJsonString());
        var result = await reply.Task.WaitAsync(m_cts.Token);
        // For an error reply [3,id,type,summary,details], index 2 is the type and index 3 the
        // summary. For [2,id,result], index 2 is the result, which may be JSON null.
        if ((int)result[0]! == 3)
            throw new BpimCallException((string)result[2]!, (string)result[3]!);
        return result[2];
    }

    /// <summary>
    /// The server takes each message on its own task, so a round trip follows the subscription
    /// to let it land before the events it is for.
    /// </summary>
    public async Task Subscribe(string name)
    {
        await Send(new JsonArray(4, name).ToJsonString());
        await Task.Delay(100);
        await Call("GetNotifications");
    }

    public async Task<JsonArray> WaitForEvent(string name, Func<JsonArray, bool>? match = null, int within_s = 15)
    {
        // The loop fails the test once within_s seconds have passed, polling the event list every
        // 50 ms.
        for (var waited = System.Diagnostics.Stopwatch.StartNew(); ; )
        {
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(within_s), $"No {name} event came");
            lock (m_events)
            {
                // Returns the earliest matching event without removing it, so a later wait for the
                // same name can return the same event again.
                var found = m_events.FirstOrDefault(e => (string)e[1]! == name && (match == null || match(e)));
                if (found != null)
                    return found;
            }
            await Task.Delay(50, m_cts.Token);
        }
    }

    public List<JsonArray> Events(string name)
    {
        lock (m_events)
            return m_events.Where(e => (string)e[1]! == name).ToList();
    }

    private async Task Send(string json)
    {
        await m_sendLock.WaitAsync(m_cts.Token);
        try { await m_socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, m_cts.Token); }
        finally { m_sendLock.Release(); }
    }

    private async Task<JsonArray> Receive()
    {
        // Reads in 64 KiB chunks, collecting a longer message across reads until EndOfMessage.
        var buffer = new byte[1 << 16];
        var text = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await m_socket.ReceiveAsync(buffer, m_cts.Token);
            // A close frame ends receiving with a WebSocketException, which the loop treats as the
            // end of the connection.
            if (r.MessageType == WebSocketMessageType.Close)
                throw new WebSocketException("closed");
            text.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(text.ToArray())!.AsArray();
    }

    private async Task ReceiveLoop()
    {
        try
        {
            while (true)
            {
                var message = await Receive();
                int type = (int)message[0]!;
                if (type == 6)
                {
                    lock (m_events)
                        m_events.Add(message);
                }
                else if ((type == 2 || type == 3) && m_calls.TryRemove((string)message[1]!, out var reply))
                    reply.TrySetResult(message);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException)
        {
            // Every call still waiting gets the same exception, so no Call is left to wait on its
            // own.
            foreach (var reply in m_calls.Values)
                reply.TrySetException(e);
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Closing has its own 5-second limit, separate from m_cts, and a close that fails or
            // times out is ignored.
            using var close = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await m_socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", close.Token);
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException) { }
        // Cancelling ends the loop's pending ReceiveAsync; awaiting the loop lets it fail any
        // pending calls before the socket and token source are disposed.
        m_cts.Cancel();
        if (m_receiving != null)
            await m_receiving;
        m_socket.Dispose();
        m_cts.Dispose();
    }
}
