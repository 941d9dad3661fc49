/*
 * Optional flight-state readings attached to an event, with snake_case JSON keys and init-only
 * properties. Every value is nullable, so an event carries only the readings that were available
 * when it was raised.
 */
using System.Text.Json.Serialization;

namespace Quasavia.Models;

public sealed class EventContext
{
    [JsonPropertyName("alt")]
    public double? Alt { get; init; }

    [JsonPropertyName("agl")]
    public double? Agl { get; init; }

    [JsonPropertyName("ias")]
    public double? Ias { get; init; }

    [JsonPropertyName("gs")]
    public double? Gs { get; init; }

    [JsonPropertyName("vs")]
    public double? Vs { get; init; }

    [JsonPropertyName("heading")]
    public double? Heading { get; init; }

    [JsonPropertyName("on_ground")]
    public bool? ATerra { get; init; }

    /// <summary>
    /// Phase as free text; no fixed set of values is enforced here.
    /// </summary>
    [JsonPropertyName("phase")]
    public string? Fase { get; init; }

    [JsonPropertyName("lat")]
    public double? Lat { get; init; }

    [JsonPropertyName("lon")]
    public double? Lon { get; init; }

    [JsonPropertyName("fuel")]
    public double? Carburante { get; init; }

    [JsonPropertyName("time_of_day")]
    public string? MomentoDelGiorno { get; init; }

    [JsonPropertyName("in_cloud")]
    public bool? InNube { get; init; }
}
