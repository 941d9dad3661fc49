using Quasavia.Models;

namespace Quasavia.Services;

/// <summary>
/// Cache locale e aggiornamento incrementale del catalogo branding dei tipi
/// d'aereo del server.
///
/// La copia su disco è disponibile subito all'avvio senza bisogno di
/// connessione, e viene aggiornata dal server al più con una frequenza
/// limitata. Se il server non supporta l'endpoint (404), l'archivio smette
/// di fare chiamate di rete per questa sessione.
/// </summary>
public sealed class ArchivioBranding
{
    private const string NomeFileCache = "branding.json";
    /// <summary>
    /// The minimum interval limits network attempts, whether they succeed or fail, unless the
    /// caller forces a refresh.
    /// </summary>
    private static readonly TimeSpan IntervalloMinimo = TimeSpan.FromMinutes(30);

    private readonly AcarsApiClient _api;
    private DateTime? _ultimoTentativoUtc;

    public ArchivioBranding(AcarsApiClient api)
    {
        _api = api;
        // The disk copy is loaded synchronously in the constructor, so Contenuto may be available
        // before any network call.
        Contenuto = CacheLocale.Leggi<BrandingContent>(NomeFileCache, ScoringRules.OpzioniLettura);
    }

    public BrandingContent? Contenuto { get; private set; }
    public bool NonSupportato { get; private set; }

    /// <summary>
    /// Segnala che il catalogo è cambiato dopo l'ultimo controllo.
    /// </summary>
    public event Action? ContenutoCambiato;

    public async Task AggiornaSeNecessarioAsync(string? versioneDalServer = null, bool forza = false)
    {
        if (NonSupportato) return;

        // With no cache the version is empty and GetBrandingAsync then omits the version
        // parameter, so a full catalogue is requested.
        string versioneInUso = Contenuto?.Version ?? string.Empty;
        // If the server already reports the version in use, the call is skipped even when forced.
        if (!string.IsNullOrEmpty(versioneDalServer)
            && string.Equals(versioneDalServer, versioneInUso, StringComparison.Ordinal))
            return;

        var adesso = DateTime.UtcNow;
        if (!forza && _ultimoTentativoUtc.HasValue
            && adesso - _ultimoTentativoUtc.Value < IntervalloMinimo)
            return;
        // The timestamp is recorded before the request, so a failed or slow attempt still counts
        // against the interval.
        _ultimoTentativoUtc = adesso;

        var (esito, risposta) = await _api.GetBrandingAsync(versioneInUso);

        if (esito == EsitoRichiesta.NonDisponibile)
        {
            // Set for the rest of the object's lifetime; forza cannot override it.
            NonSupportato = true;
            return;
        }
        if (esito != EsitoRichiesta.Riuscito || risposta == null || risposta.Unchanged)
            return;

        // The cache is written and the event raised only for a new, changed catalogue; failures
        // keep the previous content.
        Contenuto = risposta;
        CacheLocale.Salva(NomeFileCache, risposta);
        ContenutoCambiato?.Invoke();
    }
}
