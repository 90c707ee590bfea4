/*
 * A source of new socket transports.
 */
namespace Selvelio.WebSocket.Sdk;

internal interface IWebSocketTransportFactory
{
    IWebSocketTransport Create();
}
