using System.Text.Json.Serialization;

namespace Quasavia.Models;

/// <summary>
/// Single recorded flight event; the type goes out by name with a derived ordinal alongside.
/// </summary>
public sealed class FlightEvent
{
    [JsonPropertyName("timestamp_utc")]
    public DateTime TimestampUtc { get; init; }

    // Identificatore stabile dell'evento, serializzato per nome.
    [JsonPropertyName("type")]
    [JsonConverter(typeof(ConvertitoreTipoEvento))]
    public TipoEventoVolo TipoEvento { get; init; }

    // Campo derivato per chi consuma ancora l'evento con schema storico.
    // Vale null per i tipi aggiunti dopo lo schema storico.
    [JsonPropertyName("type_id")]
    public int? TipoOrdinale => TipiEvento.OrdinaleStorico(TipoEvento);

    [JsonPropertyName("value")]
    public string Valore { get; init; } = string.Empty;

    [JsonPropertyName("numeric_value")]
    public double? ValoreNumerico { get; init; }

    [JsonPropertyName("context")]
    public EventContext? Contesto { get; init; }

    [JsonPropertyName("message")]
    public string Messaggio { get; init; } = string.Empty;

    /// <summary>
    /// Free-form extra values; null when the event carries none.
    /// </summary>
    [JsonPropertyName("data")]
    public Dictionary<string, object?>? Dati { get; init; }
}
