/*
 * Drives FlightDataViewModel the way the main window does: login, flight-plan polling, simulator
 * packets, live position reports, scoring and the debug view's groups and indicators, all checked
 * against the backend that Supporto starts. xUnit creates a fresh instance for each test, so every
 * test gets its own view model and FlightStateManager. The "Sessione" collection keeps these tests
 * from running alongside others that share SessionManager.Istanza and the saved preferences. Tests
 * that change preferences put the defaults back in finally, so later tests see default units.
 */
using System.ComponentModel;
using Quasavia.Models;
using Quasavia.Services;
using Quasavia.ViewModels;

namespace Quasavia.Tests;

/// <summary>The view model as MainWindow drives it, against the replacement backend.</summary>
[Collection("Sessione")]
public sealed class FlightDataViewModelTests
{
    /// <summary>
    /// A fresh instance for each test, so phases, groups and the score never carry over between
    /// tests.
    /// </summary>
    private readonly FlightDataViewModel _vm = new();
    private readonly FlightStateManager _oooi = new();

    /// <summary>
    /// Ground speed also serves as indicated speed. Position, the 12000 ft altitude and the A320
    /// type are fixed, and later assertions read them back through the live position report and
    /// TipoIcaoCorrente.
    /// </summary>
    private static DatiVolo Dati(bool aTerra, double gs, double vs = 0, bool motori = true) => new()
    {
        SimOnGround = aTerra ? 1 : 0, VelocitaAlSuolo = gs, VelocitaIndicata = gs, VelocitaVerticale = vs,
        Motore1Acceso = motori ? 1 : 0, Latitudine = 44.85, Longitudine = 9.42, Altitudine = 12000,
        Direzione = 150, CarburanteTotalePeso = 4100, ModelloAtc = "A320"
    };

    [Fact]
    public async Task IlPianoArrivaUnaVoltaPerPianoNelleUnitaDelPilota()
    {
        await Supporto.AccediAsync(new AcarsApiClient(), "mrossi", "volare");
        // The weight unit is saved before polling starts, so the plan arrives already converted to
        // pounds.
        ArchivioPreferenze.Salva(new PreferenzeLocali { UnitaPeso = "lbs" });
        // Salva alone is not enough: the session only takes up the new unit once its preferences
        // are recomputed.
        SessionManager.Istanza.RicalcolaPreferenze();
        try
        {
            var annunci = new List<ActiveFlightPlan>();
            _vm.PianoVoloAggiornato += (_, piano) => annunci.Add(piano);

            await _vm.AvviaPianoVoloPollingAsync(_oooi);
            // A second start must not announce the same plan again; Assert.Single below checks
            // that it is announced exactly once.
            await _vm.AvviaPianoVoloPollingAsync(_oooi);

            var piano = Assert.Single(annunci);
            Assert.Equal(4, piano.Navlog.Count);
            Assert.Equal((11464.0, "lbs"), (piano.BlockFuel, piano.Units));
            Assert.Equal("A320", _vm.TipoIcaoCorrente);
        }
        finally
        {
            // Restores the default preferences and recomputes them, even when an assertion fails,
            // so that later tests in the collection see default units.
            _vm.TermineSessione();
            ArchivioPreferenze.Salva(new PreferenzeLocali());
            SessionManager.Istanza.RicalcolaPreferenze();
        }
    }

    [Fact]
    public void IPacchettiPortanoLaFaseDallImbarcoAllArrivo()
    {
        var fasi = new List<FaseVolo>();
        _vm.PropertyChanged += (_, e) =>
        {
            // Only changes of FaseVolo are recorded, so packets that leave the phase unchanged add
            // nothing.
            if (e.PropertyName == nameof(FlightDataViewModel.FaseVolo)) fasi.Add(_vm.FaseVolo);
        };
        // Nine packets go from parked, through taxi, climb and cruise, to touchdown at -210 fpm,
        // taxi in, and engines off. They must produce exactly the six phases listed below, in that
        // order.
        foreach (var dati in new[]
                 {
                     Dati(true, 0), Dati(true, 12), Dati(true, 60), Dati(false, 150, 1800), Dati(false, 300),
                     Dati(true, 130, -210), Dati(true, 20), Dati(true, 0), Dati(true, 0, motori: false)
                 })
        {
            _vm.AggiornaDaDatiVolo(dati);
        }

        Assert.Equal([FaseVolo.TaxiOut, FaseVolo.Takeoff, FaseVolo.InFlight, FaseVolo.Landing, FaseVolo.TaxiIn, FaseVolo.Arrived], fasi);
        // The landing rate kept is the -210 fpm of the first packet back on the ground.
        Assert.Equal(-210, _vm.LandingRateFpm);
        Assert.False(_vm.VoloInCorso);
    }

