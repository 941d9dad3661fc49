/*
 * Records a flight from telemetry blocks that arrive at different rates through the public
 * Aggiorna* methods. Each of these takes one lock, stores the latest reading for its block and
 * runs the detectors that depend on it, collecting new FlightEvent entries in a local list. That
 * list is raised through EventoRegistrato only after the lock is released. Two timers started by
 * Avvia drive a high-frequency tick, which widens peaks and confirms debounced switch changes, and
 * a periodic snapshot, which turns the latest readings and peaks into a TelemetrySample and then
 * clears the peaks. Ground transitions seen in AggiornaNucleo drive the landing report, rollout,
 * approach profile and crash logic, and violations are timed per event type in reusable tracks.
 * Reimposta clears the leg, while CatturaRipristino and ApplicaRipristino carry the logged data
 * into a later session.
 */
using Quasavia.Models;

namespace Quasavia.Services;

/// <summary>
/// Il cuore del registratore di volo: riceve la telemetria a sprazzi dal simulatore, raccoglie la
/// traccia di volo (eventi e snapshot periodici) e analizza i dati per rilevare violazioni
/// operative e segnalazioni.
/// </summary>
public sealed class FlightDataRecorderService
{
    // ------------------------------------------------------------ stato interno e configurazione

    /// <summary>Un atterraggio riconosciuto dev'essere preceduto da almeno quest'aria sotto le ruote.</summary>
    private static readonly TimeSpan DurataMinimaVoloPerAtterraggio = TimeSpan.FromSeconds(30);

    /// <summary>Entro questa finestra dal contatto un nuovo "a terra" è riconosciuto come rimbalzo.</summary>
    private static readonly TimeSpan FinestraRimbalzo = TimeSpan.FromSeconds(30);

    /// <summary>Un cambiamento di stato discreto dev'essere confermato su questa durata prima di diventare evento.</summary>
    private static readonly TimeSpan DurataConfermaStatoDiscreto = TimeSpan.FromSeconds(3);

    /// <summary>Variazione di deflessione degli spoiler oltre la quale si registra un nuovo evento.</summary>
    private const double PassoDeflessioneSpoiler = 20.0;

    /// <summary>Entro questa finestra dal contatto il picco degli spoiler è aggiornato con la deflessione massima.</summary>
    private static readonly TimeSpan FinestraSpoilerDopoTouchdown = TimeSpan.FromSeconds(15);

    /// <summary>Durata minima perché una violazione misurata sia conservata (filtra i transitori).</summary>
    private static readonly TimeSpan DurataMinimaViolazione = TimeSpan.FromSeconds(1);

    /// <summary>Un nuovo regolaggio altimetrico dev'essere stabile per questa durata prima di diventare evento.</summary>
    private static readonly TimeSpan AttesaConfermaRegolaggio = TimeSpan.FromSeconds(3);

    /// <summary>Senza nuovi incrementi di carburante per questa durata il rifornimento si chiude.</summary>
    private static readonly TimeSpan PausaChiusuraRifornimento = TimeSpan.FromSeconds(10);

    /// <summary>Quanto l'aereo deve restare sotto il riferimento del suolo perché valga come indizio di crash.</summary>
    private static readonly TimeSpan DurataAffondamentoNelTerreno = TimeSpan.FromSeconds(10);

    /// <summary>Soglia oltre cui l'APU è considerata accesa.</summary>
    private const double SogliaApuAttiva = 0.5;

    /// <summary>Quota sotto la quale vale il limite di 250 kt.</summary>
    private const double QuotaLimiteVelocita = 10000.0;

    /// <summary>Il limite operativo sotto i 10.000 ft.</summary>
    private const double LimiteVelocitaSotto10000 = 250.0;

    /// <summary>Limite di velocità al suolo nel rullaggio dopo l'atterraggio.</summary>
    private const double SogliaVelocitaRullaggio = 30.0;

    /// <summary>Limite di velocità al suolo nel rullaggio in partenza.</summary>
    private const double SogliaVelocitaRullaggioPartenza = 40.0;

    /// <summary>Oltre questa GS in partenza è una corsa di decollo, non un rullaggio troppo veloce.</summary>
    private const double SogliaCorsaDecollo = 60.0;

    /// <summary>
    /// Limiti del fattore di carico in volo: con i flap estesi sono più stretti.
    /// </summary>
    private const double LimiteGSuperiorePulito = 2.5;
    /// <summary>
    /// With the clean upper limit above, these form the two load-factor bands used in
    /// AggiornaViolazioniEstese: -1.0 to 2.5 g with flaps up and 0.0 to 2.0 g with flaps out. A 2.2
    /// g pull therefore counts as a violation only when the flaps are extended, and a 0.0 g push
    /// only with flaps up.
    /// </summary>
    private const double LimiteGInferiorePulito = -1.0;
    private const double LimiteGSuperioreFlap = 2.0;
    private const double LimiteGInferioreFlap = 0.0;

    /// <summary>
    /// L'inclinazione massima in rotta e, sotto i 1.000 ft AGL, in avvicinamento.
    /// </summary>
    private const double SogliaInclinazioneInRotta = 35.0;
    /// <summary>
    /// The approach bank limit applies when the radio altitude reading is above zero and below
    /// QuotaAvvicinamentoInclinazione. A zero reading falls back to the 35° en-route limit, so 32°
    /// at 600 ft AGL is a violation while 32° at 2,000 ft is not.
    /// </summary>
    private const double SogliaInclinazioneInAvvicinamento = 30.0;
    /// <summary>
    /// The same 1,000 value is reused by AggiornaSforamentoQuota as the floor below which a
    /// selected altitude is not monitored for altitude busts.
    /// </summary>
    private const double QuotaAvvicinamentoInclinazione = 1000.0;

    /// <summary>
    /// Il rateo verticale oltre cui il contatto col suolo è un indizio di crash; lo stesso rateo
    /// a un cancello di avvicinamento segnala un avvicinamento instabile.
    /// </summary>
    private const double RateoContattoDistruttivoFpm = -1000.0;

    /// <summary>L'IAS oltre cui un contatto col suolo è un indizio di crash.</summary>
    private const double IasContattoImplausibileKt = 200.0;

    /// <summary>I fattori di carico fuori dai quali il contatto è un indizio di crash.</summary>
    private const double FattoreCaricoContattoMinimo = 0.4;
    /// <summary>
    /// The contact clue fires outside the 0.4 to 2.5 g band, so 0.3 g or 2.6 g at touchdown adds
    /// "load_factor" to the crash clues, while a firm 1.4 g contact adds nothing.
    /// </summary>
    private const double FattoreCaricoContattoMassimo = 2.5;

    /// <summary>L'inclinazione oltre cui un contatto è un indizio di crash.</summary>
    private const double InclinazioneContattoEccessivaGradi = 25.0;

    /// <summary>Il beccheggio sotto cui il contatto è avvenuto di muso.</summary>
    private const double AssettoContattoDiMusoGradi = -8.0;

    /// <summary>
    /// Quanto la radioquota a terra deve scendere sotto il riferimento preso prima del decollo
    /// perché il caso sia un indizio di crash.
    /// </summary>
    private const double SogliaAffondamentoNelTerrenoPiedi = 10.0;

    /// <summary>
    /// Quanti indizi di crash servono per dichiarare il caso ad alta affidabilità ("high") invece
    /// che incerto ("medium").
    /// </summary>
    private const int IndiziPerAltaConfidenza = 2;

    /// <summary>Le quote AGL dei cancelli di avvicinamento.</summary>
    private static readonly int[] QuoteCancelli = { 1000, 500 };

    /// <summary>Di quanto si deve risalire sopra un cancello perché possa essere catturato di nuovo.</summary>
    private const double MargineRiarmoCancello = 500.0;

    /// <summary>Quota AGL da cui si misura la durata della richiamata.</summary>
    private const double QuotaRichiamata = 30.0;

    /// <summary>
    /// Single monitor guarding every mutable field. The Aggiorna*, query, restore and timer methods
    /// take it, and each collects its new events in a local list that NotificaEventi raises after
    /// the lock is released, so subscribers run without holding it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Each debounced switch tracker couples an event type with the label and the on/off words used
    /// in its message. A change must persist for DurataConfermaStatoDiscreto before a
    /// high-frequency tick turns it into an event.
    /// </summary>
    private readonly StatoBooleano _beacon = new(TipoEventoVolo.LuceBeacon, "Beacon Light", "ON", "OFF");
    private readonly StatoBooleano _strobo = new(TipoEventoVolo.LuceStrobo, "Strobe Light", "ON", "OFF");
    private readonly StatoBooleano _luceAtterraggio = new(TipoEventoVolo.LuceAtterraggio, "Landing Light", "ON", "OFF");
    private readonly StatoBooleano _carrello = new(TipoEventoVolo.CarrelloManiglia, "Gear Handle", "ON", "OFF");
    private readonly StatoBooleano _nav = new(TipoEventoVolo.LuceNav, "Nav Light", "ON", "OFF");
    private readonly StatoBooleano _taxi = new(TipoEventoVolo.LuceTaxi, "Taxi Light", "ON", "OFF");
    private readonly StatoBooleano _logo = new(TipoEventoVolo.LuceLogo, "Logo Light", "ON", "OFF");
    private readonly StatoBooleano _apu = new(TipoEventoVolo.Apu, "APU", "ON", "OFF");
    private readonly StatoBooleano _autopilota = new(TipoEventoVolo.Autopilota, "Autopilot", "ON", "OFF");
    private readonly StatoBooleano _frenoStazionamento = new(TipoEventoVolo.FrenoStazionamento, "Parking Brake", "ON", "OFF");
    private readonly StatoBooleano _cinture = new(TipoEventoVolo.Cinture, "Seatbelt Sign", "ON", "OFF");
    private readonly StatoBooleano _approccio = new(TipoEventoVolo.Approccio, "ILS/APPR", "ON", "OFF");
    /// <summary>
    /// Arming uses its own words, ARMED and DISARMED, and is fed only when the decoded spoiler
    /// state knows whether the spoilers are armed.
    /// </summary>
    private readonly StatoBooleano _spoilerArmati =
        new(TipoEventoVolo.SpoilerArmati, "Spoilers", "ARMED", "DISARMED");

    /// <summary>
    /// All thirteen trackers are gathered in the constructor so that ConfermaCambiamentiMaturi and
    /// Reimposta can walk them. A tracker left out of this array would still accept changes in
    /// RilevaCambiamentoBool, but they would not be confirmed or reset.
    /// </summary>
    private readonly StatoBooleano[] _statiBooleani;

    /// <summary>
    /// Events are kept in the order they were added. This is not strictly timestamp order, because
    /// confirmed switch changes, violations and refuels carry the time they began. Readers get
    /// copies through EventLog and CatturaRipristino.
    /// </summary>
    private readonly List<FlightEvent> _eventLog = new();
    /// <summary>
    /// Grows by one TelemetrySample on each snapshot tick at which a core reading exists.
    /// </summary>
    private readonly List<TelemetrySample> _telemetryLog = new();

    /// <summary>
    /// Both timers are created by Avvia and disposed by Ferma. Their callbacks run on thread-pool
    /// threads, which is why CampionaAltaFrequenza and CreaSnapshot take the lock.
    /// </summary>
    private Timer? _timerAltaFrequenza;
    private Timer? _timerSnapshot;

    // Ultime letture ricevute per ciascun blocco di dati.
    private DatiVolo? _ultimoNucleo;
    /// <summary>
    /// Last reading of each block. Detectors driven by one block read the other blocks from these
    /// fields, so those values can be as old as the other block's update interval.
    /// </summary>
    private DatiEstesi? _ultimoEsteso;
    private DatiProfiloSensori? _ultimoProfiloSensori;
    private DatiOOOI? _ultimoOOOI;
    private DatiViolazioni? _ultimeViolazioni;
    private StatoSpoiler? _ultimoStatoSpoiler;

    // Picchi accumulati alla massima frequenza, svuotati ad ogni snapshot.
    private double? _vsMin;
    /// <summary>
    /// Window peaks for the next snapshot, where null means no reading has been folded in since the
    /// last snapshot. CampionaAltaFrequenza widens them and CreaSnapshot copies and then clears
    /// them.
    /// </summary>
    private double? _vsMax;
    private double? _gForceMin;
    private double? _gForceMax;
    private double? _iasMax;
    private double? _gsMax;
    private double? _bankAbsMax;
    private double? _pitchMin;
    private double? _pitchMax;

    // IAS massima del volo, stato del transponder e prima posizione della tappa.
    private double? _iasMassimaVolo;
    /// <summary>
    /// Separates "never read" from "read and not 0000", which is what lets TransponderSpentoInVolo
    /// return null.
    /// </summary>
    private bool _transponderLetto;
    private bool _transponderSpentoVisto;
    /// <summary>
    /// Set from the first core reading after a reset and kept until the next reset or restore.
    /// </summary>
    private (double Lat, double Lon)? _primaPosizione;
    /// <summary>
    /// Null before the first core reading. Because the takeoff test is "!= false", a first reading
    /// in the air counts as a takeoff, while a landing needs a previous reading that was explicitly
    /// airborne.
    /// </summary>
    private bool? _eraATerra;

    /// <summary>
    /// Last rounded flap detent, so RilevaCambiamentoFlap compares whole positions rather than raw
    /// sensor values.
    /// </summary>
    private double? _flapHandlePrecedente;
    private bool? _spoilerPrecedente;
    /// <summary>
    /// Deflection at the last spoiler event, which is the base for the 20-point step. The next
    /// field holds the largest deflection of the current extension and is cleared on retraction.
    /// </summary>
    private double? _spoilerDeflessioneRegistrata;
    private double? _spoilerDeflessioneMassima;
    /// <summary>
    /// Raw transponder value. Comparing raw values means a change is detected even before the
    /// decoded text is looked at.
    /// </summary>
    private int? _transponderPrecedente;

    /// <summary>
    /// Set on each liftoff and not cleared on landing. Besides enforcing the 30 s minimum flight,
    /// it tells ValutaAffondamentoNelTerreno whether the pre-takeoff ground reference is still
    /// being taken.
    /// </summary>
    private DateTime? _istanteDistacco;
    /// <summary>
    /// Set only by a solid landing, not by bounces, so the bounce window and the post-touchdown
    /// spoiler window both run from the first solid contact.
    /// </summary>
    private DateTime? _istanteAtterraggio;
    /// <summary>
    /// Becomes true once the aircraft has slowed to taxi speed after a landing. It switches the
    /// taxi limit from 40 to 30 kt and is cleared on liftoff.
    /// </summary>
    private bool _rullaggioRientroArmato;
    private TouchdownReport? _ultimoTouchdown;
    private bool? _autopilotaAttivo;
    /// <summary>
    /// Previous state of the simulator crash flag. A collision is registered on a change from false
    /// to true rather than on every block in which the flag stays set.
    /// </summary>
    private bool? _collisionePrecedente;

    private DatiConduzione? _ultimaConduzione;
    /// <summary>
    /// The conduct reading held at the moment of liftoff, copied in AggiornaNucleo for the weight
    /// and balance report.
    /// </summary>
    private DatiConduzione? _centroGravitaAlDecollo;
    /// <summary>
    /// CG triple carried in from a restore. CentroGravitaAlDecolloSenzaLock uses it only when no
    /// live takeoff reading exists.
    /// </summary>
    private (double? CentroGravita, double? LimiteAnteriore, double? LimitePosteriore)? _centroGravitaRipristinato;
    /// <summary>
    /// Confirmed altimeter setting, the pending candidate and when it appeared.
    /// _regolaggioVistoCambiare becomes true on the first confirmed change and enables the mis-set
    /// checks.
    /// </summary>
    private double? _regolaggioRegistrato;
    private double? _regolaggioInAttesa;
    private DateTime _istanteRegolaggioInAttesa;
    private bool _regolaggioVistoCambiare;
    /// <summary>
    /// Selected altitude the aircraft has reached within 200 ft. Altitude-bust deviation is
    /// measured against it.
    /// </summary>
    private double? _quotaCatturata;

    /// <summary>
    /// Exponentially filtered fuel burn per hour, in the units of CarburanteTotalePeso, together
    /// with the last accepted fuel weight and its time.
    /// </summary>
    private double? _consumoOrario;
    private double? _pesoCarburantePrecedente;
    private DateTime? _istantePesoCarburantePrecedente;

