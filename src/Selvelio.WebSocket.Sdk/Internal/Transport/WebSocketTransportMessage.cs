/*
 * Holds the immutable result of one receive: either a data message with its payload, or a close
 * with its status. The constructor is private, so only the three factory methods make instances.
 * This keeps the close fields null for data and the payload empty for a close.
 */
using System;
using System.Net.WebSockets;

namespace Selvelio.WebSocket.Sdk;

internal sealed class WebSocketTransportMessage
{
    private WebSocketTransportMessage(
        WebSocketMessageType messageType,
        ReadOnlyMemory<byte> payload,
        WebSocketCloseStatus? closeStatus,
        string? closeStatusDescription)
    {
        MessageType = messageType;
        Payload = payload;
        CloseStatus = closeStatus;
        CloseStatusDescription = closeStatusDescription;
    }

    public WebSocketMessageType MessageType { get; }

    /// <summary>
    /// Text payloads stay as raw UTF-8 bytes and are not decoded here.
    /// </summary>
    public ReadOnlyMemory<byte> Payload { get; }

    /// <summary>
    /// Null for text and binary messages. It can also be null on a close that carried no status.
    /// </summary>
    public WebSocketCloseStatus? CloseStatus { get; }

    public string? CloseStatusDescription { get; }

    public static WebSocketTransportMessage Text(byte[] payload)
    {
        return new WebSocketTransportMessage(WebSocketMessageType.Text, payload, closeStatus: null, closeStatusDescription: null);
    }

    public static WebSocketTransportMessage Binary(byte[] payload)
    {
        return new WebSocketTransportMessage(WebSocketMessageType.Binary, payload, closeStatus: null, closeStatusDescription: null);
    }

    public static WebSocketTransportMessage Close(WebSocketCloseStatus? closeStatus, string? closeStatusDescription)
    {
        return new WebSocketTransportMessage(WebSocketMessageType.Close, ReadOnlyMemory<byte>.Empty, closeStatus, closeStatusDescription);
    }
}
