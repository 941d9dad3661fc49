using Microsoft.FlightSimulator.SimConnect;

namespace Quasavia.Services.AircraftProfiles;

/// <summary>
/// Profilo per Aerosoft Airbus (A330, A340): LVar proprie per autopilota, cinture, modo approccio e APU;
/// leva spoiler in percentuale (SPOILERS HANDLE POSITION) e stato di armamento dal boolean SPOILERS ARMED.
/// Transponder dal simvar standard TRANSPONDER CODE:1 in BCD, decodificato dalla classe che lo legge.
/// </summary>
public sealed class AerosoftAirbusProfile : IAircraftProfile
{
    public string Nome => "Aerosoft A330/A340";
    /// <summary>
    /// These LVars are specific to this add-on; the other aircraft read the autopilot from
    /// different variables.
    /// </summary>
    public VariabileSimConnect GetAutopilotVar() => new("L:AB_AP_AP1", "Bool", SIMCONNECT_DATATYPE.INT32);
    public VariabileSimConnect GetAutopilot2Var() => new("L:AB_AP_AP2", "Bool", SIMCONNECT_DATATYPE.INT32);
    public VariabileSimConnect GetSeatbeltsVar() => new("L:AB_OVH_SEATBELT", "Bool", SIMCONNECT_DATATYPE.INT32);
    public VariabileSimConnect GetBeaconLightVar() => new("LIGHT BEACON", "Bool", SIMCONNECT_DATATYPE.INT32);
    public VariabileSimConnect GetEngineN1Var() => new("TURB ENG N1:1", "percent", SIMCONNECT_DATATYPE.FLOAT64);
    public VariabileSimConnect GetBarometricPressureVar(string unita) => new("SEA LEVEL PRESSURE", unita, SIMCONNECT_DATATYPE.FLOAT64);
    public VariabileSimConnect GetApproachModeVar() => new("L:AB_AP_APPR", "Bool", SIMCONNECT_DATATYPE.INT32);
    public VariabileSimConnect GetSpoilerHandleVar() => new("SPOILERS HANDLE POSITION", "percent", SIMCONNECT_DATATYPE.FLOAT64);
    public VariabileSimConnect GetSpoilersArmedVar() => new("SPOILERS ARMED", "Bool", SIMCONNECT_DATATYPE.INT32);
    /// <summary>
    /// The spoiler lever value is read as a plain percentage, with no detent decoding.
    /// </summary>
    public CodificaLevaSpoiler CodificaLeva => CodificaLevaSpoiler.Percentuale;
    public VariabileSimConnect GetApuVar() => new("L:APU_PCT_RPM", "percent", SIMCONNECT_DATATYPE.FLOAT64);
    /// <summary>
    /// The standard transponder simvar is BCD-coded, so TransponderCodiceGiaDecimale is false and
    /// the reading class has to decode it.
    /// </summary>
    public VariabileSimConnect GetTransponderVar() => new("TRANSPONDER CODE:1", "Bco16", SIMCONNECT_DATATYPE.INT32);
    public bool TransponderCodiceGiaDecimale => false;
}
