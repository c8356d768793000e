using System.Net.WebSockets;
using System.Text.Json;

namespace GarviRia.StandIn;

/// <summary>
/// The market's push channel: the WebSocket connections of signed-in users (GET /api/market/ws with
/// the Bearer token) and their focus, which makes their presence. Events go out as JSON text
/// {"type": ..., ...} in snake_case.
/// </summary>
public sealed class PushHub
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private sealed class Connection(string login, WebSocket socket)
    {
        public string Login { get; } = login;
        public WebSocket Socket { get; } = socket;
        public bool Focused { get; set; } = true;
        public SemaphoreSlim SendGate { get; } = new(1, 1);
    }

    private readonly object _gate = new();
    private readonly List<Connection> _connections = [];

    /// <summary>"online" (connected, the chat in view), "afk" (connected elsewhere) or "offline".</summary>
    public string StatusOf(string login)
    {
        lock (_gate)
        {
            var mine = _connections.Where(c => string.Equals(c.Login, login, StringComparison.OrdinalIgnoreCase)).ToList();
            if (mine.Count == 0) return "offline";
            return mine.Any(c => c.Focused) ? "online" : "afk";
        }
    }

    /// <summary>Serves one connection until it closes; presence is pushed as it opens, changes focus and ends.</summary>
    public async Task RunAsync(string login, WebSocket socket, Func<object> presence, CancellationToken ct)
    {
        var c = new Connection(login, socket);
        lock (_gate) _connections.Add(c);
        await SendAsync(null, presence()).ConfigureAwait(false);
        try
        {
            var buffer = new byte[4096];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var r = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                    break;
                }
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                // The only thing a client says: {"type":"focus","focused":true|false}.
                try
                {
                    using var doc = JsonDocument.Parse(message.ToArray());
                    if (doc.RootElement.TryGetProperty("type", out var t) && t.GetString() == "focus"
                        && doc.RootElement.TryGetProperty("focused", out var f))
                    {
                        c.Focused = f.GetBoolean();
                        await SendAsync(null, presence()).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
                message.SetLength(0);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (_gate) _connections.Remove(c);
            await SendAsync(null, presence()).ConfigureAwait(false);
        }
    }

    /// <summary>Sends the event to the connections of the given logins, or to all when logins is null.</summary>
    public async Task SendAsync(IEnumerable<string>? logins, object payload)
    {
        var to = logins == null ? null : new HashSet<string>(logins, StringComparer.OrdinalIgnoreCase);
        List<Connection> targets;
        lock (_gate) targets = _connections.Where(c => to == null || to.Contains(c.Login)).ToList();
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        foreach (var c in targets)
        {
            await c.SendGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (c.Socket.State == WebSocketState.Open)
                    await c.Socket.SendAsync(json, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
            finally
            {
                c.SendGate.Release();
            }
        }
    }
}
