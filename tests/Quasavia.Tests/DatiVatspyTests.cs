/*
 * Checks that VATSpy sector data and its GeoJSON boundaries, loaded by DatiVatspy.CaricaAsync,
 * resolve a controller callsign to a named area with polygons and airports to coordinates. It also
 * checks that FeedAtc.ScaricaAsync turns the VATSIM and IVAO controller lists into positions with
 * a type, a frequency and a coverage test. Each test builds its HttpClient through
 * Supporto.ClientCon, whose handler picks the body from the request URL. The boundary data is
 * always loaded first, because ScaricaAsync takes it as an argument to place area controllers.
 */
using Quasavia.Services.Atc;

namespace Quasavia.Tests;

/// <summary>
/// FIR boundaries read from VATSpy data and GeoJSON, and the VATSIM and IVAO feeds, as the
/// public services serve them (here from a handler the test fills).
/// </summary>
public sealed class DatiVatspyTests
{
    /// <summary>
    /// Pipe-separated sections: the FIR row gives LIMM the name "Milano ACC", and each airport row
    /// carries ICAO, name, latitude, longitude, a code and a FIR. The lookup by "MXP" below shows
    /// that the code field is searchable. LIRF points to LIRR, which has no FIR row and no
    /// boundary.
    /// </summary>
    private const string Dat = """
        [FIRs]
        LIMM|Milano ACC|LIMM|
        [Airports]
        LIMC|Malpensa|45.63|8.72|MXP|LIMM
        LIRF|Fiumicino|41.80|12.24|FCO|LIRR
        """;

    /// <summary>A box 10 to 20 E, 40 to 45 N, written [lon, lat] as GeoJSON does.</summary>
    private const string Confini = """
        {"type":"FeatureCollection","features":[{"type":"Feature","properties":{"id":"LIMM"},
         "geometry":{"type":"Polygon","coordinates":[[[10,40],[20,40],[20,45],[10,45],[10,40]]]}}]}
        """;

    [Fact]
    public async Task UnPuntoDentroLaFirEDentroEUnoFuoriNo()
    {
        // Any URL not ending in ".dat" gets the GeoJSON, so the loader's second request is
        // answered whatever its path.
        using var http = Supporto.ClientCon(u => u.AbsolutePath.EndsWith(".dat") ? Dat : Confini);
        var dati = await DatiVatspy.CaricaAsync(http, CancellationToken.None);

        // The centre callsign resolves to the LIMM FIR, taking its name from the sector file and
        // its shape from the GeoJSON.
        var area = dati!.RisolviArea("LIMM_CTR");
        Assert.Equal("Milano ACC", area!.Value.Nome);
        var poligono = Assert.Single(area.Value.Poligoni);
        // Contiene takes latitude then longitude. Point (42, 15) lies inside the box 40–45 N,
        // 10–20 E, while (15, 42) falls outside it, so this pins the swap from GeoJSON's [lon,
        // lat] order.
        Assert.True(poligono.Contiene(42, 15));
        Assert.False(poligono.Contiene(15, 42));
        Assert.Equal((45.63, 8.72), dati.CoordinateAeroporto("MXP"));
    }

    /// <summary>
    /// Four controllers with facility codes 6, 5, 4 and 0; the test expects the one with facility 0
    /// to be dropped.
    /// </summary>
    private const string Vatsim = """
        {"controllers":[
          {"callsign":"LIMM_CTR","facility":6,"frequency":"126.750"},
          {"callsign":"LIRF_APP","facility":5,"frequency":"119.200"},
          {"callsign":"LIRF_TWR","facility":4,"frequency":"118.700"},
          {"callsign":"LIRF_OBS","facility":0,"frequency":"199.998"}]}
        """;

