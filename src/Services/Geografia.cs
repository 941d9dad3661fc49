using Quasavia.Models;

namespace Quasavia.Services;

/// <summary>
/// Great-circle geometry on a spherical Earth, in nautical miles and degrees. The ATC monitor, the
/// flight-status reminder and the score all measure with it, so they agree on every distance.
/// </summary>
public static class Geografia
{
    /// <summary>Mean Earth radius in nautical miles (6371 km).</summary>
    private const double RaggioTerraNm = 3440.065;

    /// <summary>Haversine distance, stable for the short legs between telemetry samples.</summary>
    public static double DistanzaNm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = InRadianti(lat2 - lat1);
        var dLon = InRadianti(lon2 - lon1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(InRadianti(lat1)) * Math.Cos(InRadianti(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * RaggioTerraNm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>Initial true course from the first point to the second, 0 to 360.</summary>
    public static double RottaGradi(double lat1, double lon1, double lat2, double lon2)
    {
        var f1 = InRadianti(lat1);
        var f2 = InRadianti(lat2);
        var dLon = InRadianti(lon2 - lon1);
        var y = Math.Sin(dLon) * Math.Cos(f2);
        var x = Math.Cos(f1) * Math.Sin(f2) - Math.Sin(f1) * Math.Cos(f2) * Math.Cos(dLon);
        return (InGradi(Math.Atan2(y, x)) + 360) % 360;
    }

    /// <summary>The point reached from a start on a course after a distance, longitude in -180..180.</summary>
    public static (double Lat, double Lon) PuntoADistanza(double lat, double lon, double rottaGradi, double distanzaNm)
    {
        var delta = distanzaNm / RaggioTerraNm;
        var rotta = InRadianti(rottaGradi);
        var f1 = InRadianti(lat);
        var f2 = Math.Asin(Math.Sin(f1) * Math.Cos(delta) + Math.Cos(f1) * Math.Sin(delta) * Math.Cos(rotta));
        var l2 = InRadianti(lon) + Math.Atan2(Math.Sin(rotta) * Math.Sin(delta) * Math.Cos(f1),
            Math.Cos(delta) - Math.Sin(f1) * Math.Sin(f2));
        return (InGradi(f2), (InGradi(l2) + 540) % 360 - 180);
    }

    /// <summary>
    /// Sum of the legs between consecutive samples that carry a position; null with fewer than two
    /// such samples, since nothing was flown that can be measured.
    /// </summary>
    public static double? DistanzaPercorsaNm(IReadOnlyList<TelemetrySample> telemetria)
    {
        double totale = 0;
        var punti = 0;
        (double Lat, double Lon)? precedente = null;
        foreach (var campione in telemetria)
        {
            if (campione.Lat is not { } lat || campione.Lon is not { } lon) continue;
            if (precedente is { } p) totale += DistanzaNm(p.Lat, p.Lon, lat, lon);
            precedente = (lat, lon);
            punti++;
        }
        return punti < 2 ? null : totale;
    }

    private static double InRadianti(double gradi) => gradi * Math.PI / 180;

    private static double InGradi(double radianti) => radianti * 180 / Math.PI;
}
