using System.Collections.Generic;

namespace Quasavia.Services.Scoring;

/// <summary>
/// Tutto quel che serve a CalcolatorePunteggio per valutare un atterraggio, raccolto
/// così da non dipendere da SimConnect (né da WPF).
/// </summary>
public sealed class MetricheVolo
{
    public bool Atterrato { get; init; }

    /// <summary>
    /// Every measured value is nullable; null means not measured, and rules depending on it do not
    /// fire.
    /// </summary>
    public double? RateoAtterraggioFpm { get; init; }
    public double? PesoAtterraggioKg { get; init; }
    public double? GAlContatto { get; init; }
    public double? CarburanteAlContattoKg { get; init; }
    public double? CarburanteAiBlocchiKg { get; init; }

    public double? IasMassima { get; init; }
    public double? DecelerazioneMediaG { get; init; }
    public double? DurataRichiamataS { get; init; }

    public double? DistanzaPercorsaNm { get; init; }
    public double? DistanzaDirettaNm { get; init; }

    /// <summary>
    /// Null here means unknown, which is kept apart from false; scoring relies on that difference.
    /// </summary>
    public bool? TransponderSpento { get; init; }
    public bool? SpoilerArmatiAlContatto { get; init; }
    public bool? LuciAtterraggioAccese { get; init; }

    /// <summary>IAS campionate ai cancelli dell'avvicinamento</summary>
    public IReadOnlyList<double> IasAiCancelli { get; init; } = [];

    /// <summary>Gli episodi di evento del volo</summary>
    public IReadOnlyList<EpisodioEvento> Episodi { get; init; } = [];
}

/// <summary>
/// Un episodio di evento per la valutazione locale.
/// </summary>
public sealed class EpisodioEvento
{
    public string Tipo { get; init; } = string.Empty;
    public string Valore { get; init; } = string.Empty;

    /// <summary>Il valore gia' convertito in numero, se lo e'.</summary>
    public double? ValoreNumerico { get; init; }
    public string Messaggio { get; init; } = string.Empty;
    /// <summary>
    /// Null duration or peak fails any rule that sets the matching minimum.
    /// </summary>
    public double? DurataSecondi { get; init; }
    public double? Picco { get; init; }
    public bool Aperto { get; init; }
}
