/*
 * Recognises the iniBuilds A350 from an aircraft title by searching, ignoring case, for "a350",
 * "a359" or "a35k"; a null or blank title gives false.
 */
namespace Quasavia.Services.AircraftProfiles;

public static class RiconoscimentoVelivolo
{
    private static bool Contiene(string testo, string frammento)
        => testo.Contains(frammento, StringComparison.OrdinalIgnoreCase);

    public static bool EIniBuildsA350(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return false;

        return Contiene(title, "a350")
            || Contiene(title, "a359")
            || Contiene(title, "a35k");
    }
}
