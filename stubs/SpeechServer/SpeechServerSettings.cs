// Part of the stand-in for the Selvelio speech service: its settings, from the "SpeechServer" section
// (environment variables SpeechServer__ApiKey, SpeechServer__BearerToken, SpeechServer__ModelDirectory).
namespace Selvelio.SpeechServer;

internal sealed class SpeechServerSettings
{
    public string? ApiKey { get; set; }

    public string? BearerToken { get; set; }

    public string ModelDirectory { get; set; } = "/usr/share/pocketsphinx/model/en-us";

    public bool Accepts(string? apiKey, string? token)
    {
        return (!string.IsNullOrEmpty(ApiKey) && apiKey == ApiKey)
            || (!string.IsNullOrEmpty(BearerToken) && token == BearerToken);
    }
}
