using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Quasavia.Models;

namespace Quasavia.Services.Scoring;

/// <summary>
/// Calcolo del punteggio di atterraggio a partire dal regolamento, dalle metriche del
/// volo e dal riferimento ACARS.
///
/// Un dato richiesto ma mancante non fa scattare la regola: non si inventa una
/// penalita' su cio' che non si e' misurato.
/// </summary>
public static class CalcolatorePunteggio
{
    /// <summary>Scarto ammesso oltre il Vref per la "finestra" di velocita' in avvicinamento.</summary>
    private const double MargineFinestraAvvicinamento = 20.0;

    public static FlightScore Calcola(ScoringRules regolamento, MetricheVolo metriche, FlightReference riferimento)
    {
        // Rule points are added, so deductions are expected to be negative in the rules file.
        double punti = regolamento.BasePoints;
        HashSet<string> esclusive = new(StringComparer.Ordinal);
        HashSet<string> episodiContati = new(StringComparer.Ordinal);
        List<ScoreDeduction> penalita = [];
        List<string> valutateDallaCompagnia = [];

        foreach (ScoreRule regola in regolamento.Rules)
        {
            // Le regole valutate dalla compagnia non scattano nel client: se ne conserva
            // solo l'etichetta.
            if (!regola.ClientSide)
            {
                // Labels are deduplicated so the same company-side check is listed only once.
                if (!string.IsNullOrWhiteSpace(regola.Label) && !valutateDallaCompagnia.Contains(regola.Label))
                    valutateDallaCompagnia.Add(regola.Label);
                continue;
            }

            // An exclusive rule that already fired silences every later rule on the same metric,
            // so rule order in the file decides which one counts.
            if (esclusive.Contains(regola.Metric)) continue;
            if (!Scatta(regola, regolamento, riferimento, metriche, episodiContati)) continue;

            // "Una sola volta" (flag exclusive): dopo la prima che scatta le altre del
            // medesimo `metric` smettono di valere.
            if (regola.Exclusive) esclusive.Add(regola.Metric);

            punti += regola.Points;
            penalita.Add(new ScoreDeduction { Id = regola.Id, Label = regola.Label, Points = regola.Points });
        }

        // Example: base 100 with +5 in bonuses gives 100; with deductions of -120 it gives 0.
        punti = Math.Clamp(punti, 0, 100);

        // La prima fascia (in ordine) col Min inferiore o uguale al punteggio ottenuto.
        GradeBand fascia = regolamento.Grades.FirstOrDefault(g => g.Min <= punti);

        return new FlightScore
        {
            Punti = punti,
            Voto = fascia?.Grade ?? string.Empty,
            EtichettaVoto = fascia?.Label ?? string.Empty,
            ColoreVoto = fascia?.Color ?? string.Empty,
            Moltiplicatore = fascia?.Multiplier ?? 1,
            VersioneRegolamento = regolamento.Version,
            Penalita = penalita,
            ValutateDallaCompagnia = valutateDallaCompagnia,
        };
    }

    /// <summary>
    /// Decide se la regola scatta sui dati del volo, in base al suo <c>metric</c>. Un
    /// metric ignoto o non ancora misurato dal client non scatta mai.
    /// </summary>
    private static bool Scatta(ScoreRule regola, ScoringRules regolamento, FlightReference riferimento, MetricheVolo metriche, HashSet<string> episodiContati)
    {
        if (!RequisitiSoddisfatti(regola, riferimento)) return false;

        // max_ias_low and max_taxi_gs are listed but never fire.
        return regola.Metric switch
        {
            "event" => ScattaSuEvento(regola, metriche, episodiContati),
            "landing_rate" => Confronta(regola, RateoPesato(metriche, riferimento)),
            "touchdown_g" => Confronta(regola, metriche.GAlContatto),
            "max_ias" => Confronta(regola, metriche.IasMassima),
            "route_ratio" => Confronta(regola, RapportoRotta(metriche)),
            "max_ias_low" => false,
            "max_taxi_gs" => false,
            "squawk_off" => metriche.TransponderSpento == true,
            "no_spoilers" => metriche.SpoilerArmatiAlContatto == false,
            "landing_lights" => metriche.LuciAtterraggioAccese == false,
            "overweight" => Sopra(metriche.PesoAtterraggioKg, riferimento?.Mlw),
            "brake_harsh" => Sopra(metriche.DecelerazioneMediaG, riferimento?.BrakeGMax),
            "floated" => Sopra(metriche.DurataRichiamataS, riferimento?.FlareMaxS),
            "below_reserve" => SottoLaRiserva(metriche, regolamento, riferimento),
            "approach_speed" => FuoriFinestraAvvicinamento(metriche, riferimento),
            _ => false,
        };
    }

