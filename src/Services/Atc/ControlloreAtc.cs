namespace Quasavia.Services.Atc;

/// <summary>
/// Un controllore ATC online con la zona che copre.
/// </summary>
public sealed class ControlloreAtc
{
    /// <summary>Nominativo ufficiale VATSIM (es. "MILAN_F_CTR").</summary>
    public required string Nominativo { get; init; }
    /// <summary>Tipo di posizione del controllore.</summary>
    public TipoPosizioneAtc Tipo { get; init; }
    /// <summary>Frequenza di contatto ("126.25", "121.6"); vuota se non disponibile.</summary>
    public string Frequenza { get; init; } = string.Empty;
    /// <summary>Nome della zona coperta; null se non noto.</summary>
    public string? NomeZona { get; init; }
    /// <summary>Limite verticale inferiore, se dichiarato.</summary>
    public double? QuotaMinimaFt { get; init; }
    /// <summary>Limite verticale superiore, se dichiarato.</summary>
    public double? QuotaMassimaFt { get; init; }
    /// <summary>Poligoni geografici della zona.</summary>
    public IReadOnlyList<Poligono> Poligoni { get; init; } = Array.Empty<Poligono>();
    /// <summary>Centro di ripiego per zone senza confini poligonali.</summary>
    public double? CentroLat { get; init; }
    /// <summary>Longitudine del centro di ripiego.</summary>
    public double? CentroLon { get; init; }
    /// <summary>Raggio di ripiego attorno al centro.</summary>
    public double RaggioNm { get; init; }

    /// <summary>
    /// Vero se il punto, alla quota data, ricade nella zona del controllore.
    /// </summary>
    public bool Contiene(double lat, double lon, double quotaFt)
    {
        // Each vertical limit applies only when declared, and both bounds are inclusive.
        if (QuotaMinimaFt is { } minimo && quotaFt < minimo)
        {
            return false;
        }
        if (QuotaMassimaFt is { } massimo && quotaFt > massimo)
        {
            return false;
        }
        return Contiene(lat, lon);
    }

    /// <summary>Confine geografico, senza informazione verticale.</summary>
    public bool Contiene(double lat, double lon)
    {
        // Once any polygon is present, the centre and radius are ignored, even if set.
        if (Poligoni.Count > 0)
        {
            foreach (var poligono in Poligoni)
            {
                if (poligono.Contiene(lat, lon))
                {
                    return true;
                }
            }
            return false;
        }
        // Without polygons, both centre coordinates are needed; if either is missing, no point is
        // contained.
        return CentroLat is { } centroLat
            && CentroLon is { } centroLon
            && Geografia.DistanzaNm(lat, lon, centroLat, centroLon) <= RaggioNm;
    }
}
