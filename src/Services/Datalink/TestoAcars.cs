namespace Quasavia.Services.Datalink;

/// <summary>
/// Normalizza e impagina testo libero (pattern, messaggi CPDLC) per l'ACARS del velivolo.
/// La normalizzazione usa solo caratteri prudenti (senza diacritici, accenti o asterischi):
/// sono i simboli più sicuri su questo hardware.
/// </summary>
public static class TestoAcars
{
    /// <summary>
    /// Characters outside this set become a space in Normalizza; the runs of spaces are then
    /// collapsed.
    /// </summary>
    private const string CaratteriAmmessi = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 .,-/+*()':;?=@#";

    /// <summary>
    /// Normalizza il testo per l'LSK. Mantiene gli "a capo".
    /// </summary>
    public static string Normalizza(string? testo)
    {
        if (string.IsNullOrWhiteSpace(testo))
        {
            return string.Empty;
        }

        // FormD splits accented letters into a base letter plus combining marks, so "È" becomes
        // "E" once the marks below are dropped.
        var prescomposto = testo.Normalize(System.Text.NormalizationForm.FormD);
        var costruito = new System.Text.StringBuilder(prescomposto.Length);
        foreach (var carattere in prescomposto)
        {
            // Combining marks and carriage returns are dropped outright, so "\r\n" survives as a
            // single "\n".
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(carattere)
                    == System.Globalization.UnicodeCategory.NonSpacingMark
                || carattere == '\r')
            {
                continue;
            }
            // Line feeds are kept before the uppercase and allowed-set checks, which would
            // otherwise turn them into spaces.
            if (carattere == '\n')
            {
                costruito.Append('\n');
                continue;
            }
            // Uppercasing comes first because the allowed set holds only capital letters.
            var c = char.ToUpperInvariant(carattere);
            c = c switch
            {
                '‘' or '’' => '\'',
                '“' or '”' => '"',
                '–' or '—' => '-',
                '\u00A0' => ' ',
                _ => c
            };
            costruito.Append(CaratteriAmmessi.Contains(c, System.StringComparison.Ordinal) ? c : ' ');
        }

        // Collapsing runs of spaces also trims the ends, so input that is only disallowed
        // characters becomes an empty string.
        return CompattaSpazi(costruito.ToString());
    }

    /// <summary>
    /// Mittente visibile dall'ATC (al più 8 caratteri, solo lettere/cifre).
    /// </summary>
    public static string NormalizzaMittente(string? mittente)
    {
        // Only letters and digits survive, so "A.B-1" becomes "AB1".
        var pulito = new string(Normalizza(mittente).Where(char.IsLetterOrDigit).ToArray());
        if (pulito.Length == 0)
        {
            // An empty or fully filtered sender falls back to "OPS", so the result is never empty.
            return "OPS";
        }
        return pulito.Length <= 8 ? pulito : pulito[..8];
    }

    /// <summary>
    /// Spezza il testo in righe di al più <paramref name="larghezza"/> caratteri,
    /// senza spezzare le parole. Le linee vuote restano vuote.
    /// </summary>
    public static IReadOnlyList<string> SpezzaInRighe(string testo, int larghezza)
    {
        var righe = new List<string>();
        // Zero or negative widths fall back to 24 columns instead of failing.
        if (larghezza <= 0)
        {
            larghezza = 24;
        }

        foreach (var linea in testo.Split('\n'))
        {
            var corrente = string.Empty;
            foreach (var parola in linea.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var restante = parola;
                // A word longer than the width is cut into full-width pieces, each on its own row;
                // the remainder then joins the row being built.
                while (restante.Length > larghezza)
                {
                    if (corrente.Length > 0)
                    {
                        righe.Add(corrente);
                        corrente = string.Empty;
                    }
                    righe.Add(restante[..larghezza]);
                    restante = restante[larghezza..];
                }
                if (corrente.Length == 0)
                {
                    corrente = restante;
                }
                else if (corrente.Length + 1 + restante.Length <= larghezza)
                {
                    corrente = corrente + " " + restante;
                }
                else
                {
                    righe.Add(corrente);
                    corrente = restante;
                }
            }
            // Each input line closes its current row, so an empty line yields an empty row.
            righe.Add(corrente);
        }

        // Only trailing empty rows are removed; empty rows in the middle are kept as separators.
        while (righe.Count > 0 && righe[^1].Length == 0)
        {
            righe.RemoveAt(righe.Count - 1);
        }
        return righe;
    }

    /// <summary>
    /// Tronca una stringa aggiungendo "...", per le colonne strette del display.
    /// </summary>
    public static string Tronca(string testo, int lunghezzaMassima)
    {
        // At a limit of 3 or less there is no room for the ellipsis, so the text is returned whole
        // even if longer.
        if (lunghezzaMassima <= 3 || testo.Length <= lunghezzaMassima)
        {
            return testo;
        }
        // For example, "ABCDEFGHIJ" with a limit of 8 gives "ABCDE...", exactly 8 characters.
        return testo[..(lunghezzaMassima - 3)].TrimEnd() + "...";
    }

    /// <summary>
    /// Testo sicuro come operando di un'espressione RPN: virgolette e a capo sono delimitatori,
    /// li sostituiamo con spazi.
    /// </summary>
    public static string PerEspressioneRpn(string testo)
    {
        return testo.Replace('\'', ' ').Replace('\n', ' ').Replace('"', ' ');
    }

    private static string CompattaSpazi(string testo)
    {
        var costruito = new System.Text.StringBuilder(testo.Length);
        var ultimoSpazio = false;
        foreach (var carattere in testo)
        {
            if (carattere == ' ')
            {
                if (!ultimoSpazio)
                {
                    costruito.Append(carattere);
                }
                ultimoSpazio = true;
            }
            else
            {
                // A space right after a newline is kept, but the spaces after it are collapsed.
                ultimoSpazio = carattere == '\n';
                costruito.Append(carattere);
            }
        }
        // Trim also strips leading and trailing newlines.
        return costruito.ToString().Trim();
    }
}
