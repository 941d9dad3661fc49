using System.IO;
using System.Text.Json;

namespace Quasavia.Services.Datalink;

/// <summary>
/// The cockpit-alert catalogue, datalink-lvars.json beside the program: one entry per aircraft
/// family, read once. A family missing from the file gets an empty entry, which is not usable.
/// </summary>
public static class ArchivioMappatureCabina
{
    private static readonly Lazy<Dictionary<string, MappaturaAvvisiCabina>> Catalogo = new(Leggi);

    public static MappaturaAvvisiCabina PerProfilo(string chiave) =>
        Catalogo.Value.GetValueOrDefault(chiave) ?? new MappaturaAvvisiCabina();

    private static Dictionary<string, MappaturaAvvisiCabina> Leggi()
    {
        try
        {
            var percorso = Path.Combine(AppContext.BaseDirectory, "datalink-lvars.json");
            return JsonSerializer.Deserialize<Dictionary<string, MappaturaAvvisiCabina>>(File.ReadAllText(percorso))
                   ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }
}
