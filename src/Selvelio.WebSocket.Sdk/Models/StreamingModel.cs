using System.Collections.Generic;

namespace Selvelio.WebSocket.Sdk;

/// <summary>
/// A listed product-owned speech model from GET /api/v1/speech-services/models.
/// </summary>
public sealed class StreamingModel
{
    /// <summary>
    /// Stable model identifier used as session.start payload.model.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Internal model type.
    /// </summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>
    /// Human-readable model label.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Optional public description.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Registration lifecycle status. "registered" means selectable.
    /// </summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>
    /// Resolved current version identifier.
    /// </summary>
    public string CurrentVersion { get; set; } = string.Empty;

    /// <summary>
    /// Model-level capability metadata.
    /// </summary>
    public StreamingModelCapabilities Capabilities { get; set; } = new();

    /// <summary>
    /// True when the model has deprecation metadata.
    /// </summary>
    public bool Deprecated { get; set; }

    /// <summary>
    /// Deprecation date returned by the API, when available.
    /// </summary>
    public string? DeprecationDate { get; set; }

    /// <summary>
    /// Model migration text returned with deprecation metadata.
    /// </summary>
    public string? DeprecationMessage { get; set; }
}

/// <summary>
/// Capability metadata for a streaming speech model.
/// </summary>
public sealed class StreamingModelCapabilities
{
    /// <summary>
    /// Gets or sets supported model language identifiers used with session.start config.language.
    /// </summary>
    public List<string> Languages { get; set; } = new();

    /// <summary>
    /// True when the model supports automatic language detection.
    /// </summary>
    public bool SupportsLangAutodetect { get; set; }

    /// <summary>
    /// True when the model advertises WebSocket streaming support.
    /// Listed product-owned streaming models should return true.
    /// </summary>
    public bool SupportsStreaming { get; set; }
}
