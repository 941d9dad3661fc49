using System.Text.Json.Serialization;

namespace Quasavia.Models;

/// <summary>A company message for the cockpit.</summary>
public sealed class MessaggioCompagnia
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("from")] public string Mittente { get; init; } = string.Empty;
    [JsonPropertyName("text")] public string Testo { get; init; } = string.Empty;
    [JsonPropertyName("priority"), JsonConverter(typeof(JsonStringEnumConverter))]
    public PrioritaMessaggio Priorita { get; init; }
}

/// <summary>Messages newer than the cursor asked for, and the cursor to ask with next time.</summary>
public sealed class RispostaMessaggiCompagnia
{
    [JsonPropertyName("messages")] public List<MessaggioCompagnia> Messaggi { get; init; } = new();
    [JsonPropertyName("cursor")] public string? Cursore { get; init; }
}

/// <summary>Ids of the messages delivered to the cockpit and of those the pilot has read.</summary>
public sealed class ConfermaMessaggiCompagnia
{
    [JsonPropertyName("delivered")] public List<string> Consegnati { get; init; } = new();
    [JsonPropertyName("read")] public List<string> Letti { get; init; } = new();
}