    /// <summary>
    /// IVAO sends the position as text and the frequency as a number, which must come out as
    /// "126.750". LIPE is not in the sector data, so its tower can only be placed from lastTrack.
    /// </summary>
    private const string Ivao = """
        {"clients":{"atcs":[
          {"callsign":"LIMM_CTR","atcSession":{"position":"CTR","frequency":126.75}},
          {"callsign":"LIPE_TWR","atcSession":{"position":"TWR","frequency":120.3},"lastTrack":{"latitude":44.53,"longitude":11.29}},
          {"callsign":"LIRF_OBS","atcSession":{"position":"OBS","frequency":199.998}}]}}
        """;

    /// <summary>
    /// Feeds are routed by host; every other request falls back to the same .dat/GeoJSON split as
    /// the first test.
    /// </summary>
    private static HttpClient Rete() => Supporto.ClientCon(u => u.Host switch
    {
        "data.vatsim.net" => Vatsim,
        "api.ivao.aero" => Ivao,
        _ => u.AbsolutePath.EndsWith(".dat") ? Dat : Confini
    });

    [Fact]
    public async Task IlFeedVatsimDaCentriAvvicinamentiETorriEScartaGliOsservatori()
    {
        using var http = Rete();
        var vatspy = await DatiVatspy.CaricaAsync(http, CancellationToken.None);
        // With the first option true, terminal positions are kept alongside the centre; the
        // observer is dropped either way.
        var controllori = await FeedAtc.ScaricaAsync(ReteAtc.Vatsim, new OpzioniFeedAtc(true, 18000, "LIRF"), vatspy, null, http, CancellationToken.None);

        Assert.Equal(["LIMM_CTR", "LIRF_APP", "LIRF_TWR"], controllori.Select(c => c.Nominativo));
        var (centro, avvicinamento, torre) = (controllori[0], controllori[1], controllori[2]);
        Assert.Equal((TipoPosizioneAtc.Area, "126.750", "Milano ACC"), (centro.Tipo, centro.Frequenza, centro.NomeZona));
        // A controller's Contiene also takes an altitude in feet; the area position covers 35000
        // ft anywhere inside the FIR box.
        Assert.True(centro.Contiene(42, 15, 35000));
        // The approach gets a 40 nm radius and no ceiling. For example, (41.9, 12.5) is about 13
        // nm from the LIRF airport at (41.80, 12.24), so it is covered at 12000 ft.
        Assert.Equal((TipoPosizioneAtc.Avvicinamento, 40.0, null), (avvicinamento.Tipo, avvicinamento.RaggioNm, avvicinamento.QuotaMassimaFt));
        Assert.True(avvicinamento.Contiene(41.9, 12.5, 12000));
        Assert.Equal((TipoPosizioneAtc.Torre, "118.700"), (torre.Tipo, torre.Frequenza));

        // With the first option false, only the area controller remains.
        var senzaTerminali = await FeedAtc.ScaricaAsync(ReteAtc.Vatsim, new OpzioniFeedAtc(false, 18000), vatspy, null, http, CancellationToken.None);
        Assert.Equal(["LIMM_CTR"], senzaTerminali.Select(c => c.Nominativo));
    }

    [Fact]
    public async Task IlFeedIvaoCollocaLeTorriFuoriDatasetDallaLoroTraccia()
    {
        using var http = Rete();
        var vatspy = await DatiVatspy.CaricaAsync(http, CancellationToken.None);
        var controllori = await FeedAtc.ScaricaAsync(ReteAtc.Ivao, new OpzioniFeedAtc(true, 18000, "LIRF"), vatspy, null, http, CancellationToken.None);

        Assert.Equal(["LIMM_CTR", "LIPE_TWR"], controllori.Select(c => c.Nominativo));
        // The numeric 126.75 is formatted to three decimals, matching the text form VATSIM sends.
        Assert.Equal(("126.750", "Milano ACC"), (controllori[0].Frequenza, controllori[0].NomeZona));
        var torre = controllori[1];
        // The tower is centred on its lastTrack position with a 6000 ft ceiling, so at 8000 ft
        // straight above it Contiene is false.
        Assert.Equal((44.53, 11.29, 6000.0), (torre.CentroLat, torre.CentroLon, torre.QuotaMassimaFt));
        Assert.False(torre.Contiene(44.53, 11.29, 8000));
    }
}
