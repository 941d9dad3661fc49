/*
 * Feeds FlightDataRecorderService and FlightStateManager the same packets through Pacchetto, then
 * checks the touchdown record, logged events, OOOI phases and fuel figures. It also checks that
 * both can be captured and restored without change, and that the 250 kt limit is judged in feet
 * whatever the pilot's altitude unit. Several tests wait on real time, because the recorder only
 * logs a condition once it has lasted long enough. The "Sessione" collection is needed because the
 * last test changes the shared preferences.
 */
using System.Text.Json;
using Quasavia.Models;
using Quasavia.Services;

namespace Quasavia.Tests;

/// <summary>
/// The black box and the OOOI phases fed packet by packet, as MainWindow feeds them
/// (core and OOOI packets to the recorder, the snapshot of both to the phase manager).
/// </summary>
[Collection("Sessione")]
public sealed class ScatolaNeraTests
{
    /// <summary>
    /// A fresh recorder and phase manager for each test instance, so no phase, event or touchdown
    /// carries over.
    /// </summary>
    private readonly FlightDataRecorderService _recorder = new();
    private readonly FlightStateManager _oooi = new();

    /// <summary>A core and an OOOI packet, and the snapshot MainWindow.AggiornaFlightStateManager builds from them.</summary>
    private void Pacchetto(bool aTerra, double gs, double vs, double carburante, bool freno = false,
        bool pushback = false, bool motori = true, int overspeed = 0)
    {
        // 700 ft on the ground and 3000 ft in the air; ground speed also serves as indicated
        // speed.
        var volo = new DatiVolo
        {
            Altitudine = aTerra ? 700 : 3000, Latitudine = 45.63, Longitudine = 8.72, SimOnGround = aTerra ? 1 : 0,
            Motore1Acceso = motori ? 1 : 0, Motore2Acceso = motori ? 1 : 0, VelocitaVerticale = vs,
            VelocitaAlSuolo = gs, VelocitaIndicata = gs, AvvisoOverspeed = overspeed, CarburanteTotalePeso = carburante,
            Titolo = "Airbus A320", ModelloAtc = "A320", TipoAtc = "AIRBUS"
        };
        // The OOOI packet and the snapshot must agree on weights. Zero-fuel weight is 60000 minus
        // fuel, so the 5000 fuel at block out gives the 55000 checked below.
        var oooi = new DatiOOOI { FrenoStazionamento = freno ? 1 : 0, StatoPushback = pushback ? 0 : 3, PesoTotale = 60000, PesoCarburante = carburante };
        _recorder.AggiornaNucleo(volo);
        _recorder.AggiornaOOOI(oooi);
        _oooi.Aggiorna(new FlightStateSnapshot
        {
            ParkingBrakeSet = freno, PushbackActive = pushback, AnyEngineRunning = motori, AllEnginesOff = !motori,
            SimOnGround = aTerra, GroundSpeedKt = gs, FuelTotalWeight = carburante, TotalWeight = 60000,
            ZeroFuelWeight = 60000 - carburante
        });
    }

