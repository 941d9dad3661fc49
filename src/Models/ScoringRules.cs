using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quasavia.Models;

/// <summary>
/// The airline's scoring rules: base points, the rules that add or take points, the grade bands
/// (highest first) and the performance figures per aircraft type.
/// </summary>
public sealed class ScoringRules
{
    /// <summary>
    /// Options for every backend read except login and flight plan: names in any case and numbers
    /// sent as strings, as a WordPress backend often sends them.
    /// </summary>
    public static JsonSerializerOptions OpzioniLettura { get; } = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;

    /// <summary>True when the version asked for is still current and nothing else is sent.</summary>
    [JsonPropertyName("unchanged"), JsonConverter(typeof(ConvertitoreBooleanoTollerante))]
    public bool Unchanged { get; set; }

    [JsonPropertyName("reference")] public FlightReference? Reference { get; set; }
    [JsonPropertyName("aircraft")] public Dictionary<string, AircraftPerformance> Aircraft { get; set; } = new();
    [JsonPropertyName("base_points")] public double BasePoints { get; set; }
    [JsonPropertyName("rules")] public List<ScoreRule> Rules { get; set; } = new();
    [JsonPropertyName("grades")] public List<GradeBand> Grades { get; set; } = new();
    /// <summary>Fallback reserve, as a percentage of block fuel, when the reference has none.</summary>
    [JsonPropertyName("reserve_percent")] public double ReservePercent { get; set; }
}

/// <summary>A grade: reached by any score at or above <see cref="Min"/>.</summary>
public sealed class GradeBand
{
    [JsonPropertyName("min")] public double Min { get; set; }
    [JsonPropertyName("grade")] public string Grade { get; set; } = string.Empty;
    [JsonPropertyName("label")] public string Label { get; set; } = string.Empty;
    [JsonPropertyName("color")] public string Color { get; set; } = string.Empty;
    [JsonPropertyName("multiplier")] public double Multiplier { get; set; } = 1;
}
