/*
 * Raises the cockpit alert on PMDG 737, 777 and 747 aircraft by sending one control-area event
 * whose parameter is the message priority. The event id comes from the shared "pmdg" mapping, and
 * nothing is sent until that id is non-zero and the bridge is ready.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.FlightSimulator.SimConnect;
using Quasavia.Models;

namespace Quasavia.Services.Datalink;

/// <summary>
/// NG3, 777 e 747: l' avviso passa per la control area dell' SDK PMDG, con
/// l' id evento letto da <c>datalink-lvars.json</c> (chiave <c>"pmdg"</c>).
/// Finche quell' id non e' compilato non si inietta nulla.
/// </summary>
public sealed class IniettorePmdg : IIniettoreCabina
{
    private readonly PontePmdg _ponte;
    private readonly VariantePmdg _variante;

    public IniettorePmdg(PontePmdg ponte, VariantePmdg variante)
    {
        _ponte = ponte;
        _variante = variante;
        // Any VariantePmdg value outside the three known ones is shown as just "PMDG".
        Nome = variante switch
        {
            VariantePmdg.Ng3 => "PMDG 737 NG3",
            VariantePmdg.Triple7 => "PMDG 777",
            VariantePmdg.Queen747 => "PMDG 747 QOTS II",
            _ => "PMDG",
        };
    }

    public string Nome { get; }
    public int LarghezzaRiga => 24;
    public int LunghezzaMassima => 500;

    /// <summary>
    /// Every variant reads the same "pmdg" entry, so the variant changes only Nome.
    /// </summary>
    private MappaturaAvvisiCabina Mappatura => ArchivioMappatureCabina.PerProfilo("pmdg");

    public Task<RisultatoIniezione> IniettaAsync(MessaggioCompagnia messaggio, CancellationToken token)
    {
        uint eventoPmdg = Mappatura.EventoPmdg;

        // This check runs before the bridge check, so an unfilled id reports NonSupportata even
        // when the bridge is also missing.
        if (eventoPmdg == 0)
            return Task.FromResult(RisultatoIniezione.NonSupportata(
                $"{Nome}: the datalink event id is not filled in yet (see datalink-lvars.json, key \"pmdg\")"));
        if (!_ponte.Pronto)
            return Task.FromResult(RisultatoIniezione.PonteAssente(
                "PMDG control area",
                "control area not mapped, or SDK data broadcast disabled in the aircraft options"));

        // The priority's numeric enum value is the event parameter; InviaEvento's boolean alone
        // decides Riuscita or Fallita.
        bool ok = _ponte.InviaEvento(eventoPmdg, (uint)messaggio.Priorita);
        return Task.FromResult(ok
            ? RisultatoIniezione.Riuscita("PMDG control area", $"event {eventoPmdg}")
            : RisultatoIniezione.Fallita("PMDG control area", $"event {eventoPmdg} refused"));
    }

    /// <summary>
    /// No state is kept here, so there is nothing to switch off.
    /// </summary>
    public Task SpegniAvvisoAsync(CancellationToken token) => Task.CompletedTask;

    public VariantePmdg Variante => _variante;
}