    /// <summary>
    /// Ogni dato del riferimento ACARS richiesto dalla regola (<c>needs</c>) deve essere
    /// noto; un requisito sconosciuto non e' mai soddisfatto.
    /// </summary>
    private static bool RequisitiSoddisfatti(ScoreRule regola, FlightReference riferimento)
    {
        foreach (string requisito in regola.Needs)
        {
            double? valore = requisito switch
            {
                "vref" => riferimento?.Vref,
                "mlw" => riferimento?.Mlw,
                "brake_g_max" => riferimento?.BrakeGMax,
                "flare_max_s" => riferimento?.FlareMaxS,
                "fuel_reserve_kg" => riferimento?.FuelReserveKg,
                _ => null,
            };

            // A null reference value or an unknown requirement name blocks the rule.
            if (valore is null) return false;
        }

        return true;
    }

    /// <summary>
    /// Il rateo di atterraggio scalato sul rapporto fra peso al contatto e MLW; senza
    /// i due pesi resta quello misurato.
    /// </summary>
    private static double? RateoPesato(MetricheVolo metriche, FlightReference riferimento)
    {
        if (metriche.RateoAtterraggioFpm is not { } fpm) return null;
        if (metriche.PesoAtterraggioKg is not { } peso || riferimento?.Mlw is not { } mlw || mlw <= 0) return fpm;

        // Example: 300 fpm at 60,000 kg with MLW 66,000 kg gives 272.7 fpm, so lighter landings
        // are judged more softly.
        return Math.Round(fpm * (peso / mlw), 1);
    }

    /// <summary>
    /// Rapporto tra rotta percorsa e distanza diretta. Resta null non appena uno dei due
    /// valori manca o la distanza diretta non e' positiva.
    /// </summary>
    private static double? RapportoRotta(MetricheVolo metriche)
    {
        if (metriche.DistanzaPercorsaNm is not { } percorsa
            || metriche.DistanzaDirettaNm is not { } diretta
            || diretta <= 0) return null;

        return percorsa / diretta;
    }

    /// <summary>
    /// <c>below_reserve</c>: il carburante al contatto sotto la riserva di sicurezza. Vale
    /// quella del riferimento ACARS; in sua assenza la riserva è calcolata come
    /// percentuale del carburante ai blocchi.
    /// </summary>
    private static bool SottoLaRiserva(MetricheVolo metriche, ScoringRules regolamento, FlightReference riferimento)
    {
        if (metriche.CarburanteAlContattoKg is not { } alContatto) return false;

        double? soglia = riferimento?.FuelReserveKg;
        if (soglia is null && regolamento.ReservePercent > 0 && metriche.CarburanteAiBlocchiKg is { } aiBlocchi)
            soglia = aiBlocchi * regolamento.ReservePercent / 100;
        if (soglia is not { } sogliaAssoluta || sogliaAssoluta <= 0) return false;

        return alContatto < sogliaAssoluta;
    }

    /// <summary>
    /// <c>approach_speed</c>: una IAS ai cancelli fuori dalla finestra tra Vref e Vref piu'
    /// il margine. Senza Vref la finestra non esiste e non scatta.
    /// </summary>
    private static bool FuoriFinestraAvvicinamento(MetricheVolo metriche, FlightReference riferimento)
    {
        if (riferimento?.Vref is not { } vref) return false;

        // The window is inclusive at both ends; with Vref 130, any gate IAS below 130 or above 150
        // fires the rule. An empty list never fires.
        return metriche.IasAiCancelli.Any(ias => ias < vref || ias > vref + MargineFinestraAvvicinamento);
    }

