// Part of the stand-in for the Selvelio speech service: one streaming session on its WebSocket. It checks
// session.start, feeds the binary PCM16 audio to pocketsphinx and answers with partial and final results.
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Selvelio.SpeechServer;

internal sealed class SpeechSession
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly WebSocket _socket;
    private readonly SpeechServerSettings _settings;
    private readonly ModelCatalog _catalog;
    private readonly string _sessionId = Guid.NewGuid().ToString("N");
    private int _totalSegments;
    private int _totalWords;

    public SpeechSession(WebSocket socket, SpeechServerSettings settings, ModelCatalog catalog)
    {
        _socket = socket;
        _settings = settings;
        _catalog = catalog;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var (type, payload) = await ReceiveAsync(cancellationToken);
        var start = type == WebSocketMessageType.Text ? Parse(payload) : null;
        if (start?.Type != "session.start")
        {
            await FailAsync("invalid_message", "The first message must be session.start.", cancellationToken);
            return;
        }

        if (!_settings.Accepts(start.Authentication?.ApiKey, start.Authentication?.Token))
        {
            await FailAsync("unauthorized", "The apiKey or token is not valid.", cancellationToken);
            return;
        }

        var model = start.Model;
        if (!_catalog.HasModel(model))
        {
            await FailAsync("unknown_model", $"Model {model} is not served here.", cancellationToken);
            return;
        }

        var language = start.Config?.Language;
        if (!_catalog.Supports(model!, language))
        {
            await FailAsync("unsupported_language", $"Model {model} does not support language {language}.", cancellationToken);
            return;
        }

        var endpointDetection = start.Config?.EnableEndpointDetection ?? true;
        using var decoder = new PocketSphinxDecoder(_settings.ModelDirectory);
        decoder.StartUtterance();
        await SendAsync(new { type = "session.info", sessionId = _sessionId, resolvedModel = model, usedFallback = false }, cancellationToken);

        var lastHypothesis = string.Empty;
        var wasInSpeech = false;
        while (true)
        {
            (type, payload) = await ReceiveAsync(cancellationToken);
            if (type == WebSocketMessageType.Close)
            {
                return;
            }

            if (type == WebSocketMessageType.Binary)
            {
                decoder.Process(payload);
                var hypothesis = decoder.Hypothesis;
                if (hypothesis.Length > 0 && hypothesis != lastHypothesis)
                {
                    await SendAsync(new { type = "result.partial", transcript = hypothesis }, cancellationToken);
                }

                lastHypothesis = hypothesis;
                var inSpeech = decoder.InSpeech;
                if (endpointDetection && wasInSpeech && !inSpeech)
                {
                    await SendFinalAsync(decoder, cancellationToken);
                    decoder.StartUtterance();
                    lastHypothesis = string.Empty;
                }

                wasInSpeech = inSpeech;
                continue;
            }

            if (type == WebSocketMessageType.Text && Parse(payload)?.Type == "session.end")
            {
                await SendFinalAsync(decoder, cancellationToken);
                await SendAsync(new { type = "session.completed", sessionId = _sessionId, totalSegments = _totalSegments, totalWords = _totalWords }, cancellationToken);
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "session completed", cancellationToken);
                return;
            }

            await FailAsync("invalid_message", "Only binary audio and session.end are accepted after session.start.", cancellationToken);
            return;
        }
    }

    private static Envelope? Parse(byte[] payload)
    {
        try
        {
            return JsonSerializer.Deserialize<Envelope>(payload, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task SendFinalAsync(PocketSphinxDecoder decoder, CancellationToken cancellationToken)
    {
        var words = decoder.EndUtterance();
        if (words.Count == 0)
        {
            return;
        }

        await SendAsync(new
        {
            type = "result.final",
            transcript = string.Join(' ', words.Select(word => word.Word)),
            segmentIndex = _totalSegments++,
            confidence = words.Average(word => word.Confidence),
            words
        }, cancellationToken);
        _totalWords += words.Count;
    }

    private async Task FailAsync(string code, string message, CancellationToken cancellationToken)
    {
        await SendAsync(new { type = "error", code, message }, cancellationToken);
        await _socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, code, cancellationToken);
    }

    private Task SendAsync(object message, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        return _socket.SendAsync(payload, WebSocketMessageType.Text, endOfMessage: true, cancellationToken);
    }

    private async Task<(WebSocketMessageType Type, byte[] Payload)> ReceiveAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await _socket.ReceiveAsync(buffer, cancellationToken);
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        return (result.MessageType, message.ToArray());
    }

    /// <summary>
    /// The fields of session.start and session.end that the stand-in reads.
    /// </summary>
    private sealed record Envelope(string? Type, string? Model, Credentials? Authentication, SessionConfig? Config);

    private sealed record Credentials(string? ApiKey, string? Token);

    private sealed record SessionConfig(string? Language, bool EnableEndpointDetection = true);
}
