/*
 * Tests SelvelioStreamingSession against a ScriptedWebSocketPeer whose lambda plays the server.
 * The order the tests follow is: StartSessionAsync sends session.start and returns once
 * session.info arrives; SendAudioAsync sends binary frames; CompleteAsync sends session.end;
 * server messages come through Messages until session.completed or an error; disposing closes the
 * socket. Most scripts end in CloseWhenAskedAsync, which only returns after the client closes, so
 * tests dispose the session before awaiting peer.Completion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Selvelio.WebSocket.Sdk.Tests.ScriptedWebSocketPeer;

namespace Selvelio.WebSocket.Sdk.Tests;

public sealed class SelvelioStreamingSessionTests
{
    /// <summary>
    /// A model is the only option these tests need.
    /// </summary>
    private static readonly StreamingSessionOptions SessionOptions = new() { Model = "m" };

    [Fact]
    public async Task StartSessionAsync_SendsSessionStartAndWaitsForSessionInfo()
    {
        string? start = null;
        // Keeps the raw session.start text for the assertion below, then answers the client's
        // close.
        using var peer = new ScriptedWebSocketPeer(async socket =>
        {
            start = await AcceptSessionAsync(socket);
            await CloseWhenAskedAsync(socket);
        });
        using var client = peer.CreateClient();

        await using var session = await client.StartSessionAsync(new StreamingSessionOptions
        {
            Model = "m",
            Language = "en",
            EnableEndpointDetection = false,
            RecordAudio = true,
            Diarization = new StreamingDiarizationOptions { Enabled = true, MaxSpeakers = 2 },
            Metadata = new Dictionary<string, object?> { ["caller"] = "tests" }
        });

        Assert.Equal("s-1", session.SessionInfo!.SessionId);
        Assert.Equal("/api/v1/speech-services/stream", peer.RequestPath);
        // Keys are camelCase in a fixed order, the API key is sent as authentication.apiKey,
        // enableEndpointDetection false is written rather than left out, and metadata passes
        // through as given.
        Assert.Equal(
            """{"type":"session.start","model":"m","authentication":{"apiKey":"test-key"},"config":{"language":"en","enableEndpointDetection":false,"recordAudio":true,"diarization":{"enabled":true,"maxSpeakers":2},"metadata":{"caller":"tests"}}}""",
            start);
    }

    /// <summary>
    /// The rows give no model, and diarization enabled with MaxSpeakers 0.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("m", 0)]
    public async Task StartSessionAsync_RefusesInvalidOptionsBeforeConnecting(string? model, int? maxSpeakers)
    {
        using var peer = new ScriptedWebSocketPeer(_ => Task.CompletedTask);
        using var client = peer.CreateClient();
        var options = new StreamingSessionOptions
        {
            Model = model,
            Diarization = new StreamingDiarizationOptions { Enabled = true, MaxSpeakers = maxSpeakers }
        };

        await Assert.ThrowsAsync<SelvelioStreamingConfigurationException>(() => client.StartSessionAsync(options));
        // Still null, so the options were refused before any request reached the peer.
        Assert.Null(peer.RequestPath);
    }

    /// <summary>
    /// An error before session.info must appear in the exception text as code and message
    /// ("unauthorized: bad key"). A close is reported as closing before session.info. The silence
    /// case sends nothing, so it ends at the session-start timeout.
    /// </summary>
    [Theory]
    [InlineData("error", "before startup: unauthorized: bad key")]
    [InlineData("close", "closed before session.info")]
    [InlineData("silence", "Timed out waiting for session.info")]
    public async Task StartSessionAsync_FailsWithoutSessionInfo(string answer, string expected)
    {
        using var peer = new ScriptedWebSocketPeer(async socket =>
        {
            await ReceiveTextAsync(socket);
            if (answer == "error")
            {
                await SendTextAsync(socket, """{"type":"error","code":"unauthorized","message":"bad key"}""");
            }
            else if (answer == "close")
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "no", CancellationToken.None);
            }
        });
        // Half a second keeps the silence case short.
        using var client = peer.CreateClient(sessionStartTimeoutSeconds: 0.5);

        var exception = await Assert.ThrowsAsync<SelvelioStreamingProtocolException>(
            () => client.StartSessionAsync(SessionOptions));

        Assert.Contains(expected, exception.Message);
    }

    [Fact]
    public async Task SendAudioAsync_SendsBinaryFramesAndRefusesBadOrLateFrames()
    {
        byte[]? received = null;
        using var peer = new ScriptedWebSocketPeer(async socket =>
        {
            await AcceptSessionAsync(socket);
            // Sixteen bytes is enough room for the four-byte frame sent below.
            var buffer = new byte[16];
            var result = await ReceiveAsync(socket, buffer);
            // Only a binary frame is kept; anything else leaves null and fails the final
            // assertion.
            received = result.MessageType == WebSocketMessageType.Binary ? buffer[..result.Count] : null;
            await CloseWhenAskedAsync(socket);
        });
        using var client = peer.CreateClient();
        await using var session = await client.StartSessionAsync(SessionOptions);

        await session.SendAudioAsync(new byte[] { 1, 0, 255, 127 });
        // An empty frame and one byte over MaxAudioFrameBytes are refused as bad arguments.
        await Assert.ThrowsAsync<SelvelioStreamingConfigurationException>(() => session.SendAudioAsync(Array.Empty<byte>()));
        await Assert.ThrowsAsync<SelvelioStreamingConfigurationException>(
            () => session.SendAudioAsync(new byte[SelvelioStreamingSession.MaxAudioFrameBytes + 1]));
        await session.CompleteAsync();
        // After CompleteAsync, audio is refused as a protocol error, not a bad argument.
        await Assert.ThrowsAsync<SelvelioStreamingProtocolException>(() => session.SendAudioAsync(new byte[2]));

        // Disposed here as well as by await using, so the peer's close wait can end before
        // Completion is awaited; this also means disposal must allow a second call.
        await session.DisposeAsync();
        await peer.Completion;
        Assert.Equal(new byte[] { 1, 0, 255, 127 }, received);
    }

    [Fact]
    public async Task Messages_ArriveInServerOrderAndCompleteAfterSessionCompleted()
    {
        string? end = null;
        WebSocketCloseStatus? closeStatus = null;
        using var peer = new ScriptedWebSocketPeer(async socket =>
        {
            await AcceptSessionAsync(socket);
            // The partial result is sent before session.end is read, so it arrives while the
            // session is still open.
            await SendTextAsync(socket, """{"type":"result.partial","transcript":"hello"}""");
            end = await ReceiveTextAsync(socket);
            await SendTextAsync(socket, """
                {"type":"result.final","transcript":"hello world","segmentIndex":0,"confidence":0.9,
                 "words":[{"word":"hello","startSeconds":0.1,"endSeconds":0.5,"confidence":0.8,"speakerTag":1}]}
                """);
            await SendTextAsync(socket, """{"type":"session.completed","sessionId":"s-1","totalSegments":1,"totalWords":2}""");
            closeStatus = await CloseWhenAskedAsync(socket);
        });
        using var client = peer.CreateClient();
        var session = await client.StartSessionAsync(SessionOptions);

        await session.CompleteAsync();
        // A second CompleteAsync must not throw.
        await session.CompleteAsync();
        // Returns only when the Messages stream finishes, which here must follow
        // session.completed.
        var messages = await ReadAllMessagesAsync(session);

        await session.DisposeAsync();
        await peer.Completion;
        Assert.Equal("""{"type":"session.end"}""", end);
        // session.info itself is the first message in the stream.
        Assert.Equal(
            new[] { "session.info", "result.partial", "result.final", "session.completed" },
            messages.Select(message => message.Type));
        var final = Assert.IsType<FinalResultMessage>(messages[2]);
        Assert.Equal(("hello world", 0, 0.9), (final.Transcript, final.SegmentIndex, final.Confidence));
        var word = Assert.Single(final.Words);
        // The cast to int? makes the tuple's types match the nullable SpeakerTag.
        Assert.Equal(("hello", 0.1, 0.5, 0.8, (int?)1), (word.Word, word.StartSeconds, word.EndSeconds, word.Confidence, word.SpeakerTag));
        // The server's total of 2 comes through as sent, though the final result held one word.
        Assert.Equal(2, Assert.IsType<SessionCompletedMessage>(messages[3]).TotalWords);
        Assert.Equal(WebSocketCloseStatus.NormalClosure, closeStatus);
    }

    [Fact]
    public async Task Messages_CompleteAfterErrorAndSessionRefusesFurtherUse()
    {
        // Sends an error right after session.info and then waits for the client's close.
        using var peer = new ScriptedWebSocketPeer(async socket =>
        {
            await AcceptSessionAsync(socket);
            await SendTextAsync(socket, """{"type":"error","code":"model_failed","message":"decoder stopped"}""");
            await CloseWhenAskedAsync(socket);
        });
        using var client = peer.CreateClient();
        await using var session = await client.StartSessionAsync(SessionOptions);

        var messages = await ReadAllMessagesAsync(session);

        // The stream must end with the error message.
        Assert.Equal("decoder stopped", Assert.IsType<ErrorMessage>(messages[^1]).Message);
        // After the error, both audio and completion are refused as protocol errors.
        await Assert.ThrowsAsync<SelvelioStreamingProtocolException>(() => session.SendAudioAsync(new byte[2]));
        await Assert.ThrowsAsync<SelvelioStreamingProtocolException>(() => session.CompleteAsync());
    }

    /// <summary>
    /// The four bad answers are text that is not JSON, an unknown message type, a binary frame, and
    /// a close with InternalServerError.
    /// </summary>
    [Theory]
    [InlineData("{not json")]
    [InlineData("""{"type":"result.unknown"}""")]
    [InlineData("binary")]
    [InlineData("close")]
    public async Task Messages_FaultOnBadServerData(string answer)
    {
        using var peer = new ScriptedWebSocketPeer(async socket =>
        {
            await AcceptSessionAsync(socket);
            if (answer == "close")
            {
                // This case skips CloseWhenAskedAsync: the server itself closes right after
                // session.info.
                await socket.CloseAsync(WebSocketCloseStatus.InternalServerError, "crashed", CancellationToken.None);
                return;
            }

            await (answer == "binary"
                ? socket.SendAsync(new byte[] { 1 }, WebSocketMessageType.Binary, true, CancellationToken.None)
                : SendTextAsync(socket, answer));
            await CloseWhenAskedAsync(socket);
        });
        using var client = peer.CreateClient();
        await using var session = await client.StartSessionAsync(SessionOptions);

        // Reading the stream must fault, and the session must refuse audio after that.
        await Assert.ThrowsAsync<SelvelioStreamingProtocolException>(() => ReadAllMessagesAsync(session));
        await Assert.ThrowsAsync<SelvelioStreamingProtocolException>(() => session.SendAudioAsync(new byte[2]));
    }

    [Fact]
    public async Task DisposeAsync_ClosesOpenSessionNormallyAndRefusesLaterCalls()
    {
        WebSocketCloseStatus? closeStatus = null;
        using var peer = new ScriptedWebSocketPeer(async socket =>
        {
            await AcceptSessionAsync(socket);
            closeStatus = await CloseWhenAskedAsync(socket);
        });
        using var client = peer.CreateClient();
        var session = await client.StartSessionAsync(SessionOptions);

        await session.DisposeAsync();

        // The five-second wait makes a missing close fail the test instead of hanging it.
        await peer.Completion.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(WebSocketCloseStatus.NormalClosure, closeStatus);
        // After disposal, calls fail with ObjectDisposedException rather than a protocol error.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => session.SendAudioAsync(new byte[2]));
        await Assert.ThrowsAsync<ObjectDisposedException>(() => session.CompleteAsync());
    }

    [Fact]
    public async Task SessionBeforeSessionInfo_RefusesAudioAndCompletion()
    {
        var options = new SelvelioStreamingClientOptions { BaseUrl = new Uri("ws://speech.test") };
        // CreateForTests builds a session on a ClientWebSocket that never connects, so no
        // session.info exists and both calls below must be refused as protocol errors.
        using var session = SelvelioStreamingSession.CreateForTests(
            new ClientWebSocketTransport(new ClientWebSocket()),
            options,
            new StreamingSessionStart("m", StreamingAuthentication.FromApiKey("key")));

        await Assert.ThrowsAsync<SelvelioStreamingProtocolException>(() => session.SendAudioAsync(new byte[2]));
        await Assert.ThrowsAsync<SelvelioStreamingProtocolException>(() => session.CompleteAsync());
    }

    /// <summary>
    /// Drains Messages until the stream ends; if the stream faults, the exception leaves this
    /// method, which Messages_FaultOnBadServerData expects.
    /// </summary>
    private static async Task<List<SelvelioStreamingMessage>> ReadAllMessagesAsync(SelvelioStreamingSession session)
    {
        var messages = new List<SelvelioStreamingMessage>();
        await foreach (var message in session.Messages.ReadAllAsync())
        {
            messages.Add(message);
        }

        return messages;
    }
}
