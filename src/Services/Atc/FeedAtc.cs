using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Quasavia.Services.Atc;

/// <summary>
/// Legge i controllori ATC da VATSIM e da IVAO e ne determina la competenza (perimetro e quota massima)
/// di ogni <see cref="ControlloreAtc"/>.
/// </summary>
public static class FeedAtc
{
    /// <summary>Feed dati VATSIM: JSON con i controllori (<c>controllers</c>) della rete.</summary>
    private const string UrlVatsim = "https://data.vatsim.net/v3/vatsim-data.json";

    /// <summary>Feed transceivers VATSIM: per ogni controllore gli apparati radio con le coordinate reali (utile per FSS).</summary>
    private const string UrlVatsimTransceiver = "https://data.vatsim.net/v3/transceivers-data.json";

    /// <summary>
    /// Feed dati IVAO: JSON con il tracker della rete; nel nostro caso estraiamo l’array <c>clients.atcs</c>.
    /// </summary>
    private const string UrlIvao = "https://api.ivao.aero/v2/tracker/whazzup";

    /// <summary>
    /// Raggio di default per i centri di area (FIR/UIR) che non si trovano nel dataset: il cerchio è tracciato
    /// attorno alla posizione letta dal feed.
    /// </summary>
    private const double RaggioAreaNm = 150;

    /// <summary>
    /// Raggio di <i>copertura</i> per gli avvicinamenti (<c>APP</c>/<c>DEP</c>) che non si trovano nel TRACON
    /// del dataset: il cerchio è tracciato attorno all’aeroporto o alla posizione letta dal feed.
    /// </summary>
    private const double RaggioAvvicinamentoNm = 40;

    /// <summary>Raggio di <i>copertura</i> per le torri (<c>TWR</c>).</summary>
    private const double RaggioTorreNm = 10;

    /// <summary>Tetto di quota sopra il sedime oltre il quale non si è più in <i>circuito torre</i>. 6000 ft AGL è
    /// largo abbastanza da coprire anche i decolli prima di lasciare il <i>downwind</i>, ma non oltre il radar/
    /// altra zona.</summary>
    private const double QuotaMassimaTorreFt = 6000;

    /// <summary>Scarica l’elenco dei controllori della rete <paramref name="rete"/> e li interpreta. Gli errori di rete
    /// o di formato arrivano a chi chiama.</summary>
    public static Task<IReadOnlyList<ControlloreAtc>> ScaricaAsync(
        ReteAtc rete, OpzioniFeedAtc opzioni, DatiVatspy? vatspy, DatiTracon? tracon, HttpClient http, CancellationToken token) =>
        rete == ReteAtc.Ivao
            ? ScaricaIvaoAsync(opzioni, vatspy, tracon, http, token)
            : ScaricaVatsimAsync(opzioni, vatspy, tracon, http, token);

    /// <summary>
    /// Mappa la sigla facility della rete sul <see cref="TipoPosizioneAtc"/>; <c>null</c> se la sigla non è
    /// rappresentata (es. <c>OBS</c>).
    /// </summary>
    private static TipoPosizioneAtc? TipoDa(string sigla, OpzioniFeedAtc opzioni) => sigla.ToUpperInvariant() switch
    {
        "CTR" or "FSS" => TipoPosizioneAtc.Area,                                            // en-route o telefonico
        "APP" or "DEP" when opzioni.IncludiTerminali => TipoPosizioneAtc.Avvicinamento,     // terminale
        "TWR" when opzioni.IncludiTerminali => TipoPosizioneAtc.Torre,                      // torre
        _ => null,
    };

