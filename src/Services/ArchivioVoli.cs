using System.IO;
using System.Text.Json;
using Quasavia.Models;

namespace Quasavia.Services;

/// <summary>
/// The archive of closed flights: one signed <see cref="VoloArchiviato"/> JSON file per session in
/// the program's local data folder, kept until the pilot deletes it.
/// </summary>
public static class ArchivioVoli
{
    private static readonly JsonSerializerOptions Opzioni = new() { WriteIndented = true };

    public static string Cartella =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuasaVia", "Flights");

    /// <summary>
    /// Signs the archive over its JSON without the signature, writes it (a later stage of the same
    /// session replaces the earlier one) and lists it in the ledger.
    /// </summary>
    public static void Archivia(VoloArchiviato volo)
    {
        volo.Firma = null;
        volo.Firma = FirmaVoli.Firma(JsonSerializer.Serialize(volo));
        Directory.CreateDirectory(Cartella);
        File.WriteAllText(Path.Combine(Cartella, NomeFile(volo.Pirep.IdSessione)), JsonSerializer.Serialize(volo, Opzioni));
        FirmaVoli.Registra(volo.Pirep.IdSessione, volo.IdPilota);
    }

    public static void SegnaInviato(string idSessione) => FirmaVoli.SegnaInviato(idSessione, DateTime.UtcNow);

    /// <summary>Every file of the folder with its verdict, newest first.</summary>
    public static IReadOnlyList<VoloStorico> Elenca()
    {
        if (!Directory.Exists(Cartella)) return [];
        return Directory.EnumerateFiles(Cartella, "*.json").Select(Leggi)
            .OrderByDescending(v => v.DataOrdinamento).ToList();
    }

    private static VoloStorico Leggi(string percorso)
    {
        VoloArchiviato? archivio;
        try
        {
            archivio = JsonSerializer.Deserialize<VoloArchiviato>(File.ReadAllText(percorso));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            archivio = null;
        }
        if (archivio?.Pirep is null)
            return new VoloStorico { Percorso = percorso, Archivio = archivio, Esito = EsitoVerificaVolo.Illeggibile };

        var firma = archivio.Firma;
        archivio.Firma = null;
        var contenuto = JsonSerializer.Serialize(archivio);
        archivio.Firma = firma;
        var voce = FirmaVoli.VoceDi(archivio.Pirep.IdSessione);
        var esito = firma is null ? EsitoVerificaVolo.NonFirmato
            : !FirmaVoli.Verifica(contenuto, firma) ? EsitoVerificaVolo.FirmaNonValida
            : archivio.IdPilota != SessionManager.Istanza.PilotId ? EsitoVerificaVolo.AltroPilota
            : voce is null ? EsitoVerificaVolo.FuoriRegistro
            : EsitoVerificaVolo.Autentico;
        return new VoloStorico
        {
            Percorso = percorso, Archivio = archivio, Pirep = archivio.Pirep, Esito = esito, InviatoUtc = voce?.InviatoUtc
        };
    }

    /// <summary>The session id, cleaned of anything a file name cannot hold.</summary>
    private static string NomeFile(string idSessione) =>
        string.Concat(idSessione.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".json";
}
