/*
 * Loads TRACON boundary polygons from a GeoJSON file and resolves a controller callsign to the
 * zone name and polygons it covers. CondivisaAsync hands out one shared instance, built by
 * CaricaAsync under a semaphore; a failed load leaves it null and throttles further attempts to
 * one every thirty minutes. CaricaAsync fetches the file through DatiVatspy, keeps each feature's
 * outer rings and files the entry under every prefix the feature lists. Risolvi then looks a
 * callsign up by progressively shorter prefixes.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Quasavia.Services.Atc;

/// <summary>
/// Confini TRACON VATSIM (dataset pubblico <c>vatsimnetwork/simaware-tracon-project</c>),
/// indicizzati per prefisso del nominativo.
/// </summary>
public sealed class DatiTracon
{
    private const string UrlConfini = "https://github.com/vatsimnetwork/simaware-tracon-project/releases/latest/download/TRACONBoundaries.geojson";

    /// <summary>
    /// Una zona TRACON: nome, suffisso facoltativo e poligoni.
    /// </summary>
    private sealed record Voce(string Nome, string? Suffisso, List<Poligono> Poligoni);

    /// <summary>
    /// One permit, so concurrent callers cannot start two loads at once.
    /// </summary>
    private static readonly SemaphoreSlim Blocco = new(1, 1);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static DatiTracon? _condivisa;
    /// <summary>
    /// Starts at MinValue so the very first call always passes the thirty-minute check.
    /// </summary>
    private static DateTime _ultimoTentativo = DateTime.MinValue;
    /// <summary>
    /// Keys compare case-insensitively; one prefix can hold several entries that differ by suffix,
    /// and one entry can sit under several prefixes.
    /// </summary>
    private readonly Dictionary<string, List<Voce>> _perPrefisso = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Instances are only built inside CaricaAsync.
    /// </summary>
    private DatiTracon()
    {
    }

    public static async Task<DatiTracon?> CondivisaAsync()
    {
        // Lock-free fast path: once set, the shared instance is never cleared.
        if (_condivisa != null)
        {
            return _condivisa;
        }
        await Blocco.WaitAsync();
        try
        {
            // Checked again under the lock so a caller that waited does not reload. After a
            // failure at 10:00, calls until 10:30 return null without touching the network.
            if (_condivisa == null && DateTime.UtcNow - _ultimoTentativo > TimeSpan.FromMinutes(30))
            {
                // Stamped before loading, so a failed attempt also starts the wait.
                _ultimoTentativo = DateTime.UtcNow;
                _condivisa = await CaricaAsync();
            }
            return _condivisa;
        }
        finally
        {
            Blocco.Release();
        }
    }

    /// <summary>Decodifica il GeoJSON VATSIM: una Feature per TRACON, poligono (o multipoligono)
    /// WGS84, con <c>properties.prefix</c> (array) + <c>name</c> + <c>suffix</c> (può mancare).</summary>
    private static async Task<DatiTracon?> CaricaAsync()
    {
        try
        {
            var file = await DatiVatspy.OttieniFileAsync(Http, UrlConfini, "TRACONBoundaries.geojson", CancellationToken.None);
            await using var flusso = File.OpenRead(file);
            using var documento = await JsonDocument.ParseAsync(flusso);
            var dati = new DatiTracon();
            foreach (var feature in documento.RootElement.GetProperty("features").EnumerateArray())
            {
                var proprieta = feature.GetProperty("properties");
                var geometria = feature.GetProperty("geometry");
                // A missing name becomes empty, while a missing suffix stays null, which Risolvi
                // uses as the fallback entry.
                var nome = proprieta.TryGetProperty("name", out var nomeEl) ? nomeEl.GetString() ?? string.Empty : string.Empty;
                var suffisso = proprieta.TryGetProperty("suffix", out var suffissoEl) ? suffissoEl.GetString() : null;
                var poligoni = new List<Poligono>();
                var tipo = geometria.GetProperty("type").GetString();
                var coordinate = geometria.GetProperty("coordinates");
                // Any other geometry type leaves the list empty, and the feature is dropped below.
                switch (tipo)
                {
                    case "Polygon":
                        DatiVatspy.AggiungiAnelloEsterno(poligoni, coordinate);
                        break;
                    case "MultiPolygon":
                        foreach (var pezzo in coordinate.EnumerateArray())
                        {
                            DatiVatspy.AggiungiAnelloEsterno(poligoni, pezzo);
                        }
                        break;
                }
                if (poligoni.Count == 0 || !proprieta.TryGetProperty("prefix", out var prefissi))
                {
                    continue;
                }
                // The same record is shared by all its prefixes.
                var condiviso = new Voce(nome, suffisso, poligoni);
                foreach (var prefissoEl in prefissi.EnumerateArray())
                {
                    var prefisso = prefissoEl.GetString();
                    if (prefisso == null || prefisso.Length == 0)
                    {
                        continue;
                    }
                    if (!dati._perPrefisso.TryGetValue(prefisso, out var gruppo))
                    {
                        dati._perPrefisso[prefisso] = gruppo = new List<Voce>();
                    }
                    gruppo.Add(condiviso);
                }
            }
            return dati;
        }
        catch (Exception errore) when (errore is IOException or HttpRequestException or JsonException or KeyNotFoundException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            // The listed failures yield null instead of propagating; the caller keeps that null
            // until the retry window reopens.
            return null;
        }
    }

    /// <summary>
    /// Riporta la voce VATSIM più specifica per <c>prefisso_suffisso</c>:
    /// un prefisso può coprire più zone, distinte dal suffisso (confrontato senza
    /// distinzione tra maiuscole e minuscole); in mancanza vale la voce senza suffisso.
    /// </summary>
    public (string Nome, IReadOnlyList<Poligono> Poligoni)? Risolvi(string nominativo)
    {
        // Empty segments are removed, so "MILAN__APP" splits like "MILAN_APP".
        var parti = nominativo.ToUpperInvariant().Split('_', StringSplitOptions.RemoveEmptyEntries);
        // A callsign without an underscore has no suffix to match.
        if (parti.Length < 2)
        {
            return null;
        }
        var suffisso = parti[^1];
        var prefissiDaTentare = parti[..^1];
        // Cascata di prefissi, prima il più specifico poi via via più corto:
        // "MILAN_S_APP" prova prima "MILAN_S", poi "MILAN".
        for (var n = prefissiDaTentare.Length; n >= 1; --n)
        {
            if (!_perPrefisso.TryGetValue(string.Join('_', prefissiDaTentare, 0, n), out var candidati))
            {
                continue;
            }
            // Exact suffix first, then the entry without a suffix; if neither exists the loop
            // moves on to a shorter prefix. For "MILAN_S_APP", when "MILAN_S" only has a "DEP"
            // entry, lookup continues with "MILAN".
            var corrispondenza = candidati.FirstOrDefault(v => string.Equals(v.Suffisso, suffisso, StringComparison.OrdinalIgnoreCase))
                ?? candidati.FirstOrDefault(v => v.Suffisso is null);
            if (corrispondenza is not null)
            {
                return (corrispondenza.Nome, corrispondenza.Poligoni);
            }
        }
        // No prefix level gave a matching entry.
        return null;
    }
}
