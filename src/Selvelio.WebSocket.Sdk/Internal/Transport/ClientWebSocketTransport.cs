/*
 * Wraps a ClientWebSocket so that each outgoing string or byte block goes out as one complete
 * frame, and incoming fragments are joined back into whole messages. Connecting, closing and
 * reading the state go straight to the socket. The transport owns that socket and disposes it.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Selvelio.WebSocket.Sdk;

internal sealed class ClientWebSocketTransport : IWebSocketTransport, IDisposable
{
    /// <summary>
    /// Size of each read chunk. Longer messages take several reads: a 20000-byte message needs at
    /// least three (8192, 8192, 3616).
    /// </summary>
    private const int ReceiveBufferSize = 8192;

    private readonly ClientWebSocket _socket;

    public ClientWebSocketTransport(ClientWebSocket socket)
    {
        _socket = socket;
    }

    public WebSocketState State => _socket.State;

    public Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
    {
        return _socket.ConnectAsync(uri, cancellationToken);
    }

    public Task SendTextAsync(string message, CancellationToken cancellationToken)
    {
        // Text frames carry UTF-8 bytes, so the string is encoded before sending.
        var payload = Encoding.UTF8.GetBytes(message);
        return _socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
    }

    public Task SendBinaryAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken)
    {
        // ArraySegment needs a real array, so the memory is copied into one.
        var payload = message.ToArray();
        return _socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
    }

    public async Task<WebSocketTransportMessage> ReceiveAsync(CancellationToken cancellationToken)
    {
        // Each call gets its own buffer and stream, so calls do not share state.
        var buffer = new byte[ReceiveBufferSize];
        using var memory = new MemoryStream();

        WebSocketReceiveResult result;
        do
        {
            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close frame ends the read at once, and any fragments already gathered are
                // dropped.
                return WebSocketTransportMessage.Close(result.CloseStatus, result.CloseStatusDescription);
            }

            if (result.Count > 0)
            {
                memory.Write(buffer, 0, result.Count);
            }
        }
        while (!result.EndOfMessage);

        // The message type comes from the final frame, and the whole payload is returned as a
        // fresh array.
        return result.MessageType == WebSocketMessageType.Text
            ? WebSocketTransportMessage.Text(memory.ToArray())
            : WebSocketTransportMessage.Binary(memory.ToArray());
    }

    public Task CloseAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken)
    {
        return _socket.CloseAsync(closeStatus, statusDescription, cancellationToken);
    }

    public void Dispose()
    {
        _socket.Dispose();
    }
}
