/*
 * Gives SimConnect variable definitions for the FlyByWire A32NX. It uses the aircraft's own L:Vars
 * for autopilot engagement and seatbelt signs, and standard MSFS A:Vars for everything else, so
 * spoilers and transponder are read the same way as in the default profile.
 */
using Microsoft.FlightSimulator.SimConnect;

namespace Quasavia.Services.AircraftProfiles;

/// <summary>
/// Profilo per FlyByWire A32NX: LVar proprie per autopilota e cinture,
/// per il resto le A:Vars standard di MSFS.
/// </summary>
public sealed class FlyByWireA32NXProfile : IAircraftProfile
{
    public string Nome => "FlyByWire A32NX";
    public VariabileSimConnect GetAutopilotVar() => new("L:A32NX_AUTOPILOT_ACTIVE", "Bool", SIMCONNECT_DATATYPE.INT32);
    /// <summary>
    /// Autopilot 2 reuses the single L:A32NX_AUTOPILOT_ACTIVE definition, so both autopilot getters
    /// read the same value.
    /// </summary>
    public VariabileSimConnect GetAutopilot2Var() => GetAutopilotVar();

    /// <summary>
    /// Seatbelts come from an aircraft L:Var instead of CABIN SEATBELTS ALERT SWITCH.
    /// </summary>
    public VariabileSimConnect GetSeatbeltsVar() => new("L:A32NX_SEATBELTS_REQUIRED", "Bool", SIMCONNECT_DATATYPE.INT32);
    public VariabileSimConnect GetBeaconLightVar() => new("LIGHT BEACON", "Bool", SIMCONNECT_DATATYPE.INT32);
    public VariabileSimConnect GetEngineN1Var() => new("TURB ENG N1:1", "percent", SIMCONNECT_DATATYPE.FLOAT64);
    public VariabileSimConnect GetBarometricPressureVar(string unita) => new("SEA LEVEL PRESSURE", unita, SIMCONNECT_DATATYPE.FLOAT64);
    /// <summary>
    /// Approach mode uses the standard AUTOPILOT APPROACH HOLD A:Var, not an L:Var.
    /// </summary>
    public VariabileSimConnect GetApproachModeVar() => new("AUTOPILOT APPROACH HOLD", "Bool", SIMCONNECT_DATATYPE.INT32);
    public VariabileSimConnect GetSpoilerHandleVar() => new("SPOILERS HANDLE POSITION", "percent", SIMCONNECT_DATATYPE.FLOAT64);
    public VariabileSimConnect GetSpoilersArmedVar() => new("SPOILERS ARMED", "Bool", SIMCONNECT_DATATYPE.INT32);
    public CodificaLevaSpoiler CodificaLeva => CodificaLevaSpoiler.Percentuale;
    public VariabileSimConnect GetApuVar() => new("APU PCT RPM", "percent", SIMCONNECT_DATATYPE.FLOAT64);
    /// <summary>
    /// Like the default profile, this reads the transponder as BCD via Bco16, so the flag below is
    /// false and the value needs decoding.
    /// </summary>
    public VariabileSimConnect GetTransponderVar() => new("TRANSPONDER CODE:1", "Bco16", SIMCONNECT_DATATYPE.INT32);
    public bool TransponderCodiceGiaDecimale => false;
}