    [Fact]
    public async Task LaPosizioneLiveArrivaSoloConPianoESimulatore()
    {
        await Supporto.AccediAsync(new AcarsApiClient(), "mrossi", "volare");
        // Connected, with a packet in the air, but no plan fetched yet: nothing is sent, so the
        // result is null.
        _vm.ImpostaStatoConnessione(true, "Connected to KittyHawk");
        _vm.AggiornaDaDatiVolo(Dati(false, 420));
        Assert.Null(await _vm.InviaTelemetriaLiveSeAttivaAsync());

        // Once a plan has been fetched, the report is sent; TermineSessione called before it does
        // not prevent this.
        await _vm.AvviaPianoVoloPollingAsync(_oooi);
        _vm.TermineSessione();
        var risposta = await _vm.InviaTelemetriaLiveSeAttivaAsync();

        Assert.Equal(("r1", "h1", "b1"), (risposta!.RulesVersion, risposta.HomeVersion, risposta.BrandingVersion));
        var posizione = Supporto.Backend.UltimaPosizione[101];
        Assert.Equal(("QSV123", 44.85, 12000.0), ((string?)posizione["callsign"], (double)posizione["lat"]!, (double)posizione["altitude_ft"]!));

        // After the simulator disconnects, nothing is sent again.
        _vm.ImpostaStatoConnessione(false, "Simulator closed.");
        Assert.Null(await _vm.InviaTelemetriaLiveSeAttivaAsync());
    }

    [Fact]
    public async Task IlPunteggioSegueIlRegolamentoEResteSenza()
    {
        await Supporto.AccediAsync(new AcarsApiClient(), "mrossi", "volare");
        var (_, regole) = await new AcarsApiClient().GetRulesAsync();
        var recorder = new FlightDataRecorderService();
        // A restored black box with a -650 fpm touchdown is all the recorder holds. Under the
        // backend's rules this scores 80 points, grade B.
        recorder.ApplicaRipristino(new StatoScatolaNeraRipristinabile
        {
            Touchdown = new TouchdownReport { TimestampUtc = DateTime.UtcNow, LandingRateFpm = -650 }
        });
        var notifiche = new List<string?>();
        ((INotifyPropertyChanged)_vm).PropertyChanged += (_, e) => notifiche.Add(e.PropertyName);

        // Under these rules, the -650 fpm touchdown scores 80 points, grade B.
        _vm.AggiornaPunteggio(regole, null, recorder, _oooi);
        Assert.Equal((80.0, "B"), (_vm.Punteggio.Punti, _vm.Punteggio.Voto));

        // Across all three calls Punteggio is notified exactly once. So neither the call without
        // rules and with an empty recorder, nor the repeat of the same result, raises a second
        // change.
        _vm.AggiornaPunteggio(null, null, new FlightDataRecorderService(), _oooi);
        _vm.AggiornaPunteggio(regole, null, recorder, _oooi);
        Assert.Equal(80, _vm.Punteggio.Punti);
        Assert.Single(notifiche, n => n == nameof(FlightDataViewModel.Punteggio));
    }

    /// <summary>The debug view's groups count their packets and the indicators take their colour state.</summary>
    [Fact]
    public void IGruppiContanoIPacchettiELeSpieSiColorano()
    {
        _vm.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.Core);
        // A second registration of the same group adds no second entry.
        _vm.SegnalaGruppoRegistrato(FlightDataViewModel.GruppoSimConnect.Core);
        _vm.AggiornaDaDatiVolo(Dati(true, 0) with { LuceBeacon = 1, AvvisoStallo = 1 });
        // The indicators follow the latest packet: once the beacon is off again, it reads Spento.
        _vm.AggiornaDaDatiVolo(Dati(true, 0));

        var gruppo = Assert.Single(_vm.GruppiSimConnect);
        // The two packets at 214–215 arrived after registration, so the group shows 2 packets.
        Assert.Equal(("Core", "registered, 2 packets"), (gruppo.Nome, gruppo.Valore));
        Assert.Equal(StatoSpia.Spento, _vm.Spie.Single(s => s.Etichetta == "LIGHT BEACON").Stato);
        _vm.AggiornaDaDatiVolo(Dati(true, 0) with { LuceBeacon = 1, AvvisoStallo = 1 });
        // A lit beacon shows Acceso and "ON", while the stall warning takes the alarm state rather
        // than plain on.
        Assert.Equal((StatoSpia.Acceso, "ON"), (_vm.Spie.Single(s => s.Etichetta == "LIGHT BEACON").Stato, _vm.Spie.Single(s => s.Etichetta == "LIGHT BEACON").Valore));
        Assert.Equal(StatoSpia.Allarme, _vm.Spie.Single(s => s.Etichetta == "STALL").Stato);

        // With this flag false, the raw code is read as BCD, so 0x7000 shows as squawk "7000".
        _vm.TransponderCodiceGiaDecimale = false;
        _vm.AggiornaDaDatiProfiloTransponder(new DatiProfiloTransponder { CodiceTransponder = 0x7000 });
        Assert.Equal("7000", _vm.VariabiliDebug.Single(v => v.Nome == "SQUAWK").Valore);
    }
}