    /// <summary>
    /// Il misurato supera la soglia solo quando entrambi sono noti.
    /// </summary>
    private static bool Sopra(double? misurato, double? soglia)
        => misurato is { } m && soglia is { } s && m > s;

    /// <summary>
    /// I confronti configurati nel regolamento (<c>op</c>). Un operatore ignoto non scatta
    /// mai, invece di penalizzare (o premiare) un voto nel dubbio.
    /// </summary>
    private static bool Confronta(ScoreRule regola, double? misurato) => regola.Op switch
    {
        "lte" => misurato is { } v && v <= regola.Value,
        "gte" => misurato is { } v && v >= regola.Value,
        "lt" => misurato is { } v && v < regola.Value,
        "gt" => misurato is { } v && v > regola.Value,
        _ => false,
    };

    /// <summary>
    /// Una regola su evento scatta al piu' una volta per specifica, anche se piu'
    /// episodi le corrispondono.
    /// </summary>
    private static bool ScattaSuEvento(ScoreRule regola, MetricheVolo metriche, HashSet<string> episodiContati)
    {
        if (string.IsNullOrWhiteSpace(regola.Event)) return false;

        // Chiave delle sole specifiche che distinguono due regole sullo stesso evento.
        string specifica = $"{regola.Event}|{regola.ValueText}|{regola.MinDuration}|{regola.MinPeak}";
        if (episodiContati.Contains(specifica)) return false;
        if (!metriche.Episodi.Any(episodio => Corrisponde(regola, episodio))) return false;

        episodiContati.Add(specifica);
        return true;
    }

    private static bool Corrisponde(ScoreRule regola, EpisodioEvento episodio)
    {
        if (!string.Equals(episodio.Tipo, regola.Event, StringComparison.OrdinalIgnoreCase)) return false;

        if (!string.IsNullOrEmpty(regola.ValueText) && !ValoreCorrisponde(regola.ValueText, episodio)) return false;

        if (regola.MinDuration is { } minimo && (episodio.DurataSecondi is not { } durata || durata < minimo)) return false;
        // The peak is compared by magnitude, so a minimum of -2 is met by either 2.5 or -2.5.
        if (regola.MinPeak is { } minimoPicco && (episodio.Picco is not { } picco || Math.Abs(picco) < Math.Abs(minimoPicco))) return false;

        return true;
    }

    /// <summary>
    /// Il valore atteso corrisponde se coincide col valore dell'episodio, col suo valore
    /// numerico o se e' contenuto nel messaggio. I confronti sono fatti dopo aver rimosso
    /// tutto cio' che non e' alfabetico ne' numerico.
    /// </summary>
    private static bool ValoreCorrisponde(string valoreAtteso, EpisodioEvento episodio)
    {
        string atteso = Normalizza(valoreAtteso);
        // An expected value with no letters or digits matches any episode.
        if (atteso.Length == 0) return true;

        if (Normalizza(episodio.Valore) == atteso) return true;

        if (episodio.ValoreNumerico is { } numerico
            && Normalizza(numerico.ToString("0.####", CultureInfo.InvariantCulture)) == atteso) return true;

        // Substring match: an expected "on" also matches a message containing "done".
        return Normalizza(episodio.Messaggio).Contains(atteso, StringComparison.Ordinal);
    }

    private static string Normalizza(string testo)
    {
        if (string.IsNullOrEmpty(testo)) return string.Empty;

        // Punctuation and spaces are dropped, so "IN HG" and "in-hg" normalise the same.
        StringBuilder risultato = new(testo.Length);
        foreach (char c in testo)
            if (char.IsLetterOrDigit(c)) risultato.Append(char.ToLowerInvariant(c));

        return risultato.ToString();
    }
}
