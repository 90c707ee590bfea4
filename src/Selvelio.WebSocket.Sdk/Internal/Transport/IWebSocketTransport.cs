/*
 * A socket connection reduced to whole-message send, receive, connect and close, plus state and
 * disposal.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Selvelio.WebSocket.Sdk;

internal interface IWebSocketTransport : IDisposable
{
    WebSocketState State { get; }

    Task ConnectAsync(Uri uri, CancellationToken cancellationToken);

    Task SendTextAsync(string message, CancellationToken cancellationToken);

    Task SendBinaryAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a full text or binary message, or a close result.
    /// </summary>
    Task<WebSocketTransportMessage> ReceiveAsync(CancellationToken cancellationToken);

    Task CloseAsync(WebSocketCloseStatus closeStatus, string? statusDescription, CancellationToken cancellationToken);
}
