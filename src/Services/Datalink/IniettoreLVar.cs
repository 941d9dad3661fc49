using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;
using Quasavia.Models;

namespace Quasavia.Services.Datalink;

/// <summary>
/// Pattern condiviso dagli iniettori per velivoli LVAR-based (iniBuilds, Fenix,
/// FlyByWire): accende le L: var del cockpit tramite MobiFlight WASM. La
/// struttura e' la stessa su tutte le famiglie (spia + contatore +
/// RPN dell' avviso + chime a priorita' non normale); cambiano solo le
/// variabili, lette dal profilo in <c>datalink-lvars.json</c>.
/// </summary>
public class IniettoreLVar : IIniettoreCabina
{
    private readonly PonteWasmMobiFlight _ponte;
    private readonly string _chiaveProfilo;
    /// <summary>
    /// This is the count of unread messages for this instance. It grows with each alert and is
    /// reset by SpegniAvvisoAsync.
    /// </summary>
    private int _nonLetti;

    public IniettoreLVar(string nome, string chiaveProfilo, PonteWasmMobiFlight ponte,
                         int larghezzaRiga = 24, int lunghezzaMassima = 500)
    {
        Nome = nome;
        _chiaveProfilo = chiaveProfilo;
        _ponte = ponte;
        LarghezzaRiga = larghezzaRiga;
        LunghezzaMassima = lunghezzaMassima;
    }

    public string Nome { get; }
    public int LarghezzaRiga { get; }
    public int LunghezzaMassima { get; }

    /// <summary>
    /// Esposto alle sottoclassi che aggiungono un percorso prima dell' iniezione
    /// vera (Fly-by-Wire: il relay locale).
    /// </summary>
    protected PonteWasmMobiFlight Ponte => _ponte;

    /// <summary>
    /// The profile is looked up again at each access instead of being cached in the injector.
    /// </summary>
    protected MappaturaAvvisiCabina Mappatura => ArchivioMappatureCabina.PerProfilo(_chiaveProfilo);

    public virtual Task<RisultatoIniezione> IniettaAsync(MessaggioCompagnia messaggio, CancellationToken token)
        => Task.FromResult(AccendiAvviso(messaggio));

    public virtual Task SpegniAvvisoAsync(CancellationToken token)
    {
        // The counter is reset even when the bridge is not ready, so the next alert starts again
        // from 1.
        _nonLetti = 0;
        var p = Mappatura;

        if (!_ponte.Pronto) return Task.CompletedTask;

        // Se al profilo e' stato dato un comando di spegnimento, viene usato
        // quello e basta: azzerare comunque le variabili annullerebbe qualsiasi
        // approccio il profilo abbia scelto.
        if (!string.IsNullOrWhiteSpace(p.RpnSpegnimento))
        {
            _ponte.EseguiRpn(p.RpnSpegnimento);
            return Task.CompletedTask;
        }
        if (!string.IsNullOrWhiteSpace(p.LVarContatore)) _ponte.ImpostaLVar(p.LVarContatore, 0);
        if (!string.IsNullOrWhiteSpace(p.LVarSpia)) _ponte.ImpostaLVar(p.LVarSpia, 0);
        return Task.CompletedTask;
    }

    protected RisultatoIniezione AccendiAvviso(MessaggioCompagnia messaggio)
    {
        var p = Mappatura;
        if (!p.Utilizzabile)
            return RisultatoIniezione.NonSupportata(
                $"no cockpit alert mapping for {Nome} (see datalink-lvars.json)");
        if (!_ponte.Pronto)
            return RisultatoIniezione.PonteAssente("MobiFlight WASM",
                "the MobiFlight WASM module is not installed or has not answered");

        // The counter is incremented before the writes, so an attempt that fails still counts as
        // unread.
        _nonLetti++;
        // Delivery counts as successful if at least one write or event is accepted.
        bool tutto = false;

        if (!string.IsNullOrWhiteSpace(p.LVarContatore))
            tutto |= _ponte.ImpostaLVar(p.LVarContatore, _nonLetti);

        if (!string.IsNullOrWhiteSpace(p.LVarSpia))
            tutto |= _ponte.ImpostaLVar(p.LVarSpia, 1);

        if (!string.IsNullOrWhiteSpace(p.RpnAvviso))
            tutto |= _ponte.EseguiRpn(ApplicaSegnaposto(p.RpnAvviso, messaggio));

        // The chime is used only for non-normal priority. An H: event takes precedence over the
        // chime L: var.
        if (messaggio.Priorita != PrioritaMessaggio.Normale)
        {
            if (!string.IsNullOrWhiteSpace(p.HEventChime))
                tutto |= _ponte.ScatenaHEvent(p.HEventChime);
            else if (!string.IsNullOrWhiteSpace(p.LVarChime))
                tutto |= _ponte.ImpostaLVar(p.LVarChime, 1);
        }

        if (!tutto)
            return RisultatoIniezione.Fallita("MobiFlight WASM",
                "the WASM module refused every write");

        return RisultatoIniezione.Riuscita("MobiFlight WASM", $"{_nonLetti} unread");
    }

    /// <summary>
    /// Riempie {MITTENTE} e {PRIORITA} dentro l' RPN dell' avviso.
    /// </summary>
    private static string ApplicaSegnaposto(string rpn, MessaggioCompagnia messaggio)
        => rpn.Replace("{MITTENTE}", TestoAcars.PerEspressioneRpn(messaggio.Mittente),
                       StringComparison.OrdinalIgnoreCase)
              .Replace("{PRIORITA}", ((int)messaggio.Priorita).ToString(CultureInfo.InvariantCulture),
                       StringComparison.OrdinalIgnoreCase);
}
