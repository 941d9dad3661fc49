/*
 * Runs the flight-recording window: it signs the pilot in, streams simulator data through
 * SimConnect and passes each packet on to the flight view model, the flight data recorder and the
 * OOOI state manager. After login it offers to resume a saved flight, starts flight-plan polling,
 * then retries connecting to the simulator every five seconds until it succeeds. On connection it
 * registers a core data definition and asks once for the aircraft title; the reply, or a
 * five-second timeout, registers the groups that depend on the aircraft profile. Timers drive
 * scoring, live tracking and resume-point saves, and closing the connection stops the tracking,
 * scoring and identity timers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.FlightSimulator.SimConnect;
using Quasavia.Models;
using Quasavia.Services;
using Quasavia.Services.AircraftProfiles;
using Quasavia.Services.Atc;
using Quasavia.Services.Datalink;
using Quasavia.Services.Notifiche;
using Quasavia.Services.Scoring;
using Quasavia.ViewModels;
using Quasavia.Views;

namespace Quasavia;

/// <summary>
/// Finestra principale di QuasaVia: gestisce l'intero ciclo di vita operativo del volo dal login fino alla
/// conclusione del PIREP.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Message ID handed to the SimConnect constructor. WndProc calls ReceiveMessage when this
    /// message arrives, so the SimConnect event handlers below run on the UI thread, inside the
    /// window's message loop.
    /// </summary>
    private const int WM_USER_SIMCONNECT = 0x0402;
    /// <summary>
    /// Windows asks for this before maximizing or resizing. WndProc answers it by limiting the
    /// maximized window to the monitor's work area.
    /// </summary>
    private const int WM_GETMINMAXINFO = 0x0024;
    /// <summary>
    /// Flag for MonitorFromWindow: when the window lies on no monitor, the call returns the nearest
    /// one instead of a null handle.
    /// </summary>
    private const int MONITOR_DEFAULTTONEAREST = 2;
    private const string NomeClient = "QuasaVia";
    /// <summary>
    /// Lower bound between two heading-triggered live sends. A turn seen 1.5 s after the last send
    /// is ignored; the same turn seen 2.1 s after it triggers a send.
    /// </summary>
    private static readonly TimeSpan IntervalloMinimoInvioLive = TimeSpan.FromSeconds(2);
    private SimConnect? _simConnect;
    private HwndSource? _hwndSource;
    private CancellationTokenSource? _ctsConnessione;
    /// <summary>
    /// Latest core packet. CostruisciStatoVolo, AggiornaFlightStateManager and the live-send
    /// heading all read it. It is null before the first core packet of each connection or flight,
    /// and while it is null CostruisciStatoVolo returns null.
    /// </summary>
    private DatiVolo? _ultimoDatiVoloPerStatoVolo;
    /// <summary>
    /// Latest OOOI packet. The state manager gets no snapshot until both this and the core packet
    /// are present.
    /// </summary>
    private DatiOOOI? _ultimoDatiOOOI;

    public FlightDataRecorderService RecorderService => _recorderService;
    public FlightStateManager FlightStateManager => _flightStateManager;
    private LiveMapView _vistaLiveMap => _vistaDashboard.Mappa;
    public ServizioMessaggiCompagnia ServizioMessaggiCompagnia => _servizioMessaggi;

    private readonly FlightDataViewModel _viewModel = new();
    private readonly FlightDataRecorderService _recorderService = new();
    private readonly FlightStateManager _flightStateManager = new();

    // === Servizi contestuali al volo ===
    private readonly ServizioMessaggiCompagnia _servizioMessaggi;
    private readonly ArchivioRegolamento _archivioRegolamento;
    private readonly ArchivioHome _archivioHome;
    private readonly ArchivioBranding _archivioBranding;
    /// <summary>
    /// Makes the profile-dependent registration run at most once per connection, whether the
    /// identity reply or the timeout fires first. InizializzaSimConnect resets it to false.
    /// </summary>
    private bool _gruppiDipendentiAttivati;

    // === Viste statiche della barra di navigazione ===
    private readonly DashboardView _vistaDashboard = new();
    private readonly DebugView _vistaDebug = new();
    private readonly StoricoView _vistaStorico = new();
    private readonly LoginView _vistaLogin = new();
    private readonly HomeView _vistaHome = new();

    private readonly AcarsApiClient _apiClient = new();
    /// <summary>
    /// The score is recomputed every two seconds while connected. ChiudiConnessione stops it.
    /// </summary>
    private readonly DispatcherTimer _timerPunteggio = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Regular live-position send. ValutaInvioLivePerVirata adds extra sends between ticks when the
    /// heading changes.
    /// </summary>
    private readonly DispatcherTimer _timerLiveTracking = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Set only when the user accepts an update. MainWindow_Closing then skips the logout
    /// confirmation, and settings-driven closes go straight through.
    /// </summary>
    private bool _chiusuraPerAggiornamento;

    /// <summary>
    /// Starts as the default profile and is reset to it on every connection. The identity reply
    /// replaces it, and whichever profile is in place when AttivaGruppiDipendentiDalProfilo runs
    /// sets the variable names for that whole connection.
    /// </summary>
    private IAircraftProfile _profiloVelivolo = new DefaultAircraftProfile();
    /// <summary>
    /// How long to wait for the aircraft title before registering the dependent groups with the
    /// default profile.
    /// </summary>
    private readonly DispatcherTimer _timerFallbackIdentita = new() { Interval = TimeSpan.FromSeconds(5) };

    private readonly MonitorSpazioAereo _monitorAtc;

    private readonly PromemoriaStatoVolo _promemoriaStato;

    /// <summary>
    /// MinValue makes the first interval check pass straight away.
    /// </summary>
    private DateTime _istanteUltimoInvioLive = DateTime.MinValue;
    /// <summary>
    /// Heading at the last completed send. While it is null, heading-triggered sends never fire and
    /// only the 20-second timer sends.
    /// </summary>
    private double? _pruaUltimoInvioLive;
    /// <summary>
    /// Shared by the timer path and the heading path, so at most one send is in flight at a time.
    /// </summary>
    private bool _invioLiveInCorso;

    /// <summary>Variazione di prua, in gradi rispetto all'ultimo invio, oltre la quale il tracking parte subito.</summary>
    private const double SogliaPruaInvioLive = 10;

    /// <summary>
    /// Periodic save of the resume point, started after login and stopped on logout or close.
    /// </summary>
    private readonly DispatcherTimer _timerPuntoDiRipresa = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Keys built as "exception|variable" (for example "NAME_UNRECOGNIZED|CG PERCENT"), so each
    /// distinct rejection is logged once per connection.
    /// </summary>
    private readonly HashSet<string> _eccezioniLoggate = [];
    /// <summary>
    /// Maps the send ID of each tracked AddToDataDefinition call to its variable name. A SimConnect
    /// exception arrives later, carrying only that send ID.
    /// </summary>
    private readonly Dictionary<uint, string> _nomeVariabilePerSendId = [];
    /// <summary>
    /// Groups already reported as misaligned, so the warning appears once per group per connection
    /// while every bad packet is still dropped.
    /// </summary>
    private readonly HashSet<string> _gruppiDisallineatiSegnalati = [];

    /// <summary>
    /// Kind of pause, "full" or "active", taken from the state that opened the pause and recorded
    /// with its duration.
    /// </summary>
    private string _generePausa = "full";

    /// <summary>
    /// Theme mode the current logos were loaded for. A theme event that leaves the mode unchanged
    /// causes no reload.
    /// </summary>
    private ModalitaTema? _modalitaLoghiApplicata;
    /// <summary>
    /// Null when no pause is open. The first non-zero pause state sets it; a zero state consumes
    /// it.
    /// </summary>
    private DateTime? _istanteInizioPausa;

    /// <summary>
    /// user32 import giving the monitor that contains, or is nearest to, the window, so that
    /// monitor's work area can be read.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flag);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        // The ATC monitor reads the callsign and arrival ICAO through lambdas each time it needs
        // them, so it always sees the current flight plan rather than the plan that existed at
        // construction.
        _monitorAtc = new MonitorSpazioAereo(
            messaggio => _viewModel.AggiungiRigaLog(messaggio, DateTime.UtcNow),
            () => _viewModel.PianoVolo?.Callsign,
            () => _viewModel.PianoVolo?.ArrIcao);
        // The reminder gets CostruisciStatoVolo as its state source and writes through the
        // view-model log.
        _promemoriaStato = new PromemoriaStatoVolo(CostruisciStatoVolo, riga => _viewModel.AggiungiRigaLog(riga, DateTime.UtcNow));

        // Phase changes reach the reminder as they happen. A PIREP flagged as concluded removes
        // the resume file at once.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(FlightDataViewModel.FaseVolo))
            {
                _promemoriaStato.SegnalaCambioFase(_viewModel.FaseVolo);
            }

            // Un PIREP concluso non lascia nessun volo da riprendere.
            if (e.PropertyName == nameof(FlightDataViewModel.PirepConcluso) && _viewModel.PirepConcluso)
            {
                RipristinoVolo.Elimina();
            }
        };

        // Viene mostrata la vista Dashboard all'avvio.
        MostraVista(BtnNavDashboard, _vistaDashboard);

        // Applied once now, then again on every preference change.
        ApplicaPreferenzeDiAspetto();
        ArchivioPreferenze.Cambiate += ApplicaPreferenzeDiAspetto;

        // All three archives share the same API client. They must exist before the branding and
        // home handlers below subscribe to them.
        _archivioRegolamento = new ArchivioRegolamento(_apiClient);
        _archivioHome = new ArchivioHome(_apiClient);
        _archivioBranding = new ArchivioBranding(_apiClient);
        _servizioMessaggi = new ServizioMessaggiCompagnia(_apiClient, null);
        // Diagnostics can arrive off the UI thread, so they go through EseguiSullaUi before
        // touching the log.
        _servizioMessaggi.Diagnostica += riga =>
            EseguiSullaUi(() => _viewModel.AggiungiRigaLog(riga, DateTime.UtcNow));
        _archivioBranding.ContenutoCambiato += () => EseguiSullaUi(ApplicaBranding);
        // Applies whatever branding the archive already holds, so the window starts with cached
        // colours before any download completes.
        ApplicaBranding();

        // I loghi seguono il tema mostrato, non direttamente quello scelto.
        GestoreTema.AspettoCambiato += AggiornaLoghiSeTemaCambiato;

        // A rules change recomputes the score right away. New home content redraws the showcase,
        // the company name and the logos.
        _archivioRegolamento.RegolamentoCambiato += () => EseguiSullaUi(AggiornaPunteggio);
        _archivioHome.ContenutoCambiato += () => EseguiSullaUi(MostraVetrina);

        // The login view fills its own area. Its LoginRiuscito event starts the rest of the
        // session.
        AreaLogin.Content = _vistaLogin;
        _vistaLogin.LoginRiuscito += VistaLogin_LoginRiuscito;
        _timerLiveTracking.Tick += TimerLiveTracking_Tick;
        _timerFallbackIdentita.Tick += TimerFallbackIdentita_Tick;
        _timerPunteggio.Tick += TimerPunteggio_Tick;
        _timerPuntoDiRipresa.Tick += (_, _) => SalvaPuntoDiRipresa();

        // Recorder events are marshalled to the UI thread before they reach the view model.
        _recorderService.EventoRegistrato += evento => EseguiSullaUi(() => _viewModel.AggiungiEventoRecorder(evento));
        _recorderService.TransizioneATerraGrezza += messaggio => EseguiSullaUi(() => _viewModel.AggiungiRigaLog(messaggio, DateTime.UtcNow));
        // Every flight-plan update redraws the route on the live map from the plan's navlog.
        _viewModel.PianoVoloAggiornato += async (_, piano) => await _vistaLiveMap.DisegnaRotta(piano.Navlog);

        // Runs on each OOOI transition: it logs the change, copies the phase to the recorder and
        // saves a resume point. On Out it adds block fuel, takeoff weight and ZFW, giving for
        // example "[OOOI] ... -> Out (Block Fuel: 12,400 kg, ...)"; on In it adds final block fuel
        // and fuel used.
        _flightStateManager.PhaseChanged += (_, e) =>
        {
            var etichetta = SessionManager.Istanza.Preferenze.EtichettaPeso;
            var valoriPeso = e.FaseNuova switch
            {
                FlightPhase.Out =>
                    $" (Block Fuel: {_flightStateManager.BlockFuelInitial:N0} {etichetta}, " +
                    $"Takeoff Weight: {_flightStateManager.TakeoffWeightInitial:N0} {etichetta}, " +
                    $"ZFW: {_flightStateManager.ZeroFuelWeight:N0} {etichetta})",
                FlightPhase.In =>
                    $" (Block Fuel: {_flightStateManager.BlockFuelFinal:N0} {etichetta}, " +
                    $"Fuel Used: {_flightStateManager.CarburanteConsumato:N0} {etichetta})",
                _ => string.Empty
            };
            _viewModel.AggiungiRigaLog($"[OOOI] {e.FasePrecedente} -> {e.FaseNuova}{valoriPeso}", e.TimestampUtc);
            _recorderService.FaseOOOI = e.FaseNuova;
            // Reaching In marks the flight as closed in the view model before the resume point is
            // saved.
            if (e.FaseNuova == FlightPhase.In) _viewModel.SegnalaVoloChiuso();
            SalvaPuntoDiRipresa();
        };

        // When the view model reports the flight concluded, it archives it together with the state
        // manager and recorder data.
        _viewModel.VoloConcluso += (_, _) =>
            _viewModel.ArchiviaVoloConcluso(_flightStateManager, _recorderService, MomentoArchiviazione.VoloChiuso);

        RipristinaGeometriaFinestra();
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    /// <summary>
    /// Legge dal <see cref="ArchivioPreferenze"/> la geometria salvata all'ultima chiusura e la applica alla
    /// finestra, prima ancora della sua prima apparizione: ripristinarla dopo SourceInitialized farebbe comparire
    /// la finestra nella posizione di default e poi spostarla, con un salto visibile.
    ///
    /// <para>Se gli angoli salvati non intersecano più nessuno schermo collegato al computer (monitor scollegato o
    /// risoluzione cambiata) la geometria viene ignorata e resta quella di default: così la
    /// finestra non può ricomparire in una posizione che l'utente non riuscirebbe a ritrovare fra tutti gli schermi.</para>
    /// </summary>
    private void RipristinaGeometriaFinestra()
    {
        var preferenze = ArchivioPreferenze.Correnti;
        // Any missing value among the four saved dimensions, or the option being off, leaves the
        // default geometry untouched: a partial geometry is never applied.
        if (!preferenze.RicordaPosizioneFinestra ||
            preferenze.FinestraSinistra is not { } sinistra ||
            preferenze.FinestraAlto is not { } alto ||
            preferenze.FinestraLarghezza is not { } larghezza ||
            preferenze.FinestraAltezza is not { } altezza)
            return;

        var geometria = new Rect(sinistra, alto, larghezza, altezza);
        // Bounding rectangle of the whole virtual desktop. Two 1920x1080 monitors side by side
        // give 0,0,3840,1080, so a saved Left of 4000 falls outside it and is ignored.
        var areaSchermi = new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);
        if (!areaSchermi.IntersectsWith(geometria)) return;

        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = sinistra;
        Top = alto;
        // A saved size below the window minimum is raised to it: with a MinWidth of 800, a saved
        // width of 600 opens at 800.
        Width = Math.Max(larghezza, MinWidth);
        Height = Math.Max(altezza, MinHeight);
        // Left, Top and the size are set before maximizing, so restoring later returns to the
        // saved normal bounds.
        if (preferenze.FinestraIngrandita) WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Scrive su disco la geometria corrente, così come all'avvio viene letta: a finestra normale i valori
    /// sono quelli effettivi, altrimenti la geometria di prima del loro ripristino, perché Width e Height
    /// a finestra massimizzata non descrivono la finestra ripristinata.
    /// </summary>
    private void SalvaGeometriaFinestra()
    {
        var preferenze = ArchivioPreferenze.Correnti;
        if (!preferenze.RicordaPosizioneFinestra) return;

        // A minimized window also takes RestoreBounds, like a maximized one.
        var geometria = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
        preferenze.FinestraSinistra = geometria.Left;
        preferenze.FinestraAlto = geometria.Top;
        preferenze.FinestraLarghezza = geometria.Width;
        preferenze.FinestraAltezza = geometria.Height;
        // Only a maximized state is remembered. A window closed while minimized reopens in normal
        // state at its restore bounds.
        preferenze.FinestraIngrandita = WindowState == WindowState.Maximized;
        ArchivioPreferenze.SalvaSilenziosamente();
    }

    /// <summary>
    /// Esegue un'azione di interfaccia in modo sicuro rispetto al suo thread, anche a finestra chiusa.
    ///
    /// <para>Gli archivi invocano le loro callback sul thread del polling, che non è quello della UI: senza
    /// questo smistamento l'aggiornamento lancerebbe un'eccezione di accesso fra thread.</para>
    /// </summary>
    /// <remarks>
    /// A chiusura iniziata il <c>Dispatcher</c> non accetta più lavoro: in quel caso l'azione viene scartata.
    /// </remarks>
    private void EseguiSullaUi(Action azione)
    {
        // Already on the UI thread, the action runs synchronously, so it keeps its order with the
        // caller's other steps.
        if (Dispatcher.CheckAccess())
        {
            azione();
            return;
        }

        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            return;
        try
        {
            // BeginInvoke only queues the action; the caller does not wait for it.
            Dispatcher.BeginInvoke(azione);
        }
        catch (InvalidOperationException)
        {
            // La chiusura può iniziare fra il controllo e la chiamata: non c'è più nessuna finestra da aggiornare.
        }
    }

    /// <summary>
    /// Order matters here: branding is refreshed before the shell appears, the resume offer comes
    /// before flight-plan polling, the rules are loaded for the current ICAO type before the first
    /// score, and the simulator connection starts last.
    /// </summary>
    private async void VistaLogin_LoginRiuscito(object? sender, LoginResponse risposta)
    {
        GestoreTema.ImpostaColoreLogin(risposta.VaSettings?.PrimaryColor);
        _viewModel.ImpostaPilota(risposta.PilotName);
        MostraProfiloPilota(risposta.Pilot);
        await _archivioBranding.AggiornaSeNecessarioAsync(risposta.VaSettings?.BrandingVersion, false);
        AreaLogin.Visibility = Visibility.Collapsed;
        GridShell.Visibility = Visibility.Visible;
        ApriVistaIniziale();
        AggiornaLoghiRemoti();
        var voloRipreso = ProponiRipresaVolo();
        _timerPuntoDiRipresa.Start();
        // Polling starts when no flight was resumed, or when the resumed flight has not yet
        // reached any OOOI phase.
        if (!voloRipreso || _flightStateManager.FaseCorrente == default)
        {
            await _viewModel.AvviaPianoVoloPollingAsync(_flightStateManager);
        }
        await _archivioRegolamento.AggiornaSeNecessarioAsync(null, _viewModel.TipoIcaoCorrente);
        AggiornaPunteggio();
        AvviaConnessioneAutomatica();
    }

    private void AvviaConnessioneAutomatica()
    {
        // The previous loop's token is cancelled before a new one is made, so only one connection
        // loop runs at a time.
        _ctsConnessione?.Cancel();
        _ctsConnessione = new CancellationTokenSource();
        // Fire-and-forget: the loop reports its state only through the view model's connection
        // status.
        _ = ConnettiConRiprovaAsync(_ctsConnessione.Token);
    }

    private void ApplicaPreferenzeDiAspetto()
    {
        var mostraLogo = ArchivioPreferenze.Correnti.MostraLogo;
        // The title-bar and sidebar logos show together, and the text title appears only when they
        // are hidden.
        LogoBarraTitolo.Visibility = mostraLogo ? Visibility.Visible : Visibility.Collapsed;
        LogoSidebar.Visibility = mostraLogo ? Visibility.Visible : Visibility.Collapsed;
        TitoloSidebarTesto.Visibility = mostraLogo ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ApplicaBranding()
    {
        // Colours first, then the session branding that UrlLogoOrizzontale reads through LogoUrl,
        // then name and logos, which depend on both.
        var contenuto = _archivioBranding.Contenuto;
        GestoreTema.ImpostaColoriCompagnia(contenuto?.Colors);
        SessionManager.Istanza.ImpostaBranding(contenuto);
        AggiornaNomeCompagnia();
        AggiornaLoghiRemoti();
    }

    private void AggiornaNomeCompagnia()
    {
        var compagnia = _archivioBranding.Contenuto?.Company;
        // Falls back from the branding company name, to its short name, to the home-content
        // company name. With none of these the name is empty and the text is collapsed.
        var nome = compagnia?.Name ?? compagnia?.ShortName ?? _archivioHome.Contenuto?.Company?.Name ?? string.Empty;
        TestoCompagnia.Text = nome;
        TestoCompagnia.Visibility = string.IsNullOrWhiteSpace(nome) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void AggiornaLoghiRemoti()
    {
        _ = ApplicaLoghiRemotiAsync();
    }

    private void AggiornaLoghiSeTemaCambiato()
    {
        // Reloads the logos only when the effective light or dark mode differs from the one they
        // were loaded for.
        if (_modalitaLoghiApplicata != GestoreTema.ModalitaEffettiva())
        {
            AggiornaLoghiRemoti();
        }
    }

    private async Task ApplicaLoghiRemotiAsync()
    {
        // The mode is recorded before the downloads, so a theme event arriving during them
        // compares against the new mode.
        _modalitaLoghiApplicata = GestoreTema.ModalitaEffettiva();
        var orizzontale = await ArchivioLogo.OttieniAsync(UrlLogoOrizzontale());
        var emblema = await ArchivioLogo.OttieniAsync(UrlEmblema());
        // A logo that cannot be obtained falls back to the bundled resource of the same role.
        LogoSidebar.Source = orizzontale ?? (ImageSource)FindResource("LogoOrizzontale");
        LogoBarraTitolo.Source = emblema ?? (ImageSource)FindResource("Emblema");
        // The login view gets the remote horizontal logo, or null when there is none.
        _vistaLogin.ImpostaLogo(orizzontale);
    }

    private string? UrlLogoOrizzontale()
    {
        var logo = _archivioBranding.Contenuto?.Logo;
        var scuro = GestoreTema.ModalitaEffettiva() == ModalitaTema.Scuro;
        // Priority: a branding wide logo picked by theme, then the session logo URL, then the
        // company logo from home content.
        if (!string.IsNullOrWhiteSpace(logo?.Wide) || !string.IsNullOrWhiteSpace(logo?.WideDark))
        {
            return scuro ? logo!.WideDark : logo!.Wide;
        }
        if (!string.IsNullOrWhiteSpace(SessionManager.Istanza.LogoUrl))
        {
            return SessionManager.Istanza.LogoUrl;
        }
        return _archivioHome.Contenuto?.Company?.Logo;
    }

    private string? UrlEmblema()
    {
        var logo = _archivioBranding.Contenuto?.Logo;
        // The branding icon is preferred over the square logo. With neither, the result is null
        // and the bundled emblem is used.
        if (!string.IsNullOrWhiteSpace(logo?.Icon))
        {
            return logo.Icon;
        }
        return logo?.Square;
    }

    private void MostraProfiloPilota(PilotProfile? profilo)
    {
        // A null profile clears rank, statistics and avatar; empty fields are collapsed instead of
        // showing as blanks.
        TestoGradoPilota.Text = profilo?.Rank ?? string.Empty;
        TestoGradoPilota.Visibility = string.IsNullOrWhiteSpace(TestoGradoPilota.Text) ? Visibility.Collapsed : Visibility.Visible;

        var statistiche = new List<string>();
        if (profilo?.Hours is { } ore)
        {
            // Hours use one decimal in the current culture, so 12.5 hours with 1 flight shows
            // "12.5 h - 1 volo".
            statistiche.Add($"{ore:N1} h");
        }
        if (profilo?.Flights is { } voli)
        {
            statistiche.Add(voli == 1 ? "1 volo" : $"{voli} voli");
        }
        TestoStatistichePilota.Text = string.Join(" - ", statistiche);
        TestoStatistichePilota.Visibility = statistiche.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        _ = MostraAvatarAsync(profilo?.Avatar);
    }

    private async Task MostraAvatarAsync(string? url)
    {
        // A missing or failed image shows the generic pilot icon instead of the avatar.
        var immagine = await ArchivioLogo.OttieniAsync(url);
        PennelloAvatar.ImageSource = immagine;
        AvatarPilota.Visibility = immagine == null ? Visibility.Collapsed : Visibility.Visible;
        IconaPilota.Visibility = immagine == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApriVistaIniziale()
    {
        // Home opens only when preferred and its button is visible, and MostraVetrina shows that
        // button only once home content has loaded.
        if (ArchivioPreferenze.Correnti.VistaIniziale == VistaIniziale.Compagnia && BtnNavHome.Visibility == Visibility.Visible)
        {
            MostraVista(BtnNavHome, _vistaHome);
            return;
        }
        MostraVista(BtnNavDashboard, _vistaDashboard);
    }

    private void MostraVista(Button voce, object contenuto)
    {
        // Clears the tag on all four navigation buttons, then marks the chosen one, so exactly one
        // carries "Attivo".
        foreach (var pulsante in new[] { BtnNavDashboard, BtnNavHome, BtnNavStorico, BtnNavDebug })
        {
            pulsante.Tag = null;
        }
        voce.Tag = "Attivo";
        AreaContenuto.Content = contenuto;
    }

    private void BtnNavDashboard_Click(object sender, RoutedEventArgs e)
    {
        MostraVista(BtnNavDashboard, _vistaDashboard);
    }

    private void BtnNavStorico_Click(object sender, RoutedEventArgs e)
    {
        MostraVista(BtnNavStorico, _vistaStorico);
    }

    private void BtnNavDebug_Click(object sender, RoutedEventArgs e)
    {
        MostraVista(BtnNavDebug, _vistaDebug);
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The window handle exists only from here on. The hook routes SimConnect messages and the
        // maximize limit through WndProc.
        var handle = new WindowInteropHelper(this).Handle;
        _hwndSource = HwndSource.FromHwnd(handle);
        _hwndSource?.AddHook(WndProc);
        MostraVetrina();
        // Branding and home are refreshed with the second argument true, then the update check
        // runs silently. Accepting an update closes the window at once.
        await _archivioBranding.AggiornaSeNecessarioAsync(null, true);
        await _archivioHome.AggiornaSeNecessarioAsync(null, true);
        var aggiornamento = await GestoreAggiornamenti.VerificaSilenziosaAsync();
        if (aggiornamento != null && ProponiAggiornamento(aggiornamento, this))
        {
            Close();
        }
    }

    private bool ProponiAggiornamento(InfoAggiornamento info, Window proprietario)
    {
        // No update dialog appears while a flight is recording; the user is told to check again
        // later, and false is returned.
        if (_viewModel.VoloInCorso)
        {
            MessageBox.Show(proprietario,
                "Version " + GestoreAggiornamenti.VersioneLeggibile(info) + " is available, but a flight is being recorded right now.\n\nCheck for updates again from Settings once the flight is over.",
                NomeClient, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        if (new AggiornamentoWindow(info) { Owner = proprietario }.ShowDialog() != true)
        {
            return false;
        }
        // The flag lets MainWindow_Closing skip the logout confirmation for this close.
        _chiusuraPerAggiornamento = true;
        return true;
    }

    private void MostraVetrina()
    {
        var contenuto = _archivioHome.Contenuto;
        _vistaLogin.MostraHome(contenuto, _archivioHome.ScaricatoUtc);
        _vistaHome.Mostra(contenuto, _archivioHome.ScaricatoUtc);
        // The Home button stays hidden until home content exists.
        BtnNavHome.Visibility = contenuto == null ? Visibility.Collapsed : Visibility.Visible;
        AggiornaNomeCompagnia();
        AggiornaLoghiRemoti();
    }

    private void BtnNavHome_Click(object sender, RoutedEventArgs e)
    {
        MostraVista(BtnNavHome, _vistaHome);
    }

    private void AggiornaPunteggio()
    {
        // Score inputs: the current rules, the reference data for the current ICAO type, the
        // recorder and the OOOI state.
        _viewModel.AggiornaPunteggio(
            _archivioRegolamento.Regolamento,
            _archivioRegolamento.RiferimentoPer(_viewModel.TipoIcaoCorrente),
            _recorderService,
            _flightStateManager);
    }

    private void TimerPunteggio_Tick(object? sender, EventArgs e)
    {
        AggiornaPunteggio();
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Confirmation is asked only while logged in (shell visible) and not closing for an
        // update. Answering No cancels the close.
        if (!_chiusuraPerAggiornamento && GridShell.Visibility == Visibility.Visible && !ConfermaLogoutOChiusura("close the application"))
        {
            e.Cancel = true;
            return;
        }
        // The geometry and a final resume point are saved before the connection is torn down; the
        // hook comes off last.
        SalvaGeometriaFinestra();
        SalvaPuntoDiRipresa();
        _timerPuntoDiRipresa.Stop();
        _ctsConnessione?.Cancel();
        ChiudiConnessione();
        _hwndSource?.RemoveHook(WndProc);
    }

    private async void TimerLiveTracking_Tick(object? sender, EventArgs e)
    {
        await InviaTelemetriaLiveAsync();
    }

    private void ValutaInvioLivePerVirata(DatiVolo dati)
    {
        // Runs on every core packet, so it must stay cheap: it is skipped while a send is running
        // or within the minimum interval.
        if (_invioLiveInCorso || DateTime.UtcNow - _istanteUltimoInvioLive < IntervalloMinimoInvioLive)
        {
            return;
        }
        if (_pruaUltimoInvioLive is not { } pruaUltimoInvio)
        {
            return;
        }
        // Last send at heading 355, now heading 8: the difference is 13 degrees, at or above the
        // threshold of 10, so a send starts.
        if (DifferenzaAngolare(dati.Direzione, pruaUltimoInvio) < SogliaPruaInvioLive)
        {
            return;
        }
        _ = InviaTelemetriaLiveAsync();
    }

    private static double DifferenzaAngolare(double a, double b)
    {
        // Shortest angle between two headings. For 355 and 8, |355 - 8| % 360 = 347, which is
        // above 180, giving 360 - 347 = 13. For 10 and 30 the result is 20.
        var differenza = Math.Abs(a - b) % 360;
        return differenza > 180 ? 360 - differenza : differenza;
    }

    private async Task InviaTelemetriaLiveAsync()
    {
        if (_invioLiveInCorso)
        {
            return;
        }
        // Set before the first await, so a timer tick or turn arriving meanwhile returns
        // immediately.
        _invioLiveInCorso = true;
        try
        {
            var risposta = await _viewModel.InviaTelemetriaLiveSeAttivaAsync();
            // Time and heading are updated after every attempt, even a null response; with no core
            // packet the previous heading is kept.
            _istanteUltimoInvioLive = DateTime.UtcNow;
            _pruaUltimoInvioLive = _ultimoDatiVoloPerStatoVolo?.Direzione ?? _pruaUltimoInvioLive;
            // A null response skips the archive refreshes.
            if (risposta == null)
            {
                return;
            }
            // The response carries the scoring reference and content versions, and each archive
            // downloads only when its version calls for it.
            _archivioRegolamento.AggiornaRiferimento(risposta.Reference);
            await _archivioRegolamento.AggiornaSeNecessarioAsync(risposta.RulesVersion, _viewModel.TipoIcaoCorrente);
            await _archivioHome.AggiornaSeNecessarioAsync(risposta.HomeVersion, false);
            await _archivioBranding.AggiornaSeNecessarioAsync(risposta.BrandingVersion, false);
        }
        finally
        {
            // Cleared in finally, so a failed send does not block the later ones.
            _invioLiveInCorso = false;
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_USER_SIMCONNECT && _simConnect != null)
        {
            try
            {
                // Reads the pending SimConnect messages; the matching On... handlers run inside
                // this call.
                _simConnect.ReceiveMessage();
            }
            catch (COMException ex)
            {
                // A receive error only updates the status text; the connection object is left in
                // place.
                _viewModel.ImpostaStatoConnessione(false, "Error receiving data: " + ex.Message);
            }
            handled = true;
        }
        else if (msg == WM_GETMINMAXINFO)
        {
            // The maximized size and position are rewritten in the structure that lParam points to
            // before Windows uses it.
            LimitaIngrandimentoAllAreaDiLavoro(hwnd, lParam);
            handled = true;
        }
        return IntPtr.Zero;
    }

    private static void LimitaIngrandimentoAllAreaDiLavoro(IntPtr finestra, IntPtr parametro)
    {
        var monitor = MonitorFromWindow(finestra, MONITOR_DEFAULTTONEAREST);
        if (monitor == IntPtr.Zero)
        {
            return;
        }
        // MONITORINFO must carry its own size before GetMonitorInfo fills it.
        var infoMonitor = new MONITORINFO { Dimensione = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(monitor, ref infoMonitor))
        {
            return;
        }
        var infoMinMax = Marshal.PtrToStructure<MINMAXINFO>(parametro);
        // Position is relative to the monitor's origin. A 1920x1080 monitor at 0,0 with a 40 px
        // bar at the bottom has work area 0,0,1920,1040, giving position 0,0 and maximum size
        // 1920x1040.
        infoMinMax.PosizioneMassima.X = infoMonitor.AreaDiLavoro.Sinistra - infoMonitor.AreaMonitor.Sinistra;
        infoMinMax.PosizioneMassima.Y = infoMonitor.AreaDiLavoro.Alto - infoMonitor.AreaMonitor.Alto;
        infoMinMax.DimensioneMassima.X = infoMonitor.AreaDiLavoro.Destra - infoMonitor.AreaDiLavoro.Sinistra;
        infoMinMax.DimensioneMassima.Y = infoMonitor.AreaDiLavoro.Basso - infoMonitor.AreaDiLavoro.Alto;
        // Writes the changed structure back into the message's buffer.
        Marshal.StructureToPtr(infoMinMax, parametro, true);
    }

    private void BarraTitolo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }
        // A double click toggles maximize; a single press on a maximized window restores it under
        // the pointer and starts the drag.
        if (e.ClickCount == 2)
        {
            AlternaIngrandimento();
            return;
        }
        if (WindowState == WindowState.Maximized)
        {
            RipristinaSottoIlPuntatore(e);
            return;
        }
        DragMove();
    }

    private void RipristinaSottoIlPuntatore(MouseButtonEventArgs e)
    {
        var posizione = e.GetPosition(this);
        // Keeps the pointer at the same relative horizontal spot. Clicking at x=960 on a 1920-wide
        // window gives 0.5, so with a 1000-wide restore Left becomes screenX - 500. The Max avoids
        // a division by zero.
        var proporzione = posizione.X / Math.Max(ActualWidth, 1);
        var posizioneSchermo = PointToScreen(posizione);
        WindowState = WindowState.Normal;
        Left = posizioneSchermo.X - RestoreBounds.Width * proporzione;
        // Keeps the same vertical offset between the pointer and the window's top edge.
        Top = posizioneSchermo.Y - posizione.Y;
        DragMove();
    }

    private void BtnRiduciAIcona_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void BtnIngrandisci_Click(object sender, RoutedEventArgs e)
    {
        AlternaIngrandimento();
    }

    private void AlternaIngrandimento()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        var ingrandita = WindowState == WindowState.Maximized;
        // Switches between two icon paths and the matching tooltip, depending on whether the
        // window is maximized.
        IconaIngrandisci.Data = Geometry.Parse(ingrandita
            ? "M 0.5,3 H 7 V 9.5 H 0.5 Z M 3,3 V 0.5 H 9.5 V 7 H 7"
            : "M 0.5,0.5 H 9.5 V 9.5 H 0.5 Z");
        BtnIngrandisci.ToolTip = ingrandita ? "Ripristina" : "Ingrandisci";
    }

    private void BtnChiudi_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void BtnImpostazioni_Click(object sender, RoutedEventArgs e)
    {
        // The settings window can offer updates through the same method used at load, and reads
        // live flight state through CostruisciStatoVolo.
        var finestra = new ImpostazioniWindow
        {
            Owner = this,
            ProponiAggiornamento = ProponiAggiornamento,
            LeggiStatoVolo = CostruisciStatoVolo
        };
        var confermato = finestra.ShowDialog() == true;
        if (_chiusuraPerAggiornamento)
        {
            Close();
            return;
        }
        // Units are declared to SimConnect when the data definitions are registered. New units
        // therefore take effect only after a reconnect, done here only when confirmed, changed and
        // connected.
        if (!confermato || !finestra.UnitaCambiate || _simConnect == null)
        {
            return;
        }
        // Reconnecting would interrupt recording, so a running flight keeps the old units.
        if (_viewModel.VoloInCorso)
        {
            MessageBox.Show(this,
                "The new units will be used from the next flight: a flight is being recorded right now, and reconnecting to the simulator would interrupt it.",
                NomeClient, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _viewModel.AggiungiRigaLog("[Settings] Units changed: reconnecting to SimConnect to re-declare them.", DateTime.UtcNow);
        ChiudiConnessione();
        AvviaConnessioneAutomatica();
    }

    private void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfermaLogoutOChiusura("log out"))
        {
            return;
        }
        EseguiLogout();
    }

    private bool ConfermaLogoutOChiusura(string azione)
    {
        // With a flight running, the message warns that recording stops and that resume will be
        // offered. The default button is No, so Enter does not confirm.
        var messaggio = _viewModel.VoloInCorso
            ? "A flight is in progress and the ACARS is still recording.\n\nIf you " + azione +
              " now, the SimConnect connection closes and recording stops: anything that happens in the simulator from that moment on will not be in the PIREP.\n\nThe flight itself is kept, and you will be asked whether to resume it next time you start the client.\n\nDo you want to " +
              azione + " anyway?"
            : "Are you sure you want to " + azione + "?";
        var icona = _viewModel.VoloInCorso ? MessageBoxImage.Warning : MessageBoxImage.Question;
        return MessageBox.Show(this, messaggio, NomeClient, MessageBoxButton.YesNo, icona, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    private StatoVolo? CostruisciStatoVolo()
    {
        // Null until the first core packet of the current connection or flight arrives.
        if (_ultimoDatiVoloPerStatoVolo is not { } dati)
        {
            return null;
        }
        var piano = _viewModel.PianoVolo;
        var preferenze = SessionManager.Istanza.Preferenze;
        return new StatoVolo
        {
            Nominativo = piano?.Callsign ?? string.Empty,
            Partenza = piano?.DepIcao ?? string.Empty,
            Arrivo = piano?.ArrIcao ?? string.Empty,
            Aereo = string.IsNullOrWhiteSpace(piano?.AircraftType)
                ? _viewModel.TipoIcaoCorrente ?? string.Empty
                : piano.AircraftType,
            Fase = _viewModel.FaseVolo,
            Lat = dati.Latitudine,
            Lon = dati.Longitudine,
            QuotaFt = QuotaInPiedi(dati.Altitudine),
            RateoFpm = dati.VelocitaVerticale,
            VelocitaSuoloKt = dati.VelocitaAlSuolo,
            VelocitaIndicataKt = dati.VelocitaIndicata,
            QuotaCrocieraFt = piano?.CruiseAltitude ?? 0,
            Carburante = dati.CarburanteTotalePeso,
            CarburanteBlock = CarburanteBlockNellUnitaCorrente(piano, preferenze),
            UnitaPeso = preferenze.EtichettaPeso,
            Rotta = piano?.Navlog.Select(w => (w.Lat, w.Lon)).ToArray() ?? Array.Empty<(double, double)>(),
            Punteggio = _viewModel.Punteggio,
            BlockOutUtc = _flightStateManager.BlockOutUtc,
            DecolloUtc = _flightStateManager.TakeoffUtc,
            LandingRateFpm = _viewModel.LandingRateFpm
        };
    }

    private static double QuotaInPiedi(double altitudine)
    {
        // Only the metres setting converts: 1000 m gives 3280.84 ft. Any other setting passes the
        // value through as feet.
        return SessionManager.Istanza.Preferenze.Altitudine == UnitaAltitudine.Meters
            ? altitudine * 3.28084
            : altitudine;
    }

    private static double? CarburanteBlockNellUnitaCorrente(ActiveFlightPlan? piano, UnitsPreference unita)
    {
        // No plan, no block fuel or a non-positive value gives null.
        if (piano?.BlockFuel is not { } carburanteBlock || carburanteBlock <= 0)
        {
            return null;
        }
        // The plan's unit counts as kilograms when its unit string starts with "kg", in any case.
        // A 10000 lb plan shown to a kilogram user gives 10000 / 2.20462 ≈ 4535.9.
        var pianoInKg = piano.Units.StartsWith("kg", StringComparison.OrdinalIgnoreCase);
        var utenteInKg = unita.Peso == UnitaPeso.Kg;
        if (pianoInKg == utenteInKg) return carburanteBlock;
        return utenteInKg ? carburanteBlock / 2.20462 : carburanteBlock * 2.20462;
    }

    private void EseguiLogout()
    {
        // The resume point is saved after the connection closes but before the reset below wipes
        // the flight state.
        _ctsConnessione?.Cancel();
        ChiudiConnessione();
        SalvaPuntoDiRipresa();
        _timerPuntoDiRipresa.Stop();
        _viewModel.TermineSessione();
        PreparaNuovoVolo();
        SessionManager.Istanza.Logout();
        _viewModel.ImpostaStatoConnessione(false, "Disconnected.");
        MostraProfiloPilota(null);
        GridShell.Visibility = Visibility.Collapsed;
        AreaLogin.Visibility = Visibility.Visible;
    }

    public async Task AvviaNuovoVoloAsync()
    {
        // The resume file is deleted first, so the old flight is no longer offered even if the
        // reset or polling fails.
        RipristinoVolo.Elimina();
        PreparaNuovoVolo();
        await _viewModel.RiavviaPianoVoloPollingAsync(_flightStateManager);
    }

    /// <summary>
    /// True while the PIREP is not concluded and the OOOI manager or view model has a phase, or the
    /// flight is already closed.
    /// </summary>
    private bool CeUnVoloDaProteggere =>
        !_viewModel.PirepConcluso &&
        (_flightStateManager.FaseCorrente != default || _viewModel.FaseVolo != default || _viewModel.VoloChiuso);

    private void SalvaPuntoDiRipresa()
    {
        // Nothing is written before a flight has any phase, and nothing after its PIREP is
        // concluded.
        if (!CeUnVoloDaProteggere)
        {
            return;
        }
        // Snapshot of the view model, OOOI manager and recorder, tagged with pilot, session and
        // client version.
        RipristinoVolo.Salva(new VoloRipristinabile
        {
            SalvatoUtc = DateTime.UtcNow,
            VersioneClient = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
            IdPilota = SessionManager.Istanza.PilotId,
            IdSessione = _viewModel.IdSessioneVolo,
            Volo = _viewModel.CatturaRipristino(),
            Oooi = _flightStateManager.CatturaRipristino(),
            ScatolaNera = _recorderService.CatturaRipristino()
        });
    }

    private bool ProponiRipresaVolo()
    {
        // Reads only a resume file saved for the signed-in pilot.
        var ripresa = RipristinoVolo.Leggi(SessionManager.Istanza.PilotId);
        if (ripresa == null)
        {
            return false;
        }
        // A flight whose PIREP was concluded has nothing to resume, so its file is deleted.
        if (ripresa.Volo.PirepConcluso)
        {
            RipristinoVolo.Elimina();
            return false;
        }
        // Only an explicit false result discards the saved flight and resets; any other dialog
        // result resumes it.
        if (new RipresaVoloWindow(ripresa) { Owner = this }.ShowDialog() == false)
        {
            RipristinoVolo.Elimina();
            PreparaNuovoVolo();
            return false;
        }
        RiprendiVolo(ripresa);
        return true;
    }

    private void RiprendiVolo(VoloRipristinabile ripresa)
    {
        // Phases the flight had already reached are marked as announced, so the reminder does not
        // repeat them.
        _promemoriaStato.SegnalaFasiGiaAnnunciate(ripresa.Volo.Fase);
        _flightStateManager.ApplicaRipristino(ripresa.Oooi);
        _recorderService.ApplicaRipristino(ripresa.ScatolaNera);
        // A default OOOI phase leaves the recorder with no phase, as after a reset.
        _recorderService.FaseOOOI = ripresa.Oooi.Fase != default ? ripresa.Oooi.Fase : null;
        _viewModel.ApplicaRipristino(ripresa);
        _viewModel.AggiungiRigaLog(
            $"Flight resumed after an interruption (recording stopped at {ripresa.SalvatoUtc:HH:mm:ss}Z). Data recorded between that moment and the " +
            "interruption could not be recovered.",
            DateTime.UtcNow);
        // Saves again right away, so the file reflects the resumed state and time.
        SalvaPuntoDiRipresa();
    }

    public void PreparaNuovoVolo()
    {
        _viewModel.ReimpostaVolo();
        _recorderService.Reimposta();
        _flightStateManager.Reimposta();
        // The OOOI reset raises no PhaseChanged, so the recorder's phase is cleared here.
        _recorderService.FaseOOOI = null;
        _vistaLiveMap.Reimposta();
        _monitorAtc.Reimposta();
        _promemoriaStato.Reimposta();
        // The cached packets and live-send state go back to their initial values, as at a new
        // connection.
        _ultimoDatiVoloPerStatoVolo = null;
        _ultimoDatiOOOI = null;
        _pruaUltimoInvioLive = null;
        _istanteUltimoInvioLive = DateTime.MinValue;
        _invioLiveInCorso = false;
    }

    private async Task ConnettiConRiprovaAsync(CancellationToken token)
    {
        _viewModel.ImpostaStatoConnessione(false, "Searching for Microsoft Flight Simulator...");
        var handle = new WindowInteropHelper(this).Handle;
        // Each pass tries a connection. If the simulator is not running the constructor throws a
        // COMException, and the loop waits 5 s: attempts run at about 0, 5 and 10 seconds until
        // one succeeds or the token is cancelled.
        while (!token.IsCancellationRequested)
        {
            try
            {
                InizializzaSimConnect(handle);
                return;
            }
            catch (COMException)
            {
                _viewModel.ImpostaStatoConnessione(false, "MSFS not found. Retrying in 5 seconds...");
            }

            try
            {
                // The token cancels the wait as well, so logout or close ends the loop within the
                // delay.
                await Task.Delay(TimeSpan.FromSeconds(5), token);
            }
            catch (TaskCanceledException)
            {
                _viewModel.ImpostaStatoConnessione(false, "Connection cancelled.");
                return;
            }
        }
    }

    private void InizializzaSimConnect(IntPtr handleFinestra)
    {
        // Per-connection state is cleared before the new connection, so no cached data, profile or
        // exception keys carry over from the last session.
        _ultimoDatiVoloPerStatoVolo = null;
        _ultimoDatiOOOI = null;
        _pruaUltimoInvioLive = null;
        _istanteUltimoInvioLive = DateTime.MinValue;
        _invioLiveInCorso = false;
        _profiloVelivolo = new DefaultAircraftProfile();
        _gruppiDipendentiAttivati = false;
        _timerFallbackIdentita.Stop();
        _eccezioniLoggate.Clear();
        _gruppiDisallineatiSegnalati.Clear();
        _nomeVariabilePerSendId.Clear();

        // Passing the window handle and message ID makes SimConnect signal new data by posting
        // that message to this window.
        _simConnect = new SimConnect(NomeClient, handleFinestra, WM_USER_SIMCONNECT, null, 0);
        _simConnect.OnRecvOpen += SimConnect_OnRecvOpen;
        _simConnect.OnRecvQuit += SimConnect_OnRecvQuit;
        _simConnect.OnRecvException += SimConnect_OnRecvException;
        _simConnect.OnRecvSimobjectData += SimConnect_OnRecvSimobjectData;
        _simConnect.OnRecvEvent += SimConnect_OnRecvEvent;
        _simConnect.OnRecvClientData += SimConnect_OnRecvClientData;

        // The core definition is registered before the first request. The message service and the
        // event subscriptions then attach to the same connection.
        RegistraDataDefinition();
        _servizioMessaggi.CollegaSimConnect(_simConnect);
        _servizioMessaggi.Avvia();
        _istanteInizioPausa = null;
        SottoscriviEventiSistema();

        // The core group is sent on each simulator frame in which a value changes.
        _simConnect.RequestDataOnSimObject(DataRequestId.DatiVolo, DataDefinitionId.DatiVolo,
            SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
        _viewModel.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.Core);

        // The title request and its 5 s fallback come last, so the dependent groups are registered
        // only after the core group is in place.
        RichiediIdentitaVelivolo();
        _timerLiveTracking.Start();
        _recorderService.Avvia();
        _timerPunteggio.Start();
        _monitorAtc.Avvia();
        _promemoriaStato.Avvia();
    }

    private void RichiediIdentitaVelivolo()
    {
        if (_simConnect == null)
        {
            return;
        }
        _simConnect.AddToDataDefinition(DataDefinitionIdIdentita.IdentitaVelivolo, "TITLE", null,
            SIMCONNECT_DATATYPE.STRING256, 0, SimConnect.SIMCONNECT_UNUSED);
        _simConnect.RegisterDataDefineStruct<IdentitaVelivolo>(DataDefinitionIdIdentita.IdentitaVelivolo);
        _simConnect.RequestDataOnSimObject(DataRequestIdIdentita.IdentitaVelivolo, DataDefinitionIdIdentita.IdentitaVelivolo,
            SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
        _viewModel.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.Identita);
        // If no identity reply arrives within 5 seconds, the tick registers the dependent groups
        // with the default profile.
        _timerFallbackIdentita.Start();
    }

    private void TimerFallbackIdentita_Tick(object? sender, EventArgs e)
    {
        _timerFallbackIdentita.Stop();
        _viewModel.AggiungiRigaLog("[Profile] Identity request timed out, falling back to Default profile.", DateTime.UtcNow);
        // Stops the timer so the fallback fires once.
        AttivaGruppiDipendentiDalProfilo();
    }

    private void AttivaGruppiDipendentiDalProfilo()
    {
        if (_gruppiDipendentiAttivati)
        {
            return;
        }
        // Set before registering, so a late identity reply after the fallback does not register
        // every group a second time.
        _gruppiDipendentiAttivati = true;
        _timerFallbackIdentita.Stop();
        // Each group registers on its own: a rejected variable logs and skips only that group, and
        // the others still register.
        RegistraDataDefinitionEstesa();
        RegistraDataDefinitionOOOI();
        RegistraDataDefinitionProfilo();
        RegistraDataDefinitionProfiloSensori();
        RegistraDataDefinitionProfiloAvionica();
        RegistraDataDefinitionProfiloTransponder();
        RegistraDataDefinitionSpoiler();
        RegistraDataDefinitionProfiloApu();
        RegistraDataDefinitionViolazioni();
        RegistraDataDefinitionConduzione();
    }

    private void RegistraDataDefinitionConduzione()
    {
        if (_simConnect == null)
        {
            return;
        }
        (string Nome, string Unita, SIMCONNECT_DATATYPE Tipo)[] variabili =
        [
            ("KOHLSMAN SETTING MB:1", "millibars", SIMCONNECT_DATATYPE.FLOAT64),
            ("SEA LEVEL PRESSURE", "millibars", SIMCONNECT_DATATYPE.FLOAT64),
            ("AUTOPILOT ALTITUDE LOCK VAR", "feet", SIMCONNECT_DATATYPE.FLOAT64),
            ("AMBIENT IN CLOUD", "Bool", SIMCONNECT_DATATYPE.INT32),
            ("CG PERCENT", "percent", SIMCONNECT_DATATYPE.FLOAT64),
            ("CG FWD LIMIT", "percent", SIMCONNECT_DATATYPE.FLOAT64),
            ("CG AFT LIMIT", "percent", SIMCONNECT_DATATYPE.FLOAT64),
            ("ATC RUNWAY DISTANCE", "meters", SIMCONNECT_DATATYPE.FLOAT64),
            ("MACH MAX OPERATE", "mach", SIMCONNECT_DATATYPE.FLOAT64),
            ("AIRSPEED MACH", "mach", SIMCONNECT_DATATYPE.FLOAT64)
        ];
        // Shared by every group method: the variables are added one by one with send-ID tracking,
        // in the same order as the target struct's fields. The first synchronous rejection
        // abandons the whole group, with no struct or request registered.
        foreach (var (nome, unita, tipo) in variabili)
        {
            try
            {
                RegistraVariabileTracciata(DataDefinitionIdConduzione.DatiConduzione, nome, unita, tipo);
            }
            catch (COMException)
            {
                _viewModel.AggiungiRigaLog("[SimConnect] \"" + nome + "\" rejected: flight-conduct group unavailable this session.", DateTime.UtcNow);
                return;
            }
        }
        try
        {
            // A failure here leaves the group unrequested and unreported. A later asynchronous
            // rejection is caught instead by the field-count check in PacchettoAllineato.
            _simConnect.RegisterDataDefineStruct<DatiConduzione>(DataDefinitionIdConduzione.DatiConduzione);
            _simConnect.RequestDataOnSimObject(DataRequestIdConduzione.DatiConduzione, DataDefinitionIdConduzione.DatiConduzione,
                SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            _viewModel.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.Conduzione);
        }
        catch (COMException)
        {
        }
    }

    private void RegistraDataDefinitionViolazioni()
    {
        if (_simConnect == null)
        {
            return;
        }
        (string Nome, string Unita, SIMCONNECT_DATATYPE Tipo)[] variabili =
        [
            ("IS SLEW ACTIVE", "Bool", SIMCONNECT_DATATYPE.INT32),
            ("GEAR SPEED EXCEEDED", "Bool", SIMCONNECT_DATATYPE.INT32),
            ("FLAP SPEED EXCEEDED", "Bool", SIMCONNECT_DATATYPE.INT32),
            ("AIRSPEED BARBER POLE", "knots", SIMCONNECT_DATATYPE.FLOAT64),
            ("CRASH FLAG", "number", SIMCONNECT_DATATYPE.INT32),
            ("TIME OF DAY", "number", SIMCONNECT_DATATYPE.INT32)
        ];
        // Same pattern as the other groups, with the fixed variable list of the violations group.
        foreach (var (nome, unita, tipo) in variabili)
        {
            try
            {
                RegistraVariabileTracciata(DataDefinitionIdViolazioni.DatiViolazioni, nome, unita, tipo);
            }
            catch (COMException)
            {
                _viewModel.AggiungiRigaLog("[SimConnect] \"" + nome + "\" rejected: violations group unavailable this session.", DateTime.UtcNow);
                return;
            }
        }
        try
        {
            // Requested on each simulator frame in which a value changes, like the other groups.
            _simConnect.RegisterDataDefineStruct<DatiViolazioni>(DataDefinitionIdViolazioni.DatiViolazioni);
            _simConnect.RequestDataOnSimObject(DataRequestIdViolazioni.DatiViolazioni, DataDefinitionIdViolazioni.DatiViolazioni,
                SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            _viewModel.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.Violazioni);
        }
        catch (COMException)
        {
        }
    }

    private void RegistraDataDefinitionProfiloApu()
    {
        if (_simConnect == null)
        {
            return;
        }
        // The APU variable comes from the active profile, so the name differs between aircraft
        // types.
        var apu = _profiloVelivolo.GetApuVar();
        _viewModel.AggiungiRigaLog($"[Profile] Registering profile-APU group with \"{_profiloVelivolo.Nome}\" (APU: {apu.Nome}).", DateTime.UtcNow);
        try
        {
            // The group holds one variable, so a rejection drops the whole group.
            RegistraVariabileTracciata(DataDefinitionIdProfiloApu.DatiProfiloApu, apu.Nome, apu.Unita, apu.Tipo);
        }
        catch (COMException)
        {
            _viewModel.AggiungiRigaLog("[Profile] \"" + apu.Nome + "\" rejected by SimConnect: profile-APU group unavailable this session.", DateTime.UtcNow);
            return;
        }
        try
        {
            _simConnect.RegisterDataDefineStruct<DatiProfiloApu>(DataDefinitionIdProfiloApu.DatiProfiloApu);
            _simConnect.RequestDataOnSimObject(DataRequestIdProfiloApu.DatiProfiloApu, DataDefinitionIdProfiloApu.DatiProfiloApu,
                SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            _viewModel.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.Apu);
        }
        catch (COMException)
        {
        }
    }

    private void RegistraDataDefinitionEstesa()
    {
        if (_simConnect == null)
        {
            return;
        }
        // Radio height is declared in the user's altitude unit and takes effect only at the next
        // connection.
        var preferenze = SessionManager.Istanza.Preferenze;
        (string Nome, string Unita, SIMCONNECT_DATATYPE Tipo)[] variabili =
        [
            ("APU PCT RPM", "percent", SIMCONNECT_DATATYPE.FLOAT64),
            ("FLAPS HANDLE INDEX", "number", SIMCONNECT_DATATYPE.FLOAT64),
            ("ENG FUEL FLOW PPH:1", "pounds per hour", SIMCONNECT_DATATYPE.FLOAT64),
            ("LIGHT NAV", "Bool", SIMCONNECT_DATATYPE.INT32),
            ("LIGHT TAXI", "Bool", SIMCONNECT_DATATYPE.INT32),
            ("LIGHT LOGO", "Bool", SIMCONNECT_DATATYPE.INT32),
            ("AMBIENT WIND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64),
            ("AMBIENT WIND DIRECTION", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
            ("AMBIENT TEMPERATURE", "celsius", SIMCONNECT_DATATYPE.FLOAT64),
            ("G FORCE", "GForce", SIMCONNECT_DATATYPE.FLOAT64),
            ("PLANE PITCH DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
            ("PLANE BANK DEGREES", "degrees", SIMCONNECT_DATATYPE.FLOAT64),
            ("AIRSPEED TRUE", "knots", SIMCONNECT_DATATYPE.FLOAT64),
            ("RADIO HEIGHT", preferenze.UnitaSimConnectAltitudine, SIMCONNECT_DATATYPE.FLOAT64)
        ];
        // Same per-variable registration as the other groups; the order must match the DatiEstesi
        // fields.
        foreach (var (nome, unita, tipo) in variabili)
        {
            try
            {
                RegistraVariabileTracciata(DataDefinitionIdEsteso.DatiEstesi, nome, unita, tipo);
            }
            catch (COMException)
            {
                _viewModel.AggiungiRigaLog("[SimConnect] \"" + nome + "\" rejected: extended group unavailable this session.", DateTime.UtcNow);
                return;
            }
        }
        try
        {
            _simConnect.RegisterDataDefineStruct<DatiEstesi>(DataDefinitionIdEsteso.DatiEstesi);
            _simConnect.RequestDataOnSimObject(DataRequestIdEsteso.DatiEstesi, DataDefinitionIdEsteso.DatiEstesi,
                SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            _viewModel.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.Esteso);
        }
        catch (COMException)
        {
        }
    }

    private void RegistraDataDefinitionProfilo()
    {
        if (_simConnect == null)
        {
            return;
        }
        // The two autopilot variables and the seatbelt variable all come from the active profile.
        var autopilota = _profiloVelivolo.GetAutopilotVar();
        var autopilota2 = _profiloVelivolo.GetAutopilot2Var();
        var cinture = _profiloVelivolo.GetSeatbeltsVar();
        _viewModel.AggiungiRigaLog(
            $"[Profile] Registering profile group with \"{_profiloVelivolo.Nome}\" (AP1: {autopilota.Nome}, AP2: {autopilota2.Nome}, Seatbelts: {cinture.Nome}).",
            DateTime.UtcNow);
        (string Nome, string Unita, SIMCONNECT_DATATYPE Tipo)[] variabili =
        [
            (autopilota.Nome, autopilota.Unita, autopilota.Tipo),
            (autopilota2.Nome, autopilota2.Unita, autopilota2.Tipo),
            (cinture.Nome, cinture.Unita, cinture.Tipo)
        ];
        // The first rejected profile variable drops the whole profile group.
        foreach (var (nome, unita, tipo) in variabili)
        {
            try
            {
                RegistraVariabileTracciata(DataDefinitionIdProfilo.DatiProfilo, nome, unita, tipo);
            }
            catch (COMException)
            {
                _viewModel.AggiungiRigaLog("[Profile] \"" + nome + "\" rejected by SimConnect: profile group unavailable this session.", DateTime.UtcNow);
                return;
            }
        }
        try
        {
            _simConnect.RegisterDataDefineStruct<DatiProfilo>(DataDefinitionIdProfilo.DatiProfilo);
            _simConnect.RequestDataOnSimObject(DataRequestIdProfilo.DatiProfilo, DataDefinitionIdProfilo.DatiProfilo,
                SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            _viewModel.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.Profilo);
        }
        catch (COMException)
        {
        }
    }

    private void RegistraDataDefinitionProfiloSensori()
    {
        if (_simConnect == null)
        {
            return;
        }
        var n1 = _profiloVelivolo.GetEngineN1Var();
        // The pressure variable is requested in the unit chosen in the preferences.
        var pressione = _profiloVelivolo.GetBarometricPressureVar(SessionManager.Istanza.Preferenze.UnitaSimConnectPressione);
        _viewModel.AggiungiRigaLog(
            $"[Profile] Registering profile-sensors group with \"{_profiloVelivolo.Nome}\" (N1: {n1.Nome}, Pressure: {pressione.Nome}).",
            DateTime.UtcNow);
        (string Nome, string Unita, SIMCONNECT_DATATYPE Tipo)[] variabili =
        [
            (n1.Nome, n1.Unita, n1.Tipo),
            (pressione.Nome, pressione.Unita, pressione.Tipo)
        ];
        foreach (var (nome, unita, tipo) in variabili)
        {
            try
            {
                // Same tracked registration; the order must match the DatiProfiloSensori fields.
                RegistraVariabileTracciata(DataDefinitionIdProfiloSensori.DatiProfiloSensori, nome, unita, tipo);
            }
            catch (COMException)
            {
                _viewModel.AggiungiRigaLog("[Profile] \"" + nome + "\" rejected by SimConnect: profile-sensors group unavailable this session.", DateTime.UtcNow);
                return;
            }
        }
        try
        {
            _simConnect.RegisterDataDefineStruct<DatiProfiloSensori>(DataDefinitionIdProfiloSensori.DatiProfiloSensori);
            _simConnect.RequestDataOnSimObject(DataRequestIdProfiloSensori.DatiProfiloSensori, DataDefinitionIdProfiloSensori.DatiProfiloSensori,
                SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            _viewModel.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.Sensori);
        }
        catch (COMException)
        {
        }
    }

    private void RegistraDataDefinitionProfiloAvionica()
    {
        if (_simConnect == null)
        {
            return;
        }
        // The approach-mode variable comes from the active profile.
        var avvicinamento = _profiloVelivolo.GetApproachModeVar();
        _viewModel.AggiungiRigaLog($"[Profile] Registering profile-avionics group with \"{_profiloVelivolo.Nome}\" (APPR: {avvicinamento.Nome}).", DateTime.UtcNow);
        try
        {
            RegistraVariabileTracciata(DataDefinitionIdProfiloAvionica.DatiProfiloAvionica, avvicinamento.Nome, avvicinamento.Unita, avvicinamento.Tipo);
        }
        catch (COMException)
        {
            _viewModel.AggiungiRigaLog("[Profile] \"" + avvicinamento.Nome + "\" rejected by SimConnect: profile-avionics group unavailable this session.", DateTime.UtcNow);
            return;
        }
        try
        {
            _simConnect.RegisterDataDefineStruct<DatiProfiloAvionica>(DataDefinitionIdProfiloAvionica.DatiProfiloAvionica);
            _simConnect.RequestDataOnSimObject(DataRequestIdProfiloAvionica.DatiProfiloAvionica, DataDefinitionIdProfiloAvionica.DatiProfiloAvionica,
                SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            _viewModel.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.Avionica);
        }
        catch (COMException)
        {
        }
    }

    private void RegistraDataDefinitionProfiloTransponder()
    {
        if (_simConnect == null)
        {
            return;
        }
        var transponder = _profiloVelivolo.GetTransponderVar();
        // The decoding flag reaches the recorder and view model before registration, so both read
        // the squawk as the profile encodes it.
        _recorderService.TransponderCodiceGiaDecimale = _profiloVelivolo.TransponderCodiceGiaDecimale;
        _viewModel.TransponderCodiceGiaDecimale = _profiloVelivolo.TransponderCodiceGiaDecimale;
        _viewModel.AggiungiRigaLog($"[Profile] Registering profile-transponder group with \"{_profiloVelivolo.Nome}\" (Squawk: {transponder.Nome}).", DateTime.UtcNow);
        try
        {
            // A single-variable group, so its rejection drops the group.
            RegistraVariabileTracciata(DataDefinitionIdProfiloTransponder.DatiProfiloTransponder, transponder.Nome, transponder.Unita, transponder.Tipo);
        }
        catch (COMException)
        {
            _viewModel.AggiungiRigaLog("[Profile] \"" + transponder.Nome + "\" rejected by SimConnect: profile-transponder group unavailable this session.", DateTime.UtcNow);
            return;
        }
        try
        {
            _simConnect.RegisterDataDefineStruct<DatiProfiloTransponder>(DataDefinitionIdProfiloTransponder.DatiProfiloTransponder);
            _simConnect.RequestDataOnSimObject(DataRequestIdProfiloTransponder.DatiProfiloTransponder, DataDefinitionIdProfiloTransponder.DatiProfiloTransponder,
                SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            _viewModel.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.Transponder);
        }
        catch (COMException)
        {
        }
    }

    private void RegistraDataDefinitionSpoiler()
    {
        if (_simConnect == null)
        {
            return;
        }
        var leva = _profiloVelivolo.GetSpoilerHandleVar();
        var armati = _profiloVelivolo.GetSpoilersArmedVar();
        // The profile's handle encoding reaches the recorder and view model before the packets
        // arrive.
        _recorderService.CodificaLevaSpoiler = _profiloVelivolo.CodificaLeva;
        _viewModel.CodificaLevaSpoiler = _profiloVelivolo.CodificaLeva;
        _viewModel.AggiungiRigaLog(
            $"[Profile] Registering spoiler group with \"{_profiloVelivolo.Nome}\" (Handle: {leva.Nome} [{_profiloVelivolo.CodificaLeva}], Armed: {armati.Nome}).",
            DateTime.UtcNow);
        (string Nome, string Unita, SIMCONNECT_DATATYPE Tipo)[] variabili =
        [
            (leva.Nome, leva.Unita, leva.Tipo),
            ("SPOILERS LEFT POSITION", "percent", SIMCONNECT_DATATYPE.FLOAT64),
            ("SPOILERS RIGHT POSITION", "percent", SIMCONNECT_DATATYPE.FLOAT64),
            (armati.Nome, armati.Unita, armati.Tipo),
            ("SPOILER AVAILABLE", "Bool", SIMCONNECT_DATATYPE.INT32)
        ];
        foreach (var (nome, unita, tipo) in variabili)
        {
            try
            {
                RegistraVariabileTracciata(DataDefinitionIdSpoiler.DatiSpoiler, nome, unita, tipo);
            }
            catch (COMException)
            {
                _viewModel.AggiungiRigaLog("[Profile] \"" + nome + "\" rejected by SimConnect: spoiler group unavailable this session.", DateTime.UtcNow);
                return;
            }
        }
        try
        {
            _simConnect.RegisterDataDefineStruct<DatiSpoiler>(DataDefinitionIdSpoiler.DatiSpoiler);
            _simConnect.RequestDataOnSimObject(DataRequestIdSpoiler.DatiSpoiler, DataDefinitionIdSpoiler.DatiSpoiler,
                SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            _viewModel.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.Spoiler);
        }
        catch (COMException)
        {
        }
    }

    private void RegistraDataDefinitionOOOI()
    {
        if (_simConnect == null)
        {
            return;
        }
        // Both weights are declared in the user's weight unit, the same unit as the core fuel
        // weight. AggiornaFlightStateManager subtracts one from the other.
        var unitaPeso = SessionManager.Istanza.Preferenze.UnitaSimConnectPeso;
        (string Nome, string Unita, SIMCONNECT_DATATYPE Tipo)[] variabili =
        [
            ("BRAKE PARKING POSITION", "Bool", SIMCONNECT_DATATYPE.INT32),
            ("PUSHBACK STATE", "number", SIMCONNECT_DATATYPE.INT32),
            ("TOTAL WEIGHT", unitaPeso, SIMCONNECT_DATATYPE.FLOAT64),
            ("FUEL TOTAL QUANTITY WEIGHT", unitaPeso, SIMCONNECT_DATATYPE.FLOAT64)
        ];
        // The first rejected OOOI variable drops the group, and the state manager then never gets
        // a snapshot.
        foreach (var (nome, unita, tipo) in variabili)
        {
            try
            {
                RegistraVariabileTracciata(DataDefinitionIdOOOI.DatiOOOI, nome, unita, tipo);
            }
            catch (COMException)
            {
                _viewModel.AggiungiRigaLog("[SimConnect] \"" + nome + "\" rejected: OOOI group unavailable this session.", DateTime.UtcNow);
                return;
            }
        }
        try
        {
            _simConnect.RegisterDataDefineStruct<DatiOOOI>(DataDefinitionIdOOOI.DatiOOOI);
            _simConnect.RequestDataOnSimObject(DataRequestIdOOOI.DatiOOOI, DataDefinitionIdOOOI.DatiOOOI,
                SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);
            _viewModel.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.OOOI);
        }
        catch (COMException)
        {
        }
    }

    private void AggiornaFlightStateManager()
    {
        // Runs on each core or OOOI packet once both have arrived, joining the latest of each even
        // when they come from different frames.
        if (_ultimoDatiVoloPerStatoVolo is not { } dati || _ultimoDatiOOOI is not { } datiOooi)
        {
            return;
        }
        var istantanea = new FlightStateSnapshot
        {
            ParkingBrakeSet = datiOooi.FrenoStazionamento != 0,
            PushbackActive = datiOooi.StatoPushback != 3,
            AnyEngineRunning = dati.Motore1Acceso != 0 || dati.Motore2Acceso != 0 || dati.Motore3Acceso != 0 || dati.Motore4Acceso != 0,
            AllEnginesOff = dati.Motore1Acceso == 0 && dati.Motore2Acceso == 0 && dati.Motore3Acceso == 0 && dati.Motore4Acceso == 0,
            SimOnGround = dati.SimOnGround != 0,
            GroundSpeedKt = dati.VelocitaAlSuolo,
            FuelTotalWeight = dati.CarburanteTotalePeso,
            TotalWeight = datiOooi.PesoTotale,
            ZeroFuelWeight = datiOooi.PesoTotale - dati.CarburanteTotalePeso
        };
        _flightStateManager.Aggiorna(istantanea);
    }

    private void RegistraDataDefinition()
    {
        if (_simConnect == null)
        {
            return;
        }

        // The core variables are added without send-ID tracking, so an exception for one of them
        // is logged as "variable unknown".
        void Aggiungi(string nome, string? unita, SIMCONNECT_DATATYPE tipo) =>
            _simConnect.AddToDataDefinition(DataDefinitionId.DatiVolo, nome, unita, tipo, 0, SimConnect.SIMCONNECT_UNUSED);

        // The registration order below must match the field order of DatiVolo. Altitude and fuel
        // weight use the units from the preferences at connection time.
        Aggiungi("INDICATED ALTITUDE", SessionManager.Istanza.Preferenze.UnitaSimConnectAltitudine, SIMCONNECT_DATATYPE.FLOAT64);
        Aggiungi("PLANE LATITUDE", "degrees latitude", SIMCONNECT_DATATYPE.FLOAT64);
        Aggiungi("PLANE LONGITUDE", "degrees longitude", SIMCONNECT_DATATYPE.FLOAT64);
        Aggiungi("SIM ON GROUND", "Bool", SIMCONNECT_DATATYPE.INT32);
        Aggiungi("ENG COMBUSTION:1", "Bool", SIMCONNECT_DATATYPE.INT32);
        Aggiungi("ENG COMBUSTION:2", "Bool", SIMCONNECT_DATATYPE.INT32);
        Aggiungi("ENG COMBUSTION:3", "Bool", SIMCONNECT_DATATYPE.INT32);
        Aggiungi("ENG COMBUSTION:4", "Bool", SIMCONNECT_DATATYPE.INT32);
        Aggiungi("VERTICAL SPEED", "feet per minute", SIMCONNECT_DATATYPE.FLOAT64);
        Aggiungi("GROUND VELOCITY", "knots", SIMCONNECT_DATATYPE.FLOAT64);
        Aggiungi("AIRSPEED INDICATED", "knots", SIMCONNECT_DATATYPE.FLOAT64);
        Aggiungi("GEAR HANDLE POSITION", "Bool", SIMCONNECT_DATATYPE.INT32);
        Aggiungi("TRAILING EDGE FLAPS LEFT PERCENT", "percent", SIMCONNECT_DATATYPE.FLOAT64);
        Aggiungi("LIGHT BEACON", "Bool", SIMCONNECT_DATATYPE.INT32);
        Aggiungi("LIGHT LANDING", "Bool", SIMCONNECT_DATATYPE.INT32);
        Aggiungi("LIGHT STROBE", "Bool", SIMCONNECT_DATATYPE.INT32);
        Aggiungi("OVERSPEED WARNING", "Bool", SIMCONNECT_DATATYPE.INT32);
        Aggiungi("STALL WARNING", "Bool", SIMCONNECT_DATATYPE.INT32);
        Aggiungi("PLANE HEADING DEGREES MAGNETIC", "degrees", SIMCONNECT_DATATYPE.FLOAT64);
        Aggiungi("FUEL TOTAL QUANTITY", "gallons", SIMCONNECT_DATATYPE.FLOAT64);
        // Each tank quantity is added in gallons, in a fixed order after the total quantity.
        foreach (var serbatoio in new[]
                 {
                     "FUEL TANK CENTER QUANTITY", "FUEL TANK CENTER2 QUANTITY", "FUEL TANK CENTER3 QUANTITY",
                     "FUEL TANK LEFT MAIN QUANTITY", "FUEL TANK RIGHT MAIN QUANTITY",
                     "FUEL TANK LEFT AUX QUANTITY", "FUEL TANK RIGHT AUX QUANTITY",
                     "FUEL TANK LEFT TIP QUANTITY", "FUEL TANK RIGHT TIP QUANTITY",
                     "FUEL TANK EXTERNAL1 QUANTITY", "FUEL TANK EXTERNAL2 QUANTITY"
                 })
        {
            Aggiungi(serbatoio, "gallons", SIMCONNECT_DATATYPE.FLOAT64);
        }
        Aggiungi("FUEL TOTAL QUANTITY WEIGHT", SessionManager.Istanza.Preferenze.UnitaSimConnectPeso, SIMCONNECT_DATATYPE.FLOAT64);
        Aggiungi("TITLE", null, SIMCONNECT_DATATYPE.STRING256);
        Aggiungi("ATC MODEL", null, SIMCONNECT_DATATYPE.STRING256);
        Aggiungi("ATC TYPE", null, SIMCONNECT_DATATYPE.STRING256);
        // Maps incoming packets of this definition onto DatiVolo, so data.dwData[0] can be cast to
        // it.
        _simConnect.RegisterDataDefineStruct<DatiVolo>(DataDefinitionId.DatiVolo);
    }

    private void SimConnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
    {
        _viewModel.ImpostaStatoConnessione(true, "Connected to " + data.szApplicationName);
    }

    private void SimConnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
    {
        // When the simulator quits, the connection is torn down and the retry loop starts again.
        ChiudiConnessione();
        _viewModel.ImpostaStatoConnessione(false, "Simulator closed.");
        AvviaConnessioneAutomatica();
    }

    private void RegistraVariabileTracciata(Enum idDefinizione, string nome, string unita, SIMCONNECT_DATATYPE tipo)
    {
        if (_simConnect == null)
        {
            return;
        }
        _simConnect.AddToDataDefinition(idDefinizione, nome, unita, tipo, 0, SimConnect.SIMCONNECT_UNUSED);
        // The send ID of the AddToDataDefinition call just made, and the same ID an asynchronous
        // exception reports in dwSendID.
        var idInvio = _simConnect.GetLastSentPacketID();
        // Assignment rather than Add, so a repeated ID overwrites its entry instead of throwing.
        _nomeVariabilePerSendId[idInvio] = nome;
    }

    private bool PacchettoAllineato<T>(SIMCONNECT_RECV_SIMOBJECT_DATA data, string nomeGruppo)
    {
        // The expected count is the struct's public instance fields. A five-field struct that
        // receives four values, after one variable was rejected asynchronously, has its packets
        // dropped, because the fields would shift.
        var attesi = ConteggioCampi<T>.Valore;
        if (data.dwDefineCount == attesi)
        {
            return true;
        }
        if (_gruppiDisallineatiSegnalati.Add(nomeGruppo))
        {
            _viewModel.AggiungiRigaLog(
                $"[SimConnect] Group \"{nomeGruppo}\" MISALIGNED: {data.dwDefineCount} values received, {attesi} expected. " +
                "Packets discarded this session (a variable was rejected asynchronously - see the preceding exception for its name).",
                DateTime.UtcNow);
        }
        return false;
    }

    private void SimConnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
    {
        var eccezione = (SIMCONNECT_EXCEPTION)data.dwException;
        // While connected, each distinct exception and variable pair is logged once. Before the
        // connection is confirmed, an exception sets a disconnected status instead.
        if (_viewModel.Connesso)
        {
            var variabileNota = _nomeVariabilePerSendId.TryGetValue(data.dwSendID, out var nomeVariabile);
            if (_eccezioniLoggate.Add($"{eccezione}|{nomeVariabile ?? "?"}"))
            {
                var dettaglio = variabileNota
                    ? " (variable: \"" + nomeVariabile + "\")"
                    : " (variable unknown: group registered without send-ID tracking)";
                _viewModel.AggiungiRigaLog($"[SimConnect] Exception: {eccezione}{dettaglio}", DateTime.UtcNow);
            }
            return;
        }
        _viewModel.ImpostaStatoConnessione(false, $"SimConnect exception: {eccezione}");
    }

    private void SimConnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        // Packets are routed by request ID; each group is checked for field-count alignment before
        // the cast.
        if (data.dwRequestID == (uint)DataRequestId.DatiVolo)
        {
            if (!PacchettoAllineato<DatiVolo>(data, "core"))
            {
                return;
            }
            var dati = (DatiVolo)data.dwData[0];
            _viewModel.AggiornaDaDatiVolo(dati);
            // The heading-triggered send is checked on every core packet, before the map and ATC
            // see the position.
            ValutaInvioLivePerVirata(dati);
            // Altitude goes to feet before the ATC monitor and the map, whichever unit it was
            // declared in.
            _monitorAtc.AggiornaPosizione(dati.Latitudine, dati.Longitudine, dati.VelocitaAlSuolo,
                QuotaInPiedi(dati.Altitudine), dati.VelocitaVerticale, dati.SimOnGround != 0);
            _vistaLiveMap.UpdateMapPosition(dati.Latitudine, dati.Longitudine, dati.Direzione, QuotaInPiedi(dati.Altitudine));
            _recorderService.AggiornaNucleo(dati);
            var autonomia = _recorderService.Autonomia;
            _viewModel.AggiornaAutonomiaDebug(autonomia.Item1, autonomia.Item2);
            // The packet is cached before the state manager update that reads it.
            _ultimoDatiVoloPerStatoVolo = dati;
            AggiornaFlightStateManager();
            return;
        }
        if (data.dwRequestID == (uint)DataRequestIdEsteso.DatiEstesi)
        {
            if (!PacchettoAllineato<DatiEstesi>(data, "extended"))
            {
                return;
            }
            var datiEstesi = (DatiEstesi)data.dwData[0];
            _viewModel.AggiornaDaDatiEstesi(datiEstesi);
            _recorderService.AggiornaEsteso(datiEstesi);
            return;
        }
        if (data.dwRequestID == (uint)DataRequestIdOOOI.DatiOOOI)
        {
            if (!PacchettoAllineato<DatiOOOI>(data, "OOOI"))
            {
                return;
            }
            var datiOooi = (DatiOOOI)data.dwData[0];
            _viewModel.AggiornaDaDatiOOOI(datiOooi);
            _recorderService.AggiornaOOOI(datiOooi);
            // Cached for the snapshot joined with the latest core packet.
            _ultimoDatiOOOI = datiOooi;
            AggiornaFlightStateManager();
            return;
        }
        if (data.dwRequestID == (uint)DataRequestIdIdentita.IdentitaVelivolo)
        {
            // The one-shot title reply is not checked for alignment. It sets the profile, then
            // registers the dependent groups unless the fallback already did.
            var identita = (IdentitaVelivolo)data.dwData[0];
            _profiloVelivolo = AircraftProfileFactory.Risolvi(identita.Titolo);
            _servizioMessaggi.AggiornaVelivolo(identita.Titolo);
            _viewModel.AggiungiRigaLog("[Profile] \"" + identita.Titolo + "\" -> " + _profiloVelivolo.Nome, DateTime.UtcNow);
            _viewModel.SegnalaIdentitaRicevuta(_profiloVelivolo.Nome);
            AttivaGruppiDipendentiDalProfilo();
            return;
        }
        if (data.dwRequestID == (uint)DataRequestIdProfilo.DatiProfilo)
        {
            if (!PacchettoAllineato<DatiProfilo>(data, "profile"))
            {
                return;
            }
            var datiProfilo = (DatiProfilo)data.dwData[0];
            _viewModel.AggiornaDaDatiProfilo(datiProfilo);
            _recorderService.AggiornaProfilo(datiProfilo);
            return;
        }
        if (data.dwRequestID == (uint)DataRequestIdProfiloSensori.DatiProfiloSensori)
        {
            if (!PacchettoAllineato<DatiProfiloSensori>(data, "profile-sensors"))
            {
                return;
            }
            var datiSensori = (DatiProfiloSensori)data.dwData[0];
            _viewModel.AggiornaDaDatiProfiloSensori(datiSensori);
            _recorderService.AggiornaProfiloSensori(datiSensori);
            return;
        }
        if (data.dwRequestID == (uint)DataRequestIdProfiloAvionica.DatiProfiloAvionica)
        {
            if (!PacchettoAllineato<DatiProfiloAvionica>(data, "profile-avionics"))
            {
                return;
            }
            var datiAvionica = (DatiProfiloAvionica)data.dwData[0];
            _viewModel.AggiornaDaDatiProfiloAvionica(datiAvionica);
            _recorderService.AggiornaProfiloAvionica(datiAvionica);
            return;
        }
        if (data.dwRequestID == (uint)DataRequestIdProfiloTransponder.DatiProfiloTransponder)
        {
            if (!PacchettoAllineato<DatiProfiloTransponder>(data, "profile-transponder"))
            {
                return;
            }
            var datiTransponder = (DatiProfiloTransponder)data.dwData[0];
            _viewModel.AggiornaDaDatiProfiloTransponder(datiTransponder);
            _recorderService.AggiornaProfiloTransponder(datiTransponder);
            return;
        }
        if (data.dwRequestID == (uint)DataRequestIdSpoiler.DatiSpoiler)
        {
            if (!PacchettoAllineato<DatiSpoiler>(data, "spoiler"))
            {
                return;
            }
            var datiSpoiler = (DatiSpoiler)data.dwData[0];
            _viewModel.AggiornaDaDatiSpoiler(datiSpoiler);
            _recorderService.AggiornaSpoiler(datiSpoiler);
            return;
        }
        if (data.dwRequestID == (uint)DataRequestIdProfiloApu.DatiProfiloApu)
        {
            if (!PacchettoAllineato<DatiProfiloApu>(data, "profile-APU"))
            {
                return;
            }
            var datiApu = (DatiProfiloApu)data.dwData[0];
            _viewModel.AggiornaDaDatiProfiloApu(datiApu);
            _recorderService.AggiornaProfiloApu(datiApu);
            return;
        }
        if (data.dwRequestID == (uint)DataRequestIdViolazioni.DatiViolazioni)
        {
            if (!PacchettoAllineato<DatiViolazioni>(data, "violations"))
            {
                return;
            }
            var datiViolazioni = (DatiViolazioni)data.dwData[0];
            _viewModel.AggiornaDaDatiViolazioni(datiViolazioni);
            _recorderService.AggiornaViolazioni(datiViolazioni);
            return;
        }
        if (data.dwRequestID == (uint)DataRequestIdConduzione.DatiConduzione)
        {
            if (!PacchettoAllineato<DatiConduzione>(data, "flight-conduct"))
            {
                return;
            }
            var datiConduzione = (DatiConduzione)data.dwData[0];
            _viewModel.AggiornaDaDatiConduzione(datiConduzione);
            _recorderService.AggiornaConduzione(datiConduzione);
        }
    }

    private void SottoscriviEventiSistema()
    {
        if (_simConnect == null)
        {
            return;
        }
        try
        {
            // The two subscriptions are independent: a rejection of one is logged and the other is
            // still tried.
            _simConnect.SubscribeToSystemEvent(EventoSistema.Pausa, "Pause_EX1");
        }
        catch (COMException)
        {
            _viewModel.AggiungiRigaLog("[SimConnect] Pause_EX1 subscription rejected: pause events unavailable this session.", DateTime.UtcNow);
        }
        try
        {
            _simConnect.SubscribeToSystemEvent(EventoSistema.Collisione, "Crashed");
        }
        catch (COMException)
        {
            _viewModel.AggiungiRigaLog("[SimConnect] Crashed subscription rejected: crash events unavailable this session.", DateTime.UtcNow);
        }
    }

    private void SimConnect_OnRecvClientData(SimConnect sender, SIMCONNECT_RECV_CLIENT_DATA data)
    {
        _servizioMessaggi.GestisciDatiClient(data);
    }

    private void SimConnect_OnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT data)
    {
        // Event IDs outside the two subscriptions are ignored.
        switch ((EventoSistema)data.uEventID)
        {
            case EventoSistema.Pausa:
                GestisciPausa(data.dwData);
                return;
            case EventoSistema.Collisione:
                _viewModel.AggiungiRigaLog("[SimConnect] Crash reported by the simulator.", DateTime.UtcNow);
                // The crash is logged and recorded on the recorder in the same step.
                _recorderService.RegistraCollisione();
                return;
        }
    }

    private void GestisciPausa(uint stato)
    {
        // A non-zero state opens a pause only if none is open, and repeated non-zero states keep
        // the first start and kind. Paused at 12:00:00 and resumed at 12:00:45, 45 seconds are
        // recorded.
        if (stato != 0)
        {
            if (_istanteInizioPausa == null)
            {
                _istanteInizioPausa = DateTime.UtcNow;
                _generePausa = NomeGenerePausa(stato);
            }
            return;
        }
        // A zero state with no open pause records nothing. Because InizializzaSimConnect clears
        // the start, a pause spanning a reconnect is not recorded.
        if (_istanteInizioPausa is not { } inizioPausa)
        {
            return;
        }
        _istanteInizioPausa = null;
        _recorderService.RegistraPausa(DateTime.UtcNow - inizioPausa, _generePausa);
    }

    private static string NomeGenerePausa(uint stato)
    {
        // Bit value 4 decides the kind: 4 or 5 give "active", 1 gives "full".
        return (stato & 4) == 0 ? "full" : "active";
    }

    private void ChiudiConnessione()
    {
        // Timers and services stop first. The handlers are then detached and the connection
        // disposed, and it is set to null so WndProc ignores further messages.
        _timerLiveTracking.Stop();
        _timerFallbackIdentita.Stop();
        _timerPunteggio.Stop();
        _monitorAtc.Ferma();
        _promemoriaStato.Ferma();
        _recorderService.Ferma();
        _servizioMessaggi.Ferma();
        _servizioMessaggi.ScollegaSimConnect();
        if (_simConnect != null)
        {
            _simConnect.OnRecvOpen -= SimConnect_OnRecvOpen;
            _simConnect.OnRecvQuit -= SimConnect_OnRecvQuit;
            _simConnect.OnRecvException -= SimConnect_OnRecvException;
            _simConnect.OnRecvSimobjectData -= SimConnect_OnRecvSimobjectData;
            _simConnect.OnRecvClientData -= SimConnect_OnRecvClientData;
            _simConnect.Dispose();
            _simConnect = null;
        }
    }

    private static class ConteggioCampi<T>
    {
        /// <summary>
        /// Computed once for each struct type T and cached in the static field for later packets.
        /// </summary>
        public static readonly int Valore = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public).Length;
    }

    private enum EventoSistema
    {
        /// <summary>
        /// These values are the client event IDs used when subscribing and matched again in
        /// SimConnect_OnRecvEvent.
        /// </summary>
        Pausa,
        Collisione
    }

    /// <summary>
    /// Native layout: field order and types must stay as they are for PtrToStructure.
    /// </summary>
    private struct MINMAXINFO
    {
        public POINT Riservato;
        public POINT DimensioneMassima;
        public POINT PosizioneMassima;
        public POINT DimensioneMinimaTrascinamento;
        public POINT DimensioneMassimaTrascinamento;
    }

    /// <summary>
    /// Native layout: Dimensione must hold the structure size before the call.
    /// </summary>
    private struct MONITORINFO
    {
        /// <summary>
        /// Dimensione is the only field set before the call; the rest are filled by GetMonitorInfo.
        /// </summary>
        public int Dimensione;
        public RECT AreaMonitor;
        /// <summary>
        /// The work area excludes space reserved by the system, such as the taskbar.
        /// </summary>
        public RECT AreaDiLavoro;
        public int Flag;
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }

    private struct RECT
    {
        /// <summary>
        /// Edges in screen pixels; width is Destra minus Sinistra, and height is Basso minus Alto.
        /// </summary>
        public int Sinistra;
        public int Alto;
        public int Destra;
        public int Basso;
    }
}
