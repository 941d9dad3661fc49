/*
 * Each enum holds the single number that SimConnect calls take as a data definition ID or a
 * request ID, and a separate type per group keeps them from being swapped. Definition numbers here
 * are all distinct, as are request numbers. Several groups reuse one number for both, as with OOOI
 * at 2 and APU at 9.
 */
namespace Quasavia
{
    public enum DataDefinitionId
    {
        DatiVolo = 0
    }

    public enum DataRequestId
    {
        DatiVolo = 0
    }

    public enum DataDefinitionIdEsteso
    {
        DatiEstesi = 1
    }

    public enum DataRequestIdEsteso
    {
        DatiEstesi = 1
    }

    public enum DataDefinitionIdOOOI
    {
        DatiOOOI = 2
    }

    public enum DataRequestIdOOOI
    {
        DatiOOOI = 2
    }

    public enum DataDefinitionIdIdentita
    {
        IdentitaVelivolo = 3
    }

    public enum DataRequestIdIdentita
    {
        IdentitaVelivolo = 3
    }

    public enum DataDefinitionIdProfiloSensori
    {
        DatiProfiloSensori = 5
    }

    public enum DataRequestIdProfilo
    {
        DatiProfilo = 4
    }

    public enum DataDefinitionIdProfiloTransponder
    {
        DatiProfiloTransponder = 7
    }

    public enum DataDefinitionIdProfiloAvionica
    {
        DatiProfiloAvionica = 6
    }

    public enum DataRequestIdProfiloApu
    {
        DatiProfiloApu = 9
    }

    public enum DataDefinitionIdProfiloApu
    {
        DatiProfiloApu = 9
    }

    /// <summary>
    /// Definition 4 shares its number with DataRequestIdProfilo. Definitions and requests are
    /// separate ID spaces in SimConnect, so the pairing is harmless, but two definitions with one
    /// number would add their fields to a single definition.
    /// </summary>
    public enum DataDefinitionIdProfilo
    {
        DatiProfilo = 4
    }

    public enum DataDefinitionIdSpoiler
    {
        DatiSpoiler = 8
    }

    public enum DataDefinitionIdViolazioni
    {
        DatiViolazioni = 10
    }

    public enum DataDefinitionIdConduzione
    {
        DatiConduzione = 11
    }

    public enum DataRequestIdConduzione
    {
        DatiConduzione = 11
    }
}
