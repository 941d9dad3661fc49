/*
 * JSON shape of the company home reply: status flags read through ConvertitoreBooleanoTollerante,
 * a version string, optional company and page sections, and a news list.
 */
using System.Text.Json.Serialization;

namespace Quasavia.Models;

public sealed class HomeContent
{
    [JsonPropertyName("ok")]
    [JsonConverter(typeof(ConvertitoreBooleanoTollerante))]
    public bool Ok { get; set; }

    [JsonPropertyName("unchanged")]
    [JsonConverter(typeof(ConvertitoreBooleanoTollerante))]
    public bool Unchanged { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("company")]
    public HomeCompany? Company { get; set; }

    [JsonPropertyName("page")]
    public HomePage? Page { get; set; }

    /// <summary>
    /// Starts as an empty list, so it is not null when the key is absent.
    /// </summary>
    [JsonPropertyName("news")]
    public List<HomeNews> News { get; set; } = new();
}

public sealed class HomeCompany
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("logo")]
    public string? Logo { get; set; }
}

/// <summary>The company's welcome page: a title and plain text.</summary>
public sealed class HomePage
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("body")]
    public string? Body { get; set; }
}

public sealed class HomeNews
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>
    /// Nullable, so a news item without a date still deserialises.
    /// </summary>
    [JsonPropertyName("date")]
    public DateTime? Date { get; set; }

    [JsonPropertyName("body")]
    public string? Body { get; set; }
}
