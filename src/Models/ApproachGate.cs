/*
 * Snapshot of aircraft state taken as the approach passes a height gate, with snake_case JSON keys
 * and init-only properties, so it cannot change after creation. Each reading is nullable, so a
 * missing value stays distinct from zero.
 */
using System.Text.Json.Serialization;

namespace Quasavia.Models;

public sealed class ApproachGate
{
    /// <summary>
    /// Gate height in feet, as named by the JSON key gate_ft.
    /// </summary>
    [JsonPropertyName("gate_ft")]
    public int QuotaCancello { get; init; }

    [JsonPropertyName("timestamp_utc")]
    public DateTime TimestampUtc { get; init; }

    [JsonPropertyName("agl")]
    public double? Agl { get; init; }

    [JsonPropertyName("ias")]
    public double? Ias { get; init; }

    [JsonPropertyName("gs")]
    public double? Gs { get; init; }

    [JsonPropertyName("vs")]
    public double? Vs { get; init; }

    [JsonPropertyName("gear_down")]
    public bool? CarrelloEstratto { get; init; }

    [JsonPropertyName("flap_handle")]
    public double? FlapManiglia { get; init; }

    [JsonPropertyName("flap_percent")]
    public double? FlapPercentuale { get; init; }

    [JsonPropertyName("bank_abs")]
    public double? InclinazioneAssoluta { get; init; }

    [JsonPropertyName("pitch")]
    public double? Pitch { get; init; }

    [JsonPropertyName("heading")]
    public double? Heading { get; init; }

    [JsonPropertyName("engines_running")]
    public bool? MotoriAccesi { get; init; }

    [JsonPropertyName("in_cloud")]
    public bool? InNube { get; init; }

    /// <summary>
    /// The altimeter setting and the actual QNH are both in millibars, as their keys say, so a
    /// reader can compare the two.
    /// </summary>
    [JsonPropertyName("altimeter_mb")]
    public double? RegolaggioAltimetrico { get; init; }

    [JsonPropertyName("qnh_mb")]
    public double? QnhReale { get; init; }
}
