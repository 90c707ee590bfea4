using System.Collections.Generic;

namespace Selvelio.WebSocket.Sdk;

/// <summary>
/// Authentication material included in the WebSocket session.start envelope.
/// Exactly one of <see cref="ApiKey"/> or <see cref="Token"/> must be set.
/// </summary>
public sealed class StreamingAuthentication
{
    /// <summary>
    /// Private so instances only come from FromApiKey or FromBearerToken, each of which sets
    /// exactly one of ApiKey or Token.
    /// </summary>
    private StreamingAuthentication()
    {
    }

    /// <summary>
    /// Organization API key. Sent as envelope.authentication.apiKey.
    /// </summary>
    public string? ApiKey { get; private set; }

    /// <summary>
    /// Session bearer token. Sent as envelope.authentication.token.
    /// </summary>
    public string? Token { get; private set; }

    /// <summary>
    /// Creates API-key authentication.
    /// </summary>
    public static StreamingAuthentication FromApiKey(string apiKey)
    {
        // Whitespace-only keys are rejected as well as null and empty ones. The SDK configuration
        // exception is used instead of ArgumentException, so callers can catch all setup errors
        // the same way.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new SelvelioStreamingConfigurationException("API key cannot be empty.");
        }

        // Token stays null, so this instance carries only the API key.
        return new StreamingAuthentication { ApiKey = apiKey };
    }

    /// <summary>
    /// Creates bearer-token authentication.
    /// </summary>
    public static StreamingAuthentication FromBearerToken(string token)
    {
        // Same rule as FromApiKey: null, empty and whitespace-only tokens are all rejected.
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new SelvelioStreamingConfigurationException("Bearer token cannot be empty.");
        }

        // ApiKey stays null, so this instance carries only the bearer token.
        return new StreamingAuthentication { Token = token };
    }
}

/// <summary>
/// WebSocket envelope sent immediately after the connection is established.
/// </summary>
public sealed class StreamingSessionStart
{
    /// <summary>
    /// Creates a session.start message.
    /// </summary>
    /// <param name="Model">Model identifier from ListStreamingModelsAsync.</param>
    /// <param name="Authentication">API key or bearer-token authentication.</param>
    /// <param name="Config">Optional language, diarization, and product metadata.</param>
    public StreamingSessionStart(
        string Model,
        StreamingAuthentication Authentication,
        StreamingSessionConfig? Config = null)
    {
        // Values are stored as given, with no checks here. The client's CreateStartMessage rejects
        // a blank Model before it calls this constructor. Config may be null.
        this.Model = Model;
        this.Authentication = Authentication;
        this.Config = Config;
    }

    /// <summary>
    /// Always "session.start".
    /// </summary>
    public string Type => "session.start";

    /// <summary>
    /// Model identifier from ListStreamingModelsAsync.
    /// </summary>
    public string Model { get; }

    /// <summary>
    /// API key or bearer-token authentication.
    /// </summary>
    public StreamingAuthentication Authentication { get; }

    /// <summary>
    /// Optional language, diarization, and product metadata.
    /// </summary>
    public StreamingSessionConfig? Config { get; }
}

/// <summary>
/// Optional session configuration for session.start.config.
/// </summary>
public sealed class StreamingSessionConfig
{
    /// <summary>
    /// Explicit model language, or "auto" when supported by the selected model.
    /// </summary>
    public string? Language { get; set; }

    /// <summary>
    /// Defaults to true and controls endpointing/final result emission.
    /// </summary>
    public bool EnableEndpointDetection { get; set; } = true;

    /// <summary>
    /// True to retain user audio, an agent-capability output that is not billed by this API.
    /// </summary>
    public bool RecordAudio { get; set; }

    /// <summary>
    /// Optional speaker diarization configuration.
    /// </summary>
    public StreamingDiarizationOptions? Diarization { get; set; }

    /// <summary>
    /// Optional JSON metadata for agent-side processing. Maximum serialized size
    /// is 4KB.
    /// </summary>
    public IDictionary<string, object?>? Metadata { get; set; }
}

