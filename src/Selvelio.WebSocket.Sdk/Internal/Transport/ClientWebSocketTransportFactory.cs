/*
 * Builds transports from the optional socket factory. With no factory, a default ClientWebSocket
 * is used.
 */
using System;
using System.Net.WebSockets;

namespace Selvelio.WebSocket.Sdk;

internal sealed class ClientWebSocketTransportFactory : IWebSocketTransportFactory
{
    private readonly Func<ClientWebSocket>? _clientWebSocketFactory;

    public ClientWebSocketTransportFactory(Func<ClientWebSocket>? clientWebSocketFactory)
    {
        _clientWebSocketFactory = clientWebSocketFactory;
    }

    public IWebSocketTransport Create()
    {
        // A factory that returns null also falls back to a new default socket.
        return new ClientWebSocketTransport(_clientWebSocketFactory?.Invoke() ?? new ClientWebSocket());
    }
}
