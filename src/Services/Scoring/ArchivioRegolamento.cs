using System;
using System.Threading.Tasks;
using Quasavia.Models;

namespace Quasavia.Services.Scoring;

/// <summary>
/// Il regolamento di punteggio: l'ultima versione scaricata, messa in cache locale,
/// e il riferimento ACARS del velivolo.
/// </summary>
public sealed class ArchivioRegolamento
{
    private const string NomeFileCache = "rules.json";

    /// <summary>
    /// Ogni quanto si ritenta quando il server non annuncia la versione. Nel frattempo
    /// resta in vigore il regolamento locale.
    /// </summary>
    private static readonly TimeSpan IntervalloVerificaAllaCieca = TimeSpan.FromMinutes(5);

    private readonly AcarsApiClient _api;
    private DateTime? _ultimaVerificaUtc;

    public ArchivioRegolamento(AcarsApiClient api)
    {
        _api = api;
        // The cached rules are loaded at construction so scoring works offline and after a restart
        // before any download.
        Regolamento = CacheLocale.Leggi<ScoringRules>(NomeFileCache, ScoringRules.OpzioniLettura);
    }

    /// <summary>
    /// Il regolamento valido oggi: nella cache sopravvive al riavvio del client.
    /// </summary>
    public ScoringRules Regolamento { get; private set; }

    /// <summary>
    /// Il server ha dichiarato l'aggiornamento non disponibile: il regolamento locale
    /// resta in vigore senza riprovare.
    /// </summary>
    public bool NonSupportato { get; private set; }

    public string Versione => Regolamento?.Version ?? string.Empty;

    public FlightReference Riferimento { get; private set; }

    /// <summary>
    /// Adotta il riferimento ACARS ricevuto, se presente.
    /// </summary>
    public void AggiornaRiferimento(FlightReference riferimento)
    {
        if (riferimento != null) Riferimento = riferimento;
    }

    /// <summary>
    /// Scatta quando arriva un regolamento nuovo.
    /// </summary>
    public event Action RegolamentoCambiato;

    /// <summary>
    /// Si aggiorna quando cambia la versione annunciata dal server, o a intervalli se
    /// non ne annuncia nessuna. Intanto resta in vigore il regolamento in cache.
    /// </summary>
    public async Task AggiornaSeNecessarioAsync(string versioneDalServer, string tipoIcao)
    {
        if (NonSupportato) return;

        bool versioneNota = !string.IsNullOrEmpty(versioneDalServer);
        // Ordinal comparison: versions differing only in case count as different and trigger a
        // download.
        if (versioneNota && string.Equals(versioneDalServer, Versione, StringComparison.Ordinal)) return;

        // Senza versione annunciata si verifica al più una volta per intervallo.
        DateTime adesso = DateTime.UtcNow;
        // With no announced version the server is asked at most once every five minutes; for
        // example, calls at 10:00 and 10:03 produce one request.
        if (!versioneNota && _ultimaVerificaUtc is { } ultima && adesso - ultima < IntervalloVerificaAllaCieca)
            return;
        // The timestamp is recorded before the request, so a failed request still waits out the
        // full interval.
        _ultimaVerificaUtc = adesso;

        (EsitoRichiesta esito, ScoringRules offerto) = await _api.GetRulesAsync(Versione, tipoIcao);

        if (esito == EsitoRichiesta.NonDisponibile)
        {
            // Once unavailable, no further call is made for the lifetime of this instance.
            NonSupportato = true;
            return;
        }

        if (esito != EsitoRichiesta.Riuscito || offerto == null) return;

        // The reference is adopted even when the rules are unchanged, so it stays current without
        // a new rule set.
        AggiornaRiferimento(offerto.Reference);

        if (offerto.Unchanged) return;

        // The cache is written only for a new rule set, and the event fires after both memory and
        // disk are updated.
        Regolamento = offerto;
        CacheLocale.Salva(NomeFileCache, offerto);
        RegolamentoCambiato?.Invoke();
    }

    /// <summary>
    /// Riferimento ACARS: quello ricevuto dal server se c'è, altrimenti ricavato dai dati
    /// del tipo di velivolo nel regolamento in uso.
    /// </summary>
    public FlightReference RiferimentoPer(string tipoIcao)
    {
        // A server-supplied reference always wins over values derived from the rules, even for a
        // different aircraft type.
        if (Riferimento != null) return Riferimento;

        if (Regolamento == null || string.IsNullOrWhiteSpace(tipoIcao)) return null;

        foreach ((string tipo, Models.AircraftPerformance dati) in Regolamento.Aircraft)
        {
            if (!string.Equals(tipo, tipoIcao, StringComparison.OrdinalIgnoreCase)) continue;

            return new FlightReference
            {
                Vref = dati.Vref,
                Mlw = dati.Mlw,
                BrakeGMax = dati.BrakeGMax,
                FlareMaxS = dati.FlareMaxS,
                FuelReserveKg = null,
            };
        }

        return null;
    }
}
