/*
 * JSON shape of a company branding reply: status flags, a version string, and optional company,
 * color, logo and unit sections. Ok and Unchanged are read through ConvertitoreBooleanoTollerante
 * instead of the default bool handling. Each section is null when it is absent from the JSON.
 */
using System.Text.Json.Serialization;

namespace Quasavia.Models;

public sealed class BrandingContent
{
    [JsonPropertyName("ok")]
    [JsonConverter(typeof(ConvertitoreBooleanoTollerante))]
    public bool Ok { get; set; }

    [JsonPropertyName("unchanged")]
    [JsonConverter(typeof(ConvertitoreBooleanoTollerante))]
    public bool Unchanged { get; set; }

    /// <summary>
    /// Version text of the branding content; stays empty when the JSON omits it.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("company")]
    public BrandingCompany? Company { get; set; }

    [JsonPropertyName("colors")]
    public BrandingColors? Colors { get; set; }

    [JsonPropertyName("logo")]
    public BrandingLogo? Logo { get; set; }

    [JsonPropertyName("units")]
    public BrandingUnits? Units { get; set; }
}

public sealed class BrandingColors
{
    [JsonPropertyName("primary")]
    public string? Primary { get; set; }

    [JsonPropertyName("accent")]
    public string? Accent { get; set; }

    [JsonPropertyName("primary_dark")]
    public string? PrimaryDark { get; set; }

    [JsonPropertyName("base_theme")]
    public string? BaseTheme { get; set; }
}

public sealed class BrandingLogo
{
    [JsonPropertyName("wide")]
    public string? Wide { get; set; }

    [JsonPropertyName("wide_dark")]
    public string? WideDark { get; set; }

    [JsonPropertyName("square")]
    public string? Square { get; set; }

    [JsonPropertyName("icon")]
    public string? Icon { get; set; }
}

public sealed class BrandingUnits
{
    [JsonPropertyName("weight")]
    public string? Weight { get; set; }

    [JsonPropertyName("altitude")]
    public string? Altitude { get; set; }

    [JsonPropertyName("pressure")]
    public string? Pressure { get; set; }

    /// <summary>
    /// Nullable so that a missing key can be told apart from an explicit false.
    /// </summary>
    [JsonPropertyName("allow_pilot_override")]
    public bool? AllowPilotOverride { get; set; }

    /// <summary>
    /// True for both true and null, so only an explicit false stops the pilot from overriding the
    /// units; for example, "allow_pilot_override": null yields true.
    /// </summary>
    [JsonIgnore]
    public bool PilotaPuoSovrascrivere => AllowPilotOverride != false;
}

public sealed class BrandingCompany
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("short_name")]
    public string? ShortName { get; set; }

    [JsonPropertyName("icao")]
    public string? Icao { get; set; }

    [JsonPropertyName("iata")]
    public string? Iata { get; set; }
}