    [Fact]
    public async Task UnVoloBreveDaIlTouchdownGliEventiELeFasiOooi()
    {
        var fasi = new List<FlightPhase>();
        _oooi.PhaseChanged += (_, e) => fasi.Add(e.FaseNuova);

        // Parked with the brake set, as the baseline before any phase.
        Pacchetto(aTerra: true, gs: 0, vs: 0, carburante: 5000, freno: true);
        Pacchetto(aTerra: true, gs: 2, vs: 0, carburante: 5000, pushback: true);
        Pacchetto(aTerra: true, gs: 15, vs: 0, carburante: 4950);
        // The first airborne packet, after pushback and taxi.
        Pacchetto(aTerra: false, gs: 150, vs: 2000, carburante: 4900);
        // A touchdown counts only after 30 s in the air.
        await Task.Delay(TimeSpan.FromSeconds(31));
        Pacchetto(aTerra: false, gs: 140, vs: -700, carburante: 3600);
        // The first packet back on the ground gives the touchdown at -180 fpm with 3550 on board;
        // the -700 fpm airborne packet before it is not taken as the landing rate.
        Pacchetto(aTerra: true, gs: 135, vs: -180, carburante: 3550);
        Pacchetto(aTerra: true, gs: 10, vs: 0, carburante: 3520);
        // Stopped with the brake set again: the last phase, In.
        Pacchetto(aTerra: true, gs: 0, vs: 0, carburante: 3500, freno: true);

        Assert.Equal(-180, _recorder.UltimoTouchdown!.LandingRateFpm);
        Assert.Equal(3550, _recorder.UltimoTouchdown.CarburanteABordo);
        Assert.Single(_recorder.EventLog, e => e.TipoEvento == TipoEventoVolo.Touchdown);
        Assert.Equal([FlightPhase.Out, FlightPhase.Off, FlightPhase.On, FlightPhase.In], fasi);
        // 5000 at block out, 60000 − 5000 = 55000 zero-fuel weight, 3500 at block in, and 5000 −
        // 3500 = 1500 burned.
        Assert.Equal((5000, 55000, 3500, 1500), (_oooi.BlockFuelInitial, _oooi.ZeroFuelWeight, _oooi.BlockFuelFinal, _oooi.CarburanteConsumato));
        Assert.True(_oooi.BlockOutUtc < _oooi.TakeoffUtc && _oooi.TakeoffUtc < _oooi.LandingUtc);
    }

    [Fact]
    public async Task LOverspeedSiChiudeConLaSuaDurata()
    {
        // The overspeed is still active 1.3 s later, and no event is logged while it lasts.
        Pacchetto(aTerra: false, gs: 340, vs: 0, carburante: 4000, overspeed: 1);
        await Task.Delay(TimeSpan.FromMilliseconds(1300));
        Pacchetto(aTerra: false, gs: 352, vs: 0, carburante: 4000, overspeed: 1);
        Assert.DoesNotContain(_recorder.EventLog, e => e.TipoEvento == TipoEventoVolo.Overspeed);
        // Clearing the warning closes one event, carrying the highest speed seen (352) and its
        // duration.
        Pacchetto(aTerra: false, gs: 330, vs: 0, carburante: 4000);

        var evento = Assert.Single(_recorder.EventLog, e => e.TipoEvento == TipoEventoVolo.Overspeed);
        Assert.Equal(352, evento.ValoreNumerico);
        Assert.InRange(Convert.ToDouble(evento.Dati!["duration_s"]), 1.2, 5);
    }

    /// <summary>
    /// A setting becomes an event after 3 s unchanged: turned to 1003 and back within that time
    /// it logs nothing, and a later change to 995 is logged against the recorded 1013.
    /// </summary>
    [Fact]
    public async Task LAltimetroRiportatoSulRegolaggioPrimaDellaConfermaNonDaEvento()
    {
        // 1013, 1003 and back to 1013 all arrive within one instant. After the 3.1 s wait, the
        // setting that has held is the recorded 1013, so nothing is logged.
        foreach (var regolaggio in new[] { 1013.0, 1003.0, 1013.0 })
        {
            _recorder.AggiornaConduzione(new DatiConduzione { RegolaggioAltimetrico = regolaggio });
            Pacchetto(aTerra: false, gs: 250, vs: 0, carburante: 4000);
        }
        await Task.Delay(TimeSpan.FromMilliseconds(3100));
        Pacchetto(aTerra: false, gs: 250, vs: 0, carburante: 4000);
        // 995 then holds past 3 s, giving the only altimeter-setting event.
        _recorder.AggiornaConduzione(new DatiConduzione { RegolaggioAltimetrico = 995 });
        Pacchetto(aTerra: false, gs: 250, vs: 0, carburante: 4000);
        await Task.Delay(TimeSpan.FromMilliseconds(3100));
        Pacchetto(aTerra: false, gs: 250, vs: 0, carburante: 4000);

        var evento = Assert.Single(_recorder.EventLog, e => e.TipoEvento == TipoEventoVolo.RegolaggioAltimetrico);
        Assert.Equal("995", evento.Valore);
    }

