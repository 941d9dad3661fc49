/*
 * Holds a computed flight score with its grade, rules version and deductions, and builds from it
 * the smaller payload sent as a live score. EquivalenteA compares two scores on points, grade,
 * rules version and the ordered deduction ids; it ignores labels, colors, multiplier and deduction
 * amounts. LiveScorePayload.Da returns null when there is no score or no rules version, rounds
 * points to two decimals and keeps at most 40 deductions.
 */
using System.Text.Json.Serialization;

namespace Quasavia.Models;

public sealed class FlightScore
{
    public double Punti { get; init; }
    public string Voto { get; init; } = string.Empty;
    public string EtichettaVoto { get; init; } = string.Empty;
    public string ColoreVoto { get; init; } = string.Empty;
    public double Moltiplicatore { get; init; } = 1;
    public string VersioneRegolamento { get; init; } = string.Empty;
    public IReadOnlyList<ScoreDeduction> Penalita { get; init; } = Array.Empty<ScoreDeduction>();
    public IReadOnlyList<string> ValutateDallaCompagnia { get; init; } = Array.Empty<string>();

    public bool EquivalenteA(FlightScore? altro)
    {
        if (altro is null)
            return false;

        // Points are compared with double.Equals, so NaN matches NaN, and 85.0 against 85.001
        // counts as different.
        return Punti.Equals(altro.Punti)
               && Voto == altro.Voto
               && VersioneRegolamento == altro.VersioneRegolamento
               && Penalita.Count == altro.Penalita.Count
               && Penalita.Select(p => p.Id).SequenceEqual(altro.Penalita.Select(p => p.Id));
    }
}

public sealed class ScoreDeduction
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; init; } = string.Empty;

    [JsonPropertyName("points")]
    public double Points { get; init; }

    /// <summary>
    /// Example: Points -5 with Label "Late" gives "-5 Late"; 2.5 gives "+2.5"; zero gives "0" with
    /// no sign.
    /// </summary>
    [JsonIgnore]
    public string Descrizione => $"{Points:+0.##;-0.##;0} {Label}";
}

public sealed class LiveScorePayload
{
    public const int MassimoPenalita = 40;

    [JsonPropertyName("points")]
    public double Points { get; init; }

    [JsonPropertyName("grade")]
    public string Grade { get; init; } = string.Empty;

    [JsonPropertyName("rules_version")]
    public string RulesVersion { get; init; } = string.Empty;

    [JsonPropertyName("deductions")]
    public List<ScoreDeduction> Deductions { get; init; } = new();

    public static LiveScorePayload? Da(FlightScore? punteggio)
    {
        if (punteggio is null || string.IsNullOrEmpty(punteggio.VersioneRegolamento))
            return null;

        return new LiveScorePayload
        {
            Points = Math.Round(punteggio.Punti, 2),
            Grade = punteggio.Voto,
            RulesVersion = punteggio.VersioneRegolamento,
            Deductions = punteggio.Penalita.Take(MassimoPenalita).ToList()
        };
    }
}
