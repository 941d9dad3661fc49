using Quasavia.Models;

namespace Quasavia.Services;

/// <summary>
/// The company's home page (company, page, news), kept like <see cref="ArchivioBranding"/>: the
/// disk copy at once, the server at most every 30 minutes unless forced, and never again this
/// session once the server says it has no home (404).
/// </summary>
public sealed class ArchivioHome
{
    private const string NomeFileCache = "home.json";
    private static readonly TimeSpan IntervalloMinimo = TimeSpan.FromMinutes(30);

    private readonly AcarsApiClient _api;
    private DateTime? _ultimoTentativoUtc;
    private bool _nonSupportato;

    public ArchivioHome(AcarsApiClient api)
    {
        _api = api;
        Contenuto = CacheLocale.Leggi<HomeContent>(NomeFileCache, ScoringRules.OpzioniLettura);
    }

    public HomeContent? Contenuto { get; private set; }

    /// <summary>When this session downloaded the content shown; null while only the disk copy is known.</summary>
    public DateTime? ScaricatoUtc { get; private set; }

    /// <summary>Raised from the thread that finished the download.</summary>
    public event Action? ContenutoCambiato;

    public async Task AggiornaSeNecessarioAsync(string? versioneDalServer, bool forza)
    {
        var versioneInUso = Contenuto?.Version ?? string.Empty;
        if (_nonSupportato || !string.IsNullOrEmpty(versioneDalServer) && versioneDalServer == versioneInUso)
            return;
        var adesso = DateTime.UtcNow;
        if (!forza && adesso - _ultimoTentativoUtc < IntervalloMinimo)
            return;
        _ultimoTentativoUtc = adesso;

        var (esito, risposta) = await _api.GetHomeAsync(versioneInUso);
        _nonSupportato = esito == EsitoRichiesta.NonDisponibile;
        if (esito != EsitoRichiesta.Riuscito || risposta == null || risposta.Unchanged)
            return;

        Contenuto = risposta;
        ScaricatoUtc = adesso;
        CacheLocale.Salva(NomeFileCache, risposta);
        ContenutoCambiato?.Invoke();
    }
}
