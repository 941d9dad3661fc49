/*
 * Holds a booked flight plan read from JSON with snake_case keys, including its navlog waypoints,
 * and can rescale block fuel and zero-fuel weight between pounds and kilograms.
 * ApplicaConversioneUnita reads the current Units text through ParseUnita and converts only when
 * it differs from the requested unit. It then rewrites Units, so a second call with the same unit
 * does nothing.
 */
using System.Text.Json.Serialization;
using Quasavia.Services;

namespace Quasavia.Models;

public sealed class ActiveFlightPlan
{
    /// <summary>
    /// Pounds per kilogram: multiplying converts kilograms to pounds, and dividing converts pounds
    /// to kilograms.
    /// </summary>
    private const double LibbrePerChilo = 2.20462;

    [JsonPropertyName("booking_id")]
    public int BookingId { get; set; }

    [JsonPropertyName("callsign")]
    public string Callsign { get; set; } = string.Empty;

    [JsonPropertyName("depicao")]
    public string DepIcao { get; set; } = string.Empty;

    [JsonPropertyName("arricao")]
    public string ArrIcao { get; set; } = string.Empty;

    [JsonPropertyName("alticao")]
    public string AltIcao { get; set; } = string.Empty;

    [JsonPropertyName("cruise_alt")]
    public int CruiseAltitude { get; set; }

    [JsonPropertyName("aircraft")]
    public string AircraftType { get; set; } = string.Empty;

    [JsonPropertyName("route")]
    public string Route { get; set; } = string.Empty;

    /// <summary>
    /// Null when the plan carries no block fuel; the conversion leaves null values as they are.
    /// </summary>
    [JsonPropertyName("block_fuel")]
    public double? BlockFuel { get; set; }

    [JsonPropertyName("zfw")]
    public double? Zfw { get; set; }

    /// <summary>
    /// Free text naming the unit of BlockFuel and Zfw; ParseUnita reads any value that is not a
    /// kilogram spelling, including an empty string, as pounds.
    /// </summary>
    [JsonPropertyName("units")]
    public string Units { get; set; } = "lbs";

    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("navlog")]
    public List<NavlogWaypoint> Navlog { get; set; } = new();

    [JsonPropertyName("simbrief_ofp_id")]
    public string SimbriefOfpId { get; set; } = string.Empty;

    [JsonPropertyName("updated_utc")]
    public DateTime? UpdatedUtc { get; set; }

    /// <summary>
    /// Adatta i valori di massa alla preferenza operativa del pilota.
    /// </summary>
    public void ApplicaConversioneUnita(UnitaPeso unitaPreferita)
    {
        if (ParseUnita(Units) == unitaPreferita)
            return;

        // Example: 10000 lbs converted to Kg gives 10000 / 2.20462 ≈ 4535.92, stored as 4535.9
        // after rounding to one decimal.
        double fattore = unitaPreferita == UnitaPeso.Kg
            ? 1 / LibbrePerChilo
            : LibbrePerChilo;

        if (BlockFuel.HasValue)
            BlockFuel = Math.Round(BlockFuel.Value * fattore, 1);

        if (Zfw.HasValue)
            Zfw = Math.Round(Zfw.Value * fattore, 1);

        // Writes the canonical spelling so that later ParseUnita calls recognise the new unit.
        Units = unitaPreferita == UnitaPeso.Kg ? "kgs" : "lbs";
    }

    private static UnitaPeso ParseUnita(string unita)
    {
        // Matches "kgs", "kg" or "kilograms" ignoring case; any other value, such as "lb" or an
        // unknown word, maps to Lbs.
        return unita.Equals("kgs", StringComparison.OrdinalIgnoreCase)
               || unita.Equals("kg", StringComparison.OrdinalIgnoreCase)
               || unita.Equals("kilograms", StringComparison.OrdinalIgnoreCase)
            ? UnitaPeso.Kg
            : UnitaPeso.Lbs;
    }
}

/// <summary>A waypoint of the booked route, as the live map and the progress estimate read it.</summary>
public sealed class NavlogWaypoint
{
    [JsonPropertyName("ident")]
    public string Ident { get; set; } = string.Empty;

    [JsonPropertyName("lat")]
    public double Lat { get; set; }

    [JsonPropertyName("lon")]
    public double Lon { get; set; }
}
