/*
 * Runs one WebSocket speech session through a state machine held in _state. StartAsync connects,
 * launches ReceiveLoopAsync in the background, sends session.start, and then waits, within a
 * timeout, on a TaskCompletionSource that HandleServerMessage completes when session.info arrives.
 * The receive loop parses each text frame, queues it on an unbounded channel in arrival order and
 * updates the state. It completes the channel after session.completed, an error message, a close
 * frame or a failure. Audio frames and session.end share one semaphore so their sends never
 * overlap, and disposal cancels the loop and completes the channel.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Selvelio.WebSocket.Sdk;

/// <summary>
/// A live product-owned Selvelio streaming session. Create one with
/// <see cref="SelvelioStreamingClient.StartSessionAsync(StreamingSessionOptions, System.Threading.CancellationToken)"/>.
/// </summary>
public sealed class SelvelioStreamingSession : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Maximum accepted audio frame size for one WebSocket binary message.
    /// </summary>
    public const int MaxAudioFrameBytes = 64 * 1024;

    private readonly IWebSocketTransport _transport;
    private readonly Uri _uri;
    private readonly StreamingSessionStart _startMessage;
    private readonly TimeSpan _sessionStartTimeout;
    private readonly TimeSpan _closeTimeout;
    /// <summary>
    /// Unbounded, so WriteAsync in the receive loop never waits on a slow reader; messages that are
    /// not read stay in memory.
    /// </summary>
    private readonly Channel<SelvelioStreamingMessage> _messages =
        Channel.CreateUnbounded<SelvelioStreamingMessage>();
    /// <summary>
    /// Cancelled only by Dispose, which is how the receive loop is stopped.
    /// </summary>
    private readonly CancellationTokenSource _receiveCancellation = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Completed from the receive loop. Continuations run asynchronously, so StartAsync does not
    /// resume inline inside TrySetResult on the loop's thread.
    /// </summary>
    private readonly TaskCompletionSource<SessionInfoMessage> _sessionInfo =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? _receiveLoop;
    /// <summary>
    /// Moves from Created through Starting to Started, then to Ending and Completed, or to Faulted.
    /// Both caller methods and the receive loop write it.
    /// </summary>
    private SessionState _state = SessionState.Created;
    private bool _disposed;

    internal SelvelioStreamingSession(
        IWebSocketTransport transport,
        Uri uri,
        StreamingSessionStart startMessage,
        TimeSpan sessionStartTimeout,
        TimeSpan closeTimeout)
    {
        _transport = transport;
        _uri = uri;
        _startMessage = startMessage;
        _sessionStartTimeout = sessionStartTimeout;
        _closeTimeout = closeTimeout;
    }

    /// <summary>
    /// Gets the stable session identifier and resolved model returned by session.info.
    /// </summary>
    public SessionInfoMessage? SessionInfo { get; private set; }

    /// <summary>
    /// Server messages in server order. Complete after session.completed or failure.
    /// </summary>
    public ChannelReader<SelvelioStreamingMessage> Messages => _messages.Reader;

    /// <summary>
    /// Sends a PCM16LE mono 16 kHz audio frame as WebSocket binary.
    /// Keep frames at or below <see cref="MaxAudioFrameBytes"/>.
    /// </summary>
    public async Task SendAudioAsync(ReadOnlyMemory<byte> audio, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Empty and oversize frames are rejected before any state or lock check; 65,536 bytes is
        // accepted, 65,537 is not.
        if (audio.Length == 0)
        {
            throw new SelvelioStreamingConfigurationException("Audio frames cannot be empty.");
        }

        if (audio.Length > MaxAudioFrameBytes)
        {
            throw new SelvelioStreamingConfigurationException(
                "Audio frames cannot exceed 65,536 bytes.");
        }

        // Checked before waiting for the lock so a bad state fails at once. It is checked again
        // inside the lock because CompleteAsync may have moved the state to Ending while this call
        // waited.
        EnsureCanSendAudio();

        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureCanSendAudio();
            await _transport.SendBinaryAsync(audio, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not SelvelioStreamingException)
        {
            // Transport failures are wrapped, including a cancellation raised during the send,
            // while SDK exceptions from the state check pass through. A cancellation while waiting
            // for the lock happens before the try block and is not wrapped.
            throw new SelvelioStreamingWebSocketException(
                "Failed to send audio to the Selvelio streaming endpoint.",
                exception);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Sends session.end. After the server returns session.completed, the message channel completes.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the completion request.</param>
    public async Task CompleteAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Calls made after session.end was sent return quietly instead of sending it twice.
        if (_state is SessionState.Completed or SessionState.Ending)
        {
            return;
        }

        if (_state is not SessionState.Started)
        {
            throw new SelvelioStreamingProtocolException(
                _state is SessionState.Faulted
                    ? "Cannot end the session after it has failed."
                    : "Cannot end the session before the server sends session.info.");
        }

        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The state becomes Ending before the send, so audio calls waiting on the lock are
            // refused once they acquire it.
            _state = SessionState.Ending;
            await _transport.SendTextAsync(
                SelvelioStreamingProtocol.SerializeSessionEnd(),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not SelvelioStreamingException)
        {
            throw new SelvelioStreamingWebSocketException(
                "Failed to send session.end to the Selvelio streaming endpoint.",
                exception);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        using var closeCts = new CancellationTokenSource(_closeTimeout);
        try
        {
            // Only an open or half-closed socket gets a close handshake, limited to
            // WebSocketCloseTimeout (5 seconds by default); any close error is swallowed and
            // Dispose still runs.
            if (_transport.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await _transport.CloseAsync(WebSocketCloseStatus.NormalClosure, "disposed", closeCts.Token)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
            // Disposal should not throw just because the socket was already dropped.
        }

        Dispose();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Cancelling first stops the receive loop at its next await. Completing the writer then
        // ends readers normally, and it has no effect if the loop already completed the channel,
        // for example with an error.
        _receiveCancellation.Cancel();
        _messages.Writer.TryComplete();
        _transport.Dispose();
        _receiveCancellation.Dispose();
        _sendLock.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// Uses the same URI logic as the client but checks only BaseUrl, not the other client options.
    /// </summary>
    internal static SelvelioStreamingSession CreateForTests(
        IWebSocketTransport transport,
        SelvelioStreamingClientOptions options,
        StreamingSessionStart start)
    {
        if (options.BaseUrl is null)
        {
            throw new SelvelioStreamingConfigurationException("BaseUrl is required.");
        }

        return new SelvelioStreamingSession(
            transport,
            SelvelioStreamingClient.BuildWebSocketUri(
                options.BaseUrl,
                SelvelioStreamingClient.StreamEndpoint),
            start,
            options.SessionStartTimeout,
            options.WebSocketCloseTimeout);
    }

    internal async Task StartAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // A session can start only once; a second call throws, even after a failed start.
        if (_state is not SessionState.Created)
        {
            throw new SelvelioStreamingProtocolException("This streaming session has already been started.");
        }

        _state = SessionState.Starting;

        try
        {
            await _transport.ConnectAsync(_uri, cancellationToken).ConfigureAwait(false);
            // The loop starts before session.start is sent, so the reply is read by the code that
            // completes _sessionInfo.
            _receiveLoop = Task.Run(() => ReceiveLoopAsync(_receiveCancellation.Token));
            await _transport.SendTextAsync(
                SelvelioStreamingProtocol.SerializeSessionStart(_startMessage),
                cancellationToken).ConfigureAwait(false);
            SessionInfo = await WaitForSessionInfoAsync(cancellationToken).ConfigureAwait(false);
            // HandleServerMessage has normally set Started already; this only promotes a state
            // that is still Starting and leaves a later Faulted or Completed in place.
            if (_state is SessionState.Starting)
            {
                _state = SessionState.Started;
            }
        }
        catch (Exception exception) when (exception is not SelvelioStreamingException
                                              and not OperationCanceledException)
        {
            // SDK errors and cancellations propagate unchanged; anything else, such as a connect
            // failure, is wrapped.
            throw new SelvelioStreamingWebSocketException(
                "Failed to start the Selvelio streaming WebSocket session.",
                exception);
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var frame = await _transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
                // A close frame here means the stream ended without session.completed. The state
                // becomes Faulted unless it is already Completed, a pending startup wait fails,
                // and readers of Messages get the exception.
                if (frame.MessageType == WebSocketMessageType.Close)
                {
                    var beforeSessionInfo = !_sessionInfo.Task.IsCompleted;
                    var exception = CreateUnexpectedCloseException(frame, beforeSessionInfo);
                    _state = _state is SessionState.Completed
                        ? SessionState.Completed
                        : SessionState.Faulted;

                    if (beforeSessionInfo)
                    {
                        _sessionInfo.TrySetException(exception);
                    }

                    if (_state is SessionState.Faulted)
                    {
                        _messages.Writer.TryComplete(exception);
                    }

                    break;
                }

                // A binary frame from the server faults the session through the general catch
                // below.
                if (frame.MessageType != WebSocketMessageType.Text)
                {
                    throw new SelvelioStreamingProtocolException(
                        "The Selvelio streaming endpoint sent an unexpected binary message.");
                }

                var json = Encoding.UTF8.GetString(frame.Payload.Span);
                var message = SelvelioStreamingProtocol.DeserializeServerMessage(json);
                // Each parsed message, including an error, is queued before HandleServerMessage
                // changes the state.
                await _messages.Writer.WriteAsync(message, cancellationToken).ConfigureAwait(false);
                HandleServerMessage(message);

                // Both are terminal: the loop stops and the channel completes normally, so a
                // server error reaches readers as an ErrorMessage item, not as a channel
                // exception.
                if (message is ErrorMessage or SessionCompletedMessage)
                {
                    break;
                }
            }

            _messages.Writer.TryComplete();
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from Dispose, and readers see a normal completion.
            _messages.Writer.TryComplete();
        }
        catch (Exception exception)
        {
            // Parse errors, unknown types, binary frames and transport failures fault the session
            // and are passed to a pending StartAsync and to readers of Messages.
            _state = SessionState.Faulted;
            if (!_sessionInfo.Task.IsCompleted)
            {
                _sessionInfo.TrySetException(exception);
            }

            _messages.Writer.TryComplete(exception);
        }
    }

    private void HandleServerMessage(SelvelioStreamingMessage message)
    {
        // Partial and final results match no case and leave the state unchanged.
        switch (message)
        {
            case SessionInfoMessage info:
                SessionInfo = info;
                _state = SessionState.Started;
                _sessionInfo.TrySetResult(info);
                break;

            case ErrorMessage error:
                _state = SessionState.Faulted;
                // After startup, an error only changes the state, since the ErrorMessage is
                // already in the channel.
                if (!_sessionInfo.Task.IsCompleted)
                {
                    _sessionInfo.TrySetException(new SelvelioStreamingProtocolException(
                        $"Selvelio streaming session failed before startup: {error.Code}: {error.Message}"));
                }
                break;

            case SessionCompletedMessage:
                _state = SessionState.Completed;
                break;
        }
    }

    private static SelvelioStreamingProtocolException CreateUnexpectedCloseException(
        WebSocketTransportMessage frame,
        bool beforeSessionInfo)
    {
        // For example, a close with NormalClosure and description bye after startup gives "The
        // WebSocket closed before session.completed was received. Close status: NormalClosure.
        // Description: bye."
        var message = beforeSessionInfo
            ? "The WebSocket closed before session.info was received."
            : "The WebSocket closed before session.completed was received.";

        if (frame.CloseStatus.HasValue)
        {
            message += $" Close status: {frame.CloseStatus}.";
        }

        if (!string.IsNullOrWhiteSpace(frame.CloseStatusDescription))
        {
            message += $" Description: {frame.CloseStatusDescription}.";
        }

        return new SelvelioStreamingProtocolException(message);
    }

    private async Task<SessionInfoMessage> WaitForSessionInfoAsync(CancellationToken cancellationToken)
    {
        using var timeout = new CancellationTokenSource(_sessionStartTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        // An infinite delay tied to the linked token serves as a signal that completes only when
        // the caller cancels or the start timeout elapses.
        var timeoutTask = Task.Delay(Timeout.InfiniteTimeSpan, linked.Token);
        var completed = await Task.WhenAny(_sessionInfo.Task, timeoutTask).ConfigureAwait(false);

        if (completed == _sessionInfo.Task)
        {
            // Cancelling ends the delay task; awaiting the finished task returns the info or
            // rethrows the error set by the receive loop.
            linked.Cancel();
            return await _sessionInfo.Task.ConfigureAwait(false);
        }

        // Caller cancellation takes priority and throws OperationCanceledException; otherwise the
        // timeout elapsed, and 0.# prints 30 seconds as 30 and 2.5 seconds as 2.5.
        cancellationToken.ThrowIfCancellationRequested();
        throw new SelvelioStreamingProtocolException(
            $"Timed out waiting for session.info after {_sessionStartTimeout.TotalSeconds:0.#} seconds.");
    }

    private void EnsureCanSendAudio()
    {
        // Only Started permits audio; each other state gets its own message.
        switch (_state)
        {
            case SessionState.Created:
            case SessionState.Starting:
                throw new SelvelioStreamingProtocolException(
                    "Cannot send audio before the server sends session.info.");

            case SessionState.Ending:
            case SessionState.Completed:
                throw new SelvelioStreamingProtocolException(
                    "Cannot send audio after the session has ended.");

            case SessionState.Faulted:
                throw new SelvelioStreamingProtocolException(
                    "Cannot send audio after the session has failed.");

            case SessionState.Started:
                break;
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SelvelioStreamingSession));
        }
    }

    private enum SessionState
    {
        Created,
        Starting,
        Started,
        Ending,
        Completed,
        Faulted
    }
}
