using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace GarviRia.Operator.Services;

// The push channel: a WebSocket to api/market/ws, reopened after a pause while the session lasts.
// The server's events are raised on the UI dispatcher.
public sealed partial class MarketService
{
    /// <summary>
    /// The pause before every new connection attempt, including after the server closes the socket
    /// cleanly.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);

    public event Action<MarketMessageInfo>? MessageReceived, MessageEdited;
    /// <summary>(messageId, channel)</summary>
    public event Action<long, string>? MessageDeleted;
    /// <summary>(messageId, channel, the message's whole reaction list)</summary>
    public event Action<long, string, IReadOnlyList<MarketReactionInfo>>? ReactionsUpdated;
    /// <summary>(seller's login, new rating)</summary>
    public event Action<string, MarketRatingInfo>? RatingUpdated;
    /// <summary>(groupId, login)</summary>
    public event Action<long, string>? GroupMemberJoined, GroupMemberLeft;
    public event Action<MarketLotInfo>? LotUpdated;
    /// <summary>Everybody's presence, whenever someone's changes.</summary>
    public event Action<IReadOnlyList<MarketPresenceUser>>? PresenceChanged;
    public event Action<MarketConnectionState>? StatusChanged;

    private readonly object _pushGate = new();
    private CancellationTokenSource? _pushCts;
    private ClientWebSocket? _ws;
    /// <summary>
    /// Lets only one send run at a time, since a ClientWebSocket allows only one send in progress.
    /// </summary>
    private readonly SemaphoreSlim _wsSend = new(1, 1);
    /// <summary>
    /// Volatile because it is written on the caller's thread and read by sends on pool threads.
    /// </summary>
    private volatile bool _focused = true;
    private MarketConnectionState _pushState = MarketConnectionState.Disconnected;

    /// <summary>Opens the push channel for the current session; does nothing while it is already open or opening.</summary>
    public void Connect()
    {
        lock (_pushGate)
        {
            // A non-null _pushCts means a loop is running or starting.
            if (_disposed || _pushCts != null || string.IsNullOrEmpty(_token)) return;
            _pushCts = new CancellationTokenSource();
            var ct = _pushCts.Token;
            // The loop keeps the token it started with; a new session restarts the loop through
            // OnSessionChanged.
            string token = _token;
            _ = Task.Run(() => PushLoopAsync(token, ct));
        }
    }

    /// <summary>Tells the server whether the chat is in view (online) or not (afk).</summary>
    public void SetFocused(bool focused)
    {
        _focused = focused;
        var ws = _ws;
        // When no socket is open the flag is not lost; it is sent right after the next connect.
        if (ws != null) _ = SendFocusAsync(ws);
    }

    partial void OnSessionChanged()
    {
        // A new sign-in reopens a running channel with the new token; signing out closes it.
        if (StopPush() && !string.IsNullOrEmpty(_token)) Connect();
    }

    partial void OnDisposing()
    {
        StopPush();
    }

    /// <summary>Closes the channel; true when it was open or opening.</summary>
    private bool StopPush()
    {
        CancellationTokenSource? cts;
        ClientWebSocket? ws;
        lock (_pushGate)
        {
            // Both fields are taken and cleared under the lock, so the loop cannot publish a
            // socket that is closed outside it.
            cts = _pushCts;
            ws = _ws;
            _pushCts = null;
            _ws = null;
        }
        if (cts == null) return false;
        if (ws != null)
            _ = CloseThenCancelAsync(ws, cts);
        else
            cts.Cancel();
        // Reported here because the loop's finally skips reporting once it is cancelled.
        SetPushState(MarketConnectionState.Disconnected);
        return true;
    }

