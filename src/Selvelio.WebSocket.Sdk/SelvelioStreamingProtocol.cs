/*
 * Converts between SDK objects and the JSON text used by the streaming endpoint and the model
 * listing. Outgoing session.start and session.end messages are written here. Each incoming text
 * frame is dispatched on its type field to one concrete message class. One shared options instance
 * governs both directions, and JSON parse failures on reading are rethrown as
 * SelvelioStreamingProtocolException.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selvelio.WebSocket.Sdk;

/// <summary>
/// Low-level protocol helpers for the Selvelio streaming WebSocket envelope.
/// Most applications should use <see cref="SelvelioStreamingClient"/> instead.
/// </summary>
public static class SelvelioStreamingProtocol
{
    /// <summary>
    /// Names are written in camelCase and read case-insensitively, and null properties are omitted.
    /// For an API-key start, the token property is left out of the authentication object.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    /// <summary>
    /// Serializes a session.start message.
    /// </summary>
    public static string SerializeSessionStart(StreamingSessionStart start)
    {
        if (start is null)
        {
            throw new ArgumentNullException(nameof(start));
        }

        return JsonSerializer.Serialize(start, JsonOptions);
    }

    /// <summary>
    /// Serializes a session.end message.
    /// </summary>
    public static string SerializeSessionEnd()
    {
        return """{"type":"session.end"}""";
    }

    /// <summary>
    /// Deserializes one server WebSocket text message.
    /// </summary>
    public static SelvelioStreamingMessage DeserializeServerMessage(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new SelvelioStreamingProtocolException("Received an empty WebSocket text message.");
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // A well-formed object without a type field is rejected; this exception is not a
            // JsonException, so it passes the catch below unchanged.
            if (!document.RootElement.TryGetProperty("type", out var typeElement))
            {
                throw new SelvelioStreamingProtocolException("Received a server message without a 'type' field.");
            }

            var type = typeElement.GetString();
            // The root is taken as raw text and deserialized again into the matching class. The
            // type value is not bound back because Type has no setter; each class sets Type in its
            // own constructor.
            var raw = document.RootElement.GetRawText();

            // Unknown types throw instead of being skipped, and that ends the session's receive
            // loop.
            return type switch
            {
                "session.info" => Deserialize<SessionInfoMessage>(raw),
                "result.partial" => Deserialize<PartialResultMessage>(raw),
                "result.final" => Deserialize<FinalResultMessage>(raw),
                "session.completed" => Deserialize<SessionCompletedMessage>(raw),
                "error" => Deserialize<ErrorMessage>(raw),
                _ => throw new SelvelioStreamingProtocolException($"Unknown server message type '{type}'.")
            };
        }
        catch (JsonException exception)
        {
            throw new SelvelioStreamingProtocolException(
                "Received invalid JSON from the Selvelio streaming endpoint.",
                exception);
        }
    }

    /// <summary>
    /// Expects a JSON array at the root; the literal null yields an empty list.
    /// </summary>
    internal static List<StreamingModel> DeserializeModels(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<List<StreamingModel>>(json, JsonOptions)
                ?? new List<StreamingModel>();
        }
        catch (JsonException exception)
        {
            throw new SelvelioStreamingProtocolException(
                "The Selvelio model discovery response was not valid JSON.",
                exception);
        }
    }

    private static T Deserialize<T>(string raw)
    {
        var value = JsonSerializer.Deserialize<T>(raw, JsonOptions);
        if (value is null)
        {
            throw new SelvelioStreamingProtocolException($"Failed to deserialize server message as {typeof(T).Name}.");
        }

        return value;
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }
}