/// <summary>
/// A parsed server-to-client WebSocket JSON message.
/// </summary>
public abstract class SelvelioStreamingMessage
{
    /// <summary>
    /// Creates a parsed server message.
    /// </summary>
    /// <param name="type">The JSON message type.</param>
    internal SelvelioStreamingMessage(string type)
    {
        // Each derived constructor passes a fixed type string, so a message's Type always matches
        // its CLR class. The constructor is internal, so only this assembly can add message types.
        Type = type;
    }

    /// <summary>
    /// The JSON message type.
    /// </summary>
    public string Type { get; }
}

/// <summary>
/// Server session response after the model resolves.
/// </summary>
public sealed class SessionInfoMessage : SelvelioStreamingMessage
{
    /// <summary>
    /// Creates a session.info message.
    /// </summary>
    public SessionInfoMessage()
        : base("session.info")
    {
    }

    /// <summary>
    /// Server-assigned stable session identifier.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Model actually selected for this session.
    /// </summary>
    public string ResolvedModel { get; set; } = string.Empty;

    /// <summary>
    /// True when the resolved model differs from the requested model.
    /// </summary>
    public bool UsedFallback { get; set; }
}

/// <summary>
/// Server response: partial hypothesis for the current audio window.
/// </summary>
public sealed class PartialResultMessage : SelvelioStreamingMessage
{
    /// <summary>
    /// Creates a partial result message.
    /// </summary>
    public PartialResultMessage()
        : base("result.partial")
    {
    }

    /// <summary>
    /// Current partial transcript text.
    /// </summary>
    public string Transcript { get; set; } = string.Empty;

    /// <summary>
    /// Optional word detail for the current partial window.
    /// </summary>
    public List<WordTiming> Words { get; set; } = new();
}

/// <summary>
/// Server response: finalized utterance result.
/// </summary>
public sealed class FinalResultMessage : SelvelioStreamingMessage
{
    /// <summary>
    /// Creates a final result message.
    /// </summary>
    public FinalResultMessage()
        : base("result.final")
    {
    }

    /// <summary>
    /// Final utterance transcript.
    /// </summary>
    public string Transcript { get; set; } = string.Empty;

    /// <summary>
    /// Zero-based utterance sequence number.
    /// </summary>
    public int SegmentIndex { get; set; }

    /// <summary>
    /// Final segment confidence from 0.0 to 1.0.
    /// </summary>
    public double Confidence { get; set; }

    /// <summary>
    /// Word timings, confidence, and optional diarization tags.
    /// </summary>
    public List<WordTiming> Words { get; set; } = new();
}

/// <summary>
/// Server response: session ended normally.
/// </summary>
public sealed class SessionCompletedMessage : SelvelioStreamingMessage
{
    /// <summary>
    /// Creates a session.completed message.
    /// </summary>
    public SessionCompletedMessage()
        : base("session.completed")
    {
    }

    /// <summary>
    /// Session identifier, matching session.info.
    /// </summary>
    public string SessionId { get; set; } = string.Empty;

    /// <summary>
    /// Total finalized segments.
    /// </summary>
    public int TotalSegments { get; set; }

    /// <summary>
    /// Total finalized words.
    /// </summary>
    public int TotalWords { get; set; }
}

/// <summary>
/// Server response: terminal session error.
/// </summary>
public sealed class ErrorMessage : SelvelioStreamingMessage
{
    /// <summary>
    /// Creates an error message.
    /// </summary>
    public ErrorMessage()
        : base("error")
    {
    }

    /// <summary>
    /// Machine-readable error code from the server.
    /// </summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Human-readable error detail.
    /// </summary>
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Word-level timing, confidence, and optional diarization tag.
/// </summary>
public sealed class WordTiming
{
    /// <summary>
    /// Word start time in seconds.
    /// </summary>
    public double StartSeconds { get; set; }

    /// <summary>
    /// Word end time in seconds.
    /// </summary>
    public double EndSeconds { get; set; }

    /// <summary>
    /// ASR word confidence from 0.0 to 1.0.
    /// </summary>
    public double Confidence { get; set; }

    /// <summary>
    /// Speaker tag when diarization is enabled.
    /// </summary>
    public int? SpeakerTag { get; set; }

    /// <summary>
    /// Recognized word text.
    /// </summary>
    public string Word { get; set; } = string.Empty;
}
