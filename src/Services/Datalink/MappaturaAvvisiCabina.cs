using System.Text.Json.Serialization;

namespace Quasavia.Services.Datalink;

/// <summary>
/// Una voce del catalogo <c>datalink-lvars.json</c>: le L: var da scrivere per
/// accendere l' avviso in cabina.
/// </summary>
public sealed class MappaturaAvvisiCabina
{
    /// <summary>
    /// This receives the unread count, not just 0/1.
    /// </summary>
    [JsonPropertyName("lvar_contatore")]
    public string? LVarContatore { get; set; }

    [JsonPropertyName("lvar_spia")]
    public string? LVarSpia { get; set; }

    /// <summary>H: evento che suona il chime, usato per i messaggi a priorita' non normale.</summary>
    [JsonPropertyName("hevent_chime")]
    public string? HEventChime { get; set; }

    /// <summary>
    /// This is used only when no H: event for the chime is configured.
    /// </summary>
    [JsonPropertyName("lvar_chime")]
    public string? LVarChime { get; set; }

    /// <summary>
    /// Espressione RPN eseguita all' avviso; accetta i segnaposto
    /// {MITTENTE} e {PRIORITA}.
    /// </summary>
    [JsonPropertyName("rpn_avviso")]
    public string? RpnAvviso { get; set; }

    /// <summary>RPN a cui delegare lo spegnimento; vedi <see cref="IIniettoreCabina.SpegniAvvisoAsync"/>.</summary>
    [JsonPropertyName("rpn_spegnimento")]
    public string? RpnSpegnimento { get; set; }

    /// <summary>
    /// Id dell' evento della control area PMDG; 0 finche non e' compilato.
    /// </summary>
    [JsonPropertyName("evento_pmdg")]
    public uint EventoPmdg { get; set; }

    /// <summary>Una voce senza variabili e' come non esistere.</summary>
    [JsonIgnore]
    public bool Utilizzabile => !string.IsNullOrWhiteSpace(LVarContatore)
                              || !string.IsNullOrWhiteSpace(LVarSpia)
                              || !string.IsNullOrWhiteSpace(HEventChime)
                              || !string.IsNullOrWhiteSpace(LVarChime)
                              || !string.IsNullOrWhiteSpace(RpnAvviso)
                              || EventoPmdg != 0;
}
