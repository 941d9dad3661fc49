using System.Text.Json.Serialization;

namespace Quasavia.Models;

/// <summary>Body of the login request; the backend answers with <see cref="LoginResponse"/>.</summary>
public sealed class LoginRequest
{
    [JsonPropertyName("username")] public string Username { get; init; } = string.Empty;
    [JsonPropertyName("password")] public string Password { get; init; } = string.Empty;
}

/// <summary>
/// Login reply: the session token, the pilot and the company settings (<c>va_settings</c>) that
/// SessionManager keeps for the session.
/// </summary>
public sealed class LoginResponse
{
    [JsonPropertyName("pilot_id")] public int PilotId { get; init; }
    [JsonPropertyName("pilot_name")] public string PilotName { get; init; } = string.Empty;
    [JsonPropertyName("auth_token")] public string AuthToken { get; init; } = string.Empty;
    [JsonPropertyName("va_settings")] public VaSettings? VaSettings { get; init; }
    [JsonPropertyName("pilot")] public PilotProfile? Pilot { get; init; }
    [JsonPropertyName("datalink")] public DatalinkConfig? Datalink { get; init; }
}

/// <summary>
/// Company settings sent at login. The units are raw strings: SessionManager combines them with
/// branding and local choices before parsing.
/// </summary>
public sealed class VaSettings
{
    [JsonPropertyName("primary_color")] public string? PrimaryColor { get; init; }
    [JsonPropertyName("logo_url")] public string? LogoUrl { get; init; }
    [JsonPropertyName("unit_weight")] public string? UnitWeight { get; init; }
    [JsonPropertyName("unit_altitude")] public string? UnitAltitude { get; init; }
    [JsonPropertyName("unit_pressure")] public string? UnitPressure { get; init; }
    [JsonPropertyName("branding_version")] public string? BrandingVersion { get; init; }
}

/// <summary>Pilot card shown in the sidebar; every figure is optional.</summary>
public sealed class PilotProfile
{
    [JsonPropertyName("rank")] public string? Rank { get; init; }
    [JsonPropertyName("hours")] public double? Hours { get; init; }
    [JsonPropertyName("flights")] public int? Flights { get; init; }
    [JsonPropertyName("avatar")] public string? Avatar { get; init; }
}
