using System.IO;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Quasavia.Services;

/// <summary>A client version newer than this one, and where its installer is.</summary>
public sealed class InfoAggiornamento
{
    public required Version Versione { get; init; }
    public required string UrlInstallatore { get; init; }
}

/// <summary>
/// Asks the airline's backend (same address as <see cref="AcarsApiClient"/>, no token: it runs
/// before login) which client version is current.
/// </summary>
public static class GestoreAggiornamenti
{
    private static readonly string UrlVersione = $"{AcarsApiClient.BaseUrl}/wp-json/va-system/v1/client-version";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static Version VersioneCorrente { get; } = typeof(GestoreAggiornamenti).Assembly.GetName().Version ?? new Version(1, 0, 0);

    /// <summary>The newer version, or null when this one is current. Network and format errors are thrown.</summary>
    public static async Task<InfoAggiornamento?> VerificaAsync()
    {
        var risposta = await Http.GetFromJsonAsync<RispostaVersione>(UrlVersione)
                       ?? throw new InvalidDataException("Empty answer from the update server.");
        var versione = Version.Parse(risposta.Version);
        return versione > VersioneCorrente && !string.IsNullOrWhiteSpace(risposta.InstallerUrl)
            ? new InfoAggiornamento { Versione = versione, UrlInstallatore = risposta.InstallerUrl }
            : null;
    }

    /// <summary>The check made at start: any failure simply means no update is offered.</summary>
    public static async Task<InfoAggiornamento?> VerificaSilenziosaAsync()
    {
        try
        {
            return await VerificaAsync();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Major.minor.build, the form the settings window shows for the installed one.</summary>
    public static string VersioneLeggibile(InfoAggiornamento info) =>
        info.Versione.ToString(info.Versione.Build < 0 ? 2 : 3);

    private sealed class RispostaVersione
    {
        [JsonPropertyName("version")] public string Version { get; init; } = string.Empty;
        [JsonPropertyName("installer_url")] public string? InstallerUrl { get; init; }
    }
}