    private static async Task CloseThenCancelAsync(ClientWebSocket ws, CancellationTokenSource cts)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        cts.Cancel();
    }

    private Uri PushUri()
    {
        var b = new UriBuilder(new Uri(new Uri(_settings.ServerUrl.TrimEnd('/') + "/"), "api/market/ws"));
        b.Scheme = b.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        return b.Uri;
    }

    private async Task PushLoopAsync(string token, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            SetPushState(MarketConnectionState.Connecting);
            ClientWebSocket? current = null;
            try
            {
                using var ws = current = new ClientWebSocket();
                ws.Options.SetRequestHeader("Authorization", "Bearer " + token);
                await ws.ConnectAsync(PushUri(), ct).ConfigureAwait(false);
                // StopPush may have run during ConnectAsync; publishing the socket after it would
                // leave one that StopPush never saw. break exits and the using disposes the
                // socket.
                lock (_pushGate)
                {
                    if (ct.IsCancellationRequested) break;
                    _ws = ws;
                }
                SetPushState(MarketConnectionState.Connected);
                await SendFocusAsync(ws).ConfigureAwait(false);
                await ReceiveLoopAsync(ws, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException)
            {
                System.Diagnostics.Debug.WriteLine($"[Market] push: {ex.Message}");
            }
            finally
            {
                lock (_pushGate)
                {
                    // Clears the field only if it still holds this loop's socket.
                    if (ReferenceEquals(_ws, current)) _ws = null;
                }
                // A channel closed on purpose was reported by StopPush already.
                if (!ct.IsCancellationRequested) SetPushState(MarketConnectionState.Disconnected);
            }
            // Cancelling during the pause ends the loop.
            try { await Task.Delay(ReconnectDelay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Frames are read in 16 KB chunks and gathered until EndOfMessage. Only text messages are
        // dispatched; the rest are dropped.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            // A close from the server ends this socket; the outer loop reconnects after the pause.
            if (r.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            if (r.MessageType == WebSocketMessageType.Text)
                Dispatch(message.ToArray());
            message.SetLength(0);
        }
    }

    private async Task SendFocusAsync(ClientWebSocket ws)
    {
        // The message looks like {"type":"focus","focused":true}.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new { type = "focus", focused = _focused }, ServerJson.Options);
        await _wsSend.WaitAsync().ConfigureAwait(false);
        try
        {
            // If the socket is no longer open the flag is dropped; the next connect sends it
            // again.
            if (ws.State == WebSocketState.Open)
                await ws.SendAsync(json, WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        finally
        {
            _wsSend.Release();
        }
    }

    /// <summary>One pushed event: {"type": ..., fields of that event}.</summary>
    private void Dispatch(byte[] json)
    {
        try
        {
            DispatchCore(json);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            System.Diagnostics.Debug.WriteLine($"[Market] push event skipped: {ex.Message}");
        }
    }

    private void DispatchCore(byte[] json)
    {
        using var doc = JsonDocument.Parse(json);
        var e = doc.RootElement;
        // An event with no type, or a type not listed below, is ignored.
        string type = e.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
        // GetProperty throws KeyNotFoundException for a missing field, which Dispatch catches.
        T Get<T>(string name) => e.GetProperty(name).Deserialize<T>(ServerJson.Options)!;
        switch (type)
        {
            case "message":
                // Values are read on the socket thread before the handler is posted to the UI
                // dispatcher.
                var received = Get<MarketMessageInfo>("message");
                Raise(() => MessageReceived?.Invoke(received));
                break;
            case "edit":
                var edited = Get<MarketMessageInfo>("message");
                Raise(() => MessageEdited?.Invoke(edited));
                break;
            case "delete":
                long deletedId = e.GetProperty("id").GetInt64();
                string deletedChannel = Get<string>("channel");
                Raise(() => MessageDeleted?.Invoke(deletedId, deletedChannel));
                break;
            case "reactions":
                long reactedId = e.GetProperty("id").GetInt64();
                string reactedChannel = Get<string>("channel");
                var reactions = Get<List<MarketReactionInfo>>("reactions");
                Raise(() => ReactionsUpdated?.Invoke(reactedId, reactedChannel, reactions));
                break;
            case "rating":
                string seller = Get<string>("login");
                var rating = Get<MarketRatingInfo>("rating");
                Raise(() => RatingUpdated?.Invoke(seller, rating));
                break;
            case "member_joined":
            case "member_left":
                long groupId = e.GetProperty("group_id").GetInt64();
                string member = Get<string>("login");
                if (type == "member_joined") Raise(() => GroupMemberJoined?.Invoke(groupId, member));
                else Raise(() => GroupMemberLeft?.Invoke(groupId, member));
                break;
            case "lot":
                var lot = Get<MarketLotInfo>("lot");
                Raise(() => LotUpdated?.Invoke(lot));
                break;
            case "presence":
                var users = Get<List<MarketPresenceUser>>("users");
                Raise(() => PresenceChanged?.Invoke(users));
                break;
        }
    }

    private void SetPushState(MarketConnectionState state)
    {
        lock (_pushGate)
        {
            // Only real changes are raised, so repeated Disconnected reports from StopPush and the
            // loop become one.
            if (_pushState == state) return;
            _pushState = state;
        }
        Raise(() => StatusChanged?.Invoke(state));
    }

    private void Raise(Action raise)
    {
        // Disposal is checked before posting and again when the action runs, since it can happen
        // in between.
        if (_disposed) return;
        _dispatcher.InvokeAsync(() =>
        {
            if (!_disposed) raise();
        });
    }
}
