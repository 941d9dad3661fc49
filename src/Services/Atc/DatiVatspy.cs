using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Quasavia.Services.Atc
{
    /// <summary>
    /// Dati geografici del progetto VATSpy: la lista mondiale di FIR/UIR/aeroporti e lo
    /// shapefile mondiale dei confini delle regioni informative. Tutto e' scaricato a
    /// richiesta e tenuto in cache per 7 giorni - senza dati statici nell'applicazione.
    /// </summary>
    public sealed class DatiVatspy
    {
        private const string UrlDat =
            "https://raw.githubusercontent.com/vatsimnetwork/vatspy-data-project/master/VATSpy.dat";
        private const string UrlConfini =
            "https://raw.githubusercontent.com/vatsimnetwork/vatspy-data-project/master/Boundaries.geojson";

        private static readonly TimeSpan ValiditaCache = TimeSpan.FromDays(7);

        /// <summary>
        /// This matches floors written as "FL245+", "FL 245 +", "From FL245" or "Above FL245".
        /// </summary>
        private static readonly Regex RegexPavimento = new(
            @"FL\s?(\d{2,3})\s?\+|(?:From|Above)\s+FL\s?(\d{2,3})",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// This matches ceilings written as "Up to FL245", "Below FL245", "SFC-FL245", "(-FL245" or
        /// "FL245-".
        /// </summary>
        private static readonly Regex RegexTetto = new(
            @"(?:Up\s+to|Below|SFC\s*-|\(\s*-)\s*FL\s?(\d{2,3})|FL\s?(\d{2,3})\s?-",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Una sola istanza per l'intero processo: ogni pagina (posizionatore, anteprima,
        // mappa live) passa da qui per i confini delle regioni informative, e la settimana
        // di cache non giustifica piu' di un download e di una lettura per ogni pagina.
        // L'avvio e' pigro: niente rete se (e finche') qualcuno non chiede le regioni.
        private static readonly SemaphoreSlim BloccoCondivisa = new(1, 1);
        private static DatiVatspy? _condivisa;
        private static DateTime   _ultimoTentativo = DateTime.MinValue;
        /// <summary>
        /// A single client with a 60-second timeout is shared by every load started through
        /// CondivisaAsync.
        /// </summary>
        private static readonly HttpClient HttpCondiviso = new() { Timeout = TimeSpan.FromSeconds(60) };

        private static string Cartella => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuasaVia", "Cache", "Vatspy");

        private readonly Dictionary<string, RigaFir> _firPerPrefisso = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RigaFir> _firPerIcao = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (string Nome, string[] Fir)> _uir = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Aeroporto> _aeroportiPerIcao = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Aeroporto> _aeroportiPerIata = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<Poligono>> _confini = new(StringComparer.OrdinalIgnoreCase);

        private DatiVatspy() { }

        /// <summary>
        /// L'istanza condivisa da tutta l'applicazione: scarica e legge lo shapefile
        /// mondiale una sola volta per processo, e poi serve le pagine dalla memoria, senza
        /// ripartire da zero ad ogni apertura del posizionatore.
        /// </summary>
        public static async Task<DatiVatspy?> CondivisaAsync()
        {
            // This fast path reads without the lock. Once an instance exists it is never replaced,
            // so a caller that sees it here can return it directly.
            if (_condivisa is not null)
                return _condivisa;

            await BloccoCondivisa.WaitAsync();
            try
            {
                // Both the success and the failure of a download are remembered. A failed attempt
                // leaves _condivisa null, and the next attempt waits at least 30 minutes, so pages
                // opened meanwhile get null instead of hitting the network again.
                if (_condivisa is null && DateTime.UtcNow - _ultimoTentativo > TimeSpan.FromMinutes(30))
                {
                    _ultimoTentativo = DateTime.UtcNow;
                    _condivisa = await CaricaAsync(HttpCondiviso, CancellationToken.None);
                }
                return _condivisa;
            }
            finally { BloccoCondivisa.Release(); }
        }

        public static async Task<DatiVatspy?> CaricaAsync(HttpClient http, CancellationToken token)
        {
            try
            {
                var dat = await OttieniFileAsync(http, UrlDat, "VATSpy.dat", token);
                var conf = await OttieniFileAsync(http, UrlConfini, "Boundaries.geojson", token);

                var d = new DatiVatspy();
                d.LeggiDat(File.ReadAllLines(dat));
                d.LeggiConfini(conf);
                return d;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
                return null;
            }
        }

        internal static async Task<string> OttieniFileAsync(HttpClient http, string url, string nome,
                                                            CancellationToken token)
        {
            var percorso = Path.Combine(Cartella, nome);
            // The age is measured from the file's last write, so each successful download restarts
            // the 7-day period.
            if (File.Exists(percorso) && DateTime.UtcNow - File.GetLastWriteTimeUtc(percorso) < ValiditaCache)
                return percorso;

            try
            {
                var byte_ = await http.GetByteArrayAsync(url, token);
                Directory.CreateDirectory(Cartella);
                // Writing to a temporary file and then moving it over the target means an
                // interrupted write never replaces a good cache file with a partial one.
                var temporaneo = percorso + ".tmp";
                await File.WriteAllBytesAsync(temporaneo, byte_, token);
                File.Move(temporaneo, percorso, overwrite: true);
            }
            // se il download non va a buon fine, resta il file locale (eventualmente vecchio)
            catch when (File.Exists(percorso)) { }

            return percorso;
        }

        private void LeggiDat(string[] righe)
        {
            var sezione = string.Empty;
            foreach (var grezza in righe)
            {
                var riga = grezza.Trim();
                // Blank lines and lines starting with ';' are skipped before the section check.
                if (riga.Length == 0 || riga.StartsWith(';')) continue;
                if (riga.StartsWith('['))
                {
                    // The section header is kept with its brackets. Lines in unknown sections are
                    // ignored.
                    sezione = riga;
                    continue;
                }

                var p = riga.Split('|');
                switch (sezione)
                {
                    case "[Airports]":
                        // ICAO|Nome|Lat|Lon|IATA|FIR
                        if (p.Length >= 6 &&
                            double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) &&
                            double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
                        {
                            var a = new Aeroporto(lat, lon, p[5]);
                            // When an ICAO or IATA code appears twice, the first airport listed is
                            // kept.
                            _aeroportiPerIcao.TryAdd(p[0], a);
                            if (p[4].Length > 0) _aeroportiPerIata.TryAdd(p[4], a);
                        }
                        break;

                    case "[FIRs]":
                        // ICAO|Nome|Prefisso|Confine
                        if (p.Length < 4) break;
                        // senza un confine indicato, vale quello con lo stesso ICAO della FIR
                        var fir = new RigaFir(p[1],
                            p[3].Length > 0 ? p[3] : p[0],
                            LeggiQuota(RegexPavimento, p[1]),
                            LeggiQuota(RegexTetto, p[1]));
                        // When a prefix appears more than once, the first FIR listed keeps it.
                        if (p[2].Length > 0) _firPerPrefisso.TryAdd(p[2], fir);

                        // una FIR senza prefisso prende il posto di quella gia' indicizzata
                        // con lo stesso ICAO
                        if (p[2].Length == 0) _firPerIcao[p[0]] = fir;
                        else _firPerIcao.TryAdd(p[0], fir);
                        break;

                    case "[UIRs]":
                        if (p.Length >= 3)
                            _uir.TryAdd(p[0],
                                (p[1], p[2].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));
                        break;
                }
            }
        }

        private void LeggiConfini(string percorso)
        {
            using var flusso = File.OpenRead(percorso);
            using var doc = JsonDocument.Parse(flusso);
            foreach (var f in doc.RootElement.GetProperty("features").EnumerateArray())
            {
                if (!f.TryGetProperty("properties", out var prop) ||
                    !prop.TryGetProperty("id", out var idElem)) continue;

                var id = idElem.GetString();
                if (string.IsNullOrEmpty(id) || !f.TryGetProperty("geometry", out var geo)) continue;

                var tipo = geo.GetProperty("type").GetString() ?? string.Empty;
                var coord = geo.GetProperty("coordinates");
                // Several features can share the same id, and their polygons accumulate in one
                // list.
                var lista = _confini.TryGetValue(id, out var l) ? l : _confini[id] = new List<Poligono>();

                // Geometry types other than Polygon and MultiPolygon add nothing but still leave
                // an empty list for the id.
                if (tipo == "Polygon") AggiungiAnelloEsterno(lista, coord);
                else if (tipo == "MultiPolygon")
                    foreach (var verticeTipo in coord.EnumerateArray())
                        AggiungiAnelloEsterno(lista, verticeTipo);
            }
        }

        private static double? LeggiQuota(Regex regex, string nome)
        {
            var m = regex.Match(nome);
            if (!m.Success) return null;
            // Each regex has two alternative groups, and only one of them matches. The other group
            // is empty.
            var testo = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            // Flight levels become feet by multiplying by 100, so "FL245" gives 24500.
            return int.TryParse(testo, out var livello) ? livello * 100d : null;
        }

        internal static void AggiungiAnelloEsterno(List<Poligono> destinazione, JsonElement anelli)
        {
            foreach (var elemento in anelli.EnumerateArray())
            {
                var punti = new List<(double Lon, double Lat)>();
                foreach (var punto in elemento.EnumerateArray())
                    punti.Add((punto[0].GetDouble(), punto[1].GetDouble()));
                // Rings with fewer than 3 points cannot enclose an area and are dropped.
                if (punti.Count >= 3) destinazione.Add(new Poligono(punti));
                return;   // ci interessa solo l'anello esterno (il primo)
            }
        }

        /// <summary>Risolve il prefisso di chiamata nelle zone radio di competenza.</summary>
        public Area? RisolviArea(string nominativo)
        {
            var parti = PartiSenzaSuffisso(nominativo);
            if (parti.Length == 0) return null;

            // i codici da provare, dal piu' lungo (tutte le parti) al piu' corto (la sola prima)
            var tentativi = new List<string>();
            // For example, "LON_S_CTR" leaves the parts LON and S, so "LON_S" is tried before
            // "LON".
            for (var lunghezza = parti.Length; lunghezza >= 1; lunghezza--)
                tentativi.Add(string.Join('_', parti, 0, lunghezza));

            foreach (var codice in tentativi)
            {
                // ZonaDi returns null for a FIR without polygons, so the search moves on to the
                // next kind of lookup or to a shorter code.
                if (_firPerPrefisso.TryGetValue(codice, out var fir) && ZonaDi(fir) is { } zona)
                    return zona;

                // negli ICAO delle FIR le parti sono separate da un trattino
                if (_firPerIcao.TryGetValue(codice.Replace('_', '-'), out fir) &&
                    ZonaDi(fir) is { } zonaIcao)
                    return zonaIcao;

                // codici condivisi dall'intero UIR
                if (!_uir.TryGetValue(codice, out var uir)) continue;
                // l'area di un UIR e' l'unione dei confini delle sue FIR
                var poligoni = new List<Poligono>();
                // FIRs of the UIR that are unknown or have no boundary are skipped. The UIR
                // resolves only if at least one polygon is found.
                foreach (var icaoFir in uir.Fir)
                    if (_firPerIcao.TryGetValue(icaoFir, out var f) &&
                        _confini.TryGetValue(f.Confine, out var p))
                        poligoni.AddRange(p);
                // A UIR area carries no altitude limits, because those are known only per FIR.
                if (poligoni.Count > 0) return new Area(uir.Nome, poligoni);
            }

            // in ultimo, la FIR dell'aeroporto indicato dalla prima parte del nominativo
            if (TrovaAeroporto(parti[0]) is { } aeroporto &&
                _firPerIcao.TryGetValue(aeroporto.Fir, out var firAero) && ZonaDi(firAero) is { } zonaAero)
                return zonaAero;

            return null;
        }

        private Area? ZonaDi(RigaFir fir)
            => _confini.TryGetValue(fir.Confine, out var poligoni) && poligoni.Count > 0
                ? new Area(fir.Nome, poligoni, fir.QuotaMinimaFt, fir.QuotaMassimaFt)
                : null;

        /// <summary>Coordinate geografiche di un aeroporto, secondo il suo codice ICAO o IATA.</summary>
        public (double Lat, double Lon)? CoordinateAeroporto(string codice)
            => TrovaAeroporto(codice.Trim()) is { } a ? (a.Lat, a.Lon) : null;

        /// <summary>
        /// Coordinate geografiche dell'aeroporto indicato dalla prima parte di un nominativo.
        /// </summary>
        public (double Lat, double Lon)? RisolviAeroporto(string nominativo)
        {
            var parti = PartiSenzaSuffisso(nominativo);
            return parti.Length > 0 && TrovaAeroporto(parti[0]) is { } aeroporto
                ? (aeroporto.Lat, aeroporto.Lon)
                : null;
        }

        private Aeroporto? TrovaAeroporto(string codice)
        {
            // ICAO codes are looked up before IATA codes, so a code present in both tables
            // resolves to the ICAO airport.
            if (_aeroportiPerIcao.TryGetValue(codice, out var aeroporto)) return aeroporto;
            return _aeroportiPerIata.TryGetValue(codice, out aeroporto) ? aeroporto : null;
        }

        // l'ultima parte del nominativo (es. "_CTR", "_APP") indica il tipo di stazione
        // e non fa parte del codice dell'area, e va ignorata
        internal static string[] PartiSenzaSuffisso(string nominativo)
        {
            // Splitting drops empty entries, so repeated underscores such as "LON__CTR" do not
            // produce empty parts.
            var parti = nominativo.ToUpperInvariant().Split('_', StringSplitOptions.RemoveEmptyEntries);
            // A callsign of a single part is returned whole. For example, "EGLL" stays ["EGLL"]
            // while "EGLL_TWR" becomes ["EGLL"]. An empty or all-underscore callsign gives an
            // empty array.
            return parti.Length > 1 ? parti[..^1] : parti;
        }

        private readonly record struct RigaFir(string Nome, string Confine,
                                               double? QuotaMinimaFt, double? QuotaMassimaFt);

        /// <summary>Una regione informativa: i propri confini e, dove noti, i propri limiti di quota.</summary>
        public readonly record struct Area(string Nome, IReadOnlyList<Poligono> Poligoni,
                                           double? QuotaMinimaFt = null, double? QuotaMassimaFt = null);

        private readonly record struct Aeroporto(double Lat, double Lon, string Fir);
    }
}
