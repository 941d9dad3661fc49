using System.Text.Json.Serialization;

namespace Quasavia.Models;

/// <summary>
/// One approach flown, sampled at an adaptive rate from its opening height to touchdown or
/// go-around. Kept in the resume file and in the PIREP, so it stays plain JSON.
/// </summary>
public sealed class ApproachProfile
{
    [JsonPropertyName("index")] public int Indice { get; init; }
    [JsonPropertyName("start_utc")] public DateTime InizioUtc { get; init; }
    [JsonPropertyName("end_utc")] public DateTime? FineUtc { get; set; }
    /// <summary>How it ended (landed, go-around, ...); null while still open.</summary>
    [JsonPropertyName("outcome")] public string? Esito { get; set; }
    [JsonPropertyName("start_agl")] public double? AglIniziale { get; init; }
    [JsonPropertyName("touchdown_utc")] public DateTime? TouchdownUtc { get; set; }
    /// <summary>True when the sample limit was reached and later samples were dropped.</summary>
    [JsonPropertyName("truncated")] public bool Troncato { get; set; }
    [JsonPropertyName("samples")] public List<LandingProfileSample> Campioni { get; init; } = new();

    /// <summary>A copy whose sample list can be handed out while the recorder keeps adding to its own.</summary>
    public ApproachProfile Clona() => new()
    {
        Indice = Indice,
        InizioUtc = InizioUtc,
        FineUtc = FineUtc,
        Esito = Esito,
        AglIniziale = AglIniziale,
        TouchdownUtc = TouchdownUtc,
        Troncato = Troncato,
        Campioni = Campioni.ToList()
    };
}

/// <summary>One sample of an approach profile; extremes are those seen since the previous sample.</summary>
public sealed class LandingProfileSample
{
    [JsonPropertyName("timestamp_utc")] public DateTime TimestampUtc { get; init; }
    [JsonPropertyName("agl")] public double? Agl { get; init; }
    [JsonPropertyName("alt")] public double? Alt { get; init; }
    [JsonPropertyName("ias")] public double? Ias { get; init; }
    [JsonPropertyName("ias_min")] public double? IasMin { get; init; }
    [JsonPropertyName("ias_max")] public double? IasMax { get; init; }
    [JsonPropertyName("gs")] public double? Gs { get; init; }
    [JsonPropertyName("tas")] public double? Tas { get; init; }
    [JsonPropertyName("vs")] public double? Vs { get; init; }
    [JsonPropertyName("vs_min")] public double? VsMin { get; init; }
    [JsonPropertyName("vs_max")] public double? VsMax { get; init; }
    [JsonPropertyName("pitch")] public double? Pitch { get; init; }
    [JsonPropertyName("bank")] public double? Bank { get; init; }
    [JsonPropertyName("bank_abs_max")] public double? BankAbsMax { get; init; }
    [JsonPropertyName("g_force")] public double? GForce { get; init; }
    [JsonPropertyName("g_force_min")] public double? GForceMin { get; init; }
    [JsonPropertyName("g_force_max")] public double? GForceMax { get; init; }
    [JsonPropertyName("heading")] public double? Heading { get; init; }
    [JsonPropertyName("lat")] public double? Lat { get; init; }
    [JsonPropertyName("lon")] public double? Lon { get; init; }
    [JsonPropertyName("runway_distance_m")] public double? DistanzaPista { get; init; }
    [JsonPropertyName("gear_down")] public bool? CarrelloEstratto { get; init; }
    [JsonPropertyName("flap_handle")] public double? FlapManiglia { get; init; }
    [JsonPropertyName("flap_percent")] public double? FlapPercentuale { get; init; }
    [JsonPropertyName("spoilers_percent")] public double? SpoilerPercentuale { get; init; }
    [JsonPropertyName("engine1_n1")] public double? Motore1N1 { get; init; }
    [JsonPropertyName("autopilot")] public bool? Autopilota { get; init; }
    [JsonPropertyName("wind_speed")] public double? VentoVelocita { get; init; }
    [JsonPropertyName("wind_direction")] public double? VentoDirezione { get; init; }
    [JsonPropertyName("in_cloud")] public bool? InNube { get; init; }
    [JsonPropertyName("on_ground")] public bool ATerra { get; init; }
    /// <summary>Seconds from touchdown (negative before it), set when the profile closes on a landing.</summary>
    [JsonPropertyName("seconds_to_touchdown")] public double? SecondiAlContatto { get; set; }
}
