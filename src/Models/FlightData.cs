/*
 * Defines the JSON shapes the client stores for flights: telemetry samples, a touchdown report, an
 * archive that keeps a closed flight's PIREP on disk, a snapshot for resuming a live flight, and a
 * row of the local flight history. VoloRipristinabile nests three state objects (flight, OOOI,
 * recorder), and the recorder holds the touchdown report and lists of samples and events, so a
 * whole live flight round-trips through one document. Every JSON name is pinned by
 * JsonPropertyName, so C# properties can be renamed freely, but changing those strings stops
 * existing files from mapping back. VoloStorico has no JSON names; it pairs a file path with its
 * archive, PIREP and verification outcome and turns them into display strings with "--"
 * placeholders.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quasavia.Models
{
    public sealed class TelemetrySample
    {
        /// <summary>
        /// The timestamp is the only non-nullable value, so a sample always carries a time. Every
        /// measurement is nullable so an unread value stays distinct from a real zero.
        /// </summary>
        [JsonPropertyName("timestamp_utc")] public DateTime TimestampUtc { get; init; }
        [JsonPropertyName("lat")] public double? Lat { get; init; }
        [JsonPropertyName("lon")] public double? Lon { get; init; }
        [JsonPropertyName("alt")] public double? Alt { get; init; }
        [JsonPropertyName("fuel")] public double? Carburante { get; init; }
        [JsonPropertyName("ias")] public double? Ias { get; init; }
        [JsonPropertyName("gs")] public double? Gs { get; init; }
        [JsonPropertyName("heading")] public double? Heading { get; init; }
        [JsonPropertyName("on_ground")] public bool? ATerra { get; init; }
        // Estesi: passivi, rilevati durante il volo normale
        [JsonPropertyName("tas")] public double? Tas { get; init; }
        [JsonPropertyName("pitch")] public double? Pitch { get; init; }
        [JsonPropertyName("bank")] public double? Bank { get; init; }
        [JsonPropertyName("radio_altitude")] public double? RadioAltitude { get; init; }
        [JsonPropertyName("wind_speed")] public double? VentoVelocita { get; init; }
        [JsonPropertyName("wind_direction")] public double? VentoDirezione { get; init; }
        [JsonPropertyName("wind_gusts")] public double? VentoRaffiche { get; init; }
        [JsonPropertyName("oat")] public double? Oat { get; init; }
        [JsonPropertyName("apu_rpm")] public double? ApuPercentualeRpm { get; init; }
        [JsonPropertyName("engine1_n1")] public double? Motore1N1 { get; init; }
        [JsonPropertyName("engine1_fuel_flow")] public double? Motore1FlussoCarburante { get; init; }
        [JsonPropertyName("fuel_burn_rate")] public double? ConsumoOrario { get; init; }
        [JsonPropertyName("endurance_min")] public double? AutonomiaMinuti { get; init; }
        // Inviluppo di volo (min/max nell'intervallo di telemetria)
        [JsonPropertyName("vs_min")] public double? VsMin { get; init; }
        [JsonPropertyName("vs_max")] public double? VsMax { get; init; }
        [JsonPropertyName("g_force_min")] public double? GForceMin { get; init; }
        [JsonPropertyName("g_force_max")] public double? GForceMax { get; init; }
        [JsonPropertyName("ias_max")] public double? IasMax { get; init; }
        [JsonPropertyName("gs_max")] public double? GsMax { get; init; }
        [JsonPropertyName("bank_abs_max")] public double? BankAbsMax { get; init; }
        [JsonPropertyName("pitch_min")] public double? PitchMin { get; init; }
        [JsonPropertyName("pitch_max")] public double? PitchMax { get; init; }
    }

    /// <summary>
    /// Mostly init-only, but the spoiler position and the braking and rollout figures have setters,
    /// so they can be filled in after the report object already exists.
    /// </summary>
    public sealed class TouchdownReport
    {
        [JsonPropertyName("timestamp_utc")] public DateTime TimestampUtc { get; init; }
        [JsonPropertyName("landing_rate_fpm")] public double? LandingRateFpm { get; init; }
        [JsonPropertyName("ias")] public double? Ias { get; init; }
        [JsonPropertyName("fuel_on_board")] public double? CarburanteABordo { get; init; }
        [JsonPropertyName("g_force")] public double? GForce { get; init; }
        [JsonPropertyName("pitch")] public double? Pitch { get; init; }
        [JsonPropertyName("bank")] public double? Bank { get; init; }
        [JsonPropertyName("wind_speed")] public double? VentoVelocita { get; init; }
        [JsonPropertyName("wind_direction")] public double? VentoDirezione { get; init; }
        [JsonPropertyName("wind_gusts")] public double? VentoRaffiche { get; init; }
        [JsonPropertyName("oat")] public double? Oat { get; init; }
        /// <summary>
        /// Unlike its neighbours this has a setter and can be corrected after construction.
        /// </summary>
        [JsonPropertyName("spoilers_position")] public double? SpoilerPosizione { get; set; }
        [JsonPropertyName("spoilers_armed")] public bool? SpoilerArmati { get; init; }
        [JsonPropertyName("lat")] public double? Lat { get; init; }
        [JsonPropertyName("lon")] public double? Lon { get; init; }
        [JsonPropertyName("heading")] public double? Heading { get; init; }
        [JsonPropertyName("landing_weight")] public double? PesoAllAtterraggio { get; init; }
        // Analisi di contatto: frenata e corsa sulla pista con velocità al suolo
        [JsonPropertyName("flare_time_s")] public double? DurataRichiamata { get; init; }
        /// <summary>
        /// These five rollout values have setters so they can be assigned later than the rest of
        /// the report.
        /// </summary>
        [JsonPropertyName("deceleration_peak_g")] public double? DecelerazionePiccoG { get; set; }
        [JsonPropertyName("deceleration_avg_g")] public double? DecelerazioneMediaG { get; set; }
        [JsonPropertyName("ground_speed_at_touchdown")] public double? VelocitaAlSuoloAlContatto { get; set; }
        [JsonPropertyName("rollout_time_s")] public double? DurataCorsa { get; set; }
        [JsonPropertyName("rollout_distance_m")] public double? DistanzaCorsa { get; set; }
        [JsonPropertyName("runway_distance_m")] public double? DistanzaPista { get; init; }
        [JsonPropertyName("in_cloud")] public bool? InNube { get; init; }
    }

    /// <summary>Un volo chiuso, tenuto localmente finché il PIREP non è confermato.</summary>
    public sealed class VoloArchiviato
    {
        /// <summary>Versione del formato del file.</summary>
        [JsonPropertyName("format")] public int Formato { get; set; } = 1;
        /// <summary>
        /// A new archive starts at stage "flight_closed"; any other stage must be set explicitly.
        /// </summary>
        [JsonPropertyName("stage")] public string Momento { get; set; } = "flight_closed";
        [JsonPropertyName("archived_utc")] public DateTime ArchiviatoUtc { get; set; }
        [JsonPropertyName("pilot_id")] public int IdPilota { get; set; }
        [JsonPropertyName("pilot_name")] public string PilotaNome { get; set; } = string.Empty;
        [JsonPropertyName("client_version")] public string? VersioneClient { get; set; }
        /// <summary>
        /// Initialised empty so an archive built without a log still serializes an empty list
        /// rather than null.
        /// </summary>
        [JsonPropertyName("flight_log")] public List<string> LogVolo { get; set; } = new();
        /// <summary>
        /// The null-forgiving default leaves the property null until a caller or the deserializer
        /// assigns it.
        /// </summary>
        [JsonPropertyName("pirep")] public PirepPayload Pirep { get; set; } = null!;
        /// <summary>Firma del client; gli archivi dei client precedenti ne sono privi.</summary>
        [JsonPropertyName("signature")] public string? Firma { get; set; }
    }

    /// <summary>
    /// Lo stato di un volo vivo, salvato a intervalli regolari perché un errore sul PC non costringa il pilota
    /// a ricominciare: ripristinato all'avvio si riprende dal punto in cui era (fasi OOOI, atterraggio,
    /// eventi, telemetria completa e diario).
    /// </summary>
    public sealed class VoloRipristinabile
    {
        [JsonPropertyName("saved_utc")] public DateTime SalvatoUtc { get; init; }
        [JsonPropertyName("client_version")] public string? VersioneClient { get; init; }
        [JsonPropertyName("pilot_id")] public int IdPilota { get; init; }
        /// <summary>
        /// Defaults to empty rather than null, so a snapshot read without a session id still yields
        /// a string.
        /// </summary>
        [JsonPropertyName("session_id")] public string IdSessione { get; init; } = string.Empty;
        /// <summary>
        /// The three nested states default to fresh instances, so a file lacking one of them reads
        /// back with an empty state instead of null.
        /// </summary>
        [JsonPropertyName("flight")] public StatoVoloRipristinabile Volo { get; init; } = new();
        [JsonPropertyName("oooi")] public StatoOooiRipristinabile Oooi { get; init; } = new();
        [JsonPropertyName("recorder")] public StatoScatolaNeraRipristinabile ScatolaNera { get; init; } = new();
        /// <summary>
        /// New snapshots take the current version. Reading a file replaces it with the stored
        /// number, but a file without "format" keeps the current value and is indistinguishable
        /// from an up-to-date one.
        /// </summary>
        [JsonPropertyName("format")] public int Formato { get; init; } = VersioneFormatoCorrente;
        public const int VersioneFormatoCorrente = 1;
    }

    /// <summary>Una riga del diario di volo, oraria e persistente nel ripristino.</summary>
    public sealed class RigaDiarioRipristinabile
    {
        [JsonPropertyName("utc")] public DateTime Istante { get; init; }
        [JsonPropertyName("text")] public string Testo { get; init; } = string.Empty;
    }

    public sealed class StatoVoloRipristinabile
    {
        /// <summary>
        /// Stored by enum member name, not number, so renaming a FaseVolo member makes older
        /// snapshots unreadable for this field, while reordering members does not.
        /// </summary>
        [JsonPropertyName("phase"), JsonConverter(typeof(JsonStringEnumConverter))]
        public FaseVolo Fase { get; init; }
        [JsonPropertyName("landing_rate_fpm")] public double? LandingRateFpm { get; init; }
        /// <summary>
        /// The diary keeps each line with its own UTC time, so a resumed flight shows the original
        /// times.
        /// </summary>
        [JsonPropertyName("log")] public List<RigaDiarioRipristinabile> Diario { get; init; } = new();
        [JsonPropertyName("note")] public string? NotePilota { get; init; }
        [JsonPropertyName("closed")] public bool VoloChiuso { get; init; }
        [JsonPropertyName("pirep_done")] public bool PirepConcluso { get; init; }
        [JsonPropertyName("pirep_enabled")] public bool PulsantePirepAbilitato { get; init; }
        [JsonPropertyName("blocks_off_utc")] public DateTime? BlocksOffUtc { get; init; }
        [JsonPropertyName("blocks_on_utc")] public DateTime? BlocksOnUtc { get; init; }
        [JsonPropertyName("initial_fuel_gal")] public double? CarburanteInizialeGalloni { get; init; }
        [JsonPropertyName("initial_fuel_frozen")] public bool CarburanteInizialeCongelato { get; init; }
        /// <summary>
        /// Nullable so a flight without an active plan can still be saved and resumed.
        /// </summary>
        [JsonPropertyName("flight_plan")] public ActiveFlightPlan? PianoVolo { get; init; }
        [JsonPropertyName("aircraft_type")] public string? TipoVelivolo { get; init; }
        [JsonPropertyName("aircraft_icao")] public string? IcaoVelivolo { get; init; }
        [JsonPropertyName("aircraft_livery")] public string? LivreaVelivolo { get; init; }
    }

    public sealed class StatoOooiRipristinabile
    {
        /// <summary>
        /// Also stored by name, so FlightPhase members must keep their names for existing snapshots
        /// to load.
        /// </summary>
        [JsonPropertyName("phase"), JsonConverter(typeof(JsonStringEnumConverter))]
        public FlightPhase Fase { get; init; }
        [JsonPropertyName("block_out_utc")] public DateTime? BlockOutUtc { get; init; }
        [JsonPropertyName("takeoff_utc")] public DateTime? TakeoffUtc { get; init; }
        [JsonPropertyName("landing_utc")] public DateTime? LandingUtc { get; init; }
        [JsonPropertyName("block_in_utc")] public DateTime? BlockInUtc { get; init; }
        [JsonPropertyName("block_fuel_initial")] public double? BlockFuelInitial { get; init; }
        [JsonPropertyName("takeoff_weight")] public double? TakeoffWeightInitial { get; init; }
        [JsonPropertyName("zero_fuel_weight")] public double? ZeroFuelWeight { get; init; }
        [JsonPropertyName("block_fuel_final")] public double? BlockFuelFinal { get; init; }
    }

    public sealed class StatoScatolaNeraRipristinabile
    {
        /// <summary>
        /// Null until a touchdown has been recorded; the rest of the recorder state can be restored
        /// without it.
        /// </summary>
        [JsonPropertyName("touchdown")] public TouchdownReport? Touchdown { get; init; }
        [JsonPropertyName("max_ias")] public double? IasMassimaVolo { get; init; }
        [JsonPropertyName("first_lat")] public double? PrimaLat { get; init; }
        [JsonPropertyName("first_lon")] public double? PrimaLon { get; init; }
        [JsonPropertyName("xpdr_read")] public bool TransponderLetto { get; init; }
        [JsonPropertyName("xpdr_off_seen")] public bool TransponderSpentoVisto { get; init; }
        [JsonPropertyName("liftoff_utc")] public DateTime? IstanteDistacco { get; init; }
        [JsonPropertyName("touchdown_utc")] public DateTime? IstanteAtterraggio { get; init; }
        [JsonPropertyName("taxi_in_armed")] public bool RullaggioRientroArmato { get; init; }
        /// <summary>
        /// Nullable, unlike the other flags, so "not yet known" can be kept apart from false.
        /// </summary>
        [JsonPropertyName("was_on_ground")] public bool? EraATerra { get; init; }
        /// <summary>
        /// The four lists default to empty so a snapshot missing any of them restores empty
        /// collections.
        /// </summary>
        [JsonPropertyName("events")] public List<FlightEvent> Eventi { get; init; } = new();
        [JsonPropertyName("telemetry")] public List<TelemetrySample> Telemetria { get; init; } = new();
        [JsonPropertyName("approach_gates")] public List<ApproachGate> Cancelli { get; init; } = new();
        [JsonPropertyName("landing_profiles")] public List<ApproachProfile> Profili { get; init; } = new();
        // Centro di gravità e relativi limiti, fotografati in volo.
        [JsonPropertyName("cg")] public double? CentroGravita { get; init; }
        [JsonPropertyName("cg_fwd_limit")] public double? LimiteCgAnteriore { get; init; }
        [JsonPropertyName("cg_aft_limit")] public double? LimiteCgPosteriore { get; init; }
    }

    /// <summary>Un volo del registro locale, abbinato al file che l'ha prodotto quando sopravvive sul disco.</summary>
    public sealed class VoloStorico
    {
        /// <summary>
        /// Required: every object initializer must set the path, even when Archivio is null because
        /// the file could not be read.
        /// </summary>
        public required string Percorso { get; init; }
        /// <summary>
        /// Display properties read Pirep first and use Archivio only for the pilot name and as the
        /// fallback sort date.
        /// </summary>
        public VoloArchiviato? Archivio { get; init; }
        public PirepPayload? Pirep { get; init; }
        public EsitoVerificaVolo Esito { get; init; }
        /// <summary>Istante di conferma del PIREP, null se mai andato a buon fine con questo client.</summary>
        public DateTime? InviatoUtc { get; set; }

        /// <summary>Che si possa rimandare il PIREP.</summary>
        public bool Rispedibile => Esito is EsitoVerificaVolo.Autentico or EsitoVerificaVolo.FuoriRegistro;

        /// <summary>
        /// Empty when there is no PIREP, so callers comparing sessions never get null.
        /// </summary>
        public string IdSessione => Pirep?.IdSessione ?? string.Empty;
        /// <summary>
        /// Falls back from blocks-off time to archiving time. DateTime.MinValue marks "no date" and
        /// sorts such rows first in ascending order.
        /// </summary>
        public DateTime DataOrdinamento => Pirep?.BlocksOffUtc ?? Archivio?.ArchiviatoUtc ?? DateTime.MinValue;
        /// <summary>
        /// The MinValue sentinel becomes "--". Otherwise invariant culture gives English month
        /// abbreviations, and the trailing Z is a literal that does not convert the value.
        /// </summary>
        public string Data => DataOrdinamento == DateTime.MinValue ? "--" : DataOrdinamento.ToString("dd MMM yyyy HH:mm'Z'", System.Globalization.CultureInfo.InvariantCulture);
        public string Callsign => string.IsNullOrWhiteSpace(Pirep?.Callsign) ? "--" : Pirep.Callsign;
        /// <summary>
        /// "--" only when both airports are blank. If just one is blank, Vuoto fills it, so a
        /// departure "AAAA" with no arrival shows "AAAA - ????".
        /// </summary>
        public string Rotta => string.IsNullOrWhiteSpace(Pirep?.DepIcao) && string.IsNullOrWhiteSpace(Pirep?.ArrIcao) ? "--" : $"{Vuoto(Pirep?.DepIcao)} - {Vuoto(Pirep?.ArrIcao)}";
        /// <summary>
        /// Prefers the ICAO code over the type. ?? skips only null, so an empty ICAO code is shown
        /// as empty rather than falling back.
        /// </summary>
        public string Velivolo => Pirep?.AircraftIcao ?? Pirep?.AircraftType ?? "--";
        /// <summary>
        /// Needs both block times with on not earlier than off, otherwise "--:--". Hours come from
        /// TotalHours, so they do not wrap at a day: 3 h 45 min shows "03:45" and 26 h 5 min shows
        /// "26:05".
        /// </summary>
        public string TempoBlocchi => Pirep?.BlocksOffUtc is not { } fuori || Pirep.BlocksOnUtc is not { } dentro || dentro < fuori ? "--:--" : $"{(int)(dentro - fuori).TotalHours:00}:{(dentro - fuori).Minutes:00}";
        /// <summary>
        /// N0 rounds to a whole number with invariant thousands separators: -1234.6 shows "-1,235
        /// fpm".
        /// </summary>
        public string LandingRate => Pirep?.LandingRateFpm is not { } rp ? "--" : rp.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " fpm";
        /// <summary>
        /// Same format as the landing rate: 1520.4 shows "1,520 nm".
        /// </summary>
        public string Distanza => Pirep?.DistanzaPercorsa is not { } dq ? "--" : dq.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " nm";
        public string Pilota => string.IsNullOrWhiteSpace(Archivio?.PilotaNome) ? "--" : Archivio.PilotaNome;
        /// <summary>
        /// Any outcome not listed, including values added later to EsitoVerificaVolo, shows
        /// "Unreadable".
        /// </summary>
        public string StatoBreve => Esito switch
        {
            EsitoVerificaVolo.Autentico => "Verified",
            EsitoVerificaVolo.AltroPilota => "Other pilot",
            EsitoVerificaVolo.FuoriRegistro => "Not in ledger",
            EsitoVerificaVolo.NonFirmato => "Unsigned",
            EsitoVerificaVolo.FirmaNonValida => "TAMPERED",
            _ => "Unreadable"
        };
        /// <summary>
        /// Unlisted outcomes get the broken-JSON text; the AltroPilota text embeds Pilota, so it
        /// reads "--" when the archive has no name.
        /// </summary>
        public string Spiegazione => Esito switch
        {
            EsitoVerificaVolo.Autentico => "Recorded by this installation of the ACARS, signature intact, and listed in this PC's flight ledger.",
            EsitoVerificaVolo.AltroPilota => $"Genuine flight recorded on this PC, but by another pilot ({Pilota}). It cannot be re-sent under the account currently logged in.",
            EsitoVerificaVolo.FuoriRegistro => "The signature is valid, but this PC's ledger has no record of the flight: the ledger was deleted or reset. It can still be re-sent, with an explicit confirmation.",
            EsitoVerificaVolo.NonFirmato => "No signature: a PIREP exported by hand, or an archive written by an older version of the client. It can be inspected here but not re-sent - use IMPORT & SEND PIREP in the Debug tab if you trust it.",
            EsitoVerificaVolo.FirmaNonValida => "The signature does not match the contents. The file was edited after it was written, or it comes from another installation (another PC, or another Windows account). It cannot be re-sent.",
            _ => "The file could not be read as a flight archive: broken or truncated JSON."
        };
        /// <summary>
        /// Omits the year, unlike Data, and applies the literal Z as is.
        /// </summary>
        public string StatoInvio => InviatoUtc is null ? "Not sent" : "Sent " + InviatoUtc.Value.ToString("dd MMM HH:mm'Z'", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Used only inside Rotta so a single missing airport still leaves the route readable.
        /// </summary>
        private static string Vuoto(string? valore) => string.IsNullOrWhiteSpace(valore) ? "????" : valore;
    }
}
