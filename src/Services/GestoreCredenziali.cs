using System.IO;
using System.Text.Json;

namespace Quasavia.Services;

/// <summary>
/// The "Remember me" credentials, in credentials.json in the program's local data folder. The
/// password is kept protected with <see cref="SegretiLocali"/> (DPAPI, this Windows user only).
/// </summary>
public static class GestoreCredenziali
{
    private static string Percorso => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuasaVia", "credentials.json");

    /// <summary>
    /// The saved pair, or null when nothing is saved or the password can no longer be read
    /// (another Windows user, a damaged file).
    /// </summary>
    public static (string Username, string Password)? Carica()
    {
        try
        {
            if (!File.Exists(Percorso)) return null;
            var salvate = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Percorso));
            if (salvate is null || !salvate.TryGetValue("username", out var utente) || !salvate.TryGetValue("password", out var protetta))
                return null;
            var password = SegretiLocali.Rivela(protetta);
            return string.IsNullOrEmpty(utente) || password.Length == 0 ? null : (utente, password);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Salva(string username, string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Percorso)!);
        File.WriteAllText(Percorso, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["username"] = username,
            ["password"] = SegretiLocali.Proteggi(password)
        }));
    }

    public static void Cancella()
    {
        if (File.Exists(Percorso)) File.Delete(Percorso);
    }
}
