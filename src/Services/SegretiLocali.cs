using System;
using System.Security.Cryptography;
using System.Text;

namespace Quasavia.Services;

/// <summary>
/// Protezione a riposo dei segreti locali di QuasaVia.
///
/// Uso DPAPI nello scope dell'utente corrente e un'entropia interna al client: i dati
/// protetti non sono leggibili in chiaro riaprendo semplicemente il file di impostazioni
/// in Blocco note. L'uscita e' testuale (Base64).
/// </summary>
public static class SegretiLocali
{
    /// <summary>
    /// The same entropy bytes must be passed to Unprotect; changing this string makes every value
    /// protected before the change unreadable.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("Quasavia.ACARS.Segreti.v1");

    public static string Proteggi(string testo)
    {
        if (string.IsNullOrWhiteSpace(testo)) return string.Empty;

        // Input is trimmed before protecting, so surrounding whitespace never round-trips; blank
        // input yields an empty string and is never encrypted.
        byte[] protetto = ProtectedData.Protect(Encoding.UTF8.GetBytes(testo.Trim()), Entropia, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protetto);
    }

    public static string Rivela(string protetto)
    {
        if (string.IsNullOrWhiteSpace(protetto)) return string.Empty;

        try
        {
            // Data protected by another Windows user, or with different entropy, throws here and
            // comes back as an empty string rather than failing the caller.
            byte[] chiaro = ProtectedData.Unprotect(Convert.FromBase64String(protetto), Entropia, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(chiaro);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return string.Empty;
        }
    }
}
