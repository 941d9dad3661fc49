/*
 * Shared enums for message direction, login, request and flight-check outcomes, flight phases,
 * priorities and flight events, plus two archiving-moment text constants; enum members take values
 * from zero in declaration order.
 */
namespace Quasavia.Models;

public enum DirezioneMessaggio
{
    Ricevuto,
    Inviato
}

public enum EsitoLogin
{
    Riuscito,
    CredenzialiErrate,
    Errore
}

public enum EsitoRichiesta
{
    Riuscito,
    NonDisponibile,
    TokenScaduto,
    Errore
}

public enum EsitoVerificaVolo
{
    Autentico,
    AltroPilota,
    FuoriRegistro,
    NonFirmato,
    FirmaNonValida,
    Illeggibile
}

/// <summary>
/// Follows the OOOI sequence (Out, Off, On, In) between PreFlight and Completed, so the numeric
/// values rise in flight order.
/// </summary>
public enum FlightPhase
{
    PreFlight,
    Out,
    Off,
    On,
    In,
    Completed
}

/// <summary>
/// These are string constants rather than an enum, so an archiving moment is passed and compared as
/// this exact text.
/// </summary>
public static class MomentoArchiviazione
{
    public const string VoloChiuso = "flight_closed";
    public const string PrimaDellInvio = "before_send";
}

public enum PrioritaMessaggio
{
    Normale,
    Alta,
    Urgente
}

/// <summary>
/// Values follow declaration order, so inserting a member shifts every later number.
/// </summary>
public enum TipoEventoVolo
{
    LuceBeacon,
    LuceNav,
    LuceStrobo,
    LuceTaxi,
    LuceAtterraggio,
    LuceLogo,
    CarrelloManiglia,
    Apu,
    FlapManiglia,
    Autopilota,
    Touchdown,
    FrenoStazionamento,
    Spoiler,
    Transponder,
    Approccio,
    SpoilerArmati,
    Cinture,
    Overspeed,
    Stallo,
    Rimbalzo,
    LimiteVelocitaSotto10000,
    CarrelloOverspeed,
    FlapOverspeed,
    FattoreCaricoEccessivo,
    InclinazioneEccessiva,
    VelocitaRullaggio,
    SlewMode,
    Pausa,
    Collisione,
    Frenata,
    ApproccioNonStabilizzato,
    RegolaggioAltimetrico,
    AltimetroErrato,
    SforamentoQuota,
    CentroGravitaFuoriLimiti,
    CarburanteRiserva,
    CrashProbabile,
    Rifornimento
}
