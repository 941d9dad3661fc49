/*
 * Drives AcarsApiClient over HTTP against the replacement backend: login, the active plan,
 * downloaded rules feeding the score, PIREP acceptance and rejection, company messages and their
 * acknowledgement, and the home and branding caches. Tests that need a token log in first through
 * Supporto.AccediAsync, since the backend keeps tokens only in memory and each login issues a new
 * one. Assertions on what arrived read the backend's store through Supporto.Backend.
 */
using Quasavia.Models;
using Quasavia.Services;
using Quasavia.Services.Scoring;

namespace Quasavia.Tests;

/// <summary>
/// The client against the replacement backend, on the wire. One collection:
/// the session is a process-wide singleton, as in the program.
/// </summary>
[Collection("Sessione")]
public sealed class BackendTests
{
    private readonly AcarsApiClient _api = new();

    [Fact]
    public async Task LAccessoRiesceSoloConLaPasswordGiusta()
    {
        // The backend answers 401 invalid_credentials; the client reports its own text, not the
        // server's message.
        var (esito, risposta, errore) = await _api.LoginAsync("mrossi", "sbagliata");
        Assert.Equal(EsitoLogin.CredenzialiErrate, esito);
        Assert.Null(risposta);
        Assert.Equal("Invalid credentials.", errore);

        var accesso = await Supporto.AccediAsync(_api, "mrossi", "volare");
        Assert.Equal("Mario Rossi", accesso.PilotName);
        Assert.Equal("Captain", accesso.Pilot!.Rank);
        // The pilot id 101 and the Kg weight unit come from the session that the login fills.
        Assert.Equal(101, SessionManager.Istanza.PilotId);
        Assert.Equal(UnitaPeso.Kg, SessionManager.Istanza.Preferenze.Peso);
    }

    [Fact]
    public async Task IlPianoAttivoArrivaConIlNavlogEMancaAChiNonNeHa()
    {
        await Supporto.AccediAsync(_api, "mrossi", "volare");
        var (ok, piano, _) = await _api.GetActiveFlightPlanAsync();
        Assert.True(ok);
        Assert.Equal("QSV123", piano!.Callsign);
        Assert.Equal(["LIMC", "ABESI", "ELB", "LIRF"], piano.Navlog.Select(w => w.Ident));
        Assert.Equal(41.8, piano.Navlog[^1].Lat);

        // lbianchi has no plan, so the server answers 404 no_active_flight, and only the start of
        // its message is checked.
        await Supporto.AccediAsync(_api, "lbianchi", "decollo");
        var (okSenza, nessuno, errore) = await _api.GetActiveFlightPlanAsync();
        Assert.False(okSenza);
        Assert.Null(nessuno);
        Assert.StartsWith("No active flight plan", errore);
    }

    /// <summary>
    /// Rules from the backend through the rules store, a landing at -350 fpm with one overspeed:
    /// 100, firm landing -10 (the hard-landing rule does not fire, its exclusivity does not block),
    /// overspeed -15, so 75 and grade B; the company-side rule is only listed.
    /// </summary>
    [Fact]
    public async Task IlRegolamentoScaricatoDaIlPunteggioDelVolo()
    {
        await Supporto.AccediAsync(_api, "mrossi", "volare");
        var archivio = new ArchivioRegolamento(_api);
        // No version is sent, so it differs from r1 and the full rules come back with the A320
        // reference, whose Vref is 135.
        await archivio.AggiornaSeNecessarioAsync(null!, "A320");
        Assert.Equal("r1", archivio.Versione);
        Assert.Equal(135, archivio.RiferimentoPer("A320")!.Vref);

        var recorder = new FlightDataRecorderService();
        // The recorder holds only a -350 fpm touchdown and one overspeed event at 352.
        recorder.ApplicaRipristino(new StatoScatolaNeraRipristinabile
        {
            Touchdown = new TouchdownReport { TimestampUtc = DateTime.UtcNow, LandingRateFpm = -350 },
            Eventi = [new FlightEvent { TipoEvento = TipoEventoVolo.Overspeed, Valore = "ON", ValoreNumerico = 352 }]
        });
        var metriche = RaccoglitoreMetriche.Raccogli(recorder, null, SessionManager.Istanza.Preferenze);
        var punteggio = CalcolatorePunteggio.Calcola(archivio.Regolamento, metriche, archivio.RiferimentoPer("A320"));

        Assert.Equal(75, punteggio.Punti);
        Assert.Equal("B", punteggio.Voto);
        Assert.Equal(["firm_landing", "overspeed"], punteggio.Penalita.Select(p => p.Id));
        Assert.Equal(["Paperwork checked by the company"], punteggio.ValutateDallaCompagnia);
    }

