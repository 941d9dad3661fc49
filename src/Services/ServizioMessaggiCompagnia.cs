using Microsoft.FlightSimulator.SimConnect;
using Quasavia.Models;
using Quasavia.Services.Datalink;

namespace Quasavia.Services;

/// <summary>
/// Company messages to the cockpit. While started it asks the backend for new messages, hands each
/// to the injector of the aircraft flown (chosen from its title), writes it in the flight log and
/// acknowledges to the backend those shown (read) and those that reached the cockpit (delivered).
/// </summary>
public sealed class ServizioMessaggiCompagnia
{
    private static readonly TimeSpan IntervalloControllo = TimeSpan.FromSeconds(30);

    private readonly AcarsApiClient _api;
    private readonly ConfigurazioneRelayLocale _relay;
    private readonly PonteWasmMobiFlight _ponteWasm = new();
    private readonly PontePmdg _pontePmdg = new();
    private IIniettoreCabina? _iniettore;
    private CancellationTokenSource? _controllo;
    private string? _cursore;

    /// <summary>A null relay is the default one, disabled.</summary>
    public ServizioMessaggiCompagnia(AcarsApiClient api, ConfigurazioneRelayLocale? relay)
    {
        _api = api;
        _relay = relay ?? new ConfigurazioneRelayLocale();
    }

    /// <summary>What happens to each message, for the flight log; raised from the polling thread.</summary>
    public event Action<string>? Diagnostica;

    public void CollegaSimConnect(SimConnect simConnect)
    {
        _ponteWasm.Collega(simConnect);
        _pontePmdg.Collega(simConnect);
    }

    public void ScollegaSimConnect()
    {
        _ponteWasm.Scollega();
        _pontePmdg.Scollega();
        _iniettore = null;
    }

    /// <summary>The aircraft's title picks the injector; a PMDG one also maps its control area.</summary>
    public void AggiornaVelivolo(string titolo)
    {
        _iniettore = FabbricaIniettoriCabina.Risolvi(titolo, _ponteWasm, _pontePmdg, _relay, Diagnostica);
        if (_iniettore is IniettorePmdg pmdg) _pontePmdg.MappaArea(pmdg.Variante);
        Diagnostica?.Invoke($"[Company] Cockpit messages for \"{titolo}\": {_iniettore.Nome}.");
    }

    public void GestisciDatiClient(SIMCONNECT_RECV_CLIENT_DATA data) => _ponteWasm.GestisciDatiClient(data);

    public void Avvia()
    {
        Ferma();
        var annulla = _controllo = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                while (!annulla.IsCancellationRequested)
                {
                    await ControllaAsync(annulla.Token);
                    await Task.Delay(IntervalloControllo, annulla.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    public void Ferma()
    {
        _controllo?.Cancel();
        _controllo = null;
    }

    /// <summary>
    /// One round: the messages after the cursor, each injected, logged and acknowledged. Until the
    /// aircraft is known no round runs, so a waiting message is neither acknowledged nor passed.
    /// </summary>
    public async Task ControllaAsync(CancellationToken token)
    {
        if (_iniettore is not { } iniettore) return;
        var (esito, risposta) = await _api.GetMessaggiCompagniaAsync(_cursore, token);
        if (esito != EsitoRichiesta.Riuscito || risposta is null) return;

        var conferma = new ConfermaMessaggiCompagnia();
        foreach (var messaggio in risposta.Messaggi)
        {
            var risultato = await iniettore.IniettaAsync(messaggio, token);
            Diagnostica?.Invoke($"[Company] {TestoAcars.NormalizzaMittente(messaggio.Mittente)}: {messaggio.Testo} - {risultato.Descrizione}");
            conferma.Letti.Add(messaggio.Id);
            if (risultato.Esito == EsitoIniezione.Riuscita) conferma.Consegnati.Add(messaggio.Id);
        }
        if (await _api.ConfermaMessaggiCompagniaAsync(conferma, token))
            _cursore = risposta.Cursore ?? _cursore;
    }
}
