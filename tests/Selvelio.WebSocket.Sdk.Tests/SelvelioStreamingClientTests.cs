/*
 * Tests SelvelioStreamingClient without a network. Option checks run through the constructor.
 * ListStreamingModelsAsync runs against an HttpClient whose RecordingHandler keeps the outgoing
 * request and returns a set response. From this the tests check the URL built from the base URL,
 * which credential header is sent, the filtering to streaming models, the mapping of failures to
 * exception types, and what disposal closes.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Selvelio.WebSocket.Sdk.Tests;

public sealed class SelvelioStreamingClientTests
{
    /// <summary>
    /// Each row breaks one rule: no base URL, an ftp scheme, a blank API key, a zero session-start
    /// timeout, and a negative close timeout. The last row gives only a bearer token, so the
    /// timeout alone is at fault.
    /// </summary>
    [Theory]
    [InlineData(null, "key", null, 30, 5)]
    [InlineData("ftp://speech.test", "key", null, 30, 5)]
    [InlineData("https://speech.test", " ", null, 30, 5)]
    [InlineData("https://speech.test", "key", null, 0, 5)]
    [InlineData("https://speech.test", null, "token", 30, -1)]
    public void Constructor_RejectsInvalidOptions(
        string? baseUrl,
        string? apiKey,
        string? bearerToken,
        int sessionStartTimeoutSeconds,
        int webSocketCloseTimeoutSeconds)
    {
        // A null base URL is passed through as null because new Uri(null) would throw before the
        // client is built.
        var options = new SelvelioStreamingClientOptions
        {
            BaseUrl = baseUrl is null ? null : new Uri(baseUrl),
            ApiKey = apiKey,
            BearerToken = bearerToken,
            SessionStartTimeout = TimeSpan.FromSeconds(sessionStartTimeoutSeconds),
            WebSocketCloseTimeout = TimeSpan.FromSeconds(webSocketCloseTimeoutSeconds)
        };

        Assert.Throws<SelvelioStreamingConfigurationException>(() => new SelvelioStreamingClient(options));
    }

    [Fact]
    public async Task ListStreamingModelsAsync_GetsModelsWithApiKeyAndKeepsStreamingOnes()
    {
        HttpRequestMessage? sent = null;
        using var httpClient = new HttpClient(new RecordingHandler(request =>
        {
            sent = request;
            // The second model has supportsStreaming false and no languages, so only "live" should
            // remain.
            return Respond(HttpStatusCode.OK, """
                [{"id":"live","capabilities":{"languages":["en"],"supportsStreaming":true}},
                 {"id":"batch","capabilities":{"supportsStreaming":false}}]
                """);
        }));
        // The wss base with path /base/ must become an https request under that path, as the
        // assertion on the request URI below spells out.
        using var client = CreateClient(httpClient, "wss://speech.test/base/", apiKey: "key");

        var models = await client.ListStreamingModelsAsync();

        // The nested Single calls require exactly one model and exactly one language on it.
        Assert.Equal("en", Assert.Single(Assert.Single(models).Capabilities.Languages));
        Assert.Equal(HttpMethod.Get, sent!.Method);
        Assert.Equal("https://speech.test/base/api/v1/speech-services/models", sent.RequestUri!.ToString());
        Assert.Equal("key", sent.Headers.GetValues("X-API-Key").Single());
    }

    [Fact]
    public async Task ListStreamingModelsAsync_SendsBearerTokenWhenNoApiKey()
    {
        HttpRequestMessage? sent = null;
        using var httpClient = new HttpClient(new RecordingHandler(request =>
        {
            sent = request;
            return Respond(HttpStatusCode.OK, "[]");
        }));
        using var client = CreateClient(httpClient, "https://speech.test", bearerToken: "token");

        await client.ListStreamingModelsAsync();

        // With only a bearer token configured, the token goes in Authorization and no X-API-Key
        // header is added.
        Assert.Equal("Bearer token", sent!.Headers.Authorization!.ToString());
        Assert.False(sent.Headers.Contains("X-API-Key"));
    }

    [Fact]
    public async Task ListStreamingModelsAsync_RaisesOnErrorStatusAndNonJsonBody()
    {
        // The lambda captures status, so changing it below changes the next response without a new
        // client or handler.
        var status = HttpStatusCode.Unauthorized;
        using var httpClient = new HttpClient(new RecordingHandler(_ => Respond(status, "<html>no</html>")));
        using var client = CreateClient(httpClient, "https://speech.test", apiKey: "key");

        // A 401 is reported with its status and the raw body.
        var rest = await Assert.ThrowsAsync<SelvelioStreamingRestException>(() => client.ListStreamingModelsAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, rest.StatusCode);
        Assert.Equal("<html>no</html>", rest.ResponseBody);

        status = HttpStatusCode.OK;
        // A 200 whose body is not JSON is a protocol error, not a REST error.
        await Assert.ThrowsAsync<SelvelioStreamingProtocolException>(() => client.ListStreamingModelsAsync());
    }

    [Fact]
    public async Task Dispose_RefusesLaterCallsAndLeavesCallersHttpClient()
    {
        using var httpClient = new HttpClient(new RecordingHandler(_ => Respond(HttpStatusCode.OK, "[]")));
        // No using here, because the test disposes the client itself.
        var client = CreateClient(httpClient, "https://speech.test", apiKey: "key");

        client.Dispose();

        await Assert.ThrowsAsync<ObjectDisposedException>(() => client.ListStreamingModelsAsync());
        await Assert.ThrowsAsync<ObjectDisposedException>(
            () => client.StartSessionAsync(new StreamingSessionOptions { Model = "m" }));
        // This would throw ObjectDisposedException if disposing the client had also disposed the
        // HttpClient the caller passed in.
        await httpClient.GetAsync("https://speech.test/");
    }

    private static SelvelioStreamingClient CreateClient(
        HttpClient httpClient,
        string baseUrl,
        string? apiKey = null,
        string? bearerToken = null)
    {
        return new SelvelioStreamingClient(new SelvelioStreamingClientOptions
        {
            BaseUrl = new Uri(baseUrl),
            ApiKey = apiKey,
            BearerToken = bearerToken,
            HttpClient = httpClient
        });
    }

    private static HttpResponseMessage Respond(HttpStatusCode status, string body)
    {
        return new HttpResponseMessage(status) { Content = new StringContent(body) };
    }

    private sealed class RecordingHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _respond;

        public RecordingHandler(Func<HttpRequestMessage, HttpResponseMessage> respond)
        {
            _respond = respond;
        }

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            return Task.FromResult(_respond(request));
        }
    }
}
