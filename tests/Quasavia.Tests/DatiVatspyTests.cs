using Quasavia.Services.Atc;

namespace Quasavia.Tests;

/// <summary>J14: FIR boundaries read from VATSpy data and GeoJSON as the public services serve them.</summary>
public sealed class DatiVatspyTests
{
    private const string Dat = """
        [FIRs]
        LIMM|Milano ACC|LIMM|
        [Airports]
        LIMC|Malpensa|45.63|8.72|MXP|LIMM
        """;

    /// <summary>A box 10 to 20 E, 40 to 45 N, written [lon, lat] as GeoJSON does.</summary>
    private const string Confini = """
        {"type":"FeatureCollection","features":[{"type":"Feature","properties":{"id":"LIMM"},
         "geometry":{"type":"Polygon","coordinates":[[[10,40],[20,40],[20,45],[10,45],[10,40]]]}}]}
        """;

    [Fact]
    public async Task UnPuntoDentroLaFirEDentroEUnoFuoriNo()
    {
        using var http = Supporto.ClientCon(u => u.AbsolutePath.EndsWith(".dat") ? Dat : Confini);
        var dati = await DatiVatspy.CaricaAsync(http, CancellationToken.None);

        var area = dati!.RisolviArea("LIMM_CTR");
        Assert.Equal("Milano ACC", area!.Value.Nome);
        var poligono = Assert.Single(area.Value.Poligoni);
        Assert.True(poligono.Contiene(42, 15));
        Assert.False(poligono.Contiene(15, 42));
        Assert.Equal((45.63, 8.72), dati.CoordinateAeroporto("MXP"));
    }
}
