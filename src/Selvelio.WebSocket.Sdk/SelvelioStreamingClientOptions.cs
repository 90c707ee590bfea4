using System;
using System.Net.Http;
using System.Net.WebSockets;

namespace Selvelio.WebSocket.Sdk;

/// <summary>
/// Configuration for <see cref="SelvelioStreamingClient"/>.
/// </summary>
public sealed class SelvelioStreamingClientOptions
{
    /// <summary>
    /// Gets or sets the API origin.
    /// The SDK adds the product endpoint path.
    /// </summary>
    public Uri? BaseUrl { get; set; }

    /// <summary>
    /// Gets or sets an organization API key sent as X-API-Key.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Gets or sets a bearer token sent during the session.start envelope when ApiKey is empty.
    /// </summary>
    public string? BearerToken { get; set; }

    /// <summary>
    /// Gets or sets an HTTP client used for model discovery. Dispose ownership stays with the caller.
    /// </summary>
    public HttpClient? HttpClient { get; set; }

    /// <summary>
    /// Gets or sets a factory for the WebSocket implementation. Use this only for advanced testing or platform hooks.
    /// </summary>
    public Func<ClientWebSocket>? ClientWebSocketFactory { get; set; }

    /// <summary>
    /// Gets or sets the maximum time to wait for the server's session.info response.
    /// </summary>
    public TimeSpan SessionStartTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Gets or sets the maximum time to wait while disposing an open session.
    /// </summary>
    public TimeSpan WebSocketCloseTimeout { get; set; } = TimeSpan.FromSeconds(5);
}
