namespace Quasavia.Services.AircraftProfiles;

/// <summary>
/// Each aircraft model supplies its own simulator variables, so callers don't hard-code variable
/// names per model.
/// </summary>
public interface IAircraftProfile
{
    string Nome { get; }

    VariabileSimConnect GetAutopilotVar();
    VariabileSimConnect GetAutopilot2Var();
    VariabileSimConnect GetSeatbeltsVar();
    VariabileSimConnect GetBeaconLightVar();
    VariabileSimConnect GetEngineN1Var();
    VariabileSimConnect GetBarometricPressureVar(string unita);
    VariabileSimConnect GetApproachModeVar();
    /// <summary>
    /// In BCD, squawk 1200 reads as 0x1200, which is 4608, until decoded. See
    /// TransponderCodiceGiaDecimale.
    /// </summary>
    VariabileSimConnect GetTransponderVar();
    VariabileSimConnect GetSpoilerHandleVar();
    VariabileSimConnect GetSpoilersArmedVar();

    /// <summary>
    /// Come questo velivolo codifica la posizione della leva dello
    /// spoiler.
    /// </summary>
    CodificaLevaSpoiler CodificaLeva { get; }

    VariabileSimConnect GetApuVar();

    /// <summary>
    /// Vero quando la variabile del transponder del simulatore restituisce
    /// già il codice come numero decimale leggibile.
    /// Falso quando resta in BCD, da decodificare esplicitamente.
    /// </summary>
    bool TransponderCodiceGiaDecimale { get; }
}
