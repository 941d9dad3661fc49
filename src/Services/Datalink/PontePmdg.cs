using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace Quasavia.Services.Datalink;

/// <summary>
/// The control area of the PMDG SDK: an event id and its parameter (<see cref="ControlloPmdg"/>)
/// written to the variant's "..._Control" client-data area. The aircraft must broadcast its SDK
/// data (an option in the aircraft's settings) for the area to exist.
/// </summary>
public sealed class PontePmdg
{
    private SimConnect? _sim;

    /// <summary>True once the control area of the aircraft flown is mapped on this connection.</summary>
    public bool Pronto { get; private set; }

    public void Collega(SimConnect sim)
    {
        _sim = sim;
        Pronto = false;
    }

    public void Scollega()
    {
        _sim = null;
        Pronto = false;
    }

    /// <summary>Maps the control area of the variant flown; called when the aircraft is known.</summary>
    public void MappaArea(VariantePmdg variante)
    {
        if (_sim is not { } sim) return;
        var area = variante switch
        {
            VariantePmdg.Triple7 => "PMDG_777X_Control",
            VariantePmdg.Queen747 => "PMDG_747QOTSII_Control",
            _ => "PMDG_NG3_Control"
        };
        try
        {
            sim.MapClientDataNameToID(area, ClientDataIdDatalink.ControlloPmdg);
            sim.AddToClientDataDefinition(ClientDataDefinitionIdDatalink.ControlloPmdg, 0, (uint)Marshal.SizeOf<ControlloPmdg>(), 0, 0);
            Pronto = true;
        }
        catch (COMException)
        {
            Pronto = false;
        }
    }

    public bool InviaEvento(uint evento, uint parametro)
    {
        if (!Pronto || _sim is not { } sim) return false;
        try
        {
            sim.SetClientData(ClientDataIdDatalink.ControlloPmdg, ClientDataDefinitionIdDatalink.ControlloPmdg,
                SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0, new ControlloPmdg { Evento = evento, Parametro = parametro });
            return true;
        }
        catch (COMException)
        {
            return false;
        }
    }
}
