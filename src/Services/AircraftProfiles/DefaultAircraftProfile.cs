/*
 * Gives the fallback set of SimConnect variable definitions, built from standard MSFS A:Vars. Each
 * getter returns a new name, unit and data-type triple. CodificaLeva and
 * TransponderCodiceGiaDecimale tell the reader how to interpret the spoiler and transponder
 * values.
 */
using Microsoft.FlightSimulator.SimConnect;

namespace Quasavia.Services.AircraftProfiles;

/// <summary>
/// Profilo di fallback: variabili standard di MSFS, per i velivoli
/// che espongono correttamente le A:Vars.
/// </summary>
public sealed class DefaultAircraftProfile : IAircraftProfile
{
    public string Nome => "Default (A:Vars standard)";
    public VariabileSimConnect GetAutopilotVar() => new("AUTOPILOT MASTER", "Bool", SIMCONNECT_DATATYPE.INT32);
    /// <summary>
    /// There is no separate second autopilot variable here, so autopilot 2 reuses the AUTOPILOT
    /// MASTER definition and both report the same value.
    /// </summary>
    public VariabileSimConnect GetAutopilot2Var() => GetAutopilotVar();
    public VariabileSimConnect GetSeatbeltsVar() => new("CABIN SEATBELTS ALERT SWITCH", "Bool", SIMCONNECT_DATATYPE.INT32);
    public VariabileSimConnect GetBeaconLightVar() => new("LIGHT BEACON", "Bool", SIMCONNECT_DATATYPE.INT32);
    public VariabileSimConnect GetEngineN1Var() => new("TURB ENG N1:1", "percent", SIMCONNECT_DATATYPE.FLOAT64);
    /// <summary>
    /// The caller chooses the pressure unit, which is passed through unchanged; the name and data
    /// type stay fixed.
    /// </summary>
    public VariabileSimConnect GetBarometricPressureVar(string unita) => new("SEA LEVEL PRESSURE", unita, SIMCONNECT_DATATYPE.FLOAT64);
    public VariabileSimConnect GetApproachModeVar() => new("AUTOPILOT APPROACH HOLD", "Bool", SIMCONNECT_DATATYPE.INT32);
    public VariabileSimConnect GetSpoilerHandleVar() => new("SPOILERS HANDLE POSITION", "percent", SIMCONNECT_DATATYPE.FLOAT64);
    public VariabileSimConnect GetSpoilersArmedVar() => new("SPOILERS ARMED", "Bool", SIMCONNECT_DATATYPE.INT32);
    public CodificaLevaSpoiler CodificaLeva => CodificaLevaSpoiler.Percentuale;
    public VariabileSimConnect GetApuVar() => new("APU PCT RPM", "percent", SIMCONNECT_DATATYPE.FLOAT64);
    /// <summary>
    /// Bco16 returns the squawk as BCD, so 1200 arrives as 0x1200 (4608) and must be decoded, which
    /// is why the next flag is false.
    /// </summary>
    public VariabileSimConnect GetTransponderVar() => new("TRANSPONDER CODE:1", "Bco16", SIMCONNECT_DATATYPE.INT32);
    public bool TransponderCodiceGiaDecimale => false;
}
