// Part of the stand-in for the Selvelio speech service: the models it serves, from models.json beside it.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Selvelio.SpeechServer;

internal sealed class ModelCatalog
{
    private readonly Dictionary<string, List<string>> _languages;

    public ModelCatalog(string json)
    {
        Json = json;
        using var document = JsonDocument.Parse(json);
        _languages = document.RootElement.EnumerateArray().ToDictionary(
            model => model.GetProperty("id").GetString()!,
            model => model.GetProperty("capabilities").GetProperty("languages").EnumerateArray()
                .Select(language => language.GetString()!).ToList());
    }

    public string Json { get; }

    public bool HasModel(string? id)
    {
        return id is not null && _languages.ContainsKey(id);
    }

    public bool Supports(string id, string? language)
    {
        return language is null || _languages[id].Contains(language);
    }
}