    /// <summary>
    /// Refuel tracking: fuel at the previous sample, fuel and time at the start of the current
    /// refuel, time of its last increment and context at its start. It also records whether any
    /// increment happened in the air or after the aircraft first moved.
    /// </summary>
    private double? _pesoRifornimentoPrecedente;
    private double? _pesoAllInizioRifornimento;
    private DateTime? _istanteInizioRifornimento;
    private DateTime? _istanteUltimoIncrementoCarburante;
    private EventContext? _contestoRifornimento;
    private bool _rifornimentoVistoInVolo;
    private bool _rifornimentoVistoDopoMovimento;
    private bool _aereoHaMossoAlmenoUnaVolta;
    private int _contatoreRifornimenti;

    /// <summary>
    /// Crash state. A simulator-declared collision blocks the inferred crash, which is emitted at
    /// most once per leg from the clues collected in _indiziCrash.
    /// </summary>
    private bool _collisioneDichiarataDalSim;
    private bool _crashProbabileEmesso;
    private Dictionary<string, object?>? _misureCrashAlContatto;
    /// <summary>
    /// Radio altitude on the ground before takeoff, and the time the aircraft first sat more than
    /// 10 ft below it after takeoff.
    /// </summary>
    private double? _radioquotaRiferimentoATerra;
    private DateTime? _istanteInizioAffondamento;

    /// <summary>
    /// Landing rollout state. It is live from a solid contact until ground speed drops under 30 kt,
    /// the aircraft lifts off again, or the PIREP closes it.
    /// </summary>
    private bool _corsaInCorso;
    private double? _gsAlContatto;
    private DateTime? _istanteInizioCorsa;
    private double? _gsPrecedente;
    private DateTime? _istanteGsPrecedente;
    /// <summary>
    /// Decelerations are in g. The filtered value starts at zero on each rollout and the peak keeps
    /// its largest positive value.
    /// </summary>
    private double _decelerazioneFiltrata;
    private double? _decelerazionePicco;
    private double _distanzaCorsaMetri;

    /// <summary>
    /// Previous radio altitude in feet, used to detect downward crossings of the gates, the 30 ft
    /// mark and the profile entry height.
    /// </summary>
    private double? _radioquotaPrecedente;
    /// <summary>
    /// Time the radio altitude last crossed 30 ft going down. The touchdown report measures the
    /// flare duration from it.
    /// </summary>
    private DateTime? _istanteTrentaPiedi;

    /// <summary>
    /// Approach profile being filled, time of its last sample, running profile index, and the
    /// extremes gathered since that sample.
    /// </summary>
    private ApproachProfile? _profiloCorrente;
    private DateTime? _ultimoCampioneProfilo;
    private int _contatoreProfili;
    private double? _profVsMin;
    private double? _profVsMax;
    private double? _profIasMin;
    private double? _profIasMax;
    private double? _profGMin;
    private double? _profGMax;
    private double? _profBankAbsMax;

    // ---------------------------------------------------------------- notifiche verso l'esterno

    public event Action<TelemetrySample>? SnapshotPronto;
    /// <summary>
    /// Raised after the lock is released, once per solid landing. Bounces do not raise it.
    /// </summary>
    public event Action<TouchdownReport>? TouchdownRilevato;
    /// <summary>
    /// Raised once per new event, after the lock is released, on the thread that produced the
    /// event.
    /// </summary>
    public event Action<FlightEvent>? EventoRegistrato;

    /// <summary>
    /// Breadcrumb diagnostica grezza: scatta quando l'osservato a terra cambia, prima di
    /// qualunque filtro.
    /// </summary>
    public event Action<string>? TransizioneATerraGrezza;

    /// <summary>
    /// La fase di volo corrente riconosciuta dal motore OOOI (null se non disponibile).
    /// Entra nel contesto degli eventi.
    /// </summary>
    public FlightPhase? FaseOOOI { get; set; }

    /// <summary>
    /// Copies taken under the lock, so callers can enumerate while recording continues on other
    /// threads.
    /// </summary>
    public IReadOnlyList<FlightEvent> EventLog
    {
        get { lock (_lock) return _eventLog.ToList(); }
    }

    public IReadOnlyList<TelemetrySample> TelemetryLog
    {
        get { lock (_lock) return _telemetryLog.ToList(); }
    }

    /// <summary>
    /// I cancelli di avvicinamento registrati: la foto dell'avvicinamento ai 1.000 ft e ai 500 ft AGL.
    /// </summary>
    public IReadOnlyList<ApproachGate> CancelliAvvicinamento
    {
        get { lock (_lock) return _cancelliAvvicinamento.ToList(); }
    }

    /// <summary>
    /// I profili di avvicinamento registrati (campioni a cadenza adattiva), fino a
    /// <see cref="MassimoProfiliAvvicinamento"/>, compreso l'eventuale in corso.
    /// </summary>
    public IReadOnlyList<ApproachProfile> ProfiliAvvicinamento
    {
        // Each profile is passed through Clona, since the current one keeps receiving samples
        // while the caller holds the list.
        get { lock (_lock) return _profiliAvvicinamento.Select(p => p.Clona()).ToList(); }
    }

    /// <summary>
    /// Il rapporto dell'ultimo contatto col suolo, completato nel tempo con il picco degli
    /// spoiler e con la corsa di atterraggio.
    /// </summary>
    public TouchdownReport? UltimoTouchdown
    {
        get { lock (_lock) return _ultimoTouchdown; }
    }

    /// <summary>L'IAS massima della tappa (null senza dati).</summary>
    public double? IasMassimaVolo
    {
        get { lock (_lock) return _iasMassimaVolo; }
    }

    /// <summary>
    /// Null se lo squawk non è mai stato letto, vero se almeno una volta era 0000.
    /// </summary>
    public bool? TransponderSpentoInVolo
    {
        // Null until a code has been decoded at least once since the last reset or restore. After
        // that it is true if 0000 was ever seen.
        get { lock (_lock) return _transponderLetto ? _transponderSpentoVisto : null; }
    }

    /// <summary>La prima posizione valida della tappa.</summary>
    public (double Lat, double Lon)? PrimaPosizione
    {
        get { lock (_lock) return _primaPosizione; }
    }

    /// <summary>
    /// Le violazioni ancora in corso che durano abbastanza da essere conservate, con il picco e
    /// la durata finora.
    /// </summary>
    public IReadOnlyList<ViolazioneInCorso> ViolazioniInCorso
    {
        get
        {
            lock (_lock)
            {
                var lista = new List<ViolazioneInCorso>();
                foreach (var (tipo, traccia) in _violazioni)
                {
                    // Lists only violations that are still active and have already lasted at least
                    // DurataMinimaViolazione, with the duration rounded to hundredths of a second.
                    if (traccia.Attiva && traccia.Durata >= DurataMinimaViolazione)
                        lista.Add(new ViolazioneInCorso(tipo, traccia.Picco, Math.Round(traccia.Durata.TotalSeconds, 2)));
                }

                return lista;
            }
        }
    }

    // ------------------------------------------------------------------------------ cfg / avvio

