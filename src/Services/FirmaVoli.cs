using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quasavia.Services;

/// <summary>
/// Signs archived flights with a key made once per installation, and keeps the ledger of the
/// flights this PC archived (session, pilot, send time). A file edited by hand, or copied from
/// another installation, no longer verifies; one missing from the ledger is flagged.
/// </summary>
public static class FirmaVoli
{
    private static readonly object Blocco = new();
    private static byte[]? _chiave;

    private static string Cartella =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuasaVia");

    private static string PercorsoChiave => Path.Combine(Cartella, "signing.key");
    private static string PercorsoRegistro => Path.Combine(Cartella, "flight-ledger.json");

    /// <summary>True when the key could not be written: this run's signatures will not verify after a restart.</summary>
    public static bool ChiaveTransitoria { get; private set; }

    /// <summary>HMAC-SHA256 of the text, Base64.</summary>
    public static string Firma(string contenuto) =>
        Convert.ToBase64String(HMACSHA256.HashData(Chiave(), Encoding.UTF8.GetBytes(contenuto)));

    public static bool Verifica(string contenuto, string firma) =>
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Firma(contenuto)), Encoding.ASCII.GetBytes(firma));

    /// <summary>The ledger entry of a session, null when this PC never archived it.</summary>
    public static VoceRegistro? VoceDi(string idSessione)
    {
        lock (Blocco) return LeggiRegistro().GetValueOrDefault(idSessione);
    }

    public static void Registra(string idSessione, int idPilota)
    {
        lock (Blocco)
        {
            var registro = LeggiRegistro();
            registro[idSessione] = new VoceRegistro { IdPilota = idPilota, InviatoUtc = registro.GetValueOrDefault(idSessione)?.InviatoUtc };
            ScriviRegistro(registro);
        }
    }

    public static void SegnaInviato(string idSessione, DateTime istanteUtc)
    {
        lock (Blocco)
        {
            var registro = LeggiRegistro();
            if (!registro.TryGetValue(idSessione, out var voce)) return;
            voce.InviatoUtc = istanteUtc;
            ScriviRegistro(registro);
        }
    }

    /// <summary>
    /// Read from disk, else made and written; protected with DPAPI where Windows offers it. A key
    /// that cannot be written still signs this run, and <see cref="ChiaveTransitoria"/> says so.
    /// </summary>
    private static byte[] Chiave()
    {
        lock (Blocco)
        {
            if (_chiave is not null) return _chiave;
            try
            {
                if (File.Exists(PercorsoChiave) && Convert.FromBase64String(Rivela(File.ReadAllText(PercorsoChiave))) is { Length: 32 } letta)
                    return _chiave = letta;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
            {
            }
            _chiave = RandomNumberGenerator.GetBytes(32);
            try
            {
                Directory.CreateDirectory(Cartella);
                File.WriteAllText(PercorsoChiave, Proteggi(Convert.ToBase64String(_chiave)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ChiaveTransitoria = true;
            }
            return _chiave;
        }
    }

    private static string Proteggi(string testo) => OperatingSystem.IsWindows() ? SegretiLocali.Proteggi(testo) : testo;

    private static string Rivela(string testo) => OperatingSystem.IsWindows() ? SegretiLocali.Rivela(testo) : testo;

    private static Dictionary<string, VoceRegistro> LeggiRegistro()
    {
        try
        {
            return File.Exists(PercorsoRegistro)
                ? JsonSerializer.Deserialize<Dictionary<string, VoceRegistro>>(File.ReadAllText(PercorsoRegistro)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    private static void ScriviRegistro(Dictionary<string, VoceRegistro> registro)
    {
        Directory.CreateDirectory(Cartella);
        File.WriteAllText(PercorsoRegistro, JsonSerializer.Serialize(registro));
    }

    public sealed class VoceRegistro
    {
        [JsonPropertyName("pilot_id")] public int IdPilota { get; init; }
        [JsonPropertyName("sent_utc")] public DateTime? InviatoUtc { get; set; }
    }
}