    /// <summary>
    /// <c>true</c> se la sessione <paramref name="nominativo"/> riguarda l’arrivo: la prima parte del nominativo
    /// <i>senza</i> suffisso coincide con il campo di arrivo. Niente campo di arrivo ⇒ niente caso.
    /// </summary>
    private static bool ServeLArrivo(string nominativo, string icaoArrivo)
    {
        // Only the first part of the callsign without its suffix is compared, trimmed and
        // case-insensitive, with the arrival ICAO; an empty or blank arrival never matches.
        return !string.IsNullOrWhiteSpace(icaoArrivo)
               && DatiVatspy.PartiSenzaSuffisso(nominativo).FirstOrDefault() is { } parteStd
               && parteStd.Equals(icaoArrivo.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Legge il JSON di VATSIM ed estrae i controllori nell’array <c>controllers</c>.</summary>
    private static async Task<IReadOnlyList<ControlloreAtc>> ScaricaVatsimAsync(
        OpzioniFeedAtc opzioni, DatiVatspy? vatspy, DatiTracon? tracon, HttpClient http, CancellationToken token)
    {
        await using var flusso = await http.GetStreamAsync(UrlVatsim, token);
        using var documento = await JsonDocument.ParseAsync(flusso, cancellationToken: token);

        // Primo passaggio (sincrono): raccogliamo le sessioni presenti nel feed e mappiamo il codice
        // del campo <c>facility</c> sul nostro <see cref="TipoPosizioneAtc"/>.
        var candidati = new List<(string Callsign, string Frequenza, TipoPosizioneAtc Tipo)>();
        // The root must hold a "controllers" array: GetProperty throws KeyNotFoundException when
        // it is missing, and that error, like HTTP and JSON errors, reaches the caller uncaught.
        foreach (var atc in documento.RootElement.GetProperty("controllers").EnumerateArray())
        {
            var nominativo = atc.GetProperty("callsign").GetString() ?? string.Empty;   // es. “LIRF_TWR” o “LIMM_CTR”
            // The VATSIM facility is numeric, so it is first turned into the same letter code IVAO
            // uses, letting TipoDa serve both networks.
            var facility = atc.GetProperty("facility").GetInt32();                      // codice facility VATSIM
            var sigla = facility switch
            {
                1 => "FSS",
                4 => "TWR",
                5 => "APP",
                6 => "CTR",
                _ => string.Empty,
            };
            // With IncludiTerminali off, APP, DEP and TWR return null and only area positions
            // remain.
            var tipo = TipoDa(sigla, opzioni);
            // Unknown facility codes map to an empty string and are dropped here, as are sessions
            // with an empty callsign.
            if (tipo is null || nominativo.Length == 0) continue;
            var frequenza = atc.TryGetProperty("frequency", out var f) ? f.GetString() ?? string.Empty : string.Empty;
            candidati.Add((nominativo, frequenza, tipo.Value));
        }

        // Il feed dei controllori non porta coordinate: il feed pubblico dei transceivers, con le posizioni
        // reali degli apparati radio, si scarica solo se un controllore non si colloca via dataset.
        Dictionary<string, (double Lat, double Lon)>? mappaTransceiver = null;

        // Secondo passaggio: risolviamo i confini / la location da coordinate.
        var controllori = new List<ControlloreAtc>();
        foreach (var c in candidati)
        {
            // The first attempt passes no feed position, so only the dataset can place the
            // controller; a null here is the only thing that triggers the transceivers download.
            var controllore = Costruisci(c.Callsign, c.Frequenza, c.Tipo, opzioni, vatspy, tracon, posizioneFeed: null);
            if (controllore is null)
            {
                // Fallback transceivers: il feed si scarica una volta sola e si condivide tra i controllori.
                mappaTransceiver ??= await ScaricaTransceiverAsync(http, token);
                // The transceivers map compares callsigns ignoring case, so a callsign differing
                // only in case still finds its coordinates. Callsigns absent from that feed leave
                // the controller null and it is dropped.
                if (mappaTransceiver.TryGetValue(c.Callsign, out var coord))
                    controllore = Costruisci(c.Callsign, c.Frequenza, c.Tipo, opzioni, null, null, coord);
            }
            if (controllore is not null) controllori.Add(controllore);
        }
        return controllori;
    }

    /// <summary>
    /// Scarica il feed dei transceiver di VATSIM (apparecchi radio mappati sulle coordinate reali) e
    /// produce una mappa <c>callsign → (lat, lon)</c>. Usato per settorizzare correttamente le <b>FSS</b>:
    /// il callsign di una FSS non contiene alcun prefisso ICAO (<c>COLOMBO_FSS</c>, <c>MADRID_FSS</c>) e
    /// il dataset <c>vatspy.dat</c> non può collocarla; le coordinate reali, invece, sì.
    /// In caso di rete irraggiungibile/feed cambiato restituiamo mappa vuota (e il controllore resterà
    /// non settorizzato), così il feed resta completo anche senza questa arricchitura.
    /// </summary>
    private static async Task<Dictionary<string, (double Lat, double Lon)>> ScaricaTransceiverAsync(HttpClient http, CancellationToken token)
    {
        var mappa = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            await using var flusso = await http.GetStreamAsync(UrlVatsimTransceiver, token);
            using var documento = await JsonDocument.ParseAsync(flusso, cancellationToken: token);
            foreach (var client in documento.RootElement.EnumerateArray())
            {
                var callsign = client.GetProperty("callsign").GetString();
                var radios = client.GetProperty("transceivers");
                // A client without a callsign or with an empty radio list is skipped; one missing
                // the "transceivers" key throws and ends the whole loop through the catch below.
                if (callsign is null || radios.GetArrayLength() == 0) continue;
                // Consideriamo il primo trasmettitore.
                var primo = radios[0];
                // TryAdd keeps the first entry of a repeated callsign and never throws on
                // duplicates.
                mappa.TryAdd(callsign,
                    (primo.GetProperty("latDeg").GetDouble(),
                     primo.GetProperty("lonDeg").GetDouble()));
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Mappa vuota: i controllori che non dipendono dal feed transceivers restano comunque risolvibili.
        }
        return mappa;
    }

    /// <summary>Legge il JSON di <b>IVAO</b> (feed <c>whazzup</c>) ed estrae le posizioni di controllo di interesse.</summary>
    private static async Task<IReadOnlyList<ControlloreAtc>> ScaricaIvaoAsync(
        OpzioniFeedAtc opzioni, DatiVatspy? vatspy, DatiTracon? tracon, HttpClient http, CancellationToken token)
    {
        await using var flusso = await http.GetStreamAsync(UrlIvao, token);
        using var documento = await JsonDocument.ParseAsync(flusso, cancellationToken: token);
        var atcs = documento.RootElement.GetProperty("clients").GetProperty("atcs");   // i controllori in linea

        var controllori = new List<ControlloreAtc>();
        foreach (var atc in atcs.EnumerateArray())
        {
            var nominativo = atc.GetProperty("callsign").GetString() ?? string.Empty;   // es. “FIMM_GND” o “LIME_CTR”, maiuscolo

            // La sigla di posizione sta in `atcSession.position`; la parte del callsign dopo l’ultimo “_” è una
            // pezza da usare solo se manca (es. per i nominativi senza sessione, in test o feed sparsi).
            var sigla = string.Empty;
            var frequenza = string.Empty;
            if (atc.TryGetProperty("atcSession", out var sessione) && sessione.ValueKind == JsonValueKind.Object)
            {
                sigla = sessione.TryGetProperty("position", out var p) ? p.GetString() ?? string.Empty : string.Empty;
                if (sessione.TryGetProperty("frequency", out var f) && f.ValueKind == JsonValueKind.Number)
                    frequenza = f.GetDouble().ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
            }
            // Fallback only: for "LIME_CTR" the last piece after '_' is "CTR"; a callsign without
            // '_' yields the whole callsign, which TipoDa then rejects.
            if (sigla.Length == 0)
                sigla = nominativo.Split('_').LastOrDefault() ?? string.Empty;

            var tipo = TipoDa(sigla, opzioni);
            if (tipo is null || nominativo.Length == 0) continue;       // posizione non rappresentata o nominativo mancante

            // La posizione di servizio: ultima traccia (`lastTrack`) se presente.
            (double lat, double lon)? posizione = null;
            // Latitude and longitude must both be numbers; otherwise the position stays null and
            // only the dataset can place the controller.
            if (atc.TryGetProperty("lastTrack", out var t) && t.ValueKind == JsonValueKind.Object &&
                t.TryGetProperty("latitude", out var la) && la.ValueKind == JsonValueKind.Number &&
                t.TryGetProperty("longitude", out var lo) && lo.ValueKind == JsonValueKind.Number)
                posizione = (la.GetDouble(), lo.GetDouble());

            var controllore = Costruisci(nominativo, frequenza, tipo.Value, opzioni, vatspy, tracon, posizione);
            if (controllore is not null) controllori.Add(controllore);
        }
        return controllori;
    }

    /// <summary>
    /// Costruisce il <see cref="ControlloreAtc"/> di una sessione: perimetro dell’FIR per un centro di area (estratto dal
    /// dataset, o un cerchio attorno alla posizione del feed se il nominativo non è in dataset), oppure un cerchio attorno
    /// all’aeroporto (dal dataset; altrimenti la <paramref name="posizioneFeed"/>, per gli aeroporti non in dataset) per
    /// avvicinamento/torre. <c>null</c> se non si riesce a localizzarlo: alla peggio la posizione resta ignota.
    /// </summary>
    private static ControlloreAtc? Costruisci(
        string nominativo, string frequenza, TipoPosizioneAtc tipo, OpzioniFeedAtc opzioni,
        DatiVatspy? vatspy, DatiTracon? tracon, (double Lat, double Lon)? posizioneFeed)
    {
        switch (tipo)
        {
            case TipoPosizioneAtc.Area:                                     // centro di area: perimetro esatto se in dataset
                // An area found in the dataset keeps its own altitude band; the fallback circle
                // has no ceiling, and it is null when the feed gives no position either.
                return vatspy?.RisolviArea(nominativo) is { } area
                    ? new ControlloreAtc
                    {
                        Nominativo = nominativo, Frequenza = frequenza, Tipo = tipo,
                        NomeZona = area.Nome, Poligoni = area.Poligoni,
                        QuotaMinimaFt = area.QuotaMinimaFt, QuotaMassimaFt = area.QuotaMassimaFt,
                    }
                    : Cerchio(nominativo, frequenza, tipo, posizioneFeed, RaggioAreaNm, null);

            case TipoPosizioneAtc.Avvicinamento:                            // terminale (APP/DEP): TRACON del dataset
                // Se il controllore serve il campo di arrivo non c’è tetto di quota.
                var quotaMaxAvvBig = ServeLArrivo(nominativo, opzioni.IcaoArrivo) ? (double?)null
                    : opzioni.QuotaMassimaAvvicinamentiFt;
                // The TRACON polygon wins over any circle and carries no lower altitude limit,
                // only the ceiling worked out above.
                if (tracon?.Risolvi(nominativo) is { } zona)
                    return new ControlloreAtc { Nominativo = nominativo, Frequenza = frequenza, Tipo = tipo,
                        NomeZona = zona.Nome, Poligoni = zona.Poligoni, QuotaMassimaFt = quotaMaxAvvBig };
                // Fuori dal TRACON: cerchio attorno all’aeroporto del dataset o alla posizione del feed.
                return Cerchio(nominativo, frequenza, tipo, vatspy?.RisolviAeroporto(nominativo) ?? posizioneFeed,
                    RaggioAvvicinamentoNm, quotaMaxAvvBig);

            default:                                                        // torre (TWR)
                // Stessa deroga per la torre del campo di arrivo: niente tetto di quota.
                var quotaMaxTwr = ServeLArrivo(nominativo, opzioni.IcaoArrivo) ? (double?)null : QuotaMassimaTorreFt;
                return Cerchio(nominativo, frequenza, tipo, vatspy?.RisolviAeroporto(nominativo) ?? posizioneFeed,
                    RaggioTorreNm, quotaMaxTwr);
        }
    }

    /// <summary>Cerchio attorno a un centro (coordinate del dataset o posizione dal feed); <c>null</c> se un centro non c’è.</summary>
    private static ControlloreAtc? Cerchio(string nominativo, string frequenza, TipoPosizioneAtc tipo, (double Lat, double Lon)? centro,
        double raggioNm, double? quotaMassimaFt) => centro is { } c
        ? new ControlloreAtc { Nominativo = nominativo, Frequenza = frequenza, Tipo = tipo, CentroLat = c.Lat, CentroLon = c.Lon,
            RaggioNm = raggioNm, QuotaMassimaFt = quotaMassimaFt }
        : null;
}
