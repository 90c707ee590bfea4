using System.Collections.Generic;

namespace Selvelio.WebSocket.Sdk;

/// <summary>
/// Options for opening a WebSocket speech session.
/// </summary>
public sealed class StreamingSessionOptions
{
    /// <summary>
    /// Gets or sets the model identifier from ListStreamingModelsAsync.Id.
    /// </summary>
    public string? Model { get; set; }

    /// <summary>
    /// Optional model language. Use the model capability list, for example "en".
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
/// Speaker diarization configuration included in session.start.
/// </summary>
public sealed class StreamingDiarizationOptions
{
    /// <summary>
    /// True to enable diarization.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Optional maximum speaker count. Must be greater than zero when provided.
    /// </summary>
    public int? MaxSpeakers { get; set; }
}
