/*
 * Builds a MetricheVolo snapshot for scoring from the flight recorder's event log, telemetry,
 * approach gates and last touchdown report, plus the OOOI block fuel. Weights and fuel are
 * converted to kilograms according to the unit preference. Logged events and violations still open
 * at the end of the flight are flattened into EpisodioEvento entries. When there is no touchdown
 * report, Atterrato is false and every touchdown-derived metric is null.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Quasavia.Models;

namespace Quasavia.Services.Scoring;

/// <summary>
/// Raccoglie le metriche di volo pre-PIREP per la schermata di assessment. Legge il recorder di
/// volo, l'ultimo report di atterraggio e lo stato OOOI.
/// </summary>
public static class RaccoglitoreMetriche
{
    private static readonly string NomeLuceAtterraggio = TipiEvento.Nome(TipoEventoVolo.LuceAtterraggio);

    private const double LibbrePerChilo = 2.20462;

    public static MetricheVolo Raccogli(FlightDataRecorderService recorder, FlightStateManager? statoOOOI,
        UnitsPreference preferenze)
    {
        var eventi = recorder.EventLog;
        var touchdown = recorder.UltimoTouchdown;
        // Approach gates without an IAS are dropped, so IasAiCancelli can hold fewer entries than
        // there were gates.
        return new MetricheVolo
        {
            Atterrato = touchdown is not null,
            RateoAtterraggioFpm = touchdown?.LandingRateFpm,
            PesoAtterraggioKg = InChilogrammi(touchdown?.PesoAllAtterraggio, preferenze),
            GAlContatto = touchdown?.GForce,
            CarburanteAlContattoKg = InChilogrammi(touchdown?.CarburanteABordo, preferenze),
            CarburanteAiBlocchiKg = InChilogrammi(statoOOOI?.BlockFuelInitial, preferenze),
            DecelerazioneMediaG = touchdown?.DecelerazioneMediaG,
            DurataRichiamataS = touchdown?.DurataRichiamata,
            SpoilerArmatiAlContatto = touchdown?.SpoilerArmati,
            IasMassima = recorder.IasMassimaVolo,
            TransponderSpento = recorder.TransponderSpentoInVolo,
            DistanzaPercorsaNm = Geografia.DistanzaPercorsaNm(recorder.TelemetryLog),
            DistanzaDirettaNm = DistanzaDiretta(recorder, touchdown),
            LuciAtterraggioAccese = UltimaTransizioneLuciInVolo(eventi),
            IasAiCancelli = recorder.CancelliAvvicinamento
                .Where(cancello => cancello.Ias.HasValue)
                .Select(cancello => cancello.Ias!.Value)
                .ToList(),
            Episodi = CostruisciEpisodi(recorder, eventi),
        };
    }

    /// <summary>
    /// Le miglia in linea retta tra la prima posizione e quella di contatto, in miglia nautiche a
    /// una cifra decimale.
    /// </summary>
    private static double? DistanzaDiretta(FlightDataRecorderService recorder, TouchdownReport? touchdown)
    {
        // Null unless the touchdown report has both coordinates and the recorder has a first
        // position.
        if (touchdown is not { Lat: { } atterraggioLat, Lon: { } atterraggioLon }
            || recorder.PrimaPosizione is not { } decollo)
        {
            return null;
        }
        // Rounded to one decimal, e.g. 312.46 nm becomes 312.5.
        return Math.Round(Geografia.DistanzaNm(decollo.Item1, decollo.Item2, atterraggioLat, atterraggioLon), 1);
    }

    /// <summary>
    /// L'ultima transizione registrata delle luci di atterraggio a velivolo in volo, oppure null se
    /// non ce n'è nessuna.
    /// </summary>
    private static bool? UltimaTransizioneLuciInVolo(IReadOnlyList<FlightEvent> eventi)
    {
        // Scans newest first, so the first matching event is the latest transition.
        for (int i = eventi.Count - 1; i >= 0; i--)
        {
            var evento = eventi[i];
            // ATerra != false skips events on the ground and events with no context or no ground
            // flag, keeping only those known to be airborne.
            if (evento.TipoEvento != TipoEventoVolo.LuceAtterraggio || evento.Contesto?.ATerra != false)
            {
                continue;
            }
            // Any value other than "ON" in any casing, such as "OFF", counts as lights off.
            return string.Equals(evento.Valore, "ON", StringComparison.OrdinalIgnoreCase);
        }
        return null;
    }

    private static List<EpisodioEvento> CostruisciEpisodi(FlightDataRecorderService recorder,
        IReadOnlyList<FlightEvent> eventi)
    {
        // The capacity is only a size hint for the logged events plus a few open episodes; the
        // list grows if more are open.
        var risultato = new List<EpisodioEvento>(eventi.Count + 4);
        foreach (var evento in eventi)
        {
            risultato.Add(new EpisodioEvento
            {
                Tipo = TipiEvento.Nome(evento.TipoEvento),
                Valore = evento.Valore,
                ValoreNumerico = evento.ValoreNumerico,
                Messaggio = evento.Messaggio,
                DurataSecondi = Numero(Dato(evento, "duration_s")),
                Picco = evento.ValoreNumerico ?? Numero(Dato(evento, "peak")),
                Aperto = Numero(Dato(evento, "open")) == 1,
            });
        }
        // Gli episodi ancora in corso a fine volo, marcati come aperti.
        foreach (var aperta in recorder.ViolazioniInCorso)
        {
            // Open violations are appended after the logged events, forced to "ON" with an empty
            // message and carrying their current peak and duration.
            risultato.Add(new EpisodioEvento
            {
                Tipo = TipiEvento.Nome(aperta.Tipo),
                Valore = "ON",
                ValoreNumerico = aperta.Picco,
                Messaggio = string.Empty,
                DurataSecondi = aperta.DurataSecondi,
                Picco = aperta.Picco,
                Aperto = true,
            });
        }
        return risultato;
    }

    private static object? Dato(FlightEvent evento, string chiave)
    {
        // Returns null both when the event has no data dictionary and when the key is absent.
        return evento.Dati is not null && evento.Dati.TryGetValue(chiave, out var valore) ? valore : null;
    }

    /// <summary>
    /// Converts the boxed shapes a data entry can take into a double. Numeric types pass directly
    /// and booleans become 1 or 0. Strings are parsed with the invariant culture, and JsonElement
    /// numbers or booleans are handled as System.Text.Json yields them for object-typed values. Any
    /// other shape, including unparsable text, gives null.
    /// </summary>
    private static double? Numero(object? valore) => valore switch
    {
        null => null,
        double d => d,
        float f => f,
        int i => i,
        long l => l,
        bool b => b ? 1 : 0,
        string s when double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) => d,
        JsonElement e when e.ValueKind == JsonValueKind.Number => e.GetDouble(),
        JsonElement e when e.ValueKind == JsonValueKind.True => 1,
        JsonElement e when e.ValueKind == JsonValueKind.False => 0,
        _ => null,
    };

    private static double? InChilogrammi(double? valore, UnitsPreference preferenze)
    {
        if (valore is not { } libbre)
        {
            return null;
        }
        // Values are treated as pounds only when the preference is Lbs, e.g. 150000 lb / 2.20462 ≈
        // 68039 kg; otherwise they are taken as kilograms and pass through unchanged.
        return preferenze.Peso == UnitaPeso.Lbs ? libbre / LibbrePerChilo : libbre;
    }
}
