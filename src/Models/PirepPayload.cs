using System.Text.Json.Serialization;

namespace Quasavia.Models;

/// <summary>
/// The flight report sent to the backend and kept inside each archived flight. The backend
/// refuses it without block_off_utc, block_on_utc and aircraft_type.
/// </summary>
public sealed class PirepPayload
{
    [JsonPropertyName("session_id")] public string IdSessione { get; init; } = string.Empty;
    [JsonPropertyName("callsign")] public string Callsign { get; init; } = string.Empty;
    [JsonPropertyName("dep_icao")] public string DepIcao { get; init; } = string.Empty;
    [JsonPropertyName("arr_icao")] public string ArrIcao { get; init; } = string.Empty;
    [JsonPropertyName("aircraft_type")] public string AircraftType { get; init; } = string.Empty;
    [JsonPropertyName("aircraft_icao")] public string? AircraftIcao { get; init; }
    [JsonPropertyName("block_off_utc")] public DateTime? BlocksOffUtc { get; init; }
    [JsonPropertyName("takeoff_utc")] public DateTime? TakeoffUtc { get; init; }
    [JsonPropertyName("landing_utc")] public DateTime? LandingUtc { get; init; }
    [JsonPropertyName("block_on_utc")] public DateTime? BlocksOnUtc { get; init; }
    /// <summary>Fuel figures are in the unit named by <see cref="Unita"/> under "weight".</summary>
    [JsonPropertyName("block_fuel_initial")] public double? BlockFuelInitial { get; init; }
    [JsonPropertyName("block_fuel_final")] public double? BlockFuelFinal { get; init; }
    [JsonPropertyName("fuel_used")] public double? CarburanteConsumato { get; init; }
    [JsonPropertyName("landing_rate_fpm")] public double? LandingRateFpm { get; init; }
    [JsonPropertyName("distance_nm")] public double? DistanzaPercorsa { get; init; }
    [JsonPropertyName("touchdown")] public TouchdownReport? Touchdown { get; init; }
    /// <summary>Unit labels by quantity ("weight", "altitude", "pressure").</summary>
    [JsonPropertyName("units")] public Dictionary<string, string> Unita { get; init; } = new();
    [JsonPropertyName("telemetry")] public List<TelemetrySample> Telemetry { get; init; } = new();
    [JsonPropertyName("events")] public List<FlightEvent> Events { get; init; } = new();
    [JsonPropertyName("approach_gates")] public List<ApproachGate> CancelliAvvicinamento { get; init; } = new();
    [JsonPropertyName("landing_profiles")] public List<ApproachProfile> ProfiliAvvicinamento { get; init; } = new();
    /// <summary>The CG at take-off and its two limits, as the recorder keeps them across a resume.</summary>
    [JsonPropertyName("cg")] public double? CentroGravita { get; init; }
    [JsonPropertyName("cg_fwd_limit")] public double? LimiteCgAnteriore { get; init; }
    [JsonPropertyName("cg_aft_limit")] public double? LimiteCgPosteriore { get; init; }
    [JsonPropertyName("flight_log")] public List<string> FlightLog { get; init; } = new();
    [JsonPropertyName("note")] public string? Note { get; init; }
}

/// <summary>One live-tracking frame: where the aircraft is, how it flies, and its score so far.</summary>
public sealed class LiveTelemetryPayload
{
    [JsonPropertyName("session_id")] public string IdSessione { get; init; } = string.Empty;
    [JsonPropertyName("callsign")] public string Callsign { get; init; } = string.Empty;
    [JsonPropertyName("lat")] public double Lat { get; init; }
    [JsonPropertyName("lon")] public double Lon { get; init; }
    [JsonPropertyName("altitude_ft")] public double AltitudeFt { get; init; }
    [JsonPropertyName("heading")] public double Heading { get; init; }
    [JsonPropertyName("ias")] public double Ias { get; init; }
    [JsonPropertyName("gs")] public double GroundSpeed { get; init; }
    [JsonPropertyName("vs")] public double VerticalSpeed { get; init; }
    [JsonPropertyName("on_ground")] public bool OnGround { get; init; }
    [JsonPropertyName("phase")] public string Phase { get; init; } = string.Empty;
    [JsonPropertyName("fuel")] public double Fuel { get; init; }
    [JsonPropertyName("fuel_unit")] public string FuelUnit { get; init; } = string.Empty;
    [JsonPropertyName("score")] public LiveScorePayload? Score { get; init; }
}

/// <summary>
/// The backend's answer to a live frame: the reference for the aircraft flown and the versions
/// of rules, home and branding, so each store downloads only what changed.
/// </summary>
public sealed class LiveResponse
{
    [JsonPropertyName("reference")] public FlightReference? Reference { get; init; }
    [JsonPropertyName("rules_version")] public string? RulesVersion { get; init; }
    [JsonPropertyName("home_version")] public string? HomeVersion { get; init; }
    [JsonPropertyName("branding_version")] public string? BrandingVersion { get; init; }
}
