using System.IO;
using System.Text.Json;

namespace Quasavia.Services;

/// <summary>
/// JSON copies of what the backend last sent (branding, rules, home), in the program's local data
/// folder, so the client starts with them before any download and works offline.
/// </summary>
public static class CacheLocale
{
    private static string Cartella => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuasaVia", "Cache");

    /// <summary>Null when the file is absent or unreadable: the caller then starts without a copy.</summary>
    public static T? Leggi<T>(string nomeFile, JsonSerializerOptions opzioni) where T : class
    {
        try
        {
            var percorso = Path.Combine(Cartella, nomeFile);
            return File.Exists(percorso) ? JsonSerializer.Deserialize<T>(File.ReadAllText(percorso), opzioni) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Written to a temporary file and moved over the old one, so a crash never leaves half a copy.
    /// A failed write only costs the copy: the value in memory stays in use.
    /// </summary>
    public static void Salva<T>(string nomeFile, T valore)
    {
        try
        {
            Directory.CreateDirectory(Cartella);
            var percorso = Path.Combine(Cartella, nomeFile);
            File.WriteAllText(percorso + ".tmp", JsonSerializer.Serialize(valore));
            File.Move(percorso + ".tmp", percorso, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
