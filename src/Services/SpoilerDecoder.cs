namespace Quasavia.Services;

/// <summary>The spoilers as the recorder reads them, whatever the aircraft's lever encoding.</summary>
public sealed class StatoSpoiler
{
    /// <summary>Panels out by more than <see cref="SpoilerDecoder.SogliaEstesiPercentuale"/>.</summary>
    public bool Estesi { get; init; }
    /// <summary>Larger of the two wings' deflection, 0 to 100.</summary>
    public double DeflessionePercentuale { get; init; }
    /// <summary>Where the lever is, 0 (retracted) to 100 (full).</summary>
    public double ComandoLevaPercentuale { get; init; }
    /// <summary>Null when the aircraft reports no spoilers, so armed or not cannot be told.</summary>
    public bool? Armati { get; init; }
}

/// <summary>Turns a spoiler packet into <see cref="StatoSpoiler"/> by the profile's lever encoding.</summary>
public static class SpoilerDecoder
{
    /// <summary>Deflection below this is taken as panels flush (sensor noise, fly-by-wire roll spoilers).</summary>
    public const double SogliaEstesiPercentuale = 5;

    /// <summary>The Fenix lever has four detents past retracted: 1/4, 1/2, 3/4 and full.</summary>
    private const double DetentFenixPieno = 4;

    public static StatoSpoiler Decodifica(DatiSpoiler dati, CodificaLevaSpoiler codifica)
    {
        var leva = codifica switch
        {
            CodificaLevaSpoiler.Normalizzata01 => dati.LevaSpoiler * 100,
            // Negative detents are "no position" (-2) and ARM (-1): the lever asks for no deflection.
            CodificaLevaSpoiler.FenixDetent => Math.Max(dati.LevaSpoiler, 0) / DetentFenixPieno * 100,
            _ => dati.LevaSpoiler
        };
        var deflessione = Math.Max(dati.SpoilerSinistro, dati.SpoilerDestro);
        return new StatoSpoiler
        {
            Estesi = deflessione > SogliaEstesiPercentuale,
            DeflessionePercentuale = deflessione,
            ComandoLevaPercentuale = Math.Clamp(leva, 0, 100),
            Armati = dati.SpoilerDisponibili == 0
                ? null
                : dati.SpoilerArmati != 0 || codifica == CodificaLevaSpoiler.FenixDetent && dati.LevaSpoiler == -1
        };
    }
}

/// <summary>Reads the transponder code as the profile delivers it.</summary>
public static class SquawkDecoder
{
    /// <summary>
    /// BCD (Bco16) holds one octal digit per nibble, so 0x1200 (4608) is "1200"; a decimal reading
    /// is the code itself. False for anything that is not four octal digits.
    /// </summary>
    public static bool TryDecodifica(int valoreGrezzo, bool giaDecimale, out string squawk)
    {
        squawk = string.Empty;
        if (valoreGrezzo < 0 || valoreGrezzo > (giaDecimale ? 7777 : 0x7777))
            return false;
        var cifre = new char[4];
        for (var i = 3; i >= 0; i--)
        {
            var cifra = giaDecimale ? valoreGrezzo % 10 : valoreGrezzo & 0xF;
            if (cifra > 7)
                return false;
            cifre[i] = (char)('0' + cifra);
            valoreGrezzo = giaDecimale ? valoreGrezzo / 10 : valoreGrezzo >> 4;
        }
        squawk = new string(cifre);
        return true;
    }
}
