using Quasavia.Models;

namespace Quasavia.Services.Notifiche;

/// <summary>
/// What the "current flight state" notification shows: position, phase, altitude and flight scoring, taken from
/// the current flight + simulator telemetry + the log in progress (score/landing rate) - no external reads.
/// </summary>
public sealed record StatoVolo
{
    public string Nominativo { get; init; } = string.Empty;
    public string Partenza { get; init; } = string.Empty;
    public string Arrivo { get; init; } = string.Empty;
    public string Aereo { get; init; } = string.Empty;
    /// <summary>
    /// Any value the DescrizioneFase switch does not list reads "Arrivato".
    /// </summary>
    public FaseVolo Fase { get; init; }
    public double Lat { get; init; }
    public double Lon { get; init; }
    /// <summary>
    /// Drives QuotaLeggibile: 36000 gives "FL360" and 847 gives "850 ft". 9996 gives "10,000 ft",
    /// because the FL switch tests the raw value before rounding. The group separator follows the
    /// current culture.
    /// </summary>
    public double QuotaFt { get; init; }
    /// <summary>
    /// Only splits InFlight: above +500 fpm it reads "Salita", below -500 "Discesa", and exactly
    /// ±500 still "Crociera".
    /// </summary>
    public double RateoFpm { get; init; }
    public double VelocitaSuoloKt { get; init; }
    public double VelocitaIndicataKt { get; init; }
    public int QuotaCrocieraFt { get; init; }
    public double? Carburante { get; init; }
    public double? CarburanteBlock { get; init; }
    public string UnitaPeso { get; init; } = "kg";
    /// <summary>
    /// Defaults to an empty array, so an unset route is empty rather than null.
    /// </summary>
    public IReadOnlyList<(double Lat, double Lon)> Rotta { get; init; } = Array.Empty<(double, double)>();
    public FlightScore Punteggio { get; init; } = new();
    public DateTime? BlockOutUtc { get; init; }
    public DateTime? DecolloUtc { get; init; }
    public double? LandingRateFpm { get; init; }
    /// <summary>
    /// Set when the record is built. A with-copy keeps the original instant instead of taking a new
    /// one.
    /// </summary>
    public DateTime IstanteUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Readable phase (for the messages - the immutable internal name stays English).</summary>
    public string DescrizioneFase => Fase switch
    {
        FaseVolo.Boarding => "Imbarco",
        FaseVolo.TaxiOut => "Rullaggio",
        FaseVolo.Takeoff => "Decollo",
        FaseVolo.InFlight => RateoFpm > 500 ? "Salita" : RateoFpm < -500 ? "Discesa" : "Crociera",
        FaseVolo.Landing => "Atterraggio",
        FaseVolo.TaxiIn => "Rullaggio all'arrivo",
        _ => "Arrivato"
    };

    /// <summary>From 10000 ft as a flight level ("FL340"), below that in feet rounded to 10 ("800 ft").</summary>
    public string QuotaLeggibile => QuotaFt >= 10000
        ? $"FL{Math.Round(QuotaFt / 100.0):000}"
        : $"{Math.Round(QuotaFt / 10.0) * 10:#,0} ft";

    /// <summary>Test state.</summary>
    public static StatoVolo Esempio() => new()
    {
        Nominativo = "ICA123", Partenza = "LIRF", Arrivo = "EGLL", Aereo = "A320",
        Fase = FaseVolo.InFlight, Lat = 45.95, Lon = 6.35, QuotaFt = 36000, RateoFpm = 0,
        VelocitaSuoloKt = 452, VelocitaIndicataKt = 268, QuotaCrocieraFt = 36000,
        Carburante = 5230, CarburanteBlock = 8400, UnitaPeso = "kg",
        Rotta = new[] { (41.8003, 12.2389), (51.47, -0.4543) },
        Punteggio = new() { Punti = 94, Voto = "A", EtichettaVoto = "Perfetto", ColoreVoto = "#4CAF50" },
        BlockOutUtc = DateTime.UtcNow.AddMinutes(-78), DecolloUtc = DateTime.UtcNow.AddMinutes(-64)
    };
}
