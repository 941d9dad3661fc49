/*
 * Checks a flight after block-in: closing it archives a signed entry whose verification result
 * changes with each kind of tampering, sending the PIREP reaches the replacement backend and marks
 * the entry sent, and a saved resume point restores phase, times and log into fresh objects.
 * VoloConclusoAsync builds the same landed flight for every test, with its times counted back from
 * now.
 */
using System.Text.RegularExpressions;
using Quasavia.Models;
using Quasavia.Services;
using Quasavia.ViewModels;

namespace Quasavia.Tests;

/// <summary>Closing, signing, listing and sending a flight, and resuming one.</summary>
[Collection("Sessione")]
public sealed class ArchivioTests
{
    private readonly FlightDataViewModel _vm = new();
    private readonly FlightStateManager _oooi = new();
    private readonly FlightDataRecorderService _recorder = new();

    /// <summary>A flight flown to block-in, as the OOOI manager and the recorder hold it after landing.</summary>
    private async Task VoloConclusoAsync()
    {
        // Logging in as mrossi and polling loads the plan behind the expected QSV123 and LIMC -
        // LIRF.
        await Supporto.AccediAsync(new AcarsApiClient(), "mrossi", "volare");
        await _vm.AvviaPianoVoloPollingAsync(_oooi);
        _vm.TermineSessione();
        // Block-out 80 minutes ago and block-in 2 minutes ago give 78 minutes, shown as 01:18;
        // fuel going from 5200 to 3400 gives the 1800 sent as fuel_used.
        var uscita = DateTime.UtcNow.AddMinutes(-80);
        _oooi.ApplicaRipristino(new StatoOooiRipristinabile
        {
            Fase = FlightPhase.In, BlockOutUtc = uscita, TakeoffUtc = uscita.AddMinutes(10), LandingUtc = uscita.AddMinutes(70),
            BlockInUtc = uscita.AddMinutes(78), BlockFuelInitial = 5200, BlockFuelFinal = 3400
        });
        // The -240 fpm touchdown and the 27.5 centre of gravity with its 38 aft limit reappear in
        // the archive and in the sent PIREP.
        _recorder.ApplicaRipristino(new StatoScatolaNeraRipristinabile
        {
            Touchdown = new TouchdownReport { TimestampUtc = uscita.AddMinutes(70), LandingRateFpm = -240 },
            Eventi = [new FlightEvent { TimestampUtc = uscita, TipoEvento = TipoEventoVolo.LuceBeacon, Valore = "ON" }],
            Profili = [new ApproachProfile { Indice = 1, InizioUtc = uscita.AddMinutes(66), FineUtc = uscita.AddMinutes(70), Esito = "landing" }],
            CentroGravita = 27.5, LimiteCgAnteriore = 18, LimiteCgPosteriore = 38
        });
        _vm.AggiungiRigaLog("[OOOI] On -> In", uscita.AddMinutes(78));
    }

    /// <summary>
    /// Single fails the test unless exactly one archived entry carries this test's session id.
    /// </summary>
    private VoloStorico Elencato() => ArchivioVoli.Elenca().Single(v => v.IdSessione == _vm.IdSessioneVolo);

    [Fact]
    public async Task IlVoloArchiviatoEAutenticoFinoAQuandoNonLoSiTocca()
    {
        await VoloConclusoAsync();
        // Closing is signalled twice, but the handler must run only once.
        var concluso = 0;
        _vm.VoloConcluso += (_, _) =>
        {
            concluso++;
            _vm.ArchiviaVoloConcluso(_oooi, _recorder, MomentoArchiviazione.VoloChiuso);
        };
        _vm.SegnalaVoloChiuso();
        _vm.SegnalaVoloChiuso();

        Assert.Equal(1, concluso);
        var volo = Elencato();
        Assert.Equal(EsitoVerificaVolo.Autentico, volo.Esito);
        Assert.Equal(("QSV123", "LIMC - LIRF", "01:18", "-240 fpm"), (volo.Callsign, volo.Rotta, volo.TempoBlocchi, volo.LandingRate));
        Assert.Equal("flight_closed", volo.Archivio!.Momento);

        // Each tampering starts from the original text and is undone before the next, so only one
        // cause changes the result at a time.
        var testo = File.ReadAllText(volo.Percorso);
        File.WriteAllText(volo.Percorso, testo.Replace("\"QSV123\"", "\"QSV124\""));
        Assert.Equal(EsitoVerificaVolo.FirmaNonValida, Elencato().Esito);

        File.WriteAllText(volo.Percorso, Regex.Replace(testo, "\"signature\": \"[^\"]*\"", "\"signature\": null"));
        Assert.Equal(EsitoVerificaVolo.NonFirmato, Elencato().Esito);

        File.WriteAllText(volo.Percorso, testo);
        // The ledger sits beside the archive folder; without it the signed entry is no longer
        // found in it.
        var registro = Path.Combine(Path.GetDirectoryName(ArchivioVoli.Cartella)!, "flight-ledger.json");
        var righe = File.ReadAllText(registro);
        File.Delete(registro);
        Assert.Equal(EsitoVerificaVolo.FuoriRegistro, Elencato().Esito);
        File.WriteAllText(registro, righe);

        await Supporto.AccediAsync(new AcarsApiClient(), "lbianchi", "decollo");
        Assert.Equal(EsitoVerificaVolo.AltroPilota, Elencato().Esito);
        File.WriteAllText(volo.Percorso, "{ \"pirep\": ");
        // The truncated file cannot be parsed, so it is looked up by path and then deleted.
        Assert.Equal(EsitoVerificaVolo.Illeggibile, ArchivioVoli.Elenca().Single(v => v.Percorso == volo.Percorso).Esito);
        File.Delete(volo.Percorso);
    }