    public TimeSpan IntervalloAltaFrequenza { get; set; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Both intervals are read when Avvia creates the timers, so changing them takes effect at the
    /// next Avvia.
    /// </summary>
    public TimeSpan IntervalloSnapshot { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Violation tracks keyed by event type. Each is created on first use and reused for every
    /// later episode of that type.
    /// </summary>
    private readonly Dictionary<TipoEventoVolo, TracciaViolazione> _violazioni = new();
    /// <summary>
    /// Names of the crash clues found so far. The list is cleared at each solid contact and can
    /// grow later through the below-ground check.
    /// </summary>
    private readonly List<string> _indiziCrash = new();
    /// <summary>
    /// Gate altitudes already captured since last re-armed. _cancelliAvvicinamento holds the
    /// snapshots recorded at those crossings.
    /// </summary>
    private readonly HashSet<int> _cancelliCatturati = new();
    private readonly List<ApproachGate> _cancelliAvvicinamento = new();
    /// <summary>
    /// Holds at most MassimoProfiliAvvicinamento profiles, oldest first.
    /// </summary>
    private readonly List<ApproachProfile> _profiliAvvicinamento = new();

    public FlightDataRecorderService()
    {
        _statiBooleani = new[]
            { _beacon, _strobo, _luceAtterraggio, _carrello, _nav, _taxi, _logo, _apu, _autopilota, _frenoStazionamento, _cinture, _approccio, _spoilerArmati };
    }

    // -------------------------------------------------------------- ciclo di vita della raccolta

    public void Avvia()
    {
        // Stops any running timers first, so a second Avvia replaces them instead of adding
        // another pair.
        Ferma();
        // The first callback fires after one full interval, not immediately, and both timers keep
        // firing at their period until Ferma.
        _timerAltaFrequenza = new Timer(_ => CampionaAltaFrequenza(), null, IntervalloAltaFrequenza, IntervalloAltaFrequenza);
        _timerSnapshot      = new Timer(_ => CreaSnapshot(), null, IntervalloSnapshot, IntervalloSnapshot);
    }

    public void Ferma()
    {
        // Disposes and clears both timers so that Avvia can create new ones.
        _timerAltaFrequenza?.Dispose();
        _timerAltaFrequenza = null;
        _timerSnapshot?.Dispose();
        _timerSnapshot = null;
    }

    public void Reimposta()
    {
        // Clears every per-leg field under the lock. The timers, the FaseOOOI property, the
        // spoiler and transponder decoding options and the two intervals are left as they are.
        lock (_lock)
        {
            _ultimoNucleo = null;
            _ultimoEsteso = null;
            _ultimoProfiloSensori = null;
            _ultimoOOOI = null;
            _ultimeViolazioni = null;
            _ultimoStatoSpoiler = null;

            _vsMin = _vsMax = _gForceMin = _gForceMax = null;
            _iasMax = _gsMax = _bankAbsMax = _pitchMin = _pitchMax = null;
            _iasMassimaVolo = null;
            _transponderLetto = false;
            _transponderSpentoVisto = false;
            _primaPosizione = null;
            _eraATerra = null;

            // Trackers lose both their confirmed value and any pending change, so the first
            // reading after a reset becomes the baseline without an event.
            foreach (var stato in _statiBooleani)
                stato.Reimposta();

            _flapHandlePrecedente = null;
            _spoilerPrecedente = null;
            _spoilerDeflessioneRegistrata = null;
            _spoilerDeflessioneMassima = null;
            _transponderPrecedente = null;
            _istanteDistacco = null;
            _istanteAtterraggio = null;
            _rullaggioRientroArmato = false;
            _istanteTrentaPiedi = null;
            _radioquotaPrecedente = null;
            _collisionePrecedente = null;
            _collisioneDichiarataDalSim = false;
            _crashProbabileEmesso = false;
            _indiziCrash.Clear();
            _misureCrashAlContatto = null;
            _radioquotaRiferimentoATerra = null;
            _istanteInizioAffondamento = null;
            _ultimaConduzione = null;
            _centroGravitaAlDecollo = null;
            _regolaggioRegistrato = null;
            _regolaggioInAttesa = null;
            _regolaggioVistoCambiare = false;
            _quotaCatturata = null;
            _consumoOrario = null;
            _pesoCarburantePrecedente = null;
            _istantePesoCarburantePrecedente = null;
            _pesoRifornimentoPrecedente = null;
            _pesoAllInizioRifornimento = null;
            _istanteInizioRifornimento = null;
            _istanteUltimoIncrementoCarburante = null;
            _contestoRifornimento = null;
            _rifornimentoVistoInVolo = false;
            _rifornimentoVistoDopoMovimento = false;
            _aereoHaMossoAlmenoUnaVolta = false;
            _contatoreRifornimenti = 0;
            _violazioni.Clear();
            _cancelliCatturati.Clear();
            _cancelliAvvicinamento.Clear();
            _profiliAvvicinamento.Clear();
            _profiloCorrente = null;
            _ultimoCampioneProfilo = null;
            _contatoreProfili = 0;
            _autopilotaAttivo = null;
            // Also clears the profile extremes and the whole rollout state, including
            // _corsaInCorso.
            AzzeraEstremiProfilo();
            ReimpostaCorsaAtterraggio();

            _eventLog.Clear();
            _telemetryLog.Clear();
            _ultimoTouchdown = null;
            _centroGravitaRipristinato = null;
        }
    }

    /// <summary>
    /// Cattura lo stato da conservare per ripristinare la registrazione in una nuova sessione:
    /// eventi, telemetria, cancelli, profili, ultimo contatto e CG al decollo.
    /// </summary>
    public StatoScatolaNeraRipristinabile CatturaRipristino()
    {
        lock (_lock)
        {
            // Uses the live takeoff CG if one exists, otherwise whatever was restored earlier, so
            // the CG survives more than one capture and restore cycle.
            var (cg, cgFwd, cgAft) = CentroGravitaAlDecolloSenzaLock();
            return new StatoScatolaNeraRipristinabile
            {
                Eventi = _eventLog.ToList(),
                Telemetria = _telemetryLog.ToList(),
                Cancelli = _cancelliAvvicinamento.ToList(),
                Profili = _profiliAvvicinamento.Select(p => p.Clona()).ToList(),
                Touchdown = _ultimoTouchdown,
                IasMassimaVolo = _iasMassimaVolo,
                PrimaLat = _primaPosizione?.Lat,
                PrimaLon = _primaPosizione?.Lon,
                TransponderLetto = _transponderLetto,
                TransponderSpentoVisto = _transponderSpentoVisto,
                IstanteDistacco = _istanteDistacco,
                IstanteAtterraggio = _istanteAtterraggio,
                RullaggioRientroArmato = _rullaggioRientroArmato,
                EraATerra = _eraATerra,
                CentroGravita = cg,
                LimiteCgAnteriore = cgFwd,
                LimiteCgPosteriore = cgAft
            };
        }
    }

    /// <summary>
    /// Replaces the logged data and the leg fields that CatturaRipristino saves. Detector state
    /// that is not captured, such as violation tracks, switch trackers, latest readings and crash
    /// clues, is left as it was.
    /// </summary>
    public void ApplicaRipristino(StatoScatolaNeraRipristinabile stato)
    {
        lock (_lock)
        {
            _eventLog.Clear();
            _eventLog.AddRange(stato.Eventi);
            _telemetryLog.Clear();
            _telemetryLog.AddRange(stato.Telemetria);

            _cancelliAvvicinamento.Clear();
            _cancelliAvvicinamento.AddRange(stato.Cancelli);
            _cancelliCatturati.Clear();
            // Every restored gate is marked captured, so it is not recorded again until the radio
            // altitude rises 500 ft above it.
            foreach (var cancello in stato.Cancelli)
                _cancelliCatturati.Add(cancello.QuotaCancello);

            _profiliAvvicinamento.Clear();
            _profiliAvvicinamento.AddRange(stato.Profili);
            // The profile counter resumes from the last restored index, so the next profile gets
            // the following number.
            _contatoreProfili = stato.Profili.Count > 0 ? stato.Profili[^1].Indice : 0;
            // Solo un ultimo profilo senza chiusura è ancora in corso.
            _profiloCorrente = stato.Profili.Count > 0 && stato.Profili[^1].FineUtc is null
                ? stato.Profili[^1]
                : null;
            // With no last sample time and cleared extremes, the next in-flight extended reading
            // samples the resumed profile at once, and its extremes start from that reading.
            _ultimoCampioneProfilo = null;
            AzzeraEstremiProfilo();

            _ultimoTouchdown = stato.Touchdown;
            _iasMassimaVolo = stato.IasMassimaVolo;
            // A first position is restored only when both coordinates were saved.
            _primaPosizione = stato.PrimaLat is { } lat && stato.PrimaLon is { } lon ? (lat, lon) : null;
            _transponderLetto = stato.TransponderLetto;
            _transponderSpentoVisto = stato.TransponderSpentoVisto;
            _istanteDistacco = stato.IstanteDistacco;
            _istanteAtterraggio = stato.IstanteAtterraggio;
            _rullaggioRientroArmato = stato.RullaggioRientroArmato;
            _eraATerra = stato.EraATerra;
            // If all three CG values are null, nothing was captured and _centroGravitaRipristinato
            // stays null.
            _centroGravitaRipristinato = stato.CentroGravita is null && stato.LimiteCgAnteriore is null && stato.LimiteCgPosteriore is null
                ? null
                : (stato.CentroGravita, stato.LimiteCgAnteriore, stato.LimiteCgPosteriore);
        }
    }

    // ------------------------------------------------------------ ponte di importazione dati

    public void AggiornaNucleo(DatiVolo dati)
    {
        // Events, the touchdown report and the breadcrumb are built inside the lock and raised at
        // the end, after it is released.
        var eventiNuovi = new List<FlightEvent>();
        TouchdownReport? touchdown = null;
        string? osservatoGrezzo = null;

        lock (_lock)
        {
            // Any non-zero SimOnGround counts as on the ground.
            var aTerra = dati.SimOnGround != 0;
            _ultimoNucleo = dati;
            // The flight's maximum IAS grows with every core reading, on the ground as well as in
            // the air.
            _iasMassimaVolo = Massimo(_iasMassimaVolo, dati.VelocitaIndicata);
            // Il primo punto ricevuto vale come prima posizione della tappa.
            _primaPosizione ??= (dati.Latitudine, dati.Longitudine);

            // Diagnostica grezza, prima di qualunque filtro.
            if (_eraATerra.HasValue && _eraATerra.Value != aTerra)
            {
                // Built on every change of the raw ground flag, before the takeoff and landing
                // filters, and raised after the lock. The first reading produces none because
                // there is no previous value.
                osservatoGrezzo = aTerra
                    ? "[Diagnostica] SIM ON GROUND -> true (contatto col suolo)"
                    : "[Diagnostica] SIM ON GROUND -> false (in aria)";
            }

            // Decollo: si apre la finestra entro cui un futuro "a terra" varrà come atterraggio.
            if (_eraATerra != false && !aTerra)
            {
                // On liftoff: record the time, freeze the CG reading, drop any open taxi-speed
                // violation without logging it, disarm taxi-in, and close an open rollout, which
                // logs its braking event.
                _istanteDistacco = DateTime.UtcNow;
                // Il centro di gravità al decollo, conservato per il controllo del peso.
                _centroGravitaAlDecollo = _ultimaConduzione;
                ScartaViolazione(TipoEventoVolo.VelocitaRullaggio);
                _rullaggioRientroArmato = false;
                ChiudiCorsaAtterraggio(eventiNuovi);
            }

            // Atterraggio: transizione a terra dopo un volo abbastanza lungo; altrimenti, se
            // vicino al contatto precedente, è un rimbalzo.
            var adesso = DateTime.UtcNow;
            // The landing and bounce cases both need the previous reading to be airborne. Takeoff
            // and landing compare with the same previous value, so one sample can trigger at most
            // one of them.
            if (_eraATerra == false && aTerra)
            {
                // Example: with liftoff 45 s ago the contact is a landing. With liftoff 20 s ago
                // it is a bounce only if the last solid landing was at most 30 s ago; otherwise
                // nothing is logged for it.
                var voloSufficiente = _istanteDistacco is { } distacco
                                      && adesso - distacco >= DurataMinimaVoloPerAtterraggio;
                var inRimbalzo = !voloSufficiente
                                 && _istanteAtterraggio is { } sistAtter && adesso - sistAtter <= FinestraRimbalzo;

                // A bounce logs its own event with the vertical speed and the seconds since the
                // solid contact. It leaves _istanteAtterraggio, the report and the rollout
                // untouched.
                if (inRimbalzo)
                {
                    AggiungiEvento(TipoEventoVolo.Rimbalzo, "true",
                        Inv($"Bounce - {dati.VelocitaVerticale:F0} FPM"),
                        eventiNuovi, dati.VelocitaVerticale,
                        new Dictionary<string, object?>
                        {
                            ["vs_fpm"] = Arrotonda(dati.VelocitaVerticale, 1),
                            ["seconds_after_touchdown"] = Arrotonda(_istanteAtterraggio is { } p ? (adesso - p).TotalSeconds : null, 2)
                        },
                        contesto: null);
                }
                else if (voloSufficiente)
                {
                    // Contatto solido: rapporto dell'atterraggio.
                    _istanteAtterraggio = adesso;

                    // The report combines this core reading with the latest extended, spoiler,
                    // OOOI and conduct blocks. Pitch is sign-flipped to nose-up positive.
                    // DurataRichiamata counts from the 30 ft crossing, so a crossing 6.5 s earlier
                    // gives 6.5. DistanzaPista is kept only when non-negative.
                    var report = new TouchdownReport
                    {
                        TimestampUtc = adesso,
                        LandingRateFpm = dati.VelocitaVerticale,
                        Ias = dati.VelocitaIndicata,
                        // Il carburante a bordo al contatto.
                        CarburanteABordo = dati.CarburanteTotalePeso,
                        GForce = _ultimoEsteso?.GForce,
                        Pitch = _ultimoEsteso is { } estesoAlContatto ? PitchVersoContratto(estesoAlContatto.Pitch) : null,
                        Bank = _ultimoEsteso?.Bank,
                        VentoVelocita = _ultimoEsteso?.VentoVelocita,
                        VentoDirezione = _ultimoEsteso?.VentoDirezione,
                        VentoRaffiche = null,
                        Oat = _ultimoEsteso?.TemperaturaEsterna,
                        SpoilerPosizione = _ultimoStatoSpoiler?.DeflessionePercentuale,
                        SpoilerArmati = _ultimoStatoSpoiler?.Armati,
                        Lat = dati.Latitudine,
                        Lon = dati.Longitudine,
                        Heading = dati.Direzione,
                        PesoAllAtterraggio = _ultimoOOOI?.PesoTotale,
                        DurataRichiamata = _istanteTrentaPiedi is { } trenta
                            ? Math.Round((adesso - trenta).TotalSeconds, 2)
                            : null,
                        DistanzaPista = _ultimaConduzione is { } conduzione && conduzione.DistanzaPista >= 0
                            ? Math.Round(conduzione.DistanzaPista, 0)
                            : null,
                        InNube = _ultimaConduzione is { } nubi ? nubi.InNube != 0 : null
                    };
                    // Kept for TouchdownRilevato, which is raised after the lock is released.
                    touchdown = report;

                    AggiungiEvento(TipoEventoVolo.Touchdown, "true",
                        Inv($"Touchdown detected - Landing Rate: {report.LandingRateFpm:F0} FPM"),
                        eventiNuovi, dati.VelocitaVerticale);

                    // The order matters. The report is stored before the profile closes with its
                    // contact sample, the crash clues then read the report's values, and the
                    // rollout starts last so its contact ground speed is set on the stored report.
                    _ultimoTouchdown = report;
                    ChiudiProfiloConContatto(adesso);
                    ValutaCrashAlContatto(dati, report, adesso, eventiNuovi);
                    AvviaCorsaAtterraggio(dati, adesso);
                }
            }

            // Updated after both transition checks, so those checks compare with the previous
            // sample.
            _eraATerra = aTerra;

            // Core-block switches go through the debounce, so their events appear only after
            // confirmation on a high-frequency tick.
            RilevaCambiamentoBool(_beacon, dati.LuceBeacon != 0, eventiNuovi);
            RilevaCambiamentoBool(_strobo, dati.LuceStrobo != 0, eventiNuovi);
            RilevaCambiamentoBool(_luceAtterraggio, dati.LuceAtterraggio != 0, eventiNuovi);
            RilevaCambiamentoBool(_carrello, dati.CarrelloEstratto != 0, eventiNuovi);

            // The detectors run after the transition logic. On the contact sample, the taxi-speed
            // check therefore already sees the rollout in progress and does not treat landing
            // speed as taxiing.
            AggiornaViolazioniNucleo(dati, aTerra, adesso, eventiNuovi);
            AggiornaConduzioneDaNucleo(adesso, eventiNuovi);
            AggiornaAutonomia(dati, aTerra, adesso, eventiNuovi);
            AggiornaRifornimento(dati, aTerra, adesso, eventiNuovi);
            // On the contact sample the time step is zero, so nothing is integrated. If ground
            // speed at contact is already under 30 kt, the rollout closes on this same sample.
            AggiornaCorsaAtterraggio(dati, aTerra, adesso, eventiNuovi);
        }

        // Event notifications go first, then the touchdown report, then the raw ground breadcrumb.
        NotificaEventi(eventiNuovi);
        if (touchdown is not null) TouchdownRilevato?.Invoke(touchdown);
        if (osservatoGrezzo is not null) TransizioneATerraGrezza?.Invoke(osservatoGrezzo);
    }

    /// <summary>
    /// Extended block: lights, flap detent, load-factor and bank limits, then the
    /// radio-altitude-driven gates, approach profile and below-ground check.
    /// </summary>
    public void AggiornaEsteso(DatiEstesi dati)
    {
        var eventiNuovi = new List<FlightEvent>();
        lock (_lock)
        {
            _ultimoEsteso = dati;

            RilevaCambiamentoBool(_nav, dati.LuceNav != 0, eventiNuovi);
            RilevaCambiamentoBool(_taxi, dati.LuceTaxi != 0, eventiNuovi);
            RilevaCambiamentoBool(_logo, dati.LuceLogo != 0, eventiNuovi);

            RilevaCambiamentoFlap(dati.FlapHandleIndice, eventiNuovi);

            AggiornaViolazioniEstese(dati, eventiNuovi);
            AggiornaRadioquota(dati, eventiNuovi);
        }

        NotificaEventi(eventiNuovi);
    }

    public void AggiornaProfiloApu(DatiProfiloApu dati)
    {
        var eventiNuovi = new List<FlightEvent>();
        lock (_lock)
        {
            // An APU reading above 0.5 counts as running.
            RilevaCambiamentoBool(_apu, dati.ApuAttiva > SogliaApuAttiva, eventiNuovi);
        }

        NotificaEventi(eventiNuovi);
    }

    public void AggiornaSpoiler(DatiSpoiler dati)
    {
        var eventiNuovi = new List<FlightEvent>();
        lock (_lock)
        {
            // Decoded with the user's lever encoding. The stored previous state is replaced only
            // after the change, arming and post-touchdown checks have compared against it.
            var stato = SpoilerDecoder.Decodifica(dati, CodificaLevaSpoiler);
            RilevaCambiamentoSpoiler(stato, eventiNuovi);
            RilevaCambiamentoSpoilerArmati(stato, eventiNuovi);
            AggiornaPiccoSpoilerDopoTouchdown(stato);
            _ultimoStatoSpoiler = stato;
        }

        NotificaEventi(eventiNuovi);
    }

    /// <summary>Dall'impostazione scelta dall'utente: come si interpreta la leva degli spoiler.</summary>
    public CodificaLevaSpoiler CodificaLevaSpoiler { get; set; }

    /// <summary>
    /// Example: extending to 10 % logs ON at 10 because the state changed. Going to 35 % logs again
    /// because |35-10| = 25 ≥ 20, while 50 % does not (15). Retraction then logs OFF with the 50 %
    /// maximum. A first reading already extended at 20 % or more also logs, measured from a base of
    /// 0.
    /// </summary>
    private void RilevaCambiamentoSpoiler(StatoSpoiler stato, List<FlightEvent> eventiRaccolti)
    {
        // Un evento a ogni estensione o retrazione e a ogni passo di deflessione durante l'estensione.
        var cambiato = _spoilerPrecedente.HasValue && _spoilerPrecedente.Value != stato.Estesi;
        var nuovoPassoDeflessione = stato.Estesi
            && Math.Abs(stato.DeflessionePercentuale - (_spoilerDeflessioneRegistrata ?? 0)) >= PassoDeflessioneSpoiler;

        if (stato.Estesi)
            _spoilerDeflessioneMassima = Math.Max(_spoilerDeflessioneMassima ?? 0, stato.DeflessionePercentuale);

        if (cambiato || nuovoPassoDeflessione)
        {
            var testo = stato.Estesi ? "ON" : "OFF";
            // Alla retrazione il valore registrato è la deflessione massima dell'estensione.
            var deflessione = stato.Estesi
                ? stato.DeflessionePercentuale
                : _spoilerDeflessioneMassima ?? stato.DeflessionePercentuale;
            var dettaglio = stato.Estesi
                ? Inv($"{stato.DeflessionePercentuale:F0}% deflected, lever {stato.ComandoLevaPercentuale:F0}%")
                : Inv($"retracted, max {deflessione:F0}% during extension");
            // Armed state unknown to the decoder is written as "unknown" in the message.
            var armati = stato.Armati == true ? "yes" : stato.Armati == false ? "no" : "unknown";
            AggiungiEvento(TipoEventoVolo.Spoiler, testo,
                $"Spoiler: {testo} ({dettaglio}, armed: {armati})",
                eventiRaccolti,
                valoreNumerico: deflessione,
                dati: new Dictionary<string, object?>
                {
                    ["lever_percent"] = Arrotonda(stato.ComandoLevaPercentuale, 1),
                    ["armed"] = stato.Armati
                });
            // The step base moves only when an event is logged, so a slow creep in 5-point steps
            // logs once the total since the last event reaches 20.
            _spoilerDeflessioneRegistrata = stato.DeflessionePercentuale;
        }

        if (!stato.Estesi)
        {
            // Cleared on every retracted reading, so the next extension starts its own maximum.
            _spoilerDeflessioneMassima = null;
        }

        _spoilerPrecedente = stato.Estesi;
    }

    /// <summary>
    /// Nei secondi dopo il contatto il rapporto dell'atterraggio conserva la deflessione
    /// massima degli spoiler.
    /// </summary>
    private void AggiornaPiccoSpoilerDopoTouchdown(StatoSpoiler stato)
    {
        // Applies only within 15 s of the last solid landing and only ever raises the stored
        // value; a missing spoiler position counts as 0.
        if (_ultimoTouchdown is not { } atterraggio
            || _istanteAtterraggio is not { } istante
            || DateTime.UtcNow - istante > FinestraSpoilerDopoTouchdown)
            return;

        if (stato.DeflessionePercentuale > atterraggio.SpoilerPosizione.GetValueOrDefault())
            atterraggio.SpoilerPosizione = stato.DeflessionePercentuale;
    }

    private void RilevaCambiamentoSpoilerArmati(StatoSpoiler stato, List<FlightEvent> eventiRaccolti)
    {
        // Readings that cannot tell whether spoilers are armed leave the armed tracker untouched,
        // including any change already waiting for confirmation.
        if (stato.Armati is not { } armati)
            return;
        RilevaCambiamentoBool(_spoilerArmati, armati, eventiRaccolti);
    }

    /// <summary>
    /// Come si decodifica il codice del transponder: grezzo o già decimale.
    /// </summary>
    public bool TransponderCodiceGiaDecimale { get; set; }

    /// <summary>
    /// The code is decoded according to TransponderCodiceGiaDecimale before it is compared and
    /// logged.
    /// </summary>
    public void AggiornaProfiloTransponder(DatiProfiloTransponder dati)
    {
        var eventiNuovi = new List<FlightEvent>();
        lock (_lock)
        {
            RilevaCambiamentoSquawk(dati.CodiceTransponder, eventiNuovi);
        }

        NotificaEventi(eventiNuovi);
    }

    public void AggiornaProfiloAvionica(DatiProfiloAvionica dati)
    {
        var eventiNuovi = new List<FlightEvent>();
        lock (_lock)
        {
            RilevaCambiamentoBool(_approccio, dati.ApprocciamentoInserito != 0, eventiNuovi);
        }

        NotificaEventi(eventiNuovi);
    }

    public void AggiornaProfilo(DatiProfilo dati)
    {
        var eventiNuovi = new List<FlightEvent>();
        lock (_lock)
        {
            // The raw autopilot flag is also kept for profile samples, so profiles see a change
            // before it is confirmed as an event.
            RilevaCambiamentoBool(_autopilota, dati.AutopilotaAttivo, eventiNuovi);
            _autopilotaAttivo = dati.AutopilotaAttivo;
            RilevaCambiamentoBool(_cinture, dati.CintureSegnaleAcceso != 0, eventiNuovi);
        }

        NotificaEventi(eventiNuovi);
    }

    /// <summary>
    /// I valori dei sensori non diventano eventi: restano nell'ultima lettura e raggiungono
    /// istantanee e profili.
    /// </summary>
    public void AggiornaProfiloSensori(DatiProfiloSensori dati)
    {
        // Storing the reading is all that happens; CreaSnapshot and AggiungiCampioneProfilo read
        // N1 from it.
        lock (_lock)
            _ultimoProfiloSensori = dati;
    }

    public void AggiornaOOOI(DatiOOOI dati)
    {
        var eventiNuovi = new List<FlightEvent>();
        lock (_lock)
        {
            _ultimoOOOI = dati;
            // The OOOI block is also the source of total weight for the landing report.
            RilevaCambiamentoBool(_frenoStazionamento, dati.FrenoStazionamento != 0, eventiNuovi);
        }

        NotificaEventi(eventiNuovi);
    }

    // ------------------------------------------------------------------ motore delle violazioni

    /// <summary>
    /// Aggiorna (o apre/chiude) la traccia d'una violazione. Restituisce la traccia quando la
    /// violazione appena conclusa dura abbastanza da meritare un evento.
    /// </summary>
    private TracciaViolazione? AggiornaViolazione(TipoEventoVolo tipo, bool attiva, double valore, DateTime adesso, double? valoreGrezzo = null)
    {
        // Tracks one episode per type. The first active sample sets start, peak and context; later
        // ones raise the peak by magnitude and move Ultimo. The first inactive sample ends the
        // episode and returns the track if it lasted at least one second. Example: active at 0 s
        // and 1.2 s, inactive at 2.4 s gives 1.2 s and an event; a single active sample gives 0 s
        // and nothing.
        if (!_violazioni.TryGetValue(tipo, out var traccia))
        {
            traccia = new TracciaViolazione();
            _violazioni[tipo] = traccia;
        }

        if (attiva)
        {
            if (!traccia.Attiva)
            {
                traccia.Attiva = true;
                traccia.Inizio = adesso;
                traccia.Picco = valore;
                traccia.GrezzoAlPicco = valoreGrezzo;
                traccia.Contesto = CostruisciContesto();
            }
            else if (Math.Abs(valore) > Math.Abs(traccia.Picco))
            {
                // The peak is compared by magnitude but stored signed. So -1.6 g replaces +1.2 g,
                // and 350 ft below a selected altitude is kept as -350.
                traccia.Picco = valore;
                traccia.GrezzoAlPicco = valoreGrezzo;
            }

            // Ultimo moves only on active samples, which is what Durata measures up to.
            traccia.Ultimo = adesso;
            return null;
        }

        if (traccia.Attiva)
        {
            traccia.Attiva = false;
            // A short episode is dropped silently, and the same track object is reused for the
            // next episode.
            if (traccia.Durata >= DurataMinimaViolazione)
                return traccia;
        }

        return null;
    }

    /// <summary>Annulla una violazione aperta senza registrarla.</summary>
    private void ScartaViolazione(TipoEventoVolo tipo)
    {
        // Ends the episode without an event. The next active sample starts a fresh episode with a
        // new start, peak and context.
        if (_violazioni.TryGetValue(tipo, out var traccia))
            traccia.Attiva = false;
    }

    private void ChiudiViolazione(TipoEventoVolo tipo, TracciaViolazione traccia, string messaggio,
        List<FlightEvent> eventiRaccolti, Dictionary<string, object?>? datiExtra = null, bool ancoraAperta = false)
    {
        // The caller's extra dictionary becomes the event data and gets duration_s added. "open"
        // marks violations closed at PIREP time.
        var dati = datiExtra ?? new Dictionary<string, object?>();
        dati["duration_s"] = Arrotonda(traccia.Durata.TotalSeconds, 2);
        if (ancoraAperta)
            dati["open"] = true;

        // The event is dated at the episode's start and carries the context captured then, with
        // the peak rounded to two decimals.
        var evento = new FlightEvent
        {
            TimestampUtc = traccia.Inizio,
            TipoEvento = tipo,
            Valore = "ON",
            ValoreNumerico = Arrotonda(traccia.Picco, 2),
            Messaggio = messaggio,
            Contesto = traccia.Contesto,
            Dati = dati
        };
        _eventLog.Add(evento);
        eventiRaccolti.Add(evento);
    }

    /// <summary>
    /// Chiude le violazioni ancora in corso al momento del PIREP, insieme al rifornimento e alla
    /// corsa d'atterraggio eventualmente ancora aperti.
    /// </summary>
    public void ChiudiViolazioniAperte()
    {
        var eventiNuovi = new List<FlightEvent>();
        lock (_lock)
        {
            // Only episodes already past the one-second minimum are closed here; shorter active
            // ones stay open and unlogged.
            foreach (var (tipo, traccia) in _violazioni)
            {
                if (!traccia.Attiva || traccia.Durata < DurataMinimaViolazione)
                    continue;

                traccia.Attiva = false;
                ChiudiViolazione(tipo, traccia,
                    Inv($"{TipiEvento.Nome(tipo)} still active at PIREP time - {traccia.Durata.TotalSeconds:F0} s so far, peak {traccia.Picco:F1}"),
                    eventiNuovi, ancoraAperta: true);
            }

            // A refuel still in progress is closed against the latest fuel weight and marked
            // truncated. Then any rollout still running is closed with its braking event.
            if (_ultimoNucleo is { } ultimo)
                ChiudiRifornimento(ultimo.CarburanteTotalePeso, DateTime.UtcNow, eventiNuovi, troncato: true);
            ChiudiCorsaAtterraggio(eventiNuovi);
        }

        NotificaEventi(eventiNuovi);
    }

    private void AggiornaViolazioniNucleo(DatiVolo dati, bool aTerra, DateTime adesso, List<FlightEvent> eventiRaccolti)
    {
        // Driven by the simulator's overspeed warning, with IAS as the peak.
        var overspeed = AggiornaViolazione(TipoEventoVolo.Overspeed, dati.AvvisoOverspeed != 0, dati.VelocitaIndicata, adesso);
        if (overspeed is not null)
        {
            // The exceedance is given only when a positive limit is known; for example, a peak of
            // 352 kt against 340 gives 12.
            var limite = _ultimeViolazioni?.VelocitaMassimaOperativa;
            ChiudiViolazione(TipoEventoVolo.Overspeed, overspeed,
                Inv($"Overspeed - peak {overspeed.Picco:F0} kt IAS for {overspeed.Durata.TotalSeconds:F0} s"),
                eventiRaccolti, new Dictionary<string, object?>
                {
                    ["peak"] = Arrotonda(overspeed.Picco, 1),
                    ["limit"] = Arrotonda(limite, 1),
                    ["exceedance"] = Arrotonda(limite > 0 ? overspeed.Picco - limite.Value : null, 1),
                    ["mach"] = Arrotonda(_ultimaConduzione?.MachCorrente, 3),
                    ["mach_limit"] = Arrotonda(_ultimaConduzione?.MachMassimo, 3)
                });
        }

        // L'allerta di stallo si registra come evento di durata.
        var stallo = AggiornaViolazione(TipoEventoVolo.Stallo, dati.AvvisoStallo != 0, dati.VelocitaIndicata, adesso);
        if (stallo is not null)
        {
            ChiudiViolazione(TipoEventoVolo.Stallo, stallo,
                Inv($"Stall warning for {stallo.Durata.TotalSeconds:F0} s at {stallo.Picco:F0} kt IAS"),
                eventiRaccolti);
        }

        // Altitude is converted to feet by the user's unit before the 10,000 ft test, so 3,000 m
        // (about 9,843 ft) at 260 kt counts. Ground readings are excluded.
        var nelLimiteBasso = !aTerra && QuotaInPiedi(dati.Altitudine) < QuotaLimiteVelocita
            && dati.VelocitaIndicata > LimiteVelocitaSotto10000;
        var limite10000 = AggiornaViolazione(TipoEventoVolo.LimiteVelocitaSotto10000, nelLimiteBasso, dati.VelocitaIndicata, adesso);
        if (limite10000 is not null)
        {
            ChiudiViolazione(TipoEventoVolo.LimiteVelocitaSotto10000, limite10000,
                Inv($"Over 250 kt below 10,000 ft - peak {limite10000.Picco:F0} kt for {limite10000.Durata.TotalSeconds:F0} s"),
                eventiRaccolti, new Dictionary<string, object?>
                {
                    ["peak"] = Arrotonda(limite10000.Picco, 1),
                    ["limit"] = LimiteVelocitaSotto10000
                });
        }

        // The taxi-speed check shares this core sample and its ground flag.
        AggiornaVelocitaRullaggio(dati, aTerra, adesso, eventiRaccolti);
    }

    /// <summary>
    /// Velocità di rullaggio: in partenza vale il limite più largo; dopo un atterraggio, una
    /// volta scesi a terra sotto i 30 nodi fuori dalla corsa, vale il limite di rientro.
    /// </summary>
    private void AggiornaVelocitaRullaggio(DatiVolo dati, bool aTerra, DateTime adesso, List<FlightEvent> eventiRaccolti)
    {
        // Taxi-in arms once after a solid landing, when the aircraft is on the ground, out of the
        // rollout and at or below 30 kt. Until then the 40 kt departure limit applies.
        if (!_rullaggioRientroArmato && aTerra && _istanteAtterraggio is not null
            && !_corsaInCorso && dati.VelocitaAlSuolo <= SogliaVelocitaRullaggio)
            _rullaggioRientroArmato = true;

        // Example: on departure 45 kt exceeds the 40 kt limit, while after landing 35 kt exceeds
        // 30. Rollout samples are excluded from both.
        var soglia = _rullaggioRientroArmato ? SogliaVelocitaRullaggio : SogliaVelocitaRullaggioPartenza;
        var nelRullaggio = aTerra && !_corsaInCorso && dati.VelocitaAlSuolo > soglia;
        var traccia = AggiornaViolazione(TipoEventoVolo.VelocitaRullaggio, nelRullaggio, dati.VelocitaAlSuolo, adesso);
        // Null while the episode continues or when it lasted under a second.
        if (traccia is null)
            return;

        // In partenza un picco oltre i 60 nodi è la corsa di decollo.
        if (!_rullaggioRientroArmato && traccia.Picco > SogliaCorsaDecollo)
            return;

        // Reached for taxi-in episodes, and for departure episodes whose peak stayed at 60 kt or
        // below. The segment tells which limit applied.
        var segmento = _rullaggioRientroArmato ? "in" : "out";
        ChiudiViolazione(TipoEventoVolo.VelocitaRullaggio, traccia,
            Inv($"Taxi speed - peak {traccia.Picco:F0} kt GS for {traccia.Durata.TotalSeconds:F0} s"),
            eventiRaccolti, new Dictionary<string, object?>
            {
                ["peak_gs"] = Arrotonda(traccia.Picco, 1),
                ["limit"] = soglia,
                ["segment"] = segmento
            });
    }

    private void AggiornaViolazioniEstese(DatiEstesi dati, List<FlightEvent> eventiRaccolti)
    {
        // The ground state comes from the last core reading.
        var adesso = DateTime.UtcNow;
        var aTerra = _ultimoNucleo is { } volo && volo.SimOnGround != 0;
        // Con i flap estesi (in superficie o sulla maniglia) i limiti del fattore di carico sono più stretti.
        var flapAbbassati = (_ultimoNucleo?.FlapPercentualeSinistro ?? 0) > 1 || dati.FlapHandleIndice > 0.5;
        // Flaps count as extended when the left surface exceeds 1 % or the handle index exceeds
        // 0.5.
        var limiteSup = flapAbbassati ? LimiteGSuperioreFlap : LimiteGSuperiorePulito;
        var limiteInf = flapAbbassati ? LimiteGInferioreFlap : LimiteGInferiorePulito;
        // Counts only in the air; for example, 2.2 g breaches 2.0 with flaps out but not 2.5
        // clean.
        var gFuoriLimite = !aTerra && (dati.GForce > limiteSup || dati.GForce < limiteInf);
        var traccia = AggiornaViolazione(TipoEventoVolo.FattoreCaricoEccessivo, gFuoriLimite, dati.GForce, adesso);
        if (traccia is not null)
        {
            ChiudiViolazione(TipoEventoVolo.FattoreCaricoEccessivo, traccia,
                Inv($"Excessive load factor - peak {traccia.Picco:F2} g (limit {limiteInf:F1} to {limiteSup:F1} g)"),
                eventiRaccolti, new Dictionary<string, object?>
                {
                    ["peak_g"] = Arrotonda(traccia.Picco, 2),
                    ["limit_g"] = traccia.Picco >= 0 ? limiteSup : limiteInf,
                    ["flaps_extended"] = flapAbbassati,
                    ["flap_handle"] = Arrotonda(dati.FlapHandleIndice, 0)
                });
        }

        // L'inclinazione è il valore assoluto; sotto i 1.000 ft AGL il limite scende a 30°.
        var inclinazione = Math.Abs(dati.Bank);
        // Uses AltitudineRadar as delivered, compared with 1000. At 800 AGL, 29° is within the
        // limit and 31° is not.
        var limiteInclinazione = dati.AltitudineRadar > 0 && dati.AltitudineRadar < QuotaAvvicinamentoInclinazione
            ? SogliaInclinazioneInAvvicinamento : SogliaInclinazioneInRotta;
        // Bank is compared as an absolute value, so left and right banks share one track.
        var bankFuoriLimite = !aTerra && inclinazione > limiteInclinazione;
        var bankTraccia = AggiornaViolazione(TipoEventoVolo.InclinazioneEccessiva, bankFuoriLimite, inclinazione, adesso);
        if (bankTraccia is not null)
        {
            ChiudiViolazione(TipoEventoVolo.InclinazioneEccessiva, bankTraccia,
                Inv($"Excessive bank - peak {bankTraccia.Picco:F0}° for {bankTraccia.Durata.TotalSeconds:F0} s"),
                eventiRaccolti, new Dictionary<string, object?>
                {
                    ["peak_deg"] = Arrotonda(bankTraccia.Picco, 1),
                    ["limit_deg"] = limiteInclinazione,
                    ["agl"] = Arrotonda(dati.AltitudineRadar, 0)
                });
        }
    }

    /// <summary>
    /// Violations block: slew, gear and flap overspeed, and the simulator's crash flag. It is also
    /// the source of the maximum operating speed, time of day, and the slew gate for crash
    /// inference.
    /// </summary>
    public void AggiornaViolazioni(DatiViolazioni dati)
    {
        var eventiNuovi = new List<FlightEvent>();
        lock (_lock)
        {
            _ultimeViolazioni = dati;
            var adesso = DateTime.UtcNow;

            // Slew has no measured quantity, so its peak is a constant 1.
            var slewTraccia = AggiornaViolazione(TipoEventoVolo.SlewMode, dati.SlewAttivo != 0, 1, adesso);
            if (slewTraccia is not null)
            {
                ChiudiViolazione(TipoEventoVolo.SlewMode, slewTraccia,
                    Inv($"Slew mode active for {slewTraccia.Durata.TotalSeconds:F0} s - flight invalidated"),
                    eventiNuovi);
            }

            // Gear and flap overspeed peaks use the last core IAS, or 0 before any core reading.
            var velIas = _ultimoNucleo?.VelocitaIndicata ?? 0;
            var gearTraccia = AggiornaViolazione(TipoEventoVolo.CarrelloOverspeed, dati.CarrelloVelocitaSuperata != 0, velIas, adesso);
            if (gearTraccia is not null)
            {
                ChiudiViolazione(TipoEventoVolo.CarrelloOverspeed, gearTraccia,
                    Inv($"Gear speed exceeded - peak {gearTraccia.Picco:F0} kt IAS for {gearTraccia.Durata.TotalSeconds:F0} s"),
                    eventiNuovi, new Dictionary<string, object?> { ["peak"] = Arrotonda(gearTraccia.Picco, 1) });
            }

            var flapTraccia = AggiornaViolazione(TipoEventoVolo.FlapOverspeed, dati.FlapVelocitaSuperata != 0, velIas, adesso);
            if (flapTraccia is not null)
            {
                ChiudiViolazione(TipoEventoVolo.FlapOverspeed, flapTraccia,
                    Inv($"Flap speed exceeded - peak {flapTraccia.Picco:F0} kt IAS for {flapTraccia.Durata.TotalSeconds:F0} s"),
                    eventiNuovi, new Dictionary<string, object?>
                    {
                        ["peak"] = Arrotonda(flapTraccia.Picco, 1),
                        ["flap_percent"] = Arrotonda(_ultimoNucleo?.FlapPercentualeSinistro, 0),
                        ["flap_handle"] = Arrotonda(_ultimoEsteso?.FlapHandleIndice, 0)
                    });
            }

            // A collision is registered on a false-to-true change. On the first reading the
            // previous value is null, so that reading only sets the baseline.
            if (_collisionePrecedente == false && dati.Collisione != 0)
            {
                RegistraCollisioneDichiarata(eventiNuovi);
            }
            _collisionePrecedente = dati.Collisione != 0;
        }

        NotificaEventi(eventiNuovi);
    }

    // ------------------------------------------------------------------------------ CG / peso

    /// <summary>Il CG al decollo e i due limiti.</summary>
    public (double? CentroGravita, double? LimiteAnteriore, double? LimitePosteriore) CentroGravitaAlDecollo
    {
        // Takes the lock; CatturaRipristino calls the lock-free version because it already holds
        // it.
        get { lock (_lock) return CentroGravitaAlDecolloSenzaLock(); }
    }

    private (double? CentroGravita, double? LimiteAnteriore, double? LimitePosteriore) CentroGravitaAlDecolloSenzaLock()
    {
        // A live takeoff reading wins over a restored value, and its values are rounded to two
        // decimals.
        if (_centroGravitaAlDecollo is { } conduzione)
            return (Arrotonda(conduzione.CentroGravita, 2), Arrotonda(conduzione.LimiteCgAnteriore, 2), Arrotonda(conduzione.LimiteCgPosteriore, 2));
        return _centroGravitaRipristinato ?? (null, null, null);
    }

    /// <summary>
    /// Only stores the reading. The checks that use it run on the next core sample.
    /// </summary>
    public void AggiornaConduzione(DatiConduzione dati)
    {
        lock (_lock)
            _ultimaConduzione = dati;
    }

    /// <summary>
    /// Regolaggio altimetrico, sforamento di quota e centro di gravità si valutano al ritmo dei
    /// dati di volo, sull'ultima lettura della conduzione.
    /// </summary>
    private void AggiornaConduzioneDaNucleo(DateTime adesso, List<FlightEvent> eventiRaccolti)
    {
        // Nothing happens until a conduct reading exists. After that the checks run on each core
        // sample, using the last conduct reading even if it has not changed.
        if (_ultimaConduzione is not { } dati)
            return;
        AggiornaRegolaggioAltimetrico(dati, adesso, eventiRaccolti);
        AggiornaSforamentoQuota(dati, adesso, eventiRaccolti);
        AggiornaCentroGravita(dati, adesso, eventiRaccolti);
    }

    private const double PressioneStandardMb = 1013.25;
    private const double TolleranzaStandardMb = 0.5;
    /// <summary>
    /// Rough conversion used for error size: 1 mb of difference counts as 27 ft.
    /// </summary>
    private const double PiediPerMillibar = 27.0;

    /// <summary>Sotto questa quota AGL l'altimetro su standard è sbagliato.</summary>
    private const double QuotaSottoLaQualeStandardEsempreSbagliato = 3000.0;

    /// <summary>Sopra questa quota l'altimetro su QNH è sbagliato.</summary>
    private const double QuotaSopraLaQualeQnhEsempreSbagliato = 18000.0;

    private const double VariazioneMinimaRegolaggioMb = 0.5;

    private void AggiornaRegolaggioAltimetrico(DatiConduzione dati, DateTime adesso, List<FlightEvent> eventiRaccolti)
    {
        // Values outside 800–1100 mb are ignored entirely, including by the mis-set check below.
        var regolaggio = dati.RegolaggioAltimetrico;
        // Fuori da questa fascia il regolaggio non è una lettura valida.
        if (regolaggio is < 800 or > 1100)
            return;
        // The first valid setting becomes the reference without an event.
        if (_regolaggioRegistrato is null)
            _regolaggioRegistrato = regolaggio;
        // Back on the recorded setting before the confirmation: the pending change is dropped.
        else if (Math.Abs(regolaggio - _regolaggioRegistrato.Value) <= VariazioneMinimaRegolaggioMb)
            _regolaggioInAttesa = null;
        else if (_regolaggioInAttesa is null || Math.Abs(regolaggio - _regolaggioInAttesa.Value) > VariazioneMinimaRegolaggioMb)
        {
            // Example: with reference 1013.25, a reading of 1020 starts a candidate; 1020.3 keeps
            // its start time, 1025 restarts it, and 1013.5 drops it.
            _regolaggioInAttesa = regolaggio;
            _istanteRegolaggioInAttesa = adesso;
        }
        // Confirmation is also tried on each high-frequency tick, so a stable candidate confirms
        // even between core samples.
        ConfermaRegolaggioAltimetrico(adesso, eventiRaccolti);

        if (_ultimoNucleo is not { } volo)
            return;
        // A setting within ±0.5 mb of 1013.25 counts as standard.
        var standard = Math.Abs(regolaggio - PressioneStandardMb) <= TolleranzaStandardMb;
        var radioquota = _ultimoEsteso?.AltitudineRadar;
        // Both checks need the aircraft airborne and a setting confirmed at least once since
        // reset. Standard is wrong between 0 and 3,000 on the radio altitude reading; a QNH
        // setting is wrong above 18,000 ft.
        var standardSbagliatoInQuota = volo.SimOnGround == 0 && _regolaggioVistoCambiare && standard
                                       && radioquota is > 0 and < QuotaSottoLaQualeStandardEsempreSbagliato;
        var pressioneSbagliataInQuota = volo.SimOnGround == 0 && _regolaggioVistoCambiare && !standard
                                        && QuotaInPiedi(volo.Altitudine) > QuotaSopraLaQualeQnhEsempreSbagliato;
        // Example: setting 1013 against a real QNH of 1003 gives 10 × 27 = 270 ft of error.
        // Without a valid QNH the measure is 0 and peak_error_ft is null.
        double? erroreInPiedi = dati.QnhReale is > 800 and < 1100
            ? Math.Abs(regolaggio - dati.QnhReale) * PiediPerMillibar
            : null;
        var traccia = AggiornaViolazione(TipoEventoVolo.AltimetroErrato,
            standardSbagliatoInQuota || pressioneSbagliataInQuota, erroreInPiedi ?? 0, adesso);
        if (traccia is null)
            return;

        // The reason is chosen from the state at the closing sample.
        var motivo = standardSbagliatoInQuota
            ? Inv($"standard (1013) below {QuotaSottoLaQualeStandardEsempreSbagliato:F0} ft AGL")
            : Inv($"QNH above FL{QuotaSopraLaQualeQnhEsempreSbagliato / 100:F0}");
        ChiudiViolazione(TipoEventoVolo.AltimetroErrato, traccia,
            Inv($"Altimeter mis-set - {motivo} for {traccia.Durata.TotalSeconds:F0} s, up to {traccia.Picco:F0} ft of error"),
            eventiRaccolti, new Dictionary<string, object?>
            {
                ["setting_mb"] = Arrotonda(regolaggio, 2),
                ["qnh_mb"] = Arrotonda(dati.QnhReale, 2),
                ["standard"] = standard,
                ["peak_error_ft"] = traccia.Picco > 0 ? Arrotonda(traccia.Picco, 0) : null
            });
    }

    /// <summary>
    /// Un regolaggio nuovo diventa il riferimento, e un evento, solo quando resta stabile
    /// abbastanza a lungo.
    /// </summary>
    private void ConfermaRegolaggioAltimetrico(DateTime adesso, List<FlightEvent> eventiRaccolti)
    {
        // Nothing is confirmed until a candidate has been stable for three seconds.
        if (_regolaggioInAttesa is not { } nuovo || adesso - _istanteRegolaggioInAttesa < AttesaConfermaRegolaggio)
            return;

        var standard = Math.Abs(nuovo - PressioneStandardMb) <= TolleranzaStandardMb;
        var qnh = _ultimaConduzione?.QnhReale;
        double? errore = qnh is > 800 and < 1100
            ? Math.Abs(nuovo - qnh.Value) * PiediPerMillibar
            : null;
        // The event is dated at the candidate's start. The altitude in the message is the current
        // one, converted to feet.
        AggiungiEvento(TipoEventoVolo.RegolaggioAltimetrico, standard ? "STD" : Inv($"{nuovo:F0}"),
            standard
                ? Inv($"Altimeter set to standard (1013) at {QuotaInPiedi(_ultimoNucleo?.Altitudine ?? 0):F0} ft")
                : Inv($"Altimeter set to {nuovo:F0} mb at {QuotaInPiedi(_ultimoNucleo?.Altitudine ?? 0):F0} ft"),
            eventiRaccolti,
            valoreNumerico: Arrotonda(nuovo, 2),
            dati: new Dictionary<string, object?>
            {
                ["setting_mb"] = Arrotonda(nuovo, 2),
                ["qnh_mb"] = Arrotonda(qnh, 2),
                ["standard"] = standard,
                ["error_ft"] = Arrotonda(errore, 0)
            },
            istante: _istanteRegolaggioInAttesa);
        // The candidate becomes the reference and the mis-set checks are enabled.
        _regolaggioRegistrato = nuovo;
        _regolaggioInAttesa = null;
        _regolaggioVistoCambiare = true;
    }

    /// <summary>Entro questo scarto dalla quota selezionata la quota si considera catturata.</summary>
    private const double TolleranzaCatturaQuota = 200.0;

    /// <summary>
    /// Deviation beyond which a captured altitude counts as busted.
    /// </summary>
    private const double SogliaSforamentoQuota = 300.0;

    /// <summary>Costante di tempo del filtro del consumo orario, in secondi.</summary>
    private const double CostanteTempoFiltroConsumo = 60.0;
    /// <summary>
    /// Endurance under 30 minutes in the air is a reserve violation.
    /// </summary>
    private const double RiservaFinaleMinuti = 30.0;

    /// <summary>Oltre questa autonomia in minuti il valore non è considerato sensato.</summary>
    private const double AutonomiaMassimaSensata = 600.0;

    private void AggiornaSforamentoQuota(DatiConduzione dati, DateTime adesso, List<FlightEvent> eventiRaccolti)
    {
        // On the ground the capture and any open bust are dropped without events.
        if (_ultimoNucleo is not { } volo || volo.SimOnGround != 0)
        {
            _quotaCatturata = null;
            ScartaViolazione(TipoEventoVolo.SforamentoQuota);
            return;
        }

        var selezionata = dati.QuotaSelezionata;
        // Selected altitudes under 1,000 ft are not monitored, and any capture is dropped.
        if (selezionata < QuotaAvvicinamentoInclinazione)
        {
            _quotaCatturata = null;
            ScartaViolazione(TipoEventoVolo.SforamentoQuota);
            return;
        }

        // Un valore diverso da quello catturato è una scelta nuova:
        // l'allerta ricomincia con l'intercettazione del nuovo punto.
        if (_quotaCatturata is { } catturata && Math.Abs(selezionata - catturata) > TolleranzaCatturaQuota)
        {
            _quotaCatturata = null;
            ScartaViolazione(TipoEventoVolo.SforamentoQuota);
        }

        // Capture happens within 200 ft. Example: with 12,000 selected, the altitude is captured
        // at 11,850; climbing to 12,350 gives +350, a bust; resetting the selector to 14,000 drops
        // both the capture and the bust.
        if (Math.Abs(QuotaInPiedi(volo.Altitudine) - selezionata) < TolleranzaCatturaQuota)
            _quotaCatturata = selezionata;

        if (_quotaCatturata is not { } quota)
            return;

        // The deviation is signed, positive above the captured altitude.
        var scostamento = QuotaInPiedi(volo.Altitudine) - quota;
        var traccia = AggiornaViolazione(TipoEventoVolo.SforamentoQuota,
            Math.Abs(scostamento) > SogliaSforamentoQuota, scostamento, adesso);
        if (traccia is null)
            return;

        // The format prints the sign, for example +350 or -420.
        ChiudiViolazione(TipoEventoVolo.SforamentoQuota, traccia,
            Inv($"Altitude bust - {traccia.Picco:+#;-#;0} ft off the selected {quota:F0} ft for {traccia.Durata.TotalSeconds:F0} s"),
            eventiRaccolti, new Dictionary<string, object?>
            {
                ["selected_ft"] = Arrotonda(quota, 0),
                ["peak_deviation_ft"] = Arrotonda(traccia.Picco, 0),
                ["limit_ft"] = SogliaSforamentoQuota
            });
    }

    private void AggiornaCentroGravita(DatiConduzione dati, DateTime adesso, List<FlightEvent> eventiRaccolti)
    {
        // The forward limit is the one named lato.
        var cg = dati.CentroGravita;
        var lato = dati.LimiteCgAnteriore;
        var posteriore = dati.LimiteCgPosteriore;
        // Readings with a non-positive CG or forward limit, or an aft limit not beyond the forward
        // one, are skipped without touching the track.
        if (cg <= 0 || lato <= 0 || posteriore <= lato)
            return;

        var fuoriLimiti = cg < lato || cg > posteriore;
        // Example: with limits of 15 % to 35 %, a CG of 38 % gives 3, and a CG of 12 % gives 3 on
        // the forward side.
        var sforamento = cg < lato ? lato - cg : cg - posteriore;
        var traccia = AggiornaViolazione(TipoEventoVolo.CentroGravitaFuoriLimiti,
            fuoriLimiti, sforamento, adesso, cg);
        if (traccia is null)
            return;

        // Si registra il CG misurato al picco dello sforamento.
        var grezzo = traccia.GrezzoAlPicco ?? cg;
        ChiudiViolazione(TipoEventoVolo.CentroGravitaFuoriLimiti, traccia,
            Inv($"CG out of limits - {grezzo:F1}% (POH {lato:F1}% to {posteriore:F1}%) for {traccia.Durata.TotalSeconds:F0} s"),
            eventiRaccolti, new Dictionary<string, object?>
            {
                ["cg_percent"] = Arrotonda(grezzo, 2),
                ["fwd_limit"] = Arrotonda(lato, 2),
                ["aft_limit"] = Arrotonda(posteriore, 2),
                ["peak_exceedance"] = Arrotonda(traccia.Picco, 2),
                ["side"] = grezzo < lato ? "forward" : "aft",
                ["cg_percent_at_close"] = Arrotonda(cg, 2)
            });
    }

    // ------------------------------------------------------------------------------ autonomia

    /// <summary>Il consumo orario filtrato e l'autonomia in minuti (null se non ancora calcolabili).</summary>
    public (double? ConsumoOrario, double? AutonomiaMinuti) Autonomia
    {
        // Both values are read under the lock from the same state.
        get { lock (_lock) return (_consumoOrario, CalcolaAutonomiaMinuti()); }
    }

    private double? CalcolaAutonomiaMinuti()
    {
        // Needs a positive burn rate and a core reading.
        if (_consumoOrario is not { } consumo || consumo <= 0 || _ultimoNucleo is not { } volo)
            return null;

        // Example: 3,000 of fuel at 1,200 per hour gives 150 minutes. Values above 600 minutes or
        // non-finite values are withheld.
        var autonomia = volo.CarburanteTotalePeso / consumo * 60.0;
        return autonomia is > AutonomiaMassimaSensata || double.IsNaN(autonomia) || double.IsInfinity(autonomia)
            ? null
            : autonomia;
    }

    /// <summary>
    /// The burn-rate filter works on differences between accepted readings, not between consecutive
    /// samples.
    /// </summary>
    private void AggiornaAutonomia(DatiVolo dati, bool aTerra, DateTime adesso, List<FlightEvent> eventiRaccolti)
    {
        var pesoCarburante = dati.CarburanteTotalePeso;
        if (_pesoCarburantePrecedente is { } prima && _istantePesoCarburantePrecedente is { } istanteLettura)
        {
            var deltaSecondi = (adesso - istanteLettura).TotalSeconds;
            var deltaPeso = prima - pesoCarburante;
            // Only gaps between 0.5 and 10 s with fuel flat or falling update the rate. Gaps of
            // 0.5 s or less keep the old base, so the next gap is longer.
            if (deltaSecondi is > 0.5 and < 10 && deltaPeso >= 0)
            {
                // Example: 1 kg used over 1 s gives 3,600 per hour; alpha = 1 - e^(-1/60) ≈
                // 0.0165, so the estimate moves about 1.65 % toward it.
                var consumoIstantaneo = deltaPeso / deltaSecondi * 3600.0;
                var alpha = 1 - Math.Exp(-deltaSecondi / CostanteTempoFiltroConsumo);
                // The first valid interval seeds the estimate directly.
                _consumoOrario = _consumoOrario is { } corrente
                    ? corrente + alpha * (consumoIstantaneo - corrente)
                    : consumoIstantaneo;
                _pesoCarburantePrecedente = pesoCarburante;
                _istantePesoCarburantePrecedente = adesso;
            }
            else if (deltaSecondi >= 10 || deltaPeso < 0)
            {
                // Long gaps and fuel increases move the base without touching the rate, so a
                // refuel does not turn into a negative burn.
                _pesoCarburantePrecedente = pesoCarburante;
                _istantePesoCarburantePrecedente = adesso;
            }
        }
        else
        {
            _pesoCarburantePrecedente = pesoCarburante;
            _istantePesoCarburantePrecedente = adesso;
        }

        var autonomia = CalcolaAutonomiaMinuti();
        // Counts only in the air with a known endurance.
        var sottoRiserva = !aTerra && autonomia is { } minuti && minuti < RiservaFinaleMinuti;
        // The measure is minutes below reserve: 22 minutes gives 8, and a peak of 8 is turned back
        // into 22 minutes in the message.
        var oltreRiserva = autonomia is { } m ? RiservaFinaleMinuti - m : 0.0;
        var traccia = AggiornaViolazione(TipoEventoVolo.CarburanteRiserva, sottoRiserva, oltreRiserva, adesso);
        if (traccia is null)
            return;

        // The lowest endurance is recovered from the largest shortfall.
        var minimaAutonomia = RiservaFinaleMinuti - traccia.Picco;
        ChiudiViolazione(TipoEventoVolo.CarburanteRiserva, traccia,
            Inv($"Below final reserve - down to {minimaAutonomia:F0} min of fuel (minimum {RiservaFinaleMinuti:F0})"),
            eventiRaccolti, new Dictionary<string, object?>
            {
                ["min_endurance_min"] = Arrotonda(minimaAutonomia, 1),
                ["reserve_min"] = RiservaFinaleMinuti,
                ["burn_rate_per_hour"] = Arrotonda(_consumoOrario, 0),
                ["fuel_remaining"] = Arrotonda(_ultimoNucleo?.CarburanteTotalePeso, 1)
            });
    }

    /// <summary>
    /// Kilogram thresholds, converted into the user's weight unit by InUnitaDiPeso before they are
    /// compared with fuel weights.
    /// </summary>
    private const double IncrementoMinimoRifornimentoKg = 10.0;
    private const double QuantitaMinimaRifornimentoKg = 50.0;
    private const double LibbrePerChilo = 2.20462;
    /// <summary>
    /// A ground speed above 1 kt marks the aircraft as having moved.
    /// </summary>
    private const double VelocitaMinimaMovimentoKt = 1.0;

    /// <summary>
    /// Il peso in kg convertito nell'unità scelta dal pilota.
    /// </summary>
    private static double InUnitaDiPeso(double chilogrammi) =>
        SessionManager.Istanza.Preferenze.Peso == UnitaPeso.Lbs ? chilogrammi * LibbrePerChilo : chilogrammi;

    private void AggiornaRifornimento(DatiVolo dati, bool aTerra, DateTime adesso, List<FlightEvent> eventiRaccolti)
    {
        // Stays true for the leg once set, and is used to class refuels made after block out.
        if (!aTerra || dati.VelocitaAlSuolo > VelocitaMinimaMovimentoKt)
            _aereoHaMossoAlmenoUnaVolta = true;
        var pesoCarburante = dati.CarburanteTotalePeso;
        // The first reading only sets the base.
        if (_pesoRifornimentoPrecedente is not { } pesoPrecedente)
        {
            _pesoRifornimentoPrecedente = pesoCarburante;
            return;
        }
        // The base moves every sample, so the 10 kg threshold applies to each step on its own;
        // several 8 kg steps do not start a refuel.
        _pesoRifornimentoPrecedente = pesoCarburante;

        // Un rifornimento è una serie di aumenti del carburante oltre la soglia minima.
        if (pesoCarburante - pesoPrecedente > InUnitaDiPeso(IncrementoMinimoRifornimentoKg))
        {
            // The start time is the sample of the first increment, and the start weight is the
            // reading just before it.
            if (_istanteInizioRifornimento is null)
            {
                _istanteInizioRifornimento = adesso;
                _pesoAllInizioRifornimento = pesoPrecedente;
                _contestoRifornimento = CostruisciContesto();
                _rifornimentoVistoInVolo = false;
                _rifornimentoVistoDopoMovimento = false;
            }
            // The flags stay set for the whole refuel once any increment happens in the air or
            // after movement.
            _rifornimentoVistoInVolo |= !aTerra;
            _rifornimentoVistoDopoMovimento |= _aereoHaMossoAlmenoUnaVolta;
            // The refuel closes on the first non-increment sample at least 10 s after the last
            // increment.
            _istanteUltimoIncrementoCarburante = adesso;
        }
        else if (_istanteUltimoIncrementoCarburante is { } ultimoIncremento
                 && adesso - ultimoIncremento >= PausaChiusuraRifornimento)
            ChiudiRifornimento(pesoCarburante, adesso, eventiRaccolti);
    }

    /// <summary>Chiude il rifornimento in corso e lo registra come evento se la quantità è sufficiente.</summary>
    private void ChiudiRifornimento(double pesoFinale, DateTime adesso, List<FlightEvent> eventiRaccolti, bool troncato = false)
    {
        // Does nothing when no refuel is open.
        if (_istanteInizioRifornimento is not { } istanteInizio || _pesoAllInizioRifornimento is not { } pesoInizio)
            return;
        // Example: a start of 1,200 and an end of 4,200 give 3,000. The duration runs from the
        // first to the last increment.
        var quantita = pesoFinale - pesoInizio;
        var istanteInCorso = _istanteUltimoIncrementoCarburante ?? adesso;
        var contesto = _contestoRifornimento;
        var eraInVolo = _rifornimentoVistoInVolo;
        var eraDopoMovimento = _rifornimentoVistoDopoMovimento;
        // State is cleared before the size check, so additions under 50 kg disappear without an
        // event.
        _istanteInizioRifornimento = null;
        _pesoAllInizioRifornimento = null;
        _istanteUltimoIncrementoCarburante = null;
        _contestoRifornimento = null;
        _rifornimentoVistoInVolo = false;
        _rifornimentoVistoDopoMovimento = false;

        // Un'aggiunta sotto i 50 kg non è un rifornimento.
        if (quantita < InUnitaDiPeso(QuantitaMinimaRifornimentoKg)) return;

        // In-flight takes precedence over after block out, which takes precedence over preflight.
        var quando = eraInVolo ? "in_flight"
            : eraDopoMovimento ? "after_block_out"
                : "preflight";
        var unita = SessionManager.Istanza.Preferenze.EtichettaPeso;
        var enunciato = quando switch
        {
            "in_flight" => "in flight",
            "after_block_out" => "on the ground after block out",
            _ => "before block out"
        };
        // Counts only logged refuels, giving each one its sequence number.
        _contatoreRifornimenti++;
        AggiungiEvento(TipoEventoVolo.Rifornimento, quando,
            Inv($"Refuel {enunciato} - {quantita:F0} {unita} added ({pesoInizio:F0} -> {pesoFinale:F0} {unita})"),
            eventiRaccolti, valoreNumerico: Arrotonda(quantita, 1),
            dati: new Dictionary<string, object?>
            {
                ["added"] = Arrotonda(quantita, 1),
                ["fuel_before"] = Arrotonda(pesoInizio, 1),
                ["fuel_after"] = Arrotonda(pesoFinale, 1),
                ["unit"] = unita,
                ["duration_s"] = Arrotonda((istanteInCorso - istanteInizio).TotalSeconds, 1),
                ["airborne"] = eraInVolo,
                ["after_block_out"] = eraDopoMovimento,
                ["sequence"] = _contatoreRifornimenti,
                ["truncated"] = troncato ? true : null
            },
            istante: istanteInizio,
            contesto: contesto);
    }

    /// <summary>Registra una pausa della simulazione con la sua durata.</summary>
    public void RegistraPausa(TimeSpan durata, string genere)
    {
        // A pause event, dated now, with its length both as the numeric value and in the data.
        var eventiRaccolti = new List<FlightEvent>();
        lock (_lock)
        {
            AggiungiEvento(TipoEventoVolo.Pausa, "ON",
                Inv($"Simulation paused for {durata.TotalSeconds:F0} s ({genere})"),
                eventiRaccolti, valoreNumerico: durata.TotalSeconds,
                dati: new Dictionary<string, object?>
                {
                    ["duration_s"] = Arrotonda(durata.TotalSeconds, 1),
                    ["kind"] = genere
                });
        }

        NotificaEventi(eventiRaccolti);
    }

    /// <summary>
    /// Public path for a crash reported outside the violations block; it blocks crash inference in
    /// the same way.
    /// </summary>
    public void RegistraCollisione()
    {
        var eventiRaccolti = new List<FlightEvent>();
        lock (_lock)
        {
            RegistraCollisioneDichiarata(eventiRaccolti);
        }
        NotificaEventi(eventiRaccolti);
    }

    /// <summary>
    /// Crash dichiarato dal simulatore: ha la precedenza sull'inferenza ("Crash probabile"),
    /// che da quel momento non viene più emessa.
    /// </summary>
    private void RegistraCollisioneDichiarata(List<FlightEvent> eventiNuovi)
    {
        // Blocks later crash inference for the rest of the leg.
        _collisioneDichiarataDalSim = true;
        AggiungiEvento(TipoEventoVolo.Collisione, "true", "Crash detected by the simulator", eventiNuovi,
            dati: new Dictionary<string, object?> { ["source"] = "simulator" });
    }

    // --------------------------------------------------------------------- crash al contatto

    /// <summary>Raccoglie gli indizi di crash al contatto e le misure che li accompagnano.</summary>
    private void ValutaCrashAlContatto(DatiVolo dati, TouchdownReport touchdown, DateTime adesso, List<FlightEvent> eventiRaccolti)
    {
        // Clues are rebuilt at each solid contact, and a "below_ground" clue can be added later.
        // Example: -1,200 fpm with the gear up gives two clues and a high-confidence inferred
        // crash.
        _indiziCrash.Clear();

        if (touchdown.LandingRateFpm is { } rateo && rateo < RateoContattoDistruttivoFpm)
            _indiziCrash.Add("impact_rate");
        if (dati.VelocitaIndicata > IasContattoImplausibileKt)
            _indiziCrash.Add("touchdown_speed");
        if (dati.CarrelloEstratto == 0)
            _indiziCrash.Add("gear_up");
        if (touchdown.GForce is { } g
            && (g < FattoreCaricoContattoMinimo || g > FattoreCaricoContattoMassimo))
            _indiziCrash.Add("load_factor");
        if (touchdown.Bank is { } inclinazione && Math.Abs(inclinazione) > InclinazioneContattoEccessivaGradi)
            _indiziCrash.Add("bank_at_touchdown");
        if (touchdown.Pitch is { } assetto && assetto < AssettoContattoDiMusoGradi)
            _indiziCrash.Add("nose_down_at_touchdown");

        // Measurements are stored even when no event is raised now, so a later below-ground clue
        // can report them.
        _misureCrashAlContatto = new Dictionary<string, object?>
        {
            ["landing_rate_fpm"] = Arrotonda(touchdown.LandingRateFpm, 1),
            ["ias_kt"] = Arrotonda(dati.VelocitaIndicata, 1),
            ["gs_kt"] = Arrotonda(dati.VelocitaAlSuolo, 1),
            ["gear_down"] = dati.CarrelloEstratto != 0,
            ["flap_percent"] = Arrotonda(dati.FlapPercentualeSinistro, 0),
            ["g_force"] = Arrotonda(touchdown.GForce, 3),
            ["bank_deg"] = Arrotonda(touchdown.Bank, 1),
            ["pitch_deg"] = Arrotonda(touchdown.Pitch, 1)
        };

        // Al contatto un indizio da solo non basta.
        if (_indiziCrash.Count >= IndiziPerAltaConfidenza)
            RegistraCrashProbabile(adesso, eventiRaccolti);
    }

    /// <summary>
    /// Un crash non dichiarato dal simulatore può mostrarsi anche come aereo a terra che resta
    /// sotto il riferimento del suolo preso prima del decollo: dopo la durata di permanenza
    /// diventa un indizio e si registra il crash probabile.
    /// </summary>
    private void ValutaAffondamentoNelTerreno(double radioquota, DateTime adesso, List<FlightEvent> eventiRaccolti)
    {
        // The ground state comes from the last core reading.
        var aTerra = _ultimoNucleo is { } n && n.SimOnGround != 0;
        // A terra prima del decollo si prende la radioquota come riferimento del suolo.
        if (aTerra && _istanteDistacco is null)
        {
            // Before the first liftoff the reference follows every ground reading; after liftoff
            // it stays frozen.
            _radioquotaRiferimentoATerra = radioquota;
            return;
        }

        // There is nothing to compare without a liftoff and a reference.
        if (_istanteDistacco is null || _radioquotaRiferimentoATerra is not { } riferimento)
            return;

        // Example: a reference of 5 ft gives a threshold of -5 ft. Any airborne reading, or one at
        // or above the threshold, resets the timer.
        if (!aTerra || radioquota >= riferimento - SogliaAffondamentoNelTerrenoPiedi)
        {
            _istanteInizioAffondamento = null;
            return;
        }

        // The start time is kept across samples; the clue fires once the aircraft has stayed below
        // for 10 s.
        var inizio = _istanteInizioAffondamento ??= adesso;
        if (adesso - inizio < DurataAffondamentoNelTerreno)
            return;

        // Avoids adding the same clue twice.
        if (!_indiziCrash.Contains("below_ground"))
            _indiziCrash.Add("below_ground");
        _misureCrashAlContatto ??= new Dictionary<string, object?>();
        _misureCrashAlContatto["radio_altitude_ft"] = Arrotonda(radioquota, 1);
        _misureCrashAlContatto["ground_reference_ft"] = Arrotonda(riferimento, 1);
        _misureCrashAlContatto["below_ground_s"] = Arrotonda((adesso - inizio).TotalSeconds, 1);
        // A single below-ground clue gives medium confidence.
        RegistraCrashProbabile(adesso, eventiRaccolti);
    }

    private void RegistraCrashProbabile(DateTime adesso, List<FlightEvent> eventiRaccolti)
    {
        // Emitted at most once per leg, and not with empty clues, after a simulator-declared
        // collision, or while slew is active.
        if (_crashProbabileEmesso || _indiziCrash.Count == 0)
            return;
        if (_collisioneDichiarataDalSim)
            return;
        // In slew non si inferisce alcun crash.
        if (_ultimeViolazioni is { SlewAttivo: not 0 })
            return;

        // The flag is set before the event, and only Reimposta clears it.
        _crashProbabileEmesso = true;
        var alta = _indiziCrash.Count >= IndiziPerAltaConfidenza;
        var indizi = string.Join(", ", _indiziCrash);
        // Copies the stored measurements and adds the reasons, the confidence and the source.
        var dati = new Dictionary<string, object?>(_misureCrashAlContatto ?? new Dictionary<string, object?>())
        {
            ["reasons"] = _indiziCrash.ToArray(),
            ["confidence"] = alta ? "high" : "medium",
            ["source"] = "client_inferred"
        };
        AggiungiEvento(TipoEventoVolo.CrashProbabile, "true",
            Inv($"Crash suspected (not reported by the simulator) - {indizi}"),
            eventiRaccolti, valoreNumerico: _indiziCrash.Count, dati: dati, istante: adesso);
    }

    // ------------------------------------------ velocità sul suolo e corsa d'atterraggio

    /// <summary>Costante di tempo del filtro sulla decelerazione della corsa, in secondi.</summary>
    private const double CostanteTempoFiltroDecelerazione = 0.5;

    /// <summary>Fattore per convertire la decelerazione da nodi al secondo in g.</summary>
    private const double NodiAlSecondoInG = 0.052458688746921736;

    /// <summary>
    /// Returns every rollout field to its idle value; used at start, at close and on reset.
    /// </summary>
    private void ReimpostaCorsaAtterraggio()
    {
        _corsaInCorso = false;
        _gsAlContatto = null;
        _istanteInizioCorsa = null;
        _gsPrecedente = null;
        _istanteGsPrecedente = null;
        _decelerazioneFiltrata = 0;
        _decelerazionePicco = null;
        _distanzaCorsaMetri = 0;
    }

    /// <summary>
    /// Starts a fresh rollout seeded with the contact ground speed as both the initial and the
    /// previous value.
    /// </summary>
    private void AvviaCorsaAtterraggio(DatiVolo dati, DateTime adesso)
    {
        ReimpostaCorsaAtterraggio();
        _corsaInCorso = true;
        _gsAlContatto = dati.VelocitaAlSuolo;
        _istanteInizioCorsa = adesso;
        _gsPrecedente = dati.VelocitaAlSuolo;
        _istanteGsPrecedente = adesso;
        // The contact ground speed is also set on the last touchdown report.
        if (_ultimoTouchdown is { } td)
            td.VelocitaAlSuoloAlContatto = dati.VelocitaAlSuolo;
    }

    /// <summary>
    /// Each core sample during the rollout updates the filtered deceleration, its peak and the
    /// distance.
    /// </summary>
    private void AggiornaCorsaAtterraggio(DatiVolo dati, bool aTerra, DateTime adesso, List<FlightEvent> eventiRaccolti)
    {
        if (!_corsaInCorso)
            return;

        if (_gsPrecedente is { } precedente && _istanteGsPrecedente is { } istante)
        {
            var delta = (adesso - istante).TotalSeconds;
            // Steps outside 10 ms to 2 s are skipped, but the sample still becomes the new base.
            if (delta is > 1e-2 and < 2)
            {
                // Example: going from 120 to 118 kt in 1 s is 2 kt/s, about 0.105 g.
                var decelerazioneIstantanea = (precedente - dati.VelocitaAlSuolo) / delta * NodiAlSecondoInG;
                // With the 0.5 s time constant, a 1 s step gives alpha ≈ 0.865.
                var alpha = 1 - Math.Exp(-delta / CostanteTempoFiltroDecelerazione);
                _decelerazioneFiltrata += alpha * (decelerazioneIstantanea - _decelerazioneFiltrata);
                // The peak starts as null and records only positive deceleration.
                if (_decelerazioneFiltrata > _decelerazionePicco.GetValueOrDefault())
                    _decelerazionePicco = _decelerazioneFiltrata;
                // Trapezoid distance: (120 + 118) / 2 × 0.514444 m/s per kt × 1 s ≈ 61.2 m.
                _distanzaCorsaMetri += (precedente + dati.VelocitaAlSuolo) / 2.0 * 0.514444 * delta;
            }
        }
        // Always becomes the base for the next step, including after a skipped step.
        _gsPrecedente = dati.VelocitaAlSuolo;
        _istanteGsPrecedente = adesso;

        // A fine corsa (sotto i 30 nodi o già in volo) si chiude e si registra il giudizio.
        if (dati.VelocitaAlSuolo < SogliaFineCorsa || !aTerra)
            ChiudiCorsaAtterraggio(eventiRaccolti);
    }

    /// <summary>Fine della corsa: 30 nodi di velocità al suolo.</summary>
    private const double SogliaFineCorsa = 30.0;

    /// <summary>
    /// Called when ground speed drops under 30 kt, on liftoff and at PIREP time; does nothing
    /// without an active rollout.
    /// </summary>
    private void ChiudiCorsaAtterraggio(List<FlightEvent> eventiRaccolti)
    {
        if (!_corsaInCorso)
            return;
        _corsaInCorso = false;

        if (_istanteInizioCorsa is not { } inizio || _gsAlContatto is not { } gsInizio)
            return;
        // The duration runs to now, not to the last sample.
        var durata = (DateTime.UtcNow - inizio).TotalSeconds;
        var gsUltima = _gsPrecedente ?? 0;
        // The average runs from contact to the last ground speed and is null under 1 s. Example:
        // 130 to 28 kt over 25 s is 4.08 kt/s ≈ 0.214 g.
        double? decelerazioneMedia = durata > 1
            ? (gsInizio - gsUltima) / durata * NodiAlSecondoInG
            : null;

        // The rollout figures are added to the last touchdown report.
        if (_ultimoTouchdown is { } td)
        {
            td.DecelerazionePiccoG = Arrotonda(_decelerazionePicco, 3);
            td.DecelerazioneMediaG = Arrotonda(decelerazioneMedia, 3);
            td.DurataCorsa = Arrotonda(durata, 1);
            td.DistanzaCorsa = Arrotonda(_distanzaCorsaMetri, 0);
        }

        // The peak is classified as smooth under 0.15, normal under 0.25, firm under 0.35 and
        // harsh otherwise. No peak counts as 0, which is smooth.
        var piccoG = _decelerazionePicco ?? 0;
        var comfort = ClassificaComfortFrenata(piccoG);
        // The event value is the class in upper case.
        AggiungiEvento(TipoEventoVolo.Frenata, comfort.ToUpperInvariant(),
            Inv($"Braking: {comfort} - peak {piccoG:F2} g, avg {decelerazioneMedia ?? 0:F2} g over {durata:F0} s / {_distanzaCorsaMetri:F0} m"),
            eventiRaccolti,
            valoreNumerico: Arrotonda(piccoG, 3),
            dati: new Dictionary<string, object?>
            {
                ["peak_g"] = Arrotonda(piccoG, 3),
                ["avg_g"] = Arrotonda(decelerazioneMedia, 3),
                ["comfort"] = comfort,
                ["rollout_time_s"] = Arrotonda(durata, 1),
                ["rollout_distance_m"] = Arrotonda(_distanzaCorsaMetri, 0),
                ["gs_at_touchdown"] = Arrotonda(gsInizio, 1)
            });

        // Clears the rollout so a later call does nothing.
        ReimpostaCorsaAtterraggio();
    }

    /// <summary>Il comfort della frenata dal picco di decelerazione.</summary>
    private static string ClassificaComfortFrenata(double piccoG) =>
        piccoG switch
        {
            < 0.15  => "smooth",
            < 0.25 => "normal",
            < 0.35 => "firm",
            _       => "harsh"
        };

    /// <summary>La quota in piedi, dall'unità di misura dell'applicazione.</summary>
    private static double QuotaInPiedi(double quota) =>
        SessionManager.Istanza.Preferenze.Altitudine == UnitaAltitudine.Meters ? quota * 3.28084 : quota;

    // ------------------------------------------------------ cancelli e profili di avvicinamento

    private void AggiornaRadioquota(DatiEstesi dati, List<FlightEvent> eventiRaccolti)
    {
        // Radio altitude is converted to feet by the user's unit, and everything below uses the
        // converted value.
        var radioquota = QuotaInPiedi(dati.AltitudineRadar);
        var aTerra = _ultimoNucleo is { } volo && volo.SimOnGround != 0;

        // Gates and the 30 ft mark need a previous reading and an airborne aircraft.
        if (_radioquotaPrecedente is { } precedente && !aTerra)
        {
            foreach (var quota in QuoteCancelli)
            {
                // Risalendo abbastanza sopra un cancello, questo si riarma.
                if (radioquota > quota + MargineRiarmoCancello)
                    _cancelliCatturati.Remove(quota);
                // Example: going from 520 to 490 ft captures the 500 gate. It re-arms above 1,000
                // ft, and the 1,000 gate re-arms above 1,500 ft.
                if (precedente > quota && radioquota <= quota && _cancelliCatturati.Add(quota))
                    RegistraCancello(quota, radioquota, dati, eventiRaccolti);
            }

            // Cleared again above the lowest gate (500 ft), so a climb back there discards an old
            // 30 ft mark.
            if (precedente > QuotaRichiamata && radioquota <= QuotaRichiamata)
                _istanteTrentaPiedi = DateTime.UtcNow;
            else if (radioquota > QuoteCancelli[^1])
                _istanteTrentaPiedi = null;
        }

        // The profile and below-ground checks run on every extended reading, on the ground too.
        AggiornaProfiloAvvicinamento(radioquota, dati, aTerra, DateTime.UtcNow);
        ValutaAffondamentoNelTerreno(radioquota, DateTime.UtcNow, eventiRaccolti);
        // Stored last so all the checks above compare against the previous reading.
        _radioquotaPrecedente = radioquota;
    }

    private void RegistraCancello(int quota, double radioquota, DatiEstesi esteso, List<FlightEvent> eventiRaccolti)
    {
        // The last core reading may be null before any core data, and the gate fields are then
        // null.
        var volo = _ultimoNucleo;
        // A snapshot of the last core, extended and conduct readings at the crossing. Engines
        // count as running if any of the four is on.
        var cancello = new ApproachGate
        {
            QuotaCancello = quota,
            TimestampUtc = DateTime.UtcNow,
            Agl = Arrotonda(radioquota, 0),
            Ias = Arrotonda(volo?.VelocitaIndicata, 1),
            Gs = Arrotonda(volo?.VelocitaAlSuolo, 1),
            Vs = Arrotonda(volo?.VelocitaVerticale, 0),
            CarrelloEstratto = volo is { } carrello ? carrello.CarrelloEstratto != 0 : null,
            FlapManiglia = Arrotonda(esteso.FlapHandleIndice, 0),
            FlapPercentuale = Arrotonda(volo?.FlapPercentualeSinistro, 0),
            InclinazioneAssoluta = Arrotonda(Math.Abs(esteso.Bank), 1),
            Pitch = Arrotonda(PitchVersoContratto(esteso.Pitch), 1),
            Heading = Arrotonda(volo?.Direzione, 1),
            MotoriAccesi = volo is { } motori
                ? motori.Motore1Acceso != 0 || motori.Motore2Acceso != 0 || motori.Motore3Acceso != 0 || motori.Motore4Acceso != 0
                : null,
            InNube = _ultimaConduzione is { } nubi ? nubi.InNube != 0 : null,
            RegolaggioAltimetrico = Arrotonda(_ultimaConduzione?.RegolaggioAltimetrico, 2),
            QnhReale = Arrotonda(_ultimaConduzione?.QnhReale, 2)
        };
        // Gates are kept in capture order, and a re-armed gate adds a new entry.
        _cancelliAvvicinamento.Add(cancello);

        // Un rateo di discesa eccessivo al cancello è un avvicinamento instabile.
        var rateo = volo?.VelocitaVerticale ?? 0;
        // The contact crash threshold is reused here: -1,100 fpm at a gate logs an unstable
        // approach, while -900 does not.
        if (rateo < RateoContattoDistruttivoFpm)
        {
            AggiungiEvento(TipoEventoVolo.ApproccioNonStabilizzato, quota.ToString(),
                Inv($"Unstable approach at {quota} ft AGL - descent rate {rateo:F0} fpm"),
                eventiRaccolti, rateo,
                new Dictionary<string, object?>
                {
                    ["gate_ft"] = quota,
                    ["reasons"] = new[] { "descent_rate" },
                    ["vs"] = Arrotonda(rateo, 0)
                });
        }
    }

    /// <summary>Scendendo sotto questa quota AGL si apre un nuovo profilo di avvicinamento.</summary>
    public const double QuotaIngressoProfilo = 3500.0;

    /// <summary>Isteresi di riarmo del profilo di avvicinamento.</summary>
    private const double MargineRiarmoProfilo = 500.0;

    /// <summary>
    /// Quanti profili di avvicinamento si conservano: oltre, si scartano i più vecchi.
    /// </summary>
    public const int MassimoProfiliAvvicinamento = 6;
    /// <summary>
    /// Samples per profile before it is marked truncated.
    /// </summary>
    private const int MassimoCampioniProfilo = 400;

    /// <summary>Frequenza adattiva di campionatura del profilo in finale: rada in alto, fitta sul suolo.</summary>
    public static TimeSpan CadenzaProfilo(double agl) => agl switch
    {
        > 1000 => TimeSpan.FromSeconds(15),
        > 100  => TimeSpan.FromSeconds(5),
        _      => TimeSpan.FromSeconds(1)
    };

    /// <summary>
    /// A profile opens on a downward crossing of 3,500 ft in the air. It closes as incomplete on
    /// the ground without a solid landing, as go_around above 4,000 ft, or as landing through
    /// ChiudiProfiloConContatto.
    /// </summary>
    private void AggiornaProfiloAvvicinamento(double radioquota, DatiEstesi esteso, bool aTerra, DateTime adesso)
    {
        if (_profiloCorrente is null)
        {
            // Apertura quando si scende sotto la quota d'ingresso in volo.
            if (_radioquotaPrecedente is { } precedente && precedente > QuotaIngressoProfilo
                && radioquota <= QuotaIngressoProfilo && !aTerra)
            {
                // Opening also takes the first sample at once.
                ApriProfilo(radioquota, adesso);
                AggiungiCampioneProfilo(radioquota, esteso, aTerra, adesso);
            }
            return;
        }

        // A solid landing has already closed the profile in AggiornaNucleo, so reaching here means
        // ground contact without a recognised landing.
        if (aTerra)
        {
            ChiudiProfilo("incomplete", adesso, null);
            return;
        }

        // Extremes are gathered on every in-flight extended reading between samples.
        AccumulaEstremiProfilo(esteso);

        // 4,000 ft is 500 ft above the entry height.
        if (radioquota > 4000.0)
        {
            ChiudiProfilo("go_around", adesso, null);
            return;
        }

        // Example: at 2,000 ft AGL samples come every 15 s, at 500 ft every 5 s, and at or under
        // 100 ft every second.
        if (_ultimoCampioneProfilo is { } ultimo && adesso - ultimo < CadenzaProfilo(radioquota))
            return;
        AggiungiCampioneProfilo(radioquota, esteso, aTerra, adesso);
    }

    private void ApriProfilo(double radioquota, DateTime adesso)
    {
        // Oldest profiles are removed once more than six exist.
        _contatoreProfili++;
        var profilo = new ApproachProfile
        {
            Indice = _contatoreProfili,
            InizioUtc = adesso,
            AglIniziale = Arrotonda(radioquota, 0)
        };
        _profiliAvvicinamento.Add(profilo);
        while (_profiliAvvicinamento.Count > MassimoProfiliAvvicinamento)
            _profiliAvvicinamento.RemoveAt(0);
        _profiloCorrente = profilo;
        _ultimoCampioneProfilo = null;
        // The new profile starts with no sample time and empty extremes.
        AzzeraEstremiProfilo();
    }

    private void AggiungiCampioneProfilo(double radioquota, DatiEstesi esteso, bool aTerra, DateTime adesso)
    {
        var profilo = _profiloCorrente;
        if (profilo is null)
            return;
        // At 400 samples the profile stops growing and is marked truncated.
        if (profilo.Campioni.Count >= MassimoCampioniProfilo)
        {
            profilo.Troncato = true;
            return;
        }

        var volo = _ultimoNucleo;
        // Each sample pairs the current values with the minimum and maximum since the previous
        // sample.
        profilo.Campioni.Add(new LandingProfileSample
        {
            TimestampUtc = adesso,
            Agl = Arrotonda(radioquota, 0),
            Alt = Arrotonda(volo is null ? null : QuotaInPiedi(volo.Value.Altitudine), 0),
            Ias = Arrotonda(volo?.VelocitaIndicata, 1),
            IasMin = Arrotonda(_profIasMin, 1),
            IasMax = Arrotonda(_profIasMax, 1),
            Gs = Arrotonda(volo?.VelocitaAlSuolo, 1),
            Tas = Arrotonda(esteso.VelocitaVera, 1),
            Vs = Arrotonda(volo?.VelocitaVerticale, 0),
            VsMin = Arrotonda(_profVsMin, 0),
            VsMax = Arrotonda(_profVsMax, 0),
            Pitch = Arrotonda(PitchVersoContratto(esteso.Pitch), 1),
            Bank = Arrotonda(esteso.Bank, 1),
            BankAbsMax = Arrotonda(_profBankAbsMax, 1),
            GForce = Arrotonda(esteso.GForce, 3),
            GForceMin = Arrotonda(_profGMin, 3),
            GForceMax = Arrotonda(_profGMax, 3),
            Heading = Arrotonda(volo?.Direzione, 1),
            Lat = Arrotonda(volo?.Latitudine, 6),
            Lon = Arrotonda(volo?.Longitudine, 6),
            DistanzaPista = Arrotonda(_ultimaConduzione is { } conduzione && conduzione.DistanzaPista >= 0
                ? conduzione.DistanzaPista
                : null, 0),
            CarrelloEstratto = volo is null ? null : volo.Value.CarrelloEstratto != 0,
            FlapManiglia = Arrotonda(esteso.FlapHandleIndice, 0),
            FlapPercentuale = Arrotonda(volo?.FlapPercentualeSinistro, 0),
            SpoilerPercentuale = Arrotonda(_ultimoStatoSpoiler?.DeflessionePercentuale, 0),
            Motore1N1 = Arrotonda(_ultimoProfiloSensori?.Motore1N1, 1),
            Autopilota = _autopilotaAttivo,
            VentoVelocita = Arrotonda(esteso.VentoVelocita, 1),
            VentoDirezione = Arrotonda(esteso.VentoDirezione, 0),
            InNube = _ultimaConduzione is { } nubi ? nubi.InNube != 0 : null,
            ATerra = aTerra
        });
        // Resetting the extremes makes each sample's range cover only its own interval.
        _ultimoCampioneProfilo = adesso;
        AzzeraEstremiProfilo();
    }

    /// <summary>
    /// Chiude il profilo in corso con il suo esito; se c'è stato un contatto, ogni campione
    /// riceve i secondi che lo separano dal touchdown.
    /// </summary>
    private void ChiudiProfilo(string esito, DateTime adesso, DateTime? touchdownUtc)
    {
        // Does nothing when no profile is open.
        ApproachProfile? profilo = _profiloCorrente;
        if (profilo is null)
            return;

        profilo.Esito = esito;
        profilo.FineUtc = adesso;
        profilo.TouchdownUtc = touchdownUtc;
        // Example: a sample taken 40 s before contact gets -40.
        if (touchdownUtc is { } atterraggio)
        {
            foreach (var campione in profilo.Campioni)
                campione.SecondiAlContatto = Math.Round((campione.TimestampUtc - atterraggio).TotalSeconds, 2);
        }
        // Clearing the current profile lets the next 3,500 ft crossing open a new one.
        _profiloCorrente = null;
        _ultimoCampioneProfilo = null;
        AzzeraEstremiProfilo();
    }

    private void ChiudiProfiloConContatto(DateTime adesso)
    {
        // Needs an extended reading to build the contact sample.
        if (_profiloCorrente is null || _ultimoEsteso is not { } esteso)
            return;

        // L'ultimo campione è quello del contatto.
        AggiungiCampioneProfilo(QuotaInPiedi(esteso.AltitudineRadar), esteso, true, adesso);
        // The contact time is both the end and the touchdown time.
        ChiudiProfilo("landing", adesso, adesso);
    }

    /// <summary>
    /// Core values come from the last core reading, which may be older than this extended reading.
    /// </summary>
    private void AccumulaEstremiProfilo(DatiEstesi esteso)
    {
        if (_ultimoNucleo is { } volo)
        {
            _profVsMin = Minimo(_profVsMin, volo.VelocitaVerticale);
            _profVsMax = Massimo(_profVsMax, volo.VelocitaVerticale);
            _profIasMin = Minimo(_profIasMin, volo.VelocitaIndicata);
            _profIasMax = Massimo(_profIasMax, volo.VelocitaIndicata);
        }
        _profGMin = Minimo(_profGMin, esteso.GForce);
        _profGMax = Massimo(_profGMax, esteso.GForce);
        _profBankAbsMax = Massimo(_profBankAbsMax, Math.Abs(esteso.Bank));
    }

    /// <summary>
    /// Null means no value yet, so the next Minimo or Massimo takes the reading as is.
    /// </summary>
    private void AzzeraEstremiProfilo()
    {
        _profVsMin = _profVsMax = _profIasMin = _profIasMax = null;
        _profGMin = _profGMax = _profBankAbsMax = null;
    }

    // ---------------------------------------------------------------------- ticker e utilità

    private void CampionaAltaFrequenza()
    {
        // High-frequency tick: widen the snapshot peaks from the latest readings and confirm
        // pending switch and altimeter changes.
        var eventiNuovi = new List<FlightEvent>();
        lock (_lock)
        {
            if (_ultimoNucleo is { } dati)
            {
                var vs = dati.VelocitaVerticale;
                // The same latest reading is folded in on each tick until a new one arrives.
                _vsMin = _vsMin is null ? vs : Math.Min(_vsMin.Value, vs);
                _vsMax = _vsMax is null ? vs : Math.Max(_vsMax.Value, vs);
                _iasMax = Massimo(_iasMax, dati.VelocitaIndicata);
                _gsMax = Massimo(_gsMax, dati.VelocitaAlSuolo);
            }

            if (_ultimoEsteso is { } esteso)
            {
                var g = esteso.GForce;
                _gForceMin = _gForceMin is null ? g : Math.Min(_gForceMin.Value, g);
                _gForceMax = _gForceMax is null ? g : Math.Max(_gForceMax.Value, g);
                _bankAbsMax = Massimo(_bankAbsMax, Math.Abs(esteso.Bank));

                var pitch = PitchVersoContratto(esteso.Pitch);
                _pitchMin = _pitchMin is null ? pitch : Math.Min(_pitchMin.Value, pitch);
                _pitchMax = _pitchMax is null ? pitch : Math.Max(_pitchMax.Value, pitch);
            }

            // I cambiamenti in attesa diventano eventi qui, una volta trascorsa la conferma.
            ConfermaCambiamentiMaturi(DateTime.UtcNow, DurataConfermaStatoDiscreto, eventiNuovi);
            // Lets a stable altimeter candidate confirm even when no core sample arrives.
            ConfermaRegolaggioAltimetrico(DateTime.UtcNow, eventiNuovi);
        }

        NotificaEventi(eventiNuovi);
    }

    /// <summary>
    /// Null is treated as no value yet, so the first reading wins.
    /// </summary>
    private static double Massimo(double? corrente, double valore) =>
        corrente is null ? valore : Math.Max(corrente.Value, valore);

    private static double Minimo(double? corrente, double valore) =>
        corrente is null ? valore : Math.Min(corrente.Value, valore);

    private static double? Arrotonda(double? valore, int cifre)
    {
        // NaN and infinity become null so they do not reach events or samples.
        if (valore is not { } v || double.IsNaN(v) || double.IsInfinity(v)) return null;
        return Math.Round(v, cifre);
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in messages.
    /// </summary>
    private static string Inv(FormattableString messaggio) => FormattableString.Invariant(messaggio);

    /// <summary>
    /// Snapshot tick: build a sample from the latest readings and the peaks, then clear the peaks.
    /// </summary>
    private void CreaSnapshot()
    {
        TelemetrySample? campione = null;
        lock (_lock)
        {
            // Without a core reading no sample is taken, and the peaks keep growing into the next
            // tick.
            if (_ultimoNucleo is { } dati)
            {
                campione = new TelemetrySample
                {
                    TimestampUtc   = DateTime.UtcNow,
                    Lat            = dati.Latitudine,
                    Lon            = dati.Longitudine,
                    Alt            = dati.Altitudine,
                    Carburante     = dati.CarburanteTotale,
                    Ias            = dati.VelocitaIndicata,
                    Gs             = dati.VelocitaAlSuolo,
                    Heading        = dati.Direzione,
                    Tas            = _ultimoEsteso?.VelocitaVera,
                    Pitch          = _ultimoEsteso is { } e ? PitchVersoContratto(e.Pitch) : null,
                    Bank           = _ultimoEsteso?.Bank,
                    RadioAltitude  = _ultimoEsteso?.AltitudineRadar,
                    VentoVelocita  = _ultimoEsteso?.VentoVelocita,
                    VentoDirezione = _ultimoEsteso?.VentoDirezione,
                    VentoRaffiche  = null, // non esposto dalla struttura estesa
                    Oat            = _ultimoEsteso?.TemperaturaEsterna,
                    ApuPercentualeRpm = _ultimoEsteso?.ApuPercentualeRpm,
                    Motore1N1 = _ultimoProfiloSensori?.Motore1N1,
                    Motore1FlussoCarburante = _ultimoEsteso?.Motore1FlussoCarburante,
                    ConsumoOrario = Arrotonda(_consumoOrario, 0),
                    AutonomiaMinuti = Arrotonda(CalcolaAutonomiaMinuti(), 1),
                    ATerra         = dati.SimOnGround != 0,
                    VsMin          = _vsMin,
                    VsMax          = _vsMax,
                    GForceMin      = _gForceMin,
                    GForceMax      = _gForceMax,
                    IasMax         = _iasMax,
                    GsMax          = _gsMax,
                    BankAbsMax     = _bankAbsMax,
                    PitchMin       = _pitchMin,
                    PitchMax       = _pitchMax
                };

                // Peaks are cleared so each sample covers its own window.
                _vsMin = _vsMax = _gForceMin = _gForceMax = _iasMax = _gsMax = _bankAbsMax = null;
                _pitchMin = _pitchMax = null;
                _telemetryLog.Add(campione);
            }
        }

        // Raised after the lock is released.
        if (campione is not null)
            SnapshotPronto?.Invoke(campione);
    }

    // --------------------------------------------- assetto per il visualizzatore di atterraggio
    //
    // SimConnect misura il beccheggio col muso in su negativo: qui se ne inverte il segno.
    private static double PitchVersoContratto(double pitchSimConnect) => -pitchSimConnect;

    /// <summary>
    /// Debounce: the first reading sets the baseline, and a reading equal to the confirmed value
    /// cancels any pending change. A different reading starts a wait only if none is pending,
    /// keeping the first time and context. Example: beacon confirmed off, then on at t and still on
    /// at a tick at t + 3 s, gives "Beacon Light: ON" dated t; off again at t + 2 s drops it.
    /// </summary>
    private void RilevaCambiamentoBool(StatoBooleano stato, bool attuale, List<FlightEvent> eventiRaccolti)
    {
        if (stato.Confermato is not { } precedente)
        {
            stato.Confermato = attuale;
            return;
        }

        if (attuale == precedente)
        {
            stato.AnnullaAttesa();
            return;
        }

        // Il cambiamento resta in attesa finché non è confermato.
        if (stato.IstanteCambiamento is null)
            stato.IniziaAttesa(attuale, DateTime.UtcNow, CostruisciContesto());
    }

    /// <summary>
    /// Confirms every tracker whose wait has reached the required time. The event uses the time and
    /// context captured when the change began.
    /// </summary>
    private void ConfermaCambiamentiMaturi(DateTime adesso, TimeSpan attesaRichiesta, List<FlightEvent> eventiRaccolti)
    {
        foreach (var stato in _statiBooleani)
        {
            if (stato.IstanteCambiamento is not { } istante || adesso - istante < attesaRichiesta)
                continue;

            var testo = stato.ValoreInAttesa ? stato.TestoVero : stato.TestoFalso;
            AggiungiEvento(stato.Tipo, testo, $"{stato.Etichetta}: {testo}", eventiRaccolti,
                istante: istante, contesto: stato.ContestoCambiamento);
            // The pending value becomes the confirmed one before the wait is cleared.
            stato.Confermato = stato.ValoreInAttesa;
            stato.AnnullaAttesa();
        }
    }

    /// <summary>
    /// A zero wait confirms every pending change at once.
    /// </summary>
    public void ChiudiCambiamentiInSospeso()
    {
        var eventiNuovi = new List<FlightEvent>();
        lock (_lock)
        {
            ConfermaCambiamentiMaturi(DateTime.UtcNow, TimeSpan.Zero, eventiNuovi);
        }

        NotificaEventi(eventiNuovi);
    }

    /// <summary>
    /// Example: 1.4 rounds to 1, giving no event from 1, while 1.6 rounds to 2 and logs position 2.
    /// The first reading only sets the base.
    /// </summary>
    private void RilevaCambiamentoFlap(double flapHandleIndiceGrezzo, List<FlightEvent> eventiRaccolti)
    {
        // Il sensore è continuo: si registra solo la posizione di scatto più vicina, non ogni valore intermedio.
        var flapHandleIndice = Math.Round(flapHandleIndiceGrezzo);
        if (_flapHandlePrecedente.HasValue && Math.Abs(_flapHandlePrecedente.Value - flapHandleIndice) >= 1)
        {
            AggiungiEvento(TipoEventoVolo.FlapManiglia, flapHandleIndice.ToString("F0"),
                Inv($"Flap handle: position {flapHandleIndice:F0}"), eventiRaccolti, flapHandleIndice);
        }

        _flapHandlePrecedente = flapHandleIndice;
    }

    /// <summary>
    /// Codes that fail to decode are ignored, leaving the previous raw value in place.
    /// </summary>
    private void RilevaCambiamentoSquawk(int valoreGrezzo, List<FlightEvent> eventiRaccolti)
    {
        if (!SquawkDecoder.TryDecodifica(valoreGrezzo, TransponderCodiceGiaDecimale, out var squawk))
            return;

        // The first decoded code sets the base without an event.
        if (_transponderPrecedente.HasValue && _transponderPrecedente.Value != valoreGrezzo)
        {
            AggiungiEvento(TipoEventoVolo.Transponder, squawk, $"Transponder: {squawk}", eventiRaccolti);
        }
        _transponderLetto = true;
        // Once 0000 is seen, the flag stays true until a reset or restore.
        _transponderSpentoVisto |= squawk == "0000";

        _transponderPrecedente = valoreGrezzo;
    }


    /// <summary>
    /// Fotografa lo stato del volo al momento dell'evento. Le grandezze non disponibili in quel
    /// momento restano assenti.
    /// </summary>
    private EventContext? CostruisciContesto()
    {
        // Returns null without a core reading, so events logged then carry no context.
        if (_ultimoNucleo is not { } dati)
            return null;

        var contesto = new EventContext
        {
            Alt = Arrotonda(dati.Altitudine, 0),
            Agl = Arrotonda(_ultimoEsteso?.AltitudineRadar, 0),
            Ias = Arrotonda(dati.VelocitaIndicata, 1),
            Gs = Arrotonda(dati.VelocitaAlSuolo, 1),
            Vs = Arrotonda(dati.VelocitaVerticale, 0),
            Heading = Arrotonda(dati.Direzione, 1),
            ATerra = dati.SimOnGround != 0,
            // La fase OOOI, in minuscolo.
            Fase = FaseOOOI is { } fase ? fase.ToString().ToLowerInvariant() : null,
            Lat = dati.Latitudine,
            Lon = dati.Longitudine,
            Carburante = Arrotonda(dati.CarburanteTotalePeso, 1),
            MomentoDelGiorno = NomeMomentoDelGiorno(_ultimeViolazioni?.MomentoDelGiorno),
            InNube = _ultimaConduzione is { } nubi ? nubi.InNube != 0 : null
        };
        return contesto;
    }

    /// <summary>
    /// Only 1, 2 and 3 map to names; other values and null give null.
    /// </summary>
    private static string? NomeMomentoDelGiorno(int? valore) => valore switch
    {
        1 => "day",
        2 => "dusk",
        3 => "night",
        _ => null
    };

    /// <summary>
    /// Appends to the log and to the caller's list. Confirmed changes, violations' callers and
    /// refuels pass their own time and context.
    /// </summary>
    private void AggiungiEvento(TipoEventoVolo tipo, string valore, string messaggio,
        List<FlightEvent> eventiRaccolti, double? valoreNumerico = null, Dictionary<string, object?>? dati = null,
        DateTime? istante = null, EventContext? contesto = null)
    {
        var evento = new FlightEvent
        {
            // Se indicati, l'istante e il contesto del cambiamento, non quelli della conferma.
            TimestampUtc = istante ?? DateTime.UtcNow,
            TipoEvento = tipo,
            Valore = valore,
            ValoreNumerico = valoreNumerico,
            Messaggio = messaggio,
            Contesto = contesto ?? CostruisciContesto(),
            Dati = dati
        };
        _eventLog.Add(evento);
        eventiRaccolti.Add(evento);
    }

    /// <summary>
    /// Handlers run on the calling thread, which may be a timer thread.
    /// </summary>
    private void NotificaEventi(List<FlightEvent> eventi)
    {
        foreach (var evento in eventi)
            EventoRegistrato?.Invoke(evento);
    }

    /// <summary>
    /// Debounce state of one switch: the confirmed value plus, while a change waits, its value,
    /// start time and context.
    /// </summary>
    private sealed class StatoBooleano
    {
        public StatoBooleano(TipoEventoVolo tipo, string etichetta, string testoVero = "ON", string testoFalso = "OFF")
        {
            Tipo = tipo;
            Etichetta = etichetta;
            TestoVero = testoVero;
            TestoFalso = testoFalso;
        }

        public TipoEventoVolo Tipo { get; }
        public string Etichetta { get; }
        public string TestoVero { get; }
        public string TestoFalso { get; }
        /// <summary>
        /// Null before the first reading.
        /// </summary>
        public bool? Confermato { get; set; }
        public DateTime? IstanteCambiamento { get; private set; }
        public bool ValoreInAttesa { get; private set; }

        /// <summary>La fotografia presa al momento in cui il cambiamento è diventato osservabile.</summary>
        public EventContext? ContestoCambiamento { get; private set; }

        /// <summary>
        /// Starting a wait does not change the confirmed value.
        /// </summary>
        public void IniziaAttesa(bool valore, DateTime adesso, EventContext? contesto)
        {
            ValoreInAttesa = valore;
            IstanteCambiamento = adesso;
            ContestoCambiamento = contesto;
        }

        /// <summary>
        /// Leaves the confirmed value as it is.
        /// </summary>
        public void AnnullaAttesa()
        {
            IstanteCambiamento = null;
            ContestoCambiamento = null;
        }
        /// <summary>
        /// Used by Reimposta so the next reading becomes a fresh baseline.
        /// </summary>
        public void Reimposta()
        {
            Confermato = null;
            AnnullaAttesa();
        }
    }

    /// <summary>
    /// One episode of one violation type, reused between episodes.
    /// </summary>
    private sealed class TracciaViolazione
    {
        public DateTime Inizio;
        public DateTime Ultimo;
        public double Picco;

        /// <summary>Il valore grezzo misurato al picco (per esempio il CG in percento).</summary>
        public double? GrezzoAlPicco;
        public bool Attiva;
        public EventContext? Contesto;

        /// <summary>
        /// The duration runs from the first to the last active sample, not to the sample that ended
        /// the episode.
        /// </summary>
        public TimeSpan Durata => Ultimo - Inizio;
    }

    /// <summary>
    /// Una violazione ancora in corso, con il picco e la durata finora.
    /// </summary>
    public sealed record ViolazioneInCorso(TipoEventoVolo Tipo, double Picco, double DurataSecondi);
}
