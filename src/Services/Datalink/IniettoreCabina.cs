using Quasavia.Models;

namespace Quasavia.Services.Datalink;

public enum VariantePmdg { Ng3, Triple7, Queen747 }

/// <summary>
/// This separates an aircraft that is not supported and a missing bridge from an attempt that
/// failed.
/// </summary>
public enum EsitoIniezione { Riuscita, NonSupportata, PonteAssente, Fallita }

public interface IIniettoreCabina
{
    string Nome { get; }

    /// <summary>
    /// Caratteri per riga del CDU.
    /// </summary>
    int LarghezzaRiga { get; }

    int LunghezzaMassima { get; }

    Task<RisultatoIniezione> IniettaAsync(MessaggioCompagnia messaggio, CancellationToken token);

    /// <summary>
    /// Spegne l'avviso in cabina.
    /// </summary>
    Task SpegniAvvisoAsync(CancellationToken token);
}
