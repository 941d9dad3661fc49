namespace Quasavia.Services.Datalink;

/// <summary>
/// Esito di un tentativo di consegna in cabina, cosi' il pilota sa se il
/// messaggio e' arrivato in cabina o e' rimasto solo nel client.
/// </summary>
/// <param name="Canale">
/// Dove e' finita, perche' sta nella riga di stato.
/// </param>
/// <param name="Dettaglio">Cosa manca, in forma che si possa leggere al volo.</param>
public readonly record struct RisultatoIniezione(EsitoIniezione Esito, string Canale, string Dettaglio)
{
    /// <summary>
    /// The detail is optional for a success. Descrizione does not show it in that case.
    /// </summary>
    public static RisultatoIniezione Riuscita(string canale, string? dettaglio = null)
        => new(EsitoIniezione.Riuscita, canale, dettaglio!);

    /// <summary>
    /// The channel is "nessuno" because no delivery path was attempted.
    /// </summary>
    public static RisultatoIniezione NonSupportata(string dettaglio)
        => new(EsitoIniezione.NonSupportata, "nessuno", dettaglio);

    public static RisultatoIniezione PonteAssente(string canale, string dettaglio)
        => new(EsitoIniezione.PonteAssente, canale, dettaglio);

    public static RisultatoIniezione Fallita(string canale, string dettaglio)
        => new(EsitoIniezione.Fallita, canale, dettaglio);

    /// <summary>Una frase da mettere nella riga di stato, pronta come arriva.</summary>
    public string Descrizione
        => Esito switch
        {
            EsitoIniezione.Riuscita => $"consegnato in cabina ({Canale})",
            EsitoIniezione.NonSupportata => $"solo nel client - {Dettaglio}",
            EsitoIniezione.PonteAssente => $"ponte non disponibile ({Canale}) - {Dettaglio}",
            _ => $"consegna fallita ({Canale}) - {Dettaglio}",
        };
}