    [Fact]
    public void IlPuntoDiRipresaRestituisceLoStessoStato()
    {
        Pacchetto(aTerra: true, gs: 0, vs: 0, carburante: 5000, freno: true);
        Pacchetto(aTerra: true, gs: 5, vs: 0, carburante: 5000);
        Pacchetto(aTerra: false, gs: 150, vs: 1500, carburante: 4900);
        _recorder.AggiornaProfiloTransponder(new DatiProfiloTransponder { CodiceTransponder = 0x2000 });
        // Two squawk changes before capture, so the restored event log must hold both in order.
        _recorder.AggiornaProfiloTransponder(new DatiProfiloTransponder { CodiceTransponder = 0x1200 });

        var oooi = new FlightStateManager();
        // State is restored into new instances, which must report the same phase and serialize to
        // the same JSON as the originals.
        oooi.ApplicaRipristino(_oooi.CatturaRipristino());
        var recorder = new FlightDataRecorderService();
        recorder.ApplicaRipristino(_recorder.CatturaRipristino());

        Assert.Equal(FlightPhase.Off, oooi.FaseCorrente);
        Assert.Equal(JsonSerializer.Serialize(_oooi.CatturaRipristino()), JsonSerializer.Serialize(oooi.CatturaRipristino()));
        Assert.Equal(JsonSerializer.Serialize(_recorder.CatturaRipristino()), JsonSerializer.Serialize(recorder.CatturaRipristino()));
        // The BCD reading 0x1200 is squawk 1200.
        Assert.Equal("1200", recorder.EventLog.Last(e => e.TipoEvento == TipoEventoVolo.Transponder).Valore);
    }

    /// <summary>
    /// Altitude arrives in the pilot's unit: 3500 m is above 10,000 ft, so 300 kt there is no
    /// violation, while at 2500 m (8,200 ft) it is.
    /// </summary>
    [Fact]
    public async Task IlLimiteDi250NodiSottoFL100ValeInPiediAncheConIMetri()
    {
        // Altitude now arrives in meters; finally puts back the defaults for later tests.
        ArchivioPreferenze.Salva(new PreferenzeLocali { UnitaAltitudine = "meters" });
        SessionManager.Istanza.RicalcolaPreferenze();
        try
        {
            // 3500 m is about 11,480 ft and 2500 m about 8,200 ft, so only the second is below
            // 10,000 ft.
            foreach (var quota in new[] { 3500.0, 2500.0 })
            {
                var volo = new DatiVolo { Altitudine = quota, VelocitaIndicata = 300, Motore1Acceso = 1 };
                _recorder.AggiornaNucleo(volo);
                // 300 kt is held for 1.2 s, then speed falls to 240 kt, giving the recorder a
                // finished episode at each altitude.
                await Task.Delay(TimeSpan.FromMilliseconds(1200));
                _recorder.AggiornaNucleo(volo);
                _recorder.AggiornaNucleo(volo with { VelocitaIndicata = 240 });
            }
            var evento = Assert.Single(_recorder.EventLog, e => e.TipoEvento == TipoEventoVolo.LimiteVelocitaSotto10000);
            // Only the 2500 m run is logged, and its context keeps the altitude as received, in
            // meters.
            Assert.Equal(2500, evento.Contesto!.Alt);
        }
        finally
        {
            ArchivioPreferenze.Salva(new PreferenzeLocali());
            SessionManager.Istanza.RicalcolaPreferenze();
        }
    }
}
