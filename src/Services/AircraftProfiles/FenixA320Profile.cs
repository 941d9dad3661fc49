using Microsoft.FlightSimulator.SimConnect;

namespace Quasavia.Services.AircraftProfiles;

/// <summary>
/// Profilo per Fenix A320: LVar proprie per autopilota, modo approccio,
/// leva spoiler, APU e transponder.
/// </summary>
public sealed class FenixA320Profile : IAircraftProfile
{
    public string Nome => "Fenix A320";
    public VariabileSimConnect GetAutopilotVar() => new("L:I_FCU_AP1", "Bool", SIMCONNECT_DATATYPE.INT32);
    public VariabileSimConnect GetAutopilot2Var() => new("L:I_FCU_AP2", "Bool", SIMCONNECT_DATATYPE.INT32);

    // Cinture dal simvar standard, identico al profilo base.
    public VariabileSimConnect GetSeatbeltsVar() => new("CABIN SEATBELTS ALERT SWITCH", "Bool", SIMCONNECT_DATATYPE.INT32);
    public VariabileSimConnect GetBeaconLightVar() => new("LIGHT BEACON", "Bool", SIMCONNECT_DATATYPE.INT32);

    // Usiamo il generico TURB ENG N1:1 per portabilità.
    public VariabileSimConnect GetEngineN1Var() => new("TURB ENG N1:1", "percent", SIMCONNECT_DATATYPE.FLOAT64);
    public VariabileSimConnect GetBarometricPressureVar(string unita) => new("SEA LEVEL PRESSURE", unita, SIMCONNECT_DATATYPE.FLOAT64);
    public VariabileSimConnect GetApproachModeVar() => new("L:I_FCU_APPR", "Bool", SIMCONNECT_DATATYPE.INT32);
    /// <summary>
    /// This value is a raw lever number, not a percentage, and is read with the FenixDetent
    /// encoding.
    /// </summary>
    public VariabileSimConnect GetSpoilerHandleVar() => new("L:A_FC_SPEEDBRAKE", "number", SIMCONNECT_DATATYPE.FLOAT64);
    public VariabileSimConnect GetSpoilersArmedVar() => new("SPOILERS ARMED", "Bool", SIMCONNECT_DATATYPE.INT32);
    // La leva Fenix lavora a detent: serve la decodifica dedicata.
    public CodificaLevaSpoiler CodificaLeva => CodificaLevaSpoiler.FenixDetent;
    /// <summary>
    /// This is the APU start switch LVar, read as a number, not an RPM percentage.
    /// </summary>
    public VariabileSimConnect GetApuVar() => new("L:I_OH_ELEC_APU_START_U", "number", SIMCONNECT_DATATYPE.FLOAT64);
    // Fenix A320: L:N_FREQ_XPDR_SELECTED espone la squawk come intero già leggibile.
    public VariabileSimConnect GetTransponderVar() => new("L:N_FREQ_XPDR_SELECTED", "number", SIMCONNECT_DATATYPE.INT32);
    public bool TransponderCodiceGiaDecimale => true;
}
