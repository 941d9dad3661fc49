using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace Quasavia.Services.Datalink;

/// <summary>
/// The MobiFlight WASM module's client-data channel. On connection the client asks the module for
/// a channel of its own ("MF.Clients.Add.Quasavia" on the MobiFlight areas); once the module
/// answers "...Finished" the client's areas are mapped and the bridge is ready. Every write is an
/// RPN expression sent as "MF.SimVars.Set.&lt;rpn&gt;" on the client's command area.
/// </summary>
public sealed class PonteWasmMobiFlight
{
    private const string NomeClient = "Quasavia";
    private SimConnect? _sim;

    /// <summary>True once the module has opened the client's channel on this connection.</summary>
    public bool Pronto { get; private set; }

    public void Collega(SimConnect sim)
    {
        _sim = sim;
        Pronto = false;
        if (!Prova(() =>
            {
                sim.MapClientDataNameToID("MobiFlight.Command", ClientDataIdDatalink.ComandiMobiFlight);
                sim.MapClientDataNameToID("MobiFlight.Response", ClientDataIdDatalink.RisposteMobiFlight);
                sim.AddToClientDataDefinition(ClientDataDefinitionIdDatalink.StringaMobiFlight, 0, StringaClientDataWasm.Dimensione, 0, 0);
                sim.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, StringaClientDataWasm>(ClientDataDefinitionIdDatalink.StringaMobiFlight);
                sim.RequestClientData(ClientDataIdDatalink.RisposteMobiFlight, ClientDataRequestIdDatalink.RisposteMobiFlight,
                    ClientDataDefinitionIdDatalink.StringaMobiFlight, SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET,
                    SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            }))
            return;
        Invia(ClientDataIdDatalink.ComandiMobiFlight, ClientDataDefinitionIdDatalink.StringaMobiFlight, $"MF.Clients.Add.{NomeClient}");
    }

    public void Scollega()
    {
        _sim = null;
        Pronto = false;
    }

    /// <summary>A packet of the module's answers; the one that opens the client's channel makes the bridge ready.</summary>
    public void GestisciDatiClient(SIMCONNECT_RECV_CLIENT_DATA data)
    {
        if (_sim is not { } sim || data.dwRequestID != (uint)ClientDataRequestIdDatalink.RisposteMobiFlight
            || data.dwData.FirstOrDefault() is not StringaClientDataWasm { Dati: $"MF.Clients.Add.{NomeClient}.Finished" })
            return;
        Pronto = Prova(() =>
        {
            sim.MapClientDataNameToID($"{NomeClient}.Command", ClientDataIdDatalink.ComandiClient);
            sim.MapClientDataNameToID($"{NomeClient}.Response", ClientDataIdDatalink.RisposteClient);
            sim.MapClientDataNameToID($"{NomeClient}.LVars", ClientDataIdDatalink.LVarsClient);
            sim.AddToClientDataDefinition(ClientDataDefinitionIdDatalink.StringaClient, 0, StringaClientDataWasm.Dimensione, 0, 0);
            sim.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, StringaClientDataWasm>(ClientDataDefinitionIdDatalink.StringaClient);
            sim.RequestClientData(ClientDataIdDatalink.RisposteClient, ClientDataRequestIdDatalink.RisposteClient,
                ClientDataDefinitionIdDatalink.StringaClient, SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET,
                SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
        });
    }

    /// <summary>Writes an L: variable; the name may carry its "L:" prefix or not.</summary>
    public bool ImpostaLVar(string nome, double valore) => EseguiRpn(string.Create(CultureInfo.InvariantCulture,
        $"{valore} (>L:{(nome.StartsWith("L:", StringComparison.OrdinalIgnoreCase) ? nome[2..] : nome)})"));

    public bool ScatenaHEvent(string evento) =>
        EseguiRpn($"(>H:{(evento.StartsWith("H:", StringComparison.OrdinalIgnoreCase) ? evento[2..] : evento)})");

    public bool EseguiRpn(string rpn) =>
        Pronto && Invia(ClientDataIdDatalink.ComandiClient, ClientDataDefinitionIdDatalink.StringaClient, "MF.SimVars.Set." + rpn);

    private bool Invia(ClientDataIdDatalink area, ClientDataDefinitionIdDatalink definizione, string comando) =>
        _sim is { } sim && Prova(() => sim.SetClientData(area, definizione, SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0,
            new StringaClientDataWasm { Dati = comando }));

    /// <summary>A SimConnect call refused (no module, a closed connection) is a false, not a crash.</summary>
    private static bool Prova(Action chiamata)
    {
        try
        {
            chiamata();
            return true;
        }
        catch (COMException)
        {
            return false;
        }
    }
}
