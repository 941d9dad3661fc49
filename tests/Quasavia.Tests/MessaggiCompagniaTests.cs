/*
 * Checks ServizioMessaggiCompagnia joined to a SimConnect object that records its calls. When the
 * aircraft title has no cockpit datalink, a company message is only shown in the client and marked
 * read on the backend. When the title matches a supported aircraft, the service first registers a
 * client with the WASM module and waits for that module's confirmation. It then writes LVars for
 * each waiting message and reports the messages delivered. Messages found before the aircraft is
 * identified stay waiting.
 */
using Microsoft.FlightSimulator.SimConnect;
using Quasavia.Services;

namespace Quasavia.Tests;

/// <summary>Company messages through the service as MainWindow joins it to a SimConnect connection.</summary>
[Collection("Sessione")]
public sealed class MessaggiCompagniaTests
{
    /// <summary>
    /// Service status lines go into the given list, so tests can assert on the text the window
    /// would show. The SimConnect object is linked before the service is returned.
    /// </summary>
    private static ServizioMessaggiCompagnia Servizio(SimConnect sim, List<string> righe)
    {
        var servizio = new ServizioMessaggiCompagnia(new AcarsApiClient(), null);
        servizio.Diagnostica += righe.Add;
        servizio.CollegaSimConnect(sim);
        return servizio;
    }

    /// <summary>
    /// Reads back, in order, the string payload of every SetClientData call, taken from its fifth
    /// argument.
    /// </summary>
    private static IEnumerable<string> ComandiInviati(SimConnect sim) => sim.Chiamate
        .Where(c => c.Metodo == nameof(SimConnect.SetClientData))
        .Select(c => ((StringaClientDataWasm)c.Argomenti[4]!).Dati);

    [Fact]
    public async Task IlMessaggioAccendeLeLVarDelFenixEVieneConfermato()
    {
        await Supporto.AccediAsync(new AcarsApiClient(), "lbianchi", "decollo");
        var righe = new List<string>();

        var senzaDatalink = Servizio(new SimConnect("QuasaVia", 0, 0x0402, null, 0), righe);
        // This title does not match a datalink-capable profile, so the check only shows the
        // message in the client.
        senzaDatalink.AggiornaVelivolo("Cessna 172 Skyhawk");
        await senzaDatalink.ControllaAsync(CancellationToken.None);
        Assert.Contains(righe, r => r.Contains("Crew change at LIRF") && r.Contains("solo nel client"));
        // The message counts as read but not delivered, which leaves it for cockpit delivery later
        // on.
        Assert.False(Supporto.Backend.Consegnati.ContainsKey("m3"));
        Assert.True(Supporto.Backend.Letti.ContainsKey("m3"));

        var sim = new SimConnect("QuasaVia", 0, 0x0402, null, 0);
        var servizio = Servizio(sim, righe);
        // Connected but the aircraft not yet identified: the waiting messages stay waiting.
        await servizio.ControllaAsync(CancellationToken.None);
        // Identifying the aircraft sends only the client registration; no LVar is written before
        // the module confirms.
        servizio.AggiornaVelivolo("FenixA320 Quasavia livery");
        Assert.Equal(["MF.Clients.Add.Quasavia"], ComandiInviati(sim));
        // Imitates the module's reply on the response channel, where the ".Finished" suffix
        // confirms the registration.
        servizio.GestisciDatiClient(new SIMCONNECT_RECV_CLIENT_DATA
        {
            dwRequestID = (uint)ClientDataRequestIdDatalink.RisposteMobiFlight,
            dwData = [new StringaClientDataWasm { Dati = "MF.Clients.Add.Quasavia.Finished" }]
        });
        // Now both waiting messages go out: the message count is raised to 1 and then 2, the MCDU
        // light is set for each message, and a single chime follows. m3, already read in the
        // client, is still delivered in the cockpit.
        await servizio.ControllaAsync(CancellationToken.None);

        Assert.Equal(
        [
            "MF.Clients.Add.Quasavia",
            "MF.SimVars.Set.1 (>L:S_MCDU_MSG_COUNT)", "MF.SimVars.Set.1 (>L:I_MCDU1_MSG)",
            "MF.SimVars.Set.2 (>L:S_MCDU_MSG_COUNT)", "MF.SimVars.Set.1 (>L:I_MCDU1_MSG)", "MF.SimVars.Set.1 (>L:S_FCU_ACARS_CHIME)"
        ], ComandiInviati(sim));
        Assert.True(Supporto.Backend.Consegnati.ContainsKey("m3") && Supporto.Backend.Consegnati.ContainsKey("m4"));
        Assert.Contains(righe, r => r.Contains("Divert to LIRN") && r.Contains("consegnato in cabina (MobiFlight WASM)"));
    }
}
