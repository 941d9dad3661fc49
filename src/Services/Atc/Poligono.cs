namespace Quasavia.Services.Atc;

/// <summary>
/// Confine orizzontale di una zona, con vertici in lon/lat. L'informazione verticale
/// è del controllore, non del poligono.
/// </summary>
public sealed class Poligono
{
    private readonly double[] _lat;
    private readonly double[] _lon;
    private readonly double _latMin, _latMax, _lonMin, _lonMax;
    /// <summary>
    /// Se il confine attraversa l'antimeridiano (longitudine ±180°) le sue coordinate
    /// non possono essere confrontate direttamente: ogni vertice viene riportato al
    /// ramo del punto da testare prima del ray-casting.
    /// </summary>
    private readonly bool _attraversaAntimeridiano;

    public Poligono(IReadOnlyList<(double Lon, double Lat)> vertici)
    {
        _lat = new double[vertici.Count];
        _lon = new double[vertici.Count];
        // The extremes start at opposite limits, so the first vertex sets them all; with no
        // vertices the box stays empty and rejects every point.
        _latMin = _lonMin = double.MaxValue;
        _latMax = _lonMax = double.MinValue;
        for (var i = 0; i < vertici.Count; i++)
        {
            _lat[i] = vertici[i].Lat;
            _lon[i] = vertici[i].Lon;
            _latMin = Math.Min(_latMin, _lat[i]);
            _latMax = Math.Max(_latMax, _lat[i]);
            _lonMin = Math.Min(_lonMin, _lon[i]);
            _lonMax = Math.Max(_lonMax, _lon[i]);
            // A jump of more than 180 degrees between consecutive vertices is read as crossing
            // ±180.
            if (i > 0 && Math.Abs(_lon[i] - _lon[i - 1]) > 180d)
            {
                _attraversaAntimeridiano = true;
            }
        }
    }

    public bool Contiene(double lat, double lon)
    {
        if (lat < _latMin || lat > _latMax)
        {
            return false;
        }
        // When the boundary crosses the antimeridian, the min/max longitude span is meaningless,
        // so only the latitude box is used as a quick reject.
        if (!_attraversaAntimeridiano && (lon < _lonMin || lon > _lonMax))
        {
            return false;
        }
        // Ray-casting: si conta quante volte un raggio orizzontale dal punto attraversa il
        // confine; dentro, se il numero è dispari. Le longitudini sono prima riportate tutte
        // allo stesso ramo del punto, così l'algoritmo resta lineare anche lì dove il
        // confine passa per ±180°.
        var dentro = false;
        // Starting with the last vertex makes the first edge close the ring from the last vertex
        // back to the first.
        var precedente = _lat.Length - 1;
        for (var i = 0; i < _lat.Length; i++)
        {
            var loni = _attraversaAntimeridiano ? RiportaAlRamoDel(_lon[i], lon) : _lon[i];
            var lonj = _attraversaAntimeridiano ? RiportaAlRamoDel(_lon[precedente], lon) : _lon[precedente];
            var lati = _lat[i];
            var latj = _lat[precedente];
            // The strict/non-strict comparison counts a vertex exactly at the point's latitude for
            // only one of its two edges. It also excludes horizontal edges, so the division cannot
            // be by zero.
            if ((lati > lat) != (latj > lat)
                && lon < (lonj - loni) * (lat - lati) / (latj - lati) + loni)
            {
                dentro = !dentro;
            }
            precedente = i;
        }
        return dentro;
    }

    /// <summary>
    /// La differenza di longitudine sempre entro ±180° serve a portare i poligoni
    /// attraversati dall'antimeridiano sullo stesso ramo del velivolo.
    /// </summary>
    private static double RiportaAlRamoDel(double lonVertice, double lonRiferimento)
    {
        var differenza = lonVertice - lonRiferimento;
        // For example, a vertex at 179 against a point at -179 gives a difference of 358, so the
        // vertex becomes -181.
        if (differenza > 180d)
        {
            return lonVertice - 360d;
        }
        if (differenza < -180d)
        {
            return lonVertice + 360d;
        }
        return lonVertice;
    }
}
