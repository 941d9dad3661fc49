/*
 * Datalink settings read from JSON. The defaults are the "hoppie" provider, enabled, and pilot
 * replies allowed. Two computed properties, left out of JSON, tell whether the link can be used
 * and list the company stations.
 */
using System.Text.Json.Serialization;

namespace Quasavia.Models;

public sealed class DatalinkConfig
{
    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "hoppie";

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("logon_code")]
    public string? LogonCode { get; set; }

    [JsonPropertyName("station")]
    public string? Station { get; set; }

    [JsonPropertyName("company_station")]
    public string? CompanyStation { get; set; }

    /// <summary>
    /// StazioniCompagnia puts CompanyStation ahead of this list, drops blank entries, trims and
    /// upper-cases the rest, then removes duplicates. For example, " ab1" plus ["AB1", "", "xy2"]
    /// yields ["AB1", "XY2"].
    /// </summary>
    [JsonPropertyName("company_stations")]
    public List<string> CompanyStations { get; set; } = new();

    [JsonPropertyName("company_label")]
    public string? CompanyLabel { get; set; }

    [JsonPropertyName("allow_pilot_reply")]
    public bool AllowPilotReply { get; set; } = true;

    /// <summary>
    /// Usable only when Enabled is set, the logon code is not blank, and the provider is "hoppie",
    /// ignoring case and surrounding spaces.
    /// </summary>
    [JsonIgnore]
    public bool Utilizzabile =>
        Enabled &&
        !string.IsNullOrWhiteSpace(LogonCode) &&
        string.Equals(Provider?.Trim(), "hoppie", StringComparison.OrdinalIgnoreCase);

    /// <summary>Stazioni configurate per la società, senza duplicati.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> StazioniCompagnia =>
        new[] { CompanyStation }
            .Concat(CompanyStations)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Trim().ToUpperInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();
}
