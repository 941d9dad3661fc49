/*
 * Chooses the aircraft profile from the simulator's aircraft title by checking case-insensitive
 * substrings in a fixed order, then falling back to the default profile.
 */
namespace Quasavia.Services.AircraftProfiles;

public static class AircraftProfileFactory
{
    public static IAircraftProfile Risolvi(string title)
    {
        // A null, empty or whitespace title gets the default profile.
        if (string.IsNullOrWhiteSpace(title)) return new DefaultAircraftProfile();
        if (title.Contains("fenix", StringComparison.OrdinalIgnoreCase)) return new FenixA320Profile();
        if (title.Contains("flybywire", StringComparison.OrdinalIgnoreCase) || title.Contains("a32nx", StringComparison.OrdinalIgnoreCase)) return new FlyByWireA32NXProfile();
        if (RiconoscimentoVelivolo.EIniBuildsA350(title)) return new IniBuildsA350Profile();
        // The first match wins, so the tests run in order: a title such as "Aerosoft A330-300"
        // needs both "aerosoft" and one of the four model tokens.
        if (title.Contains("aerosoft", StringComparison.OrdinalIgnoreCase) &&
            (title.Contains("a330", StringComparison.OrdinalIgnoreCase) || title.Contains("a339", StringComparison.OrdinalIgnoreCase)
             || title.Contains("a340", StringComparison.OrdinalIgnoreCase) || title.Contains("a346", StringComparison.OrdinalIgnoreCase)))
            return new AerosoftAirbusProfile();
        return new DefaultAircraftProfile();
    }
}
