/*
 * Wraps model listing over HTTP and the opening of WebSocket sessions, for one endpoint and one
 * set of credentials. The constructor checks the options once and decides whether it owns the
 * HttpClient. ListStreamingModelsAsync turns the base URL into an http(s) address and filters the
 * parsed list. StartSessionAsync builds and checks a session.start message, turns the same base
 * URL into a ws(s) address and hands both to a new SelvelioStreamingSession, which it returns only
 * once that session has received session.info. Both paths use the same precedence: an API key wins
 * over a bearer token when both are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Selvelio.WebSocket.Sdk;

/// <summary>
/// Client for product-owned Selvelio speech streaming models and WebSocket sessions.
/// </summary>
public sealed class SelvelioStreamingClient : IDisposable
{
    internal const string StreamEndpoint = "/api/v1/speech-services/stream";
    private const string ModelsEndpoint = "/api/v1/speech-services/models";

    private readonly SelvelioStreamingClientOptions _options;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the HttpClient itself; Dispose releases the client
    /// only in that case, so a client supplied by the caller stays usable.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly IWebSocketTransportFactory _transportFactory;
    private bool _disposed;

    /// <summary>
    /// Creates a streaming client using the official WebSocket transport.
    /// </summary>
    /// <param name="options">Endpoint and authentication options.</param>
    public SelvelioStreamingClient(SelvelioStreamingClientOptions options)
        : this(options, new ClientWebSocketTransportFactory(options?.ClientWebSocketFactory))
    {
    }

    /// <summary>
    /// The public constructor passes a factory built from options?.ClientWebSocketFactory; the
    /// null-conditional lets a null options reach the ArgumentNullException here instead of failing
    /// earlier.
    /// </summary>
    internal SelvelioStreamingClient(
        SelvelioStreamingClientOptions options,
        IWebSocketTransportFactory transportFactory)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));
        // Validation runs before any HttpClient is created, so invalid options throw without
        // leaving a client behind.
        ValidateClientOptions(_options);

        if (_options.HttpClient is null)
        {
            _httpClient = new HttpClient();
            _ownsHttpClient = true;
        }
        else
        {
            _httpClient = _options.HttpClient;
        }
    }

    /// <summary>
    /// Returns STT models that are registered and advertise streaming support.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the discovery request.</param>
    public async Task<IReadOnlyList<StreamingModel>> ListStreamingModelsAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            BuildHttpUri(_options.BaseUrl!, ModelsEndpoint));
        // Discovery carries the credential in HTTP headers, while sessions carry it inside the
        // session.start JSON.
        ApplyAuthentication(request);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that the text of a failed response can be
        // kept on the exception.
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new SelvelioStreamingRestException(response.StatusCode, body);
        }

        // Models that do not advertise streaming are dropped; a JSON null body gives an empty list
        // rather than an exception.
        return SelvelioStreamingProtocol.DeserializeModels(body)
            .Where(model => model.Capabilities.SupportsStreaming)
            .ToList();
    }

    /// <summary>
    /// Opens a product-owned streaming speech WebSocket and waits for session.info.
    /// </summary>
    /// <param name="sessionOptions">Session configuration.</param>
    /// <param name="cancellationToken">A token used to cancel startup.</param>
    public async Task<SelvelioStreamingSession> StartSessionAsync(
        StreamingSessionOptions sessionOptions,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (sessionOptions is null)
        {
            throw new ArgumentNullException(nameof(sessionOptions));
        }

        // Building the message first means a missing Model or a non-positive MaxSpeakers throws
        // before any transport is created.
        var startMessage = CreateStartMessage(sessionOptions);
        var uri = BuildWebSocketUri(_options.BaseUrl!, StreamEndpoint);
        var session = new SelvelioStreamingSession(
            _transportFactory.Create(),
            uri,
            startMessage,
            _options.SessionStartTimeout,
            _options.WebSocketCloseTimeout);

        await session.StartAsync(cancellationToken).ConfigureAwait(false);
        return session;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated calls do nothing; sessions already returned keep their own transports and are
        // not touched here.
        if (_disposed)
        {
            return;
        }

        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }

        _disposed = true;
    }

    /// <summary>
    /// Used for discovery: ws becomes http and wss becomes https, while http and https pass
    /// through. For example, a wss base with path /v2/ gives https with path
    /// /v2/api/v1/speech-services/models.
    /// </summary>
    internal static Uri BuildHttpUri(Uri baseUrl, string endpoint)
    {
        var builder = new UriBuilder(AppendPath(baseUrl, endpoint))
        {
            Scheme = baseUrl.Scheme switch
            {
                "ws" => Uri.UriSchemeHttp,
                "wss" => Uri.UriSchemeHttps,
                _ => baseUrl.Scheme
            }
        };

        return builder.Uri;
    }

    internal static Uri BuildWebSocketUri(Uri baseUrl, string endpoint)
    {
        var builder = new UriBuilder(AppendPath(baseUrl, endpoint))
        {
            Scheme = baseUrl.Scheme switch
            {
                "http" => "ws",
                "https" => "wss",
                _ => baseUrl.Scheme
            }
        };

        return builder.Uri;
    }

    /// <summary>
    /// Joins the base path and the endpoint with one slash, since the endpoint already starts with
    /// one. A blank or root base path is dropped, so a bare origin gives
    /// /api/v1/speech-services/stream, and trailing slashes are trimmed, so /v2// becomes /v2. Any
    /// query or fragment on the base URL is discarded.
    /// </summary>
    private static Uri AppendPath(Uri baseUrl, string endpoint)
    {
        var builder = new UriBuilder(baseUrl);
        var basePath = builder.Path;

        if (string.IsNullOrWhiteSpace(basePath) || basePath == "/")
        {
            basePath = string.Empty;
        }
        else
        {
            basePath = basePath.TrimEnd('/');
        }

        builder.Path = basePath + endpoint;
        builder.Query = string.Empty;
        builder.Fragment = string.Empty;
        return builder.Uri;
    }

    private static void ValidateClientOptions(SelvelioStreamingClientOptions options)
    {
        if (options.BaseUrl is null)
        {
            throw new SelvelioStreamingConfigurationException("BaseUrl is required.");
        }

        var scheme = options.BaseUrl.Scheme;
        if (scheme is not "http" and not "https" and not "ws" and not "wss")
        {
            throw new SelvelioStreamingConfigurationException("BaseUrl must use http, https, ws, or wss.");
        }

        // One credential is enough; when both are set, the API key is the one that
        // CreateStartMessage and ApplyAuthentication use.
        if (string.IsNullOrWhiteSpace(options.ApiKey) && string.IsNullOrWhiteSpace(options.BearerToken))
        {
            throw new SelvelioStreamingConfigurationException("Configure either ApiKey or BearerToken.");
        }

        // Both timeouts are later used to bound the session's startup wait and its close on
        // disposal.
        if (options.SessionStartTimeout <= TimeSpan.Zero)
        {
            throw new SelvelioStreamingConfigurationException("SessionStartTimeout must be greater than zero.");
        }

        if (options.WebSocketCloseTimeout <= TimeSpan.Zero)
        {
            throw new SelvelioStreamingConfigurationException("WebSocketCloseTimeout must be greater than zero.");
        }
    }

    /// <summary>
    /// A config object is always sent, even when every option is at its default.
    /// </summary>
    private StreamingSessionStart CreateStartMessage(StreamingSessionOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.Model))
        {
            throw new SelvelioStreamingConfigurationException("Streaming session Model is required.");
        }

        // The pattern only matches a non-null value, so a null MaxSpeakers passes, while 0 or -3
        // throws.
        if (options.Diarization?.MaxSpeakers is <= 0)
        {
            throw new SelvelioStreamingConfigurationException(
                "Diarization MaxSpeakers must be greater than zero when provided.");
        }

        // Same precedence as ApplyAuthentication, so discovery and sessions send the same
        // credential.
        var authentication = !string.IsNullOrWhiteSpace(_options.ApiKey)
            ? StreamingAuthentication.FromApiKey(_options.ApiKey!)
            : StreamingAuthentication.FromBearerToken(_options.BearerToken!);

        return new StreamingSessionStart(
            options.Model,
            authentication,
            new StreamingSessionConfig
            {
                Language = options.Language,
                EnableEndpointDetection = options.EnableEndpointDetection,
                RecordAudio = options.RecordAudio,
                Diarization = options.Diarization,
                Metadata = options.Metadata
            });
    }

    private void ApplyAuthentication(HttpRequestMessage request)
    {
        if (!string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            request.Headers.TryAddWithoutValidation("X-API-Key", _options.ApiKey);
        }
        else
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.BearerToken);
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SelvelioStreamingClient));
        }
    }
}