    [Fact]
    public async Task IlPirepValidoEAccettatoQuelloErratoRespintoColMessaggioDelServer()
    {
        await Supporto.AccediAsync(_api, "mrossi", "volare");
        // Block-off two hours ago and block-on 70 minutes later: all five required fields are
        // present, block-on follows block-off, and the report is under three days old, so it is
        // accepted and not late.
        var uscita = DateTime.UtcNow.AddHours(-2);
        var pirep = new PirepPayload
        {
            IdSessione = "sessione-valida", Callsign = "QSV123", DepIcao = "LIMC", ArrIcao = "LIRF",
            AircraftType = "A320", BlocksOffUtc = uscita, BlocksOnUtc = uscita.AddMinutes(70)
        };
        Assert.Equal((true, null, false), await _api.InviaPirepAsync(pirep));
        Assert.Equal("QSV123", (string?)Supporto.Backend.Pirep["sessione-valida"]["callsign"]);

        // Block-on 5 minutes before block-off makes the server add block_on_utc to its params; the
        // client joins message, code and fields into one text, and nothing is stored.
        var rovesciato = new PirepPayload
        {
            IdSessione = "sessione-errata", Callsign = "QSV123", AircraftType = "A320",
            BlocksOffUtc = uscita, BlocksOnUtc = uscita.AddMinutes(-5)
        };
        var (riuscito, errore, _) = await _api.InviaPirepAsync(rovesciato);
        Assert.False(riuscito);
        Assert.Equal("Invalid parameter(s): block_on_utc (rest_invalid_param) - Fields: block_on_utc", errore);
        Assert.False(Supporto.Backend.Pirep.ContainsKey("sessione-errata"));

        // An empty payload lacks the required fields, which are named in the error.
        var (localmente, erroreLocale, _) = await _api.InviaPirepAsync(new PirepPayload { IdSessione = "incompleto" });
        Assert.False(localmente);
        Assert.Contains("block_off_utc", erroreLocale);
    }

    [Fact]
    public async Task IMessaggiConsegnatiEConfermatiNonTornano()
    {
        await Supporto.AccediAsync(_api, "mrossi", "volare");
        // The server returns this pilot's messages that are not yet acknowledged as delivered.
        var (esito, risposta) = await _api.GetMessaggiCompagniaAsync();
        Assert.Equal(EsitoRichiesta.Riuscito, esito);
        var primo = risposta!.Messaggi.First(m => m.Id == "m1");
        Assert.Equal(PrioritaMessaggio.Normale, primo.Priorita);
        Assert.Equal(PrioritaMessaggio.Alta, risposta.Messaggi.First(m => m.Id == "m2").Priorita);

        // Acknowledging m1 as delivered and read fills both server sets; the delivered set filters
        // m1 out of the next fetch.
        Assert.True(await _api.ConfermaMessaggiCompagniaAsync(new ConfermaMessaggiCompagnia { Consegnati = ["m1"], Letti = ["m1"] }));
        Assert.True(Supporto.Backend.Letti.ContainsKey("m1"));
        var (_, dopo) = await _api.GetMessaggiCompagniaAsync();
        Assert.DoesNotContain(dopo!.Messaggi, m => m.Id == "m1");
    }

    /// <summary>Home downloaded and cached, read back at the next start, not asked again when current.</summary>
    [Fact]
    public async Task LaHomeScaricataRestaInCacheENonSiRichiedeSeAggiornata()
    {
        var home = new ArchivioHome(_api);
        var cambi = 0;
        home.ContenutoCambiato += () => cambi++;
        // The first refresh downloads the home and raises ContenutoCambiato once.
        await home.AggiornaSeNecessarioAsync(null, true);
        Assert.Equal((1, "Quasavia Virtual", 2), (cambi, home.Contenuto!.Company!.Name, home.Contenuto.News.Count));
        Assert.NotNull(home.ScaricatoUtc);

        // A fresh store loads the cached copy from disk at construction, with version h1 and no
        // download time.
        var riavvio = new ArchivioHome(_api);
        Assert.Equal(("h1", null), (riavvio.Contenuto!.Version, riavvio.ScaricatoUtc));
        // The refresh offers h1, which the server answers as unchanged, so nothing is downloaded
        // and ScaricatoUtc stays null.
        await riavvio.AggiornaSeNecessarioAsync(null, true);
        Assert.Null(riavvio.ScaricatoUtc);

        var branding = new ArchivioBranding(_api);
        // Branding goes through the same versioned route as home.
        await branding.AggiornaSeNecessarioAsync(null, true);
        Assert.Equal(("QSV", "#1565C0"), (branding.Contenuto!.Company!.Icao, branding.Contenuto.Colors!.Primary));
    }
}
