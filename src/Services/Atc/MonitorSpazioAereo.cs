using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using Quasavia.Services.Notifiche;

namespace Quasavia.Services.Atc;

/// <summary>
/// Avvisa il pilota via Telegram quando, in volo, davanti a lui c'è un controllore online (IVAO o VATSIM):
/// proietta l'aeromobile lungo la rotta rilevata e segnala i settori in cui entrerà entro il preavviso configurato.
/// Attivo solo con gli avvisi ATC abilitati e Telegram configurato.
/// </summary>
public sealed class MonitorSpazioAereo
{
    /// <summary>
    /// Below 60 kt ground speed the check is skipped, so taxiing or a slow hover never projects a
    /// track and never raises an alert.
    /// </summary>
    private const double VelocitaMinimaKt = 60.0;
    /// <summary>
    /// The track is only recomputed once the aircraft has moved at least 1.5 NM from the reference
    /// point, so small position jitter cannot swing the heading.
    /// </summary>
    private const double DistanzaMinimaRottaNm = 1.5;
    /// <summary>
    /// Vertical rates under 300 fpm in either direction count as level flight, both for the descent
    /// test and for the projected altitude.
    /// </summary>
    private const double RateoMinimoFpm = 300.0;
    private const double DiscesaMinimaAlMinutoFt = 300.0;
    /// <summary>
    /// Below 10,000 ft, approach mode includes terminal sectors even when no descent is detected.
    /// </summary>
    private const double QuotaVoloBassoFt = 10000.0;

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(60) };
    private readonly HttpClient _http;
    private readonly Action<string> _log;
    private readonly Func<string> _nominativoVolo;
    private readonly Func<string> _icaoArrivo;
    // Condizioni (sempre aggiornate) e verifica corrente.
    private double _lat;
    private double _lon;
    private double _velocitaKt;
    private double _quotaFt;
    private double _rateoFpm;
    private bool _posizioneNota;
    private bool _aTerra = true;
    private double? _latRiferimento;
    private double? _lonRiferimento;
    private double? _rottaGradi;
    /// <summary>
    /// This is the altitude seen at the previous one-minute check, so the difference between two
    /// checks is a real descent per minute. A baseline older than one and a half intervals (checks
    /// skipped meanwhile) counts as no baseline.
    /// </summary>
    private double? _quotaControlloPrecedente;
    private DateTime _istanteControlloPrecedente;
    // Stato d'avviso.
    private readonly HashSet<string> _giaSegnalati = new(StringComparer.OrdinalIgnoreCase);
    private bool _vatspyMancanteSegnalato;
    private bool _valutazioneInCorso;
    private string? _ultimoErroreRegistrato;

    public MonitorSpazioAereo(Action<string> log, Func<string> nominativoVolo, Func<string> icaoArrivo)
    {
        _log = log;
        _nominativoVolo = nominativoVolo;
        _icaoArrivo = icaoArrivo;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("QuasaVia", GestoreAggiornamenti.VersioneCorrente.ToString(3)));
        _timer.Tick += async (_, _) =>
        {
            try { await ValutaAsync(); }
            catch (Exception eccezione) { RegistraErroreUnaVolta("[ATC] Airspace check failed: " + eccezione.Message); }
        };
    }

    public void Avvia() => _timer.Start();

    public void Ferma() => _timer.Stop();

    /// <summary>Da chiamare all'arrivo di un volo nuovo: dimentica la rotta, gli avvisi e la memoria della discesa.</summary>
    public void Reimposta()
    {
        _giaSegnalati.Clear();
        _latRiferimento = _lonRiferimento = _rottaGradi = null;
        _quotaControlloPrecedente = null;
        _posizioneNota = false;
    }

    /// <summary>Dalla telemetria SimConnect: posizione, velocità, quota e rateo; la rotta è ricavata dallo spostamento dell'aeromobile.</summary>
    public void AggiornaPosizione(double lat, double lon, double velocitaSuoloKt, double quotaFt, double rateoFpm, bool aTerra)
    {
        _lat = lat;
        _lon = lon;
        _velocitaKt = velocitaSuoloKt;
        _quotaFt = quotaFt;
        _rateoFpm = rateoFpm;
        _aTerra = aTerra;
        _posizioneNota = true;
        // On the ground the reference point and track are dropped, so after takeoff the track is
        // rebuilt from airborne positions only.
        if (aTerra)
        {
            _latRiferimento = _lonRiferimento = _rottaGradi = null;
            return;
        }
        if (_latRiferimento is not { } latBase || _lonRiferimento is not { } lonBase)
        {
            // Primo punto in volo: riferimento d'attesa, la rotta nasce quando l'aereo si è spostato.
            _latRiferimento = lat;
            _lonRiferimento = lon;
            return;
        }
        // The reference point moves only when a new track is computed. Slow drift therefore builds
        // up until it reaches 1.5 NM, instead of being lost between samples.
        if (Geografia.DistanzaNm(latBase, lonBase, lat, lon) >= DistanzaMinimaRottaNm)
        {
            _rottaGradi = Geografia.RottaGradi(latBase, lonBase, lat, lon);
            _latRiferimento = lat;
            _lonRiferimento = lon;
        }
    }

    private async Task ValutaAsync()
    {
        var preferenze = ArchivioPreferenze.Correnti;
        // Timer ticks are async and can overlap. This flag makes a tick return at once while the
        // previous check is still awaiting the network.
        if (_valutazioneInCorso || !preferenze.AvvisiAtcAttivi
            || !_posizioneNota || _aTerra || _velocitaKt < VelocitaMinimaKt || _rottaGradi is not { } rotta)
            return;
        var token = SegretiLocali.Rivela(preferenze.TelegramTokenProtetto);
        if (token.Length == 0 || string.IsNullOrWhiteSpace(preferenze.TelegramChatId))
            return;
        _valutazioneInCorso = true;
        try
        {
            var quotaCorrente = _quotaFt;
            // After a check one interval ago, descent is judged by the altitude lost since that
            // check (more than 300 ft). On the first check, or after skipped ones, only the
            // instantaneous rate is available, and it must be below -300 fpm.
            var discesaConcreta = _quotaControlloPrecedente is { } prima
                                  && DateTime.UtcNow - _istanteControlloPrecedente < _timer.Interval * 1.5
                ? prima - quotaCorrente > DiscesaMinimaAlMinutoFt
                : _rateoFpm < -RateoMinimoFpm;
            _quotaControlloPrecedente = quotaCorrente;
            _istanteControlloPrecedente = DateTime.UtcNow;

            bool terminali = preferenze.ModalitaTerminali switch
            {
                ModalitaTerminaliAtc.Sempre => true,
                ModalitaTerminaliAtc.InAvvicinamento => discesaConcreta || quotaCorrente < QuotaVoloBassoFt,
                _ => false,
            };
            var vatspy = await DatiVatspy.CondivisaAsync();
            var tracon = terminali ? await DatiTracon.CondivisaAsync() : null;
            if (vatspy is null && !_vatspyMancanteSegnalato)
            {
                _vatspyMancanteSegnalato = true;
                _log("[ATC] FIR boundaries unavailable: using approximate circles around controllers.");
            }
            // The setting is in flight levels, clamped to 50–450 and converted to feet. For
            // example, 180 gives 18,000 ft.
            var opzioni = new OpzioniFeedAtc(terminali, Math.Clamp(preferenze.TettoAvvicinamentiFl, 50, 450) * 100.0, _icaoArrivo());
            IReadOnlyList<ControlloreAtc> controllori;
            try { controllori = await FeedAtc.ScaricaAsync(preferenze.ReteAtc, opzioni, vatspy, tracon, _http, CancellationToken.None); }
            catch (Exception eccezione)
            {
                RegistraErroreUnaVolta($"[ATC] {preferenze.ReteAtc} feed unavailable: {eccezione.Message}");
                return; // l'errore di rete si ripete ogni minuto: il log non va intasato
            }
            // The fields are copied into locals before going to the thread pool, because the
            // telemetry can update them during the computation.
            var latCorrente = _lat;
            var lonCorrente = _lon;
            var velocitaKt = _velocitaKt;
            var quotaFtCorrente = _quotaFt;
            var rateoTenuto = Math.Abs(_rateoFpm) < RateoMinimoFpm ? 0.0 : _rateoFpm;
            var minutiPreavviso = Math.Clamp(preferenze.MinutiPreavvisoAtc, 1, 60);
            // The background computation gets a snapshot of the set, since the live set is changed
            // on the UI thread.
            var giaSegnalati = new HashSet<string>(_giaSegnalati, StringComparer.OrdinalIgnoreCase);
            var (daMemorizzare, inArrivo) = await Task.Run(() => CalcolaIngressi(
                controllori, giaSegnalati, latCorrente, lonCorrente,
                quotaFtCorrente, rateoTenuto, rotta, velocitaKt, minutiPreavviso));
            // Controllers whose airspace already contains the aircraft are remembered without an
            // alert, so leaving and re-entering that airspace stays silent.
            _giaSegnalati.UnionWith(daMemorizzare); // già dentro: mai nuovi avvisi per loro
            if (inArrivo.Count == 0)
                return;
            var testo = ComponiMessaggio(inArrivo, preferenze.ReteAtc);
            var esito = await ServizioTelegram.InviaAsync(token, preferenze.TelegramChatId, testo);
            if (esito is not null)
            {
                RegistraErroreUnaVolta("[ATC] Telegram error: " + esito); // errore persistente → una riga sola, non una ogni minuto
                return; // i controllori in arrivo non sono memorizzati: al prossimo giro riprova l'invio
            }
            // Clearing the last logged error lets the same message be logged again if the fault
            // returns.
            _ultimoErroreRegistrato = null; // si è ripristinato: segnalerà il prossimo guasto
            foreach (var (controllore, minuti) in inArrivo)
            {
                _giaSegnalati.Add(controllore.Nominativo);
                _log($"[ATC] {controllore.Nominativo} ahead in ~{Math.Ceiling(minuti):0} min - Telegram notification sent.");
            }
        }
        finally
        {
            _valutazioneInCorso = false;
        }
    }

    /// <summary>
    /// Se l'aeromobile è già nello spazio di qualche controllore, restituisce solo quelli da memorizzare e nessun avviso.
    /// Altrimenti proietta la posizione lungo la rotta a passi di 30 secondi fino al preavviso, con la quota proiettata dal rateo,
    /// e raccoglie i controllori non ancora segnalati che verranno raggiunti, ordinati per tempo d'arrivo.
    /// </summary>
    private static (List<string> daMemorizzare, List<(ControlloreAtc Controllore, double Minuti)> inArrivo) CalcolaIngressi(
        IReadOnlyList<ControlloreAtc> controllori, IReadOnlySet<string> giaSegnalati,
        double lat, double lon, double quotaFt, double rateoFpm, double rotta, double velocitaKt, int minutiPreavviso)
    {
        var daMemorizzare = controllori
            .Where(c => c.Contiene(lat, lon, quotaFt))
            .Select(c => c.Nominativo)
            .ToList();
        var inArrivo = new List<(ControlloreAtc Controllore, double Minuti)>();
        // If the aircraft is inside any airspace, no projection is done and no alerts are raised
        // at all on this check.
        if (daMemorizzare.Count > 0)
            return (daMemorizzare, inArrivo);
        foreach (var controllore in controllori)
        {
            if (giaSegnalati.Contains(controllore.Nominativo))
                continue;
            // The projection steps every half minute up to the warning time. For 5 minutes that is
            // 10 points, at 0.5, 1.0 … 5.0. The 1e-9 tolerance keeps the last step from being lost
            // to floating-point accumulation.
            for (double minuti = 0.5; minuti <= minutiPreavviso + 1e-9; minuti += 0.5)
            {
                // The distance is in NM. For example, 240 kt for 2.5 minutes gives 10 NM along the
                // track.
                var (latFutura, lonFutura) = Geografia.PuntoADistanza(lat, lon, rotta, velocitaKt * minuti / 60.0);
                var quotaFutura = Math.Max(0.0, quotaFt + rateoFpm * minuti); // mai sotto terra per la proiezione del volo in avvicinamento
                if (controllore.Contiene(latFutura, lonFutura, quotaFutura))
                {
                    inArrivo.Add((controllore, minuti));
                    break;
                }
            }
        }
        // The list is sorted by arrival time, so the message shows the nearest controller first.
        inArrivo.Sort((a, b) => a.Minuti.CompareTo(b.Minuti));
        return (daMemorizzare, inArrivo);
    }

    /// <summary>Testo dell'avviso: nominativo del volo (o il nome del programma se manca), rete e controllori in arrivo.</summary>
    private string ComponiMessaggio(List<(ControlloreAtc Controllore, double Minuti)> inArrivo, ReteAtc rete)
    {
        string nominativo = _nominativoVolo();
        if (nominativo is not { Length: > 0 })
            nominativo = "QuasaVia";
        var nomeRete = rete == ReteAtc.Ivao ? "IVAO" : "VATSIM";
        var testo = new System.Text.StringBuilder();
        testo.AppendLine($"📡 {nominativo} · {nomeRete}");
        testo.AppendLine("Stai volando in spazio aereo non controllato. Controllori online davanti a te:");
        foreach (var (controllore, minuti) in inArrivo)
        {
            // Minutes are rounded up, so a crossing at 2.5 minutes is shown as "3 min".
            testo.Append($"• tra circa {Math.Ceiling(minuti):0} min: {controllore.Nominativo}");
            if (!string.IsNullOrWhiteSpace(controllore.NomeZona))
                testo.Append($" ({controllore.NomeZona})");
            if (!string.IsNullOrWhiteSpace(controllore.Frequenza)) // frequenza come arriva dal feed, senza riformattarla
                testo.Append($" – {controllore.Frequenza} MHz");
            testo.AppendLine();
        }
        return testo.ToString().TrimEnd();
    }

    private void RegistraErroreUnaVolta(string messaggio)
    {
        // Only consecutive identical messages are suppressed. A different error in between causes
        // the first one to be logged again.
        if (messaggio == _ultimoErroreRegistrato)
            return;
        _ultimoErroreRegistrato = messaggio;
        _log(messaggio);
    }
}
