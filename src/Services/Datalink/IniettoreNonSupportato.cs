using System.Threading;
using System.Threading.Tasks;
using Quasavia.Models;

namespace Quasavia.Services.Datalink;

/// <summary>
/// Per gli aerei senza un datalink di cabina conosciuto: il messaggio
/// resta solo nel client.
/// </summary>
public sealed class IniettoreNonSupportato : IIniettoreCabina
{
    private readonly string _titolo;

    /// <summary>
    /// A blank title is replaced so that the detail text always names something.
    /// </summary>
    public IniettoreNonSupportato(string titolo)
        => _titolo = string.IsNullOrWhiteSpace(titolo) ? "unknown aircraft" : titolo;

    public string Nome => "Nessuna iniezione in cabina";
    public int LarghezzaRiga => 40;
    public int LunghezzaMassima => 1000;

    /// <summary>
    /// This always reports non-support; nothing is sent to the simulator.
    /// </summary>
    public Task<RisultatoIniezione> IniettaAsync(MessaggioCompagnia messaggio, CancellationToken token)
        => Task.FromResult(RisultatoIniezione.NonSupportata(
            $"\"{_titolo}\" has no known cockpit datalink"));

    public Task SpegniAvvisoAsync(CancellationToken token) => Task.CompletedTask;
}
