/*
 * Receives SimConnect packets through its AggiornaDa methods, which count each packet against its
 * registered group, refresh the dashboard values and debug lamps, and, for the core packet, move a
 * phase machine that advances at most one step per packet. The booked plan is fetched once and
 * then every minute while the OOOI state is still PreFlight, and a key built from the plan decides
 * whether it is announced again. The latest core packet in _ultimiDati feeds the live values, the
 * aircraft type, the live telemetry frame and the PIREP. At block-in SegnalaVoloChiuso enables the
 * PIREP button, and InviaPirepAsync then closes the recorder's open items, builds the PIREP,
 * archives it and sends it. CatturaRipristino and ApplicaRipristino carry the flight state across
 * a restart, and ReimpostaVolo clears it for a new flight.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Quasavia.Models;
using Quasavia.Services;
using Quasavia.Services.Scoring;

namespace Quasavia.ViewModels;

/// <summary>
/// The flight as the pilot sees it: the shell's DataContext, so the dashboard, debug, history and
/// map views all read it. MainWindow feeds it on the UI thread (SimConnect packets, recorder events,
/// OOOI changes); the plan polling continues on the same thread through await.
/// </summary>
public sealed class FlightDataViewModel : ViewModelBase
{
    /// <summary>The SimConnect groups as MainWindow registers them, numbered like their definitions.</summary>
    public enum GruppoSimConnect
    {
        /// <summary>
        /// Each name's ToString becomes the label of its row in GruppiSimConnect.
        /// </summary>
        Core, Identita, Esteso, OOOI, Profilo, Sensori, Avionica, Transponder, Spoiler, Apu, Violazioni, Conduzione
    }

    /// <summary>How often the booked plan is asked for while the aircraft is still at the gate.</summary>
    private static readonly TimeSpan IntervalloPollingPiano = TimeSpan.FromSeconds(60);

    /// <summary>
    /// On the ground above 3 kt, Boarding becomes TaxiOut, so a packet at 2.5 kt leaves the phase
    /// unchanged.
    /// </summary>
    private const double VelocitaRullaggioKt = 3;
    /// <summary>
    /// Above 40 kt on the ground, or on leaving the ground, TaxiOut becomes Takeoff.
    /// </summary>
    private const double VelocitaCorsaDecolloKt = 40;
    /// <summary>
    /// On the ground below 30 kt, Landing becomes TaxiIn.
    /// </summary>
    private const double VelocitaFineCorsaKt = 30;

    /// <summary>
    /// One client serves the plan polling, the live frames and the PIREP sends.
    /// </summary>
    private readonly AcarsApiClient _api = new();
    /// <summary>
    /// Only groups reported through SegnalaGruppoRegistrato are counted; the row object is also in
    /// GruppiSimConnect, so changing its Valore updates the debug view.
    /// </summary>
    private readonly Dictionary<GruppoSimConnect, (VariabileDebug Voce, int Pacchetti)> _gruppi = new();
    /// <summary>
    /// Token source of the running background poll; each start replaces it and logout cancels it.
    /// </summary>
    private CancellationTokenSource? _pollingPiano;
    /// <summary>
    /// Key of the last announced plan; while it is null no plan has been announced, and failed
    /// requests are written to the log.
    /// </summary>
    private string? _chiavePiano;
    /// <summary>
    /// Null until the first core packet arrives; the dashboard values read 0 until then.
    /// </summary>
    private DatiVolo? _ultimiDati;
    private string _nomePilota = string.Empty;
    private string _statoConnessione = "Disconnected.";
    private bool _connesso;
    private ActiveFlightPlan? _pianoVolo;
    private FaseVolo _faseVolo;
    private double? _landingRateFpm;
    private bool _voloChiuso;
    private bool _pirepConcluso;
    private bool _pulsantePirepAbilitato;
    private FlightScore _punteggio = new();
    private string _profiloVelivolo = "—";
    private double? _consumoOrario;
    private double? _autonomiaMinuti;

    /// <summary>
    /// The labels added here are the only ones Spia and Variabile can find, and their First call
    /// throws when a label is missing, so every label used by a packet handler must be in these
    /// lists.
    /// </summary>
    public FlightDataViewModel()
    {
        foreach (var (nome, descrizione) in new[]
                 {
                     ("LIGHT BEACON", "Anti-collision beacon"), ("LIGHT LANDING", "Landing lights"),
                     ("LIGHT STROBE", "Strobes"), ("GEAR HANDLE", "Gear lever down"),
                     ("OVERSPEED", "Overspeed warning"), ("STALL", "Stall warning"),
                     ("AUTOPILOT", "AP1 or AP2 engaged"), ("SEATBELTS", "Seatbelt sign"),
                     ("APPROACH", "Approach mode armed"), ("APU", "APU running"),
                     ("SPOILERS ARMED", "Ground spoilers armed"), ("SLEW", "Slew mode (a violation)"),
                     ("PARKING BRAKE", "Parking brake set")
                 })
        {
            Spie.Add(new SpiaDebug(nome, descrizione));
        }
        // Each variable shows a dash until its packet arrives.
        foreach (var nome in new[] { "SQUAWK", "ENG1 N1", "SEA LEVEL PRESSURE", "SPOILER LEVER", "CG", "QNH SET" })
            VariabiliDebug.Add(new VariabileDebug(nome, "—"));
    }

    /// <summary>
    /// Raised when polling finds a new or changed plan, and again when a resumed flight brings back
    /// its plan.
    /// </summary>
    public event EventHandler<ActiveFlightPlan>? PianoVoloAggiornato;

    /// <summary>Raised once per flight, when it is closed at block-in.</summary>
    public event EventHandler? VoloConcluso;

    // === Pilot and connection ===

    public string NomePilota { get => _nomePilota; private set => SetProperty(ref _nomePilota, value); }
    public bool Connesso { get => _connesso; private set => SetProperty(ref _connesso, value); }
    public string StatoConnessione { get => _statoConnessione; private set => SetProperty(ref _statoConnessione, value); }

    // === Flight ===

    /// <summary>Never blank: a new one at every new flight, kept by a resumed one.</summary>
    public string IdSessioneVolo { get; private set; } = NuovoIdSessione();

    public ActiveFlightPlan? PianoVolo
    {
        get => _pianoVolo;
        private set
        {
            // TipoIcaoCorrente prefers the plan's aircraft type, so it must be re-announced
            // whenever the plan changes.
            if (SetProperty(ref _pianoVolo, value)) OnPropertyChanged(nameof(TipoIcaoCorrente));
        }
    }

    /// <summary>The booked aircraft type, else the simulator's ATC model.</summary>
    public string? TipoIcaoCorrente => !string.IsNullOrWhiteSpace(PianoVolo?.AircraftType)
        ? PianoVolo.AircraftType
        : string.IsNullOrWhiteSpace(_ultimiDati?.ModelloAtc) ? null : _ultimiDati.Value.ModelloAtc;

    public FaseVolo FaseVolo
    {
        get => _faseVolo;
        private set
        {
            // VoloInCorso depends on the phase, so the view must re-read it on every phase change.
            if (SetProperty(ref _faseVolo, value)) OnPropertyChanged(nameof(VoloInCorso));
        }
    }

    /// <summary>From the first movement until the flight is closed or arrived: the ACARS is recording.</summary>
    public bool VoloInCorso => FaseVolo is not (FaseVolo.Boarding or FaseVolo.Arrived) && !VoloChiuso && !PirepConcluso;

    public double? LandingRateFpm { get => _landingRateFpm; private set => SetProperty(ref _landingRateFpm, value); }

    /// <summary>
    /// Set only by SegnalaVoloChiuso, cleared by ReimpostaVolo and restored by ApplicaRipristino.
    /// </summary>
    public bool VoloChiuso
    {
        get => _voloChiuso;
        private set
        {
            // Closing the flight ends VoloInCorso.
            if (SetProperty(ref _voloChiuso, value)) OnPropertyChanged(nameof(VoloInCorso));
        }
    }

    /// <summary>
    /// True only after InviaPirepAsync gets a successful send.
    /// </summary>
    public bool PirepConcluso
    {
        get => _pirepConcluso;
        private set
        {
            // A concluded PIREP also ends VoloInCorso.
            if (SetProperty(ref _pirepConcluso, value)) OnPropertyChanged(nameof(VoloInCorso));
        }
    }

    /// <summary>
    /// Enabled at block-in, turned off while a send is running, and turned back on only if that
    /// send fails.
    /// </summary>
    public bool PulsantePirepAbilitato { get => _pulsantePirepAbilitato; private set => SetProperty(ref _pulsantePirepAbilitato, value); }

    /// <summary>Never null: an empty score until rules and a flight give one.</summary>
    public FlightScore Punteggio { get => _punteggio; private set => SetProperty(ref _punteggio, value); }

    /// <summary>The flight log, oldest first, each line with its UTC time.</summary>
    public ObservableCollection<RigaDiarioRipristinabile> LogVolo { get; } = [];

    /// <summary>
    /// Fed by AggiungiEventoRecorder; a resume replaces its contents with the black box's events.
    /// </summary>
    public ObservableCollection<FlightEvent> EventiVolo { get; } = [];

    // === Live values (the dashboard) ===

    /// <summary>Latest core values; altitude and fuel in the pilot's units, as registered.</summary>
    public double Altitudine => _ultimiDati?.Altitudine ?? 0;
    public double VelocitaIndicata => _ultimiDati?.VelocitaIndicata ?? 0;
    public double VelocitaAlSuolo => _ultimiDati?.VelocitaAlSuolo ?? 0;
    public double VelocitaVerticale => _ultimiDati?.VelocitaVerticale ?? 0;
    public double Direzione => _ultimiDati?.Direzione ?? 0;
    /// <summary>
    /// This is the total fuel weight, in the pilot's weight unit.
    /// </summary>
    public double Carburante => _ultimiDati?.CarburanteTotalePeso ?? 0;

    /// <summary>
    /// Set from outside for each aircraft profile; false makes SquawkDecoder read the value as one
    /// octal digit per nibble.
    /// </summary>
    public bool TransponderCodiceGiaDecimale { get; set; }
    /// <summary>
    /// Passed to SpoilerDecoder on every spoiler packet.
    /// </summary>
    public CodificaLevaSpoiler CodificaLevaSpoiler { get; set; }

    // === Debug ===

    public ObservableCollection<VariabileDebug> GruppiSimConnect { get; } = [];
    public ObservableCollection<SpiaDebug> Spie { get; } = [];
    public ObservableCollection<VariabileDebug> VariabiliDebug { get; } = [];
    public string ProfiloVelivolo { get => _profiloVelivolo; private set => SetProperty(ref _profiloVelivolo, value); }
    public double? ConsumoOrario { get => _consumoOrario; private set => SetProperty(ref _consumoOrario, value); }
    public double? AutonomiaMinuti { get => _autonomiaMinuti; private set => SetProperty(ref _autonomiaMinuti, value); }

    public void ImpostaPilota(string nomePilota) => NomePilota = nomePilota;

    public void ImpostaStatoConnessione(bool connesso, string messaggio)
    {
        Connesso = connesso;
        StatoConnessione = messaggio;
    }

    /// <summary>
    /// The UTC instant is stored with each line; RigheLog formats it only when archiving or
    /// building the PIREP.
    /// </summary>
    public void AggiungiRigaLog(string riga, DateTime istanteUtc) =>
        LogVolo.Add(new RigaDiarioRipristinabile { Istante = istanteUtc, Testo = riga });

    public void AggiungiEventoRecorder(FlightEvent evento) => EventiVolo.Add(evento);

    // === Booked plan ===

    /// <summary>
    /// Asks for the plan once, then keeps asking in the background until the aircraft leaves the
    /// blocks; returns after the first answer, so the rules can be fetched for its aircraft.
    /// </summary>
    public async Task AvviaPianoVoloPollingAsync(FlightStateManager oooi)
    {
        // Cancelling the previous loop keeps only one background poll running.
        _pollingPiano?.Cancel();
        var annulla = _pollingPiano = new CancellationTokenSource();
        // This first check is awaited, so a plan found now has already been announced when the
        // caller continues and fetches the rules.
        await ControllaPianoAsync(oooi);
        // The loop is not awaited; it runs until its token is cancelled.
        _ = ContinuaPollingAsync(oooi, annulla.Token);
    }

    public Task RiavviaPianoVoloPollingAsync(FlightStateManager oooi)
    {
        // Forgetting the key makes the next answer count as new, even if it is the same plan, so
        // it is announced again.
        _chiavePiano = null;
        return AvviaPianoVoloPollingAsync(oooi);
    }

    /// <summary>Logout: polling stops and the pilot leaves.</summary>
    public void TermineSessione()
    {
        _pollingPiano?.Cancel();
        _pollingPiano = null;
        NomePilota = string.Empty;
    }

    private async Task ContinuaPollingAsync(FlightStateManager oooi, CancellationToken annulla)
    {
        try
        {
            while (!annulla.IsCancellationRequested)
            {
                // Cancellation during the delay throws OperationCanceledException, which the catch
                // below absorbs, ending the loop quietly.
                await Task.Delay(IntervalloPollingPiano, annulla);
                await ControllaPianoAsync(oooi);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Once the aircraft is out of the blocks the plan flown is kept. A new or changed plan is
    /// converted to the pilot's weight unit and announced once.
    /// </summary>
    private async Task ControllaPianoAsync(FlightStateManager oooi)
    {
        // After the aircraft leaves PreFlight each tick returns here without a request, so the
        // plan being flown stays as it is.
        if (oooi.FaseCorrente != FlightPhase.PreFlight) return;
        var (ok, piano, errore) = await _api.GetActiveFlightPlanAsync();
        if (!ok || piano is null)
        {
            // Failures are logged only while no plan has been announced, and then at every poll;
            // once a plan exists they are silent.
            if (_chiavePiano is null) AggiungiRigaLog("[Plan] " + errore, DateTime.UtcNow);
            return;
        }
        var chiave = ChiavePiano(piano);
        // The same booking, flight plan id and update time means nothing changed, so nothing is
        // converted or announced again.
        if (chiave == _chiavePiano) return;
        _chiavePiano = chiave;
        // Only a freshly fetched plan reaches this point, so each plan object is converted once.
        piano.ApplicaConversioneUnita(SessionManager.Istanza.Preferenze.Peso);
        PianoVolo = piano;
        AggiungiRigaLog($"[Plan] {piano.Callsign} {piano.DepIcao} -> {piano.ArrIcao} ({piano.AircraftType}), {piano.Navlog.Count} waypoints.", DateTime.UtcNow);
        PianoVoloAggiornato?.Invoke(this, piano);
    }

    /// <summary>
    /// A change in any of the three parts gives a new key; the update time uses the round-trip "O"
    /// format in the invariant culture, so the key does not depend on the locale.
    /// </summary>
    private static string ChiavePiano(ActiveFlightPlan piano) =>
        string.Create(CultureInfo.InvariantCulture, $"{piano.BookingId}|{piano.SimbriefOfpId}|{piano.UpdatedUtc:O}");

    // === Packets ===

    public void AggiornaDaDatiVolo(DatiVolo dati)
    {
        // The packet is counted first, so the debug count includes packets that change nothing
        // else.
        ContaPacchetto(GruppoSimConnect.Core);
        // This must be computed before _ultimiDati is overwritten, since it compares the new ATC
        // model with the previous one; it matters only when the plan gives no type.
        var senzaPiano = string.IsNullOrWhiteSpace(PianoVolo?.AircraftType) && dati.ModelloAtc != _ultimiDati?.ModelloAtc;
        _ultimiDati = dati;
        if (senzaPiano) OnPropertyChanged(nameof(TipoIcaoCorrente));
        // Every core packet announces all six live values, because they all read _ultimiDati.
        foreach (var valore in new[] { nameof(Altitudine), nameof(VelocitaIndicata), nameof(VelocitaAlSuolo),
                     nameof(VelocitaVerticale), nameof(Direzione), nameof(Carburante) })
            OnPropertyChanged(valore);
        // The phase uses the same packet the values were just taken from.
        AvanzaFase(dati);
        Spia("LIGHT BEACON").AggiornaBooleana(dati.LuceBeacon != 0);
        Spia("LIGHT LANDING").AggiornaBooleana(dati.LuceAtterraggio != 0);
        Spia("LIGHT STROBE").AggiornaBooleana(dati.LuceStrobo != 0);
        // The gear lamp reads DOWN or UP rather than a plain on or off.
        Spia("GEAR HANDLE").AggiornaBooleana(dati.CarrelloEstratto != 0, "DOWN", "UP");
        Spia("OVERSPEED").AggiornaAllarme(dati.AvvisoOverspeed != 0);
        Spia("STALL").AggiornaAllarme(dati.AvvisoStallo != 0);
    }

    /// <summary>
    /// Boarding, TaxiOut (moving), Takeoff (roll), InFlight (airborne), Landing (touchdown, with its
    /// rate), TaxiIn (roll-out over), Arrived (stopped with the engines off); one step per packet.
    /// </summary>
    private void AvanzaFase(DatiVolo dati)
    {
        var aTerra = dati.SimOnGround != 0;
        // All four engine flags must read zero for the aircraft to count as shut down.
        var motoriSpenti = dati.Motore1Acceso == 0 && dati.Motore2Acceso == 0 && dati.Motore3Acceso == 0 && dati.Motore4Acceso == 0;
        // Only the current phase's transition is tested, so one packet moves one step: a TaxiOut
        // packet on the ground at 45 kt gives Takeoff, and InFlight needs a later packet showing
        // the aircraft airborne. A first packet received in flight leaves Boarding unchanged,
        // since Boarding needs the aircraft on the ground.
        FaseVolo? prossima = FaseVolo switch
        {
            FaseVolo.Boarding when aTerra && dati.VelocitaAlSuolo > VelocitaRullaggioKt => FaseVolo.TaxiOut,
            FaseVolo.TaxiOut when !aTerra || dati.VelocitaAlSuolo > VelocitaCorsaDecolloKt => FaseVolo.Takeoff,
            FaseVolo.Takeoff when !aTerra => FaseVolo.InFlight,
            FaseVolo.InFlight when aTerra => FaseVolo.Landing,
            FaseVolo.Landing when aTerra && dati.VelocitaAlSuolo < VelocitaFineCorsaKt => FaseVolo.TaxiIn,
            FaseVolo.TaxiIn when aTerra && dati.VelocitaAlSuolo < 1 && motoriSpenti => FaseVolo.Arrived,
            _ => null
        };
        // No transition means no log line and no change notification.
        if (prossima is not { } fase) return;
        // The rate is the vertical speed of the first packet on the ground after InFlight, rounded
        // to whole feet per minute; for example, -152.4 is stored as -152.
        if (fase == FaseVolo.Landing) LandingRateFpm = Math.Round(dati.VelocitaVerticale, 0);
        FaseVolo = fase;
        AggiungiRigaLog($"[Phase] {fase}", DateTime.UtcNow);
    }

    public void AggiornaDaDatiEstesi(DatiEstesi dati)
    {
        ContaPacchetto(GruppoSimConnect.Esteso);
        // The APU counts as running above 50 % rpm.
        Spia("APU").AggiornaBooleana(dati.ApuPercentualeRpm > 50);
    }

    public void AggiornaDaDatiOOOI(DatiOOOI dati)
    {
        ContaPacchetto(GruppoSimConnect.OOOI);
        Spia("PARKING BRAKE").AggiornaBooleana(dati.FrenoStazionamento != 0, "SET", "OFF");
    }

    public void AggiornaDaDatiProfilo(DatiProfilo dati)
    {
        ContaPacchetto(GruppoSimConnect.Profilo);
        Spia("AUTOPILOT").AggiornaBooleana(dati.AutopilotaAttivo);
        Spia("SEATBELTS").AggiornaBooleana(dati.CintureSegnaleAcceso != 0);
    }

    public void AggiornaDaDatiProfiloSensori(DatiProfiloSensori dati)
    {
        ContaPacchetto(GruppoSimConnect.Sensori);
        // The invariant culture keeps a dot as the decimal separator whatever the system locale
        // is.
        Variabile("ENG1 N1").Valore = string.Create(CultureInfo.InvariantCulture, $"{dati.Motore1N1:F1} %");
        // The pressure is shown as delivered, labelled with the unit the pilot has chosen.
        Variabile("SEA LEVEL PRESSURE").Valore = string.Create(CultureInfo.InvariantCulture,
            $"{dati.PressioneBarometrica:F2} {SessionManager.Istanza.Preferenze.EtichettaPressione}");
    }

    public void AggiornaDaDatiProfiloAvionica(DatiProfiloAvionica dati)
    {
        ContaPacchetto(GruppoSimConnect.Avionica);
        Spia("APPROACH").AggiornaBooleana(dati.ApprocciamentoInserito != 0);
    }

    public void AggiornaDaDatiProfiloTransponder(DatiProfiloTransponder dati)
    {
        ContaPacchetto(GruppoSimConnect.Transponder);
        // A value that is not four octal digits is shown raw. For example, 4608 reads "1200" as
        // BCD, but with the decimal setting its digit 8 fails and the row shows "raw 4608".
        Variabile("SQUAWK").Valore = SquawkDecoder.TryDecodifica(dati.CodiceTransponder, TransponderCodiceGiaDecimale, out var squawk)
            ? squawk
            : $"raw {dati.CodiceTransponder}";
    }

    public void AggiornaDaDatiSpoiler(DatiSpoiler dati)
    {
        ContaPacchetto(GruppoSimConnect.Spoiler);
        var stato = SpoilerDecoder.Decodifica(dati, CodificaLevaSpoiler);
        Variabile("SPOILER LEVER").Valore = string.Create(CultureInfo.InvariantCulture,
            $"{stato.ComandoLevaPercentuale:F0} % ({CodificaLevaSpoiler}), deflection {stato.DeflessionePercentuale:F0} %");
        // When the aircraft reports no spoilers, Armati is null and the lamp keeps its last state.
        if (stato.Armati is { } armati) Spia("SPOILERS ARMED").AggiornaBooleana(armati);
    }

    /// <summary>
    /// The APU packet is only counted; nothing on the dashboard reads it.
    /// </summary>
    public void AggiornaDaDatiProfiloApu(DatiProfiloApu dati) => ContaPacchetto(GruppoSimConnect.Apu);

    public void AggiornaDaDatiViolazioni(DatiViolazioni dati)
    {
        ContaPacchetto(GruppoSimConnect.Violazioni);
        Spia("SLEW").AggiornaAllarme(dati.SlewAttivo != 0);
    }

    public void AggiornaDaDatiConduzione(DatiConduzione dati)
    {
        ContaPacchetto(GruppoSimConnect.Conduzione);
        Variabile("CG").Valore = string.Create(CultureInfo.InvariantCulture,
            $"{dati.CentroGravita:F1} % ({dati.LimiteCgAnteriore:F1} - {dati.LimiteCgPosteriore:F1})");
        Variabile("QNH SET").Valore = string.Create(CultureInfo.InvariantCulture, $"{dati.RegolaggioAltimetrico:F0} mb (sea level {dati.QnhReale:F0})");
    }

    // === Debug ===

    public void SegnalaGruppoRegistrato(GruppoSimConnect gruppo)
    {
        // Registering a group again keeps its row and its packet count.
        if (_gruppi.ContainsKey(gruppo)) return;
        var voce = new VariabileDebug(gruppo.ToString(), "registered, no packet yet");
        _gruppi[gruppo] = (voce, 0);
        GruppiSimConnect.Add(voce);
    }

    public void SegnalaIdentitaRicevuta(string nomeProfilo) => ProfiloVelivolo = nomeProfilo;

    public void AggiornaAutonomiaDebug(double? consumoOrario, double? autonomiaMinuti)
    {
        ConsumoOrario = consumoOrario;
        AutonomiaMinuti = autonomiaMinuti;
    }

    private void ContaPacchetto(GruppoSimConnect gruppo)
    {
        // Packets from groups that were never registered are neither counted nor shown.
        if (!_gruppi.TryGetValue(gruppo, out var voce)) return;
        // The value tuple is stored again with the new count; the row shows, for example,
        // "registered, 3 packets" after the third packet.
        _gruppi[gruppo] = (voce.Voce, voce.Pacchetti + 1);
        voce.Voce.Valore = $"registered, {voce.Pacchetti + 1} packets";
    }

    /// <summary>
    /// Throws if the label was not added in the constructor.
    /// </summary>
    private SpiaDebug Spia(string etichetta) => Spie.First(s => s.Etichetta == etichetta);

    /// <summary>
    /// Throws if the name was not added in the constructor.
    /// </summary>
    private VariabileDebug Variabile(string nome) => VariabiliDebug.First(v => v.Nome == nome);

    // === Score and live tracking ===

    /// <summary>Recomputed from the recorder and the OOOI state; without rules the score stays as it is.</summary>
    public void AggiornaPunteggio(ScoringRules? regolamento, FlightReference? riferimento,
        FlightDataRecorderService recorder, FlightStateManager oooi)
    {
        // Without rules the method returns at once and the previous score stays in place.
        if (regolamento is null) return;
        var metriche = RaccoglitoreMetriche.Raccogli(recorder, oooi, SessionManager.Istanza.Preferenze);
        var nuovo = CalcolatorePunteggio.Calcola(regolamento, metriche, riferimento!);
        // The score is replaced only when it differs, so an unchanged score raises no
        // notification.
        if (!nuovo.EquivalenteA(Punteggio)) Punteggio = nuovo;
    }

    /// <summary>One live frame while a plan is active and the simulator connected; null otherwise or on failure.</summary>
    public async Task<LiveResponse?> InviaTelemetriaLiveSeAttivaAsync()
    {
        // A frame needs a plan, a connection and at least one core packet; otherwise nothing is
        // sent and null is returned.
        if (PianoVolo is not { } piano || !Connesso || _ultimiDati is not { } dati) return null;
        var preferenze = SessionManager.Istanza.Preferenze;
        return await _api.InviaTelemetriaLiveAsync(new LiveTelemetryPayload
        {
            IdSessione = IdSessioneVolo,
            Callsign = piano.Callsign,
            Lat = dati.Latitudine,
            Lon = dati.Longitudine,
            AltitudeFt = Math.Round(preferenze.Altitudine == UnitaAltitudine.Meters ? dati.Altitudine * 3.28084 : dati.Altitudine),
            Heading = Math.Round(dati.Direzione),
            Ias = Math.Round(dati.VelocitaIndicata),
            GroundSpeed = Math.Round(dati.VelocitaAlSuolo),
            VerticalSpeed = Math.Round(dati.VelocitaVerticale),
            OnGround = dati.SimOnGround != 0,
            Phase = FaseVolo.ToString(),
            Fuel = Math.Round(dati.CarburanteTotalePeso),
            FuelUnit = preferenze.EtichettaPeso,
            Score = LiveScorePayload.Da(Punteggio)
        });
    }

    // === Close, archive and send ===

    /// <summary>Block-in: the flight is over, the PIREP button is enabled and VoloConcluso raised once.</summary>
    public void SegnalaVoloChiuso()
    {
        // This guard makes the PIREP button enabling and VoloConcluso happen once per flight.
        if (VoloChiuso) return;
        VoloChiuso = true;
        PulsantePirepAbilitato = true;
        VoloConcluso?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Archives the flight as it stands, signed; <paramref name="momento"/> is a <see cref="MomentoArchiviazione"/> value.</summary>
    public void ArchiviaVoloConcluso(FlightStateManager oooi, FlightDataRecorderService recorder, string momento) =>
        Archivia(CostruisciPirep(oooi, recorder), momento);

    /// <summary>
    /// The dashboard's button: open violations are closed, the flight archived before sending and
    /// sent; on success the PIREP is concluded and the send recorded in the archive.
    /// </summary>
    public async Task<(bool Ok, string? Info)> InviaPirepAsync(FlightStateManager oooi, FlightDataRecorderService recorder)
    {
        // Open violations and pending changes are closed first, so the PIREP built next includes
        // them.
        recorder.ChiudiViolazioniAperte();
        recorder.ChiudiCambiamentiInSospeso();
        var pirep = CostruisciPirep(oooi, recorder);
        // The flight is archived before the send, so a failed send still leaves a local copy.
        Archivia(pirep, MomentoArchiviazione.PrimaDellInvio);
        // Turning the button off during the await keeps a second click from sending the same PIREP
        // twice.
        PulsantePirepAbilitato = false;
        var esito = await InviaPirepDaFileAsync(pirep);
        AggiungiRigaLog(esito.Ok ? "[PIREP] Sent." + (esito.Info is null ? string.Empty : " " + esito.Info) : "[PIREP] Not sent: " + esito.Info, DateTime.UtcNow);
        // Success concludes the PIREP and keeps the button off; failure leaves the PIREP open and
        // enables the button again.
        PirepConcluso = esito.Ok;
        PulsantePirepAbilitato = !esito.Ok;
        return esito;
    }

    /// <summary>Sends a PIREP already built (history resend, debug import) and records the send in the archive.</summary>
    public async Task<(bool Ok, string? Info)> InviaPirepDaFileAsync(PirepPayload pirep)
    {
        // Only a successful send marks the archive entry as sent; a late acceptance still counts
        // as success and adds its note.
        var (riuscito, errore, tardivo) = await _api.InviaPirepAsync(pirep);
        if (!riuscito) return (false, errore);
        ArchivioVoli.SegnaInviato(pirep.IdSessione);
        return (true, tardivo ? "Accepted as a late submission." : null);
    }

    private PirepPayload CostruisciPirep(FlightStateManager oooi, FlightDataRecorderService recorder)
    {
        var preferenze = SessionManager.Istanza.Preferenze;
        // Centre of gravity and its limits as the recorder captured them at takeoff.
        var (cg, cgAnteriore, cgPosteriore) = recorder.CentroGravitaAlDecollo;
        // The recorder touchdown's rate is preferred over the one from the phase machine. The
        // recorder's lists are copied with ToList, so later recording does not change this
        // payload, and the distance, when known, is rounded to 0.1 nm.
        return new PirepPayload
        {
            IdSessione = IdSessioneVolo,
            Callsign = PianoVolo?.Callsign ?? string.Empty,
            DepIcao = PianoVolo?.DepIcao ?? string.Empty,
            ArrIcao = PianoVolo?.ArrIcao ?? string.Empty,
            AircraftType = TipoIcaoCorrente ?? string.Empty,
            AircraftIcao = string.IsNullOrWhiteSpace(_ultimiDati?.ModelloAtc) ? null : _ultimiDati.Value.ModelloAtc,
            BlocksOffUtc = oooi.BlockOutUtc,
            TakeoffUtc = oooi.TakeoffUtc,
            LandingUtc = oooi.LandingUtc,
            BlocksOnUtc = oooi.BlockInUtc,
            BlockFuelInitial = oooi.BlockFuelInitial,
            BlockFuelFinal = oooi.BlockFuelFinal,
            CarburanteConsumato = oooi.CarburanteConsumato,
            LandingRateFpm = recorder.UltimoTouchdown?.LandingRateFpm ?? LandingRateFpm,
            DistanzaPercorsa = Geografia.DistanzaPercorsaNm(recorder.TelemetryLog) is { } nm ? Math.Round(nm, 1) : null,
            Touchdown = recorder.UltimoTouchdown,
            Unita = new Dictionary<string, string>
            {
                ["weight"] = preferenze.EtichettaPeso,
                ["altitude"] = preferenze.EtichettaAltitudine,
                ["pressure"] = preferenze.EtichettaPressione
            },
            Telemetry = recorder.TelemetryLog.ToList(),
            Events = recorder.EventLog.ToList(),
            CancelliAvvicinamento = recorder.CancelliAvvicinamento.ToList(),
            ProfiliAvvicinamento = recorder.ProfiliAvvicinamento.ToList(),
            CentroGravita = cg,
            LimiteCgAnteriore = cgAnteriore,
            LimiteCgPosteriore = cgPosteriore,
            FlightLog = RigheLog()
        };
    }

    /// <summary>
    /// Each call adds an archive entry tagged with its moment, the pilot and the client's assembly
    /// version, which may be null.
    /// </summary>
    private void Archivia(PirepPayload pirep, string momento) => ArchivioVoli.Archivia(new VoloArchiviato
    {
        Momento = momento,
        ArchiviatoUtc = DateTime.UtcNow,
        IdPilota = SessionManager.Istanza.PilotId,
        PilotaNome = SessionManager.Istanza.PilotName,
        VersioneClient = typeof(FlightDataViewModel).Assembly.GetName().Version?.ToString(),
        LogVolo = RigheLog(),
        Pirep = pirep
    });

    /// <summary>
    /// Each line becomes, for example, "14:05:09Z Phase TaxiOut", with the UTC time in the
    /// invariant culture.
    /// </summary>
    private List<string> RigheLog() =>
        LogVolo.Select(r => string.Create(CultureInfo.InvariantCulture, $"{r.Istante:HH:mm:ss}Z {r.Testo}")).ToList();

    // === Resume ===

    public StatoVoloRipristinabile CatturaRipristino() => new()
    {
        Fase = FaseVolo,
        LandingRateFpm = LandingRateFpm,
        Diario = LogVolo.ToList(),
        VoloChiuso = VoloChiuso,
        PirepConcluso = PirepConcluso,
        PulsantePirepAbilitato = PulsantePirepAbilitato,
        PianoVolo = PianoVolo,
        TipoVelivolo = _ultimiDati?.Titolo,
        IcaoVelivolo = _ultimiDati?.ModelloAtc
    };

    /// <summary>Takes back the interrupted flight; its plan is announced again, so the map redraws it.</summary>
    public void ApplicaRipristino(VoloRipristinabile ripresa)
    {
        var volo = ripresa.Volo;
        // Keeping the saved session id lets the resumed flight continue the same live session and
        // PIREP.
        IdSessioneVolo = ripresa.IdSessione;
        FaseVolo = volo.Fase;
        LandingRateFpm = volo.LandingRateFpm;
        VoloChiuso = volo.VoloChiuso;
        PirepConcluso = volo.PirepConcluso;
        PulsantePirepAbilitato = volo.PulsantePirepAbilitato;
        // The log and the events are replaced, not appended, so a resume does not duplicate lines.
        LogVolo.Clear();
        foreach (var riga in volo.Diario) LogVolo.Add(riga);
        EventiVolo.Clear();
        foreach (var evento in ripresa.ScatolaNera.Eventi) EventiVolo.Add(evento);
        // Without a saved plan, the current plan and key are left as they are.
        if (volo.PianoVolo is not { } piano) return;
        // Setting the key first stops the next poll from announcing this same plan a second time.
        _chiavePiano = ChiavePiano(piano);
        PianoVolo = piano;
        PianoVoloAggiornato?.Invoke(this, piano);
    }

    /// <summary>A new flight: new session id, nothing recorded, the plan asked for again.</summary>
    public void ReimpostaVolo()
    {
        // A new id starts a fresh session for live tracking and the archive.
        IdSessioneVolo = NuovoIdSessione();
        FaseVolo = FaseVolo.Boarding;
        LandingRateFpm = null;
        VoloChiuso = false;
        PirepConcluso = false;
        PulsantePirepAbilitato = false;
        // A new empty score keeps Punteggio from being null.
        Punteggio = new FlightScore();
        PianoVolo = null;
        // With the key cleared, the next poll announces whatever plan it finds, but this method
        // does not start a poll.
        _chiavePiano = null;
        LogVolo.Clear();
        EventiVolo.Clear();
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    private static string NuovoIdSessione() => Guid.NewGuid().ToString("N");
}
