using System;
using System.Net;

namespace Selvelio.WebSocket.Sdk;

/// <summary>
/// Base exception for Selvelio streaming SDK failures.
/// </summary>
public class SelvelioStreamingException : Exception
{
    /// <summary>
    /// Creates a streaming SDK exception.
    /// </summary>
    public SelvelioStreamingException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Creates a streaming SDK exception with an inner exception.
    /// </summary>
    public SelvelioStreamingException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Raised when SDK configuration is invalid before a request can be sent.
/// </summary>
public sealed class SelvelioStreamingConfigurationException : SelvelioStreamingException
{
    /// <summary>
    /// Creates a configuration validation exception.
    /// </summary>
    public SelvelioStreamingConfigurationException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Raised when model discovery returns a non-success HTTP response.
/// </summary>
public sealed class SelvelioStreamingRestException : SelvelioStreamingException
{
    /// <summary>
    /// Creates an HTTP discovery exception.
    /// </summary>
    public SelvelioStreamingRestException(HttpStatusCode statusCode, string responseBody)
        : base($"Selvelio model discovery failed with HTTP {(int)statusCode} ({statusCode}).")
    {
        // The status is kept as the enum, while the message shows both its number and name, e.g.
        // "HTTP 404 (NotFound)".
        StatusCode = statusCode;
        // The raw body is stored only here and never copied into Message, so logging the exception
        // text leaves out server-supplied content.
        ResponseBody = responseBody;
    }

    /// <summary>
    /// Gets the HTTP status code returned by the server.
    /// </summary>
    public HttpStatusCode StatusCode { get; }

    /// <summary>
    /// Gets the raw response body returned by the server.
    /// </summary>
    public string ResponseBody { get; }
}

/// <summary>
/// Raised when the SDK receives malformed or unexpected server protocol data.
/// </summary>
public sealed class SelvelioStreamingProtocolException : SelvelioStreamingException
{
    /// <summary>
    /// Creates a protocol validation exception.
    /// </summary>
    public SelvelioStreamingProtocolException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Creates a protocol validation exception with an inner exception.
    /// </summary>
    public SelvelioStreamingProtocolException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Raised when the SDK cannot connect, send, receive, or close the WebSocket safely.
/// </summary>
public sealed class SelvelioStreamingWebSocketException : SelvelioStreamingException
{
    /// <summary>
    /// Creates a WebSocket transport exception.
    /// </summary>
    public SelvelioStreamingWebSocketException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