    [Fact]
    public async Task IlPirepInviatoArrivaAlBackendEResteSegnatoComeInviato()
    {
        await VoloConclusoAsync();
        _vm.SegnalaVoloChiuso();

        // The backend stores the PIREP under this session id; the entry is archived before
        // sending, then marked with its send time.
        var (ok, info) = await _vm.InviaPirepAsync(_oooi, _recorder);

        Assert.True(ok, info);
        Assert.True(_vm.PirepConcluso);
        Assert.False(_vm.PulsantePirepAbilitato);
        var ricevuto = Supporto.Backend.Pirep[_vm.IdSessioneVolo];
        Assert.Equal(("A320", 1800.0), ((string?)ricevuto["aircraft_type"], (double)ricevuto["fuel_used"]!));
        Assert.Equal(("landing", 27.5, 38.0), ((string?)ricevuto["landing_profiles"]![0]!["outcome"], (double)ricevuto["cg"]!, (double)ricevuto["cg_aft_limit"]!));
        var volo = Elencato();
        Assert.Equal(("before_send", true), (volo.Archivio!.Momento, volo.InviatoUtc is not null));
        File.Delete(volo.Percorso);
    }

    [Fact]
    public async Task IlPuntoDiRipresaRiportaFaseOrariEDiario()
    {
        await VoloConclusoAsync();
        // On the ground at ground speed 12 is the state whose phase, TaxiOut, the resumed view
        // model must show.
        _vm.AggiornaDaDatiVolo(new DatiVolo { SimOnGround = 1, VelocitaAlSuolo = 12, ModelloAtc = "A320" });
        RipristinoVolo.Salva(new VoloRipristinabile
        {
            SalvatoUtc = DateTime.UtcNow, IdPilota = SessionManager.Istanza.PilotId, IdSessione = _vm.IdSessioneVolo,
            Volo = _vm.CatturaRipristino(), Oooi = _oooi.CatturaRipristino(), ScatolaNera = _recorder.CatturaRipristino()
        });

        // The resume point is read back for pilot 101, the one logged in, and not for 102.
        var ripresa = RipristinoVolo.Leggi(101)!;
        Assert.Null(RipristinoVolo.Leggi(102));
        var vm = new FlightDataViewModel();
        var oooi = new FlightStateManager();
        var recorder = new FlightDataRecorderService();
        var pianiAnnunciati = 0;
        vm.PianoVoloAggiornato += (_, _) => pianiAnnunciati++;
        oooi.ApplicaRipristino(ripresa.Oooi);
        recorder.ApplicaRipristino(ripresa.ScatolaNera);
        vm.ApplicaRipristino(ripresa);
        // Deleting the resume point keeps it from being read by a later test.
        RipristinoVolo.Elimina();

        Assert.Equal((_vm.IdSessioneVolo, FaseVolo.TaxiOut, 1), (vm.IdSessioneVolo, vm.FaseVolo, pianiAnnunciati));
        Assert.Equal(_oooi.BlockOutUtc, oooi.BlockOutUtc);
        Assert.Equal(-240, recorder.UltimoTouchdown!.LandingRateFpm);
        Assert.Equal(_vm.LogVolo.Select(r => r.Testo), vm.LogVolo.Select(r => r.Testo));
        Assert.Equal(_recorder.EventLog.Select(e => e.TipoEvento), vm.EventiVolo.Select(e => e.TipoEvento));
    }
}
