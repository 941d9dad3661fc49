using System;
using System.IO;
using System.Text.Json;
using Quasavia.Models;

namespace Quasavia.Services;

/// <summary>
/// Il giornale di viaggio: file locale su cui il volo scrive una fotografia di sé a ogni
/// battito. Se QuasaVia chiude senza volerlo, la fotografia resta - e all'avvio successivo
/// si può riannodare il volo al punto esatto in cui si era fermato.
/// </summary>
public static class RipristinoVolo
{
    private static readonly JsonSerializerOptions Opzioni = new() { WriteIndented = true };

    private static string Cartella =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuasaVia");

    public static string Percorso => Path.Combine(Cartella, "flight-in-progress.json");

    /// <summary>
    /// La fotografia del volo interrotto per IL PILOTA APPENA ENTRATO, se ce n'è una e regge.
    /// </summary>
    public static VoloRipristinabile Leggi(int idPilota)
    {
        try
        {
            if (!File.Exists(Percorso)) return null;

            // Any parse failure is caught below and treated as no saved flight, so a corrupt file
            // never blocks startup.
            VoloRipristinabile f = JsonSerializer.Deserialize<VoloRipristinabile>(File.ReadAllText(Percorso), Opzioni);
            // Only format 1 is accepted; a file written in any other format is ignored instead of
            // being read into the wrong shape.
            if (f == null || f.Formato != 1) return null;
            if (string.IsNullOrWhiteSpace(f.IdSessione)) return null;   // senza sessione non si riconnette nulla!

            // Mai attaccare il volo di un altro pilota a se' stessi.
            return f.IdPilota == 0 || f.IdPilota == idPilota ? f : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;    // Un giornale illeggibile non deve impedire di accendere QuasaVia.
        }
    }

    public static void Salva(VoloRipristinabile volo)
    {
        try
        {
            Directory.CreateDirectory(Cartella);

            // Writing to a side file and then moving it over the real one means a crash mid-write
            // leaves the previous snapshot intact, not a half-written file.
            string tmp = Percorso + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(volo, Opzioni));
            File.Move(tmp, Percorso, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Se il giornale non si può scrivere, il volo continua lo stesso.
        }
    }

    public static void Elimina()
    {
        try
        {
            if (File.Exists(Percorso)) File.Delete(Percorso);

            string tmp = Percorso + ".tmp";
            // A leftover temporary file from an interrupted save is removed as well, so nothing of
            // the flight survives after deletion.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
    }
}
