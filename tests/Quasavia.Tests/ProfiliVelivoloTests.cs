using Microsoft.FlightSimulator.SimConnect;
using Quasavia.Services.AircraftProfiles;

namespace Quasavia.Tests;

/// <summary>The aircraft profile chosen from the simulator title, and what it registers.</summary>
public sealed class ProfiliVelivoloTests
{
    [Theory]
    [InlineData("FenixA320 Fenix Airlines", typeof(FenixA320Profile))]
    [InlineData("Airbus A320 Neo FlyByWire", typeof(FlyByWireA32NXProfile))]
    [InlineData("iniBuilds A350-900 Livery", typeof(IniBuildsA350Profile))]
    [InlineData("Aerosoft A330-300 Lufthansa", typeof(AerosoftAirbusProfile))]
    [InlineData("Aerosoft CRJ 700", typeof(DefaultAircraftProfile))]
    [InlineData("  ", typeof(DefaultAircraftProfile))]
    public void IlTitoloScegliIlProfilo(string titolo, Type atteso)
        => Assert.IsType(atteso, AircraftProfileFactory.Risolvi(titolo));

    /// <summary>
    /// N1, pressure, APU and spoiler lever land in double fields (DatiProfiloSensori, DatiProfiloApu,
    /// DatiSpoiler): a FLOAT32 registration would fill them with half a double each.
    /// </summary>
    [Theory]
    [InlineData("Default")]
    [InlineData("Fenix")]
    [InlineData("FlyByWire")]
    [InlineData("A350")]
    [InlineData("Aerosoft A340")]
    public void LeVariabiliDoubleSonoRegistrateComeFloat64(string titolo)
    {
        var profilo = AircraftProfileFactory.Risolvi(titolo);
        Assert.All(new[]
        {
            profilo.GetEngineN1Var(), profilo.GetBarometricPressureVar("millibars"),
            profilo.GetApuVar(), profilo.GetSpoilerHandleVar()
        }, v => Assert.Equal(SIMCONNECT_DATATYPE.FLOAT64, v.Tipo));
    }
}
