/*
 * Tests SelvelioStreamingProtocol's JSON mapping and the StreamingAuthentication factories.
 * Outgoing envelopes are camelCase and leave out null members. Incoming messages become typed
 * records chosen by their type field. Blank, malformed or untyped input and empty credentials
 * raise the SDK's own exceptions.
 */
using Xunit;

namespace Selvelio.WebSocket.Sdk.Tests;

public sealed class SelvelioStreamingProtocolTests
{
    [Fact]
    public void Serialize_WritesCamelCaseEnvelopesWithoutNulls()
    {
        // No config is given, so the expected JSON has no config key, and a bearer token is
        // written as authentication.token.
        var start = new StreamingSessionStart("m", StreamingAuthentication.FromBearerToken("token"));

        Assert.Equal(
            """{"type":"session.start","model":"m","authentication":{"token":"token"}}""",
            SelvelioStreamingProtocol.SerializeSessionStart(start));
        Assert.Equal("""{"type":"session.end"}""", SelvelioStreamingProtocol.SerializeSessionEnd());
    }

    [Fact]
    public void DeserializeServerMessage_ReadsTypedMessage()
    {
        var message = SelvelioStreamingProtocol.DeserializeServerMessage(
            """{"type":"session.completed","sessionId":"s-1","totalSegments":2,"totalWords":7}""");

        var completed = Assert.IsType<SessionCompletedMessage>(message);
        Assert.Equal("session.completed", completed.Type);
        Assert.Equal(("s-1", 2, 7), (completed.SessionId, completed.TotalSegments, completed.TotalWords));
    }

    /// <summary>
    /// The first case is not JSON at all; the second is valid JSON with no type field.
    /// </summary>
    [Theory]
    [InlineData(" ")]
    [InlineData("""{"sessionId":"s-1"}""")]
    public void DeserializeServerMessage_RejectsMalformedMessages(string json)
    {
        Assert.Throws<SelvelioStreamingProtocolException>(() => SelvelioStreamingProtocol.DeserializeServerMessage(json));
    }

    [Fact]
    public void StreamingAuthentication_RefusesEmptyCredentials()
    {
        // A whitespace API key and an empty token are both refused.
        Assert.Throws<SelvelioStreamingConfigurationException>(() => StreamingAuthentication.FromApiKey(" "));
        Assert.Throws<SelvelioStreamingConfigurationException>(() => StreamingAuthentication.FromBearerToken(""));
    }
}
