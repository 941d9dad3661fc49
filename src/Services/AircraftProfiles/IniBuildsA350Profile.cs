/*
 * Supplies the SimConnect variable name, unit and data type that the iniBuilds A350 profile reads
 * for each monitored system. Most are standard simulation variables. The spoiler handle and arming
 * use L: variables, the handle is read as normalised 0–1 per CodificaLeva, and the transponder
 * code arrives as Bco16.
 */
using Microsoft.FlightSimulator.SimConnect;
using Quasavia.Models;

namespace Quasavia.Services.AircraftProfiles;

public sealed class IniBuildsA350Profile : IAircraftProfile
{
    public string Nome => "iniBuilds A350";

    public VariabileSimConnect GetAutopilotVar()
        => new("AUTOPILOT MASTER", "Bool", SIMCONNECT_DATATYPE.INT32);

    /// <summary>
    /// The second autopilot reads the same master switch as the first.
    /// </summary>
    public VariabileSimConnect GetAutopilot2Var()
        => GetAutopilotVar();

    public VariabileSimConnect GetSeatbeltsVar()
        => new("CABIN SEATBELTS ALERT SWITCH", "Bool", SIMCONNECT_DATATYPE.INT32);

    public VariabileSimConnect GetBeaconLightVar()
        => new("LIGHT BEACON", "Bool", SIMCONNECT_DATATYPE.INT32);

    /// <summary>
    /// Only engine 1's N1 is read.
    /// </summary>
    public VariabileSimConnect GetEngineN1Var()
        => new("TURB ENG N1:1", "percent", SIMCONNECT_DATATYPE.FLOAT64);

    /// <summary>
    /// The caller chooses the pressure unit; the variable name is fixed.
    /// </summary>
    public VariabileSimConnect GetBarometricPressureVar(string unita)
        => new("SEA LEVEL PRESSURE", unita, SIMCONNECT_DATATYPE.FLOAT64);

    public VariabileSimConnect GetApproachModeVar()
        => new("AUTOPILOT APPROACH HOLD", "Bool", SIMCONNECT_DATATYPE.INT32);

    public VariabileSimConnect GetSpoilerHandleVar()
        => new("L:INI_SPOILERS_HANDLE_POSITION", "number", SIMCONNECT_DATATYPE.FLOAT64);

    public VariabileSimConnect GetSpoilersArmedVar()
        => new("L:INI_SPOILERS_ARMED", "Bool", SIMCONNECT_DATATYPE.INT32);

    public CodificaLevaSpoiler CodificaLeva => CodificaLevaSpoiler.Normalizzata01;

    public VariabileSimConnect GetApuVar()
        => new("APU PCT RPM", "percent", SIMCONNECT_DATATYPE.FLOAT64);

    public VariabileSimConnect GetTransponderVar()
        => new("TRANSPONDER CODE:1", "Bco16", SIMCONNECT_DATATYPE.INT32);

    // Il Bco16 dell'A350 ha già valore e tipo BCD16.
    public bool TransponderCodiceGiaDecimale => false;
}
