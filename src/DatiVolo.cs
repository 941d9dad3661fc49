using System.Runtime.InteropServices;

namespace Quasavia;

/// <summary>
/// Pack = 1 lays fields end to end with no padding, so the order and types must match the
/// SimConnect data definition exactly. Changing one int to a double shifts every later field.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct StringaClientDataWasm
{
    /// <summary>
    /// ByValTStr keeps a terminator inside the 1024 bytes, so at most 1023 characters arrive.
    /// </summary>
    public const int Dimensione = 1024;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Dimensione)]
    public string Dati;
}

/// <summary>
/// Dati del velivolo rilevati direttamente da SimConnect.
/// Struttura con layout fisso in memoria, mappata da DataDefinition.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct IdentitaVelivolo
{
    /// <summary>
    /// This is a 256-byte buffer, so titles longer than 255 characters are cut.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Titolo;
}

/// <summary>
/// With Pack = 1, the three ints take 12 bytes, so the double sits at offset 12, Collisione at 20
/// and MomentoDelGiorno at 24, for 28 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct DatiViolazioni
{
    public int SlewAttivo;
    public int CarrelloVelocitaSuperata;
    public int FlapVelocitaSuperata;
    public double VelocitaMassimaOperativa;
    public int Collisione;
    public int MomentoDelGiorno;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct DatiProfiloAvionica
{
    public int ApprocciamentoInserito;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct DatiProfiloSensori
{
    public double Motore1N1;
    public double PressioneBarometrica;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct DatiProfiloApu
{
    public double ApuAttiva;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct DatiProfiloTransponder
{
    public int CodiceTransponder;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct DatiOOOI
{
    public int FrenoStazionamento;
    public int StatoPushback;
    public double PesoTotale;
    public double PesoCarburante;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct DatiEstesi
{
    public double ApuPercentualeRpm;
    public double FlapHandleIndice;
    public double Motore1FlussoCarburante;
    public int LuceNav;
    public int LuceTaxi;
    public int LuceLogo;
    public double VentoVelocita;
    public double VentoDirezione;
    public double TemperaturaEsterna;
    public double GForce;
    public double Pitch;
    public double Bank;
    public double VelocitaVera;
    public double AltitudineRadar;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct DatiConduzione
{
    public double RegolaggioAltimetrico;
    public double QnhReale;
    public double QuotaSelezionata;
    public int InNube;
    public double CentroGravita;
    public double LimiteCgAnteriore;
    public double LimiteCgPosteriore;
    public double DistanzaPista;
    public double MachMassimo;
    public double MachCorrente;
}

/// <summary>
/// Core packet. The field order is the order of the Aggiungi calls in
/// MainWindow.RegistraDataDefinition: SimConnect fills the struct by position.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct DatiVolo
{
    /// <summary>In the pilot's altitude unit (feet or metres), as registered.</summary>
    public double Altitudine;
    public double Latitudine;
    public double Longitudine;
    public int SimOnGround;
    public int Motore1Acceso;
    public int Motore2Acceso;
    public int Motore3Acceso;
    public int Motore4Acceso;
    public double VelocitaVerticale;
    public double VelocitaAlSuolo;
    public double VelocitaIndicata;
    public int CarrelloEstratto;
    public double FlapPercentualeSinistro;
    public int LuceBeacon;
    public int LuceAtterraggio;
    public int LuceStrobo;
    public int AvvisoOverspeed;
    public int AvvisoStallo;
    public double Direzione;
    /// <summary>Gallons; the tanks below are in gallons too.</summary>
    public double CarburanteTotale;
    public double SerbatoioCentro;
    public double SerbatoioCentro2;
    public double SerbatoioCentro3;
    public double SerbatoioPrincipaleSx;
    public double SerbatoioPrincipaleDx;
    public double SerbatoioAusiliarioSx;
    public double SerbatoioAusiliarioDx;
    public double SerbatoioEstremitaSx;
    public double SerbatoioEstremitaDx;
    public double SerbatoioEsterno1;
    public double SerbatoioEsterno2;
    /// <summary>In the pilot's weight unit (kg or lb), as registered.</summary>
    public double CarburanteTotalePeso;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Titolo;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string ModelloAtc;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string TipoAtc;
}

/// <summary>
/// Lever, left and right deflection, armed and available, in the order of
/// MainWindow.RegistraDataDefinitionSpoiler. The lever is read as the profile encodes it.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct DatiSpoiler
{
    public double LevaSpoiler;
    public double SpoilerSinistro;
    public double SpoilerDestro;
    public int SpoilerArmati;
    public int SpoilerDisponibili;
}

/// <summary>
/// AP1, AP2 and seatbelt sign as the profile names them. AutopilotaAttivo is a property, so the
/// public field count stays equal to the three registered variables.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct DatiProfilo
{
    public int Autopilota1;
    public int Autopilota2;
    public int CintureSegnaleAcceso;

    public readonly bool AutopilotaAttivo => Autopilota1 != 0 || Autopilota2 != 0;
}

public enum FaseVolo
{
    Boarding,
    TaxiOut,
    Takeoff,
    InFlight,
    Landing,
    TaxiIn,
    Arrived
}
