/*
 * Plays the server side of one WebSocket connection for the SDK tests. The constructor finds a
 * free loopback port, starts an HttpListener on it and at once starts RunAsync, which waits for
 * the first request, records its path, upgrades it to a WebSocket and hands that socket to the
 * test's script. Completion is that task, so awaiting it brings out the script's exceptions and
 * failed assertions. The static helpers let a script read and send text, answer session.start and
 * finish the close handshake, and CreateClient points an SDK client at the peer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ServerWebSocket = System.Net.WebSockets.WebSocket;

namespace Selvelio.WebSocket.Sdk.Tests;

/// <summary>
/// A WebSocket peer on 127.0.0.1 that accepts one connection and runs the test's script on it.
/// </summary>
internal sealed class ScriptedWebSocketPeer : IDisposable
{
    private readonly HttpListener _listener = new();

    public ScriptedWebSocketPeer(Func<ServerWebSocket, Task> script)
    {
        // Binding port 0 lets the OS choose a free port; the probe is stopped so that HttpListener
        // can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUrl = new Uri($"http://127.0.0.1:{port}/");
        // HttpListener needs its prefix to end in a slash, which this Uri's string form has.
        _listener.Prefixes.Add(BaseUrl.ToString());
        _listener.Start();
        Completion = RunAsync(script);
    }

    public Uri BaseUrl { get; }

    /// <summary>
    /// Stays null until a request arrives, so a test can show that the client never connected.
    /// </summary>
    public string? RequestPath { get; private set; }

    /// <summary>
    /// Completes when the script has run; faults with the script's own failure.
    /// </summary>
    public Task Completion { get; }

    /// <summary>
    /// A double, so tests can pass a fraction of a second such as 0.5.
    /// </summary>
    public SelvelioStreamingClient CreateClient(double sessionStartTimeoutSeconds = 5)
    {
        return new SelvelioStreamingClient(new SelvelioStreamingClientOptions
        {
            BaseUrl = BaseUrl,
            ApiKey = "test-key",
            SessionStartTimeout = TimeSpan.FromSeconds(sessionStartTimeoutSeconds)
        });
    }

    public static Task<WebSocketReceiveResult> ReceiveAsync(ServerWebSocket socket, byte[] buffer)
    {
        return socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
    }

    /// <summary>
    /// Makes a single receive call and ignores EndOfMessage, so it returns only what that call
    /// delivered, at most 16384 bytes.
    /// </summary>
    public static async Task<string> ReceiveTextAsync(ServerWebSocket socket)
    {
        var buffer = new byte[16384];
        var result = await ReceiveAsync(socket, buffer);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    public static Task SendTextAsync(ServerWebSocket socket, string json)
    {
        return socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    /// <summary>
    /// Reads session.start and answers it with session.info.
    /// </summary>
    public static async Task<string> AcceptSessionAsync(ServerWebSocket socket)
    {
        var start = await ReceiveTextAsync(socket);
        // The fixed session ID "s-1" is the value that tests compare SessionInfo against.
        await SendTextAsync(socket, """{"type":"session.info","sessionId":"s-1","resolvedModel":"m","usedFallback":false}""");
        return start;
    }

    /// <summary>
    /// Skips messages until the client closes, answers the close, and returns the client's close status.
    /// </summary>
    public static async Task<WebSocketCloseStatus?> CloseWhenAskedAsync(ServerWebSocket socket)
    {
        var buffer = new byte[16384];
        // Text and binary frames are discarded; only a Close frame ends the loop.
        while ((await ReceiveAsync(socket, buffer)).MessageType != WebSocketMessageType.Close)
        {
        }

        // CloseStatus is read first, while it holds the status the client sent; CloseOutputAsync
        // then answers the close so the client's close handshake can finish.
        var clientCloseStatus = socket.CloseStatus;
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        socket.Dispose();
        return clientCloseStatus;
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private async Task RunAsync(Func<ServerWebSocket, Task> script)
    {
        var context = await _listener.GetContextAsync();
        RequestPath = context.Request.Url?.AbsolutePath;
        var webSocketContext = await context.AcceptWebSocketAsync(subProtocol: null);
        await script(webSocketContext.WebSocket);
    }
}
