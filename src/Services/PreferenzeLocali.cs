using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Quasavia.Services.Atc;

namespace Quasavia.Services;

/// <summary>
/// The pilot's own choices on this PC. A new instance holds the defaults that "Reset defaults" in
/// the settings window brings back. Units are raw tags (kg/lbs, feet/meters, hpa/inhg); null means
/// "as the company".
/// </summary>
public sealed class PreferenzeLocali
{
    public ModalitaTema Tema { get; set; } = ModalitaTema.Sistema;
    /// <summary>False until the pilot saves a theme, so until then the company's base theme may apply.</summary>
    public bool TemaScelto { get; set; }
    /// <summary>Hex colour; empty means the company's primary colour.</summary>
    public string ColoreAccento { get; set; } = string.Empty;
    public bool MostraLogo { get; set; } = true;
    public bool RicordaPosizioneFinestra { get; set; } = true;
    public VistaIniziale VistaIniziale { get; set; } = VistaIniziale.Dashboard;

    public bool AvvisiAtcAttivi { get; set; }
    public ReteAtc ReteAtc { get; set; } = ReteAtc.Vatsim;
    public int MinutiPreavvisoAtc { get; set; } = 10;
    public ModalitaTerminaliAtc ModalitaTerminali { get; set; } = ModalitaTerminaliAtc.InAvvicinamento;
    public int TettoAvvicinamentiFl { get; set; } = 100;

    public bool PromemoriaStatoAttivo { get; set; }
    public int PromemoriaIntervalloMinuti { get; set; } = 30;
    public bool PromemoriaAlleFasi { get; set; } = true;
    public bool PromemoriaConImmagine { get; set; } = true;
    /// <summary>The bot token, protected with <see cref="SegretiLocali"/>; never kept in clear.</summary>
    public string TelegramTokenProtetto { get; set; } = string.Empty;
    public string TelegramChatId { get; set; } = string.Empty;

    public string? UnitaPeso { get; set; }
    public string? UnitaAltitudine { get; set; }
    public string? UnitaPressione { get; set; }

    public double? FinestraSinistra { get; set; }
    public double? FinestraAlto { get; set; }
    public double? FinestraLarghezza { get; set; }
    public double? FinestraAltezza { get; set; }
    public bool FinestraIngrandita { get; set; }

    /// <summary>An independent copy: every property is a value or an immutable string.</summary>
    public PreferenzeLocali Copia() => (PreferenzeLocali)MemberwiseClone();
}

/// <summary>
/// The current preferences, read once from preferences.json in the program's local data folder
/// (defaults when the file is absent or unreadable) and written back on every save.
/// </summary>
public static class ArchivioPreferenze
{
    private static readonly JsonSerializerOptions Opzioni = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = true
    };

    private static PreferenzeLocali? _correnti;

    /// <summary>Raised by <see cref="Salva"/>: the theme and the session units are worked out again.</summary>
    public static event Action? Cambiate;

    public static PreferenzeLocali Correnti => _correnti ??= Leggi();

    private static string Percorso => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuasaVia", "preferences.json");

    /// <summary>Replaces the current preferences, writes them and tells every listener.</summary>
    public static void Salva(PreferenzeLocali preferenze)
    {
        _correnti = preferenze;
        SalvaSilenziosamente();
        Cambiate?.Invoke();
    }

    /// <summary>Writes the current preferences without the event, as the window geometry on close.</summary>
    public static void SalvaSilenziosamente()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Percorso)!);
            File.WriteAllText(Percorso, JsonSerializer.Serialize(Correnti, Opzioni));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static PreferenzeLocali Leggi()
    {
        try
        {
            return File.Exists(Percorso)
                ? JsonSerializer.Deserialize<PreferenzeLocali>(File.ReadAllText(Percorso), Opzioni) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }
}
