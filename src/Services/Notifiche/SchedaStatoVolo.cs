using System.Globalization;
using System.Text;

namespace Quasavia.Services.Notifiche;

/// <summary>
/// The flight-status card sent by the reminders: as text (also the caption of the picture) and,
/// in SchedaStatoVolo.Png.cs, drawn as a PNG with the route and the aircraft.
/// </summary>
public static partial class SchedaStatoVolo
{
    /// <summary>Callsign and route first, then the event if any, phase, position, speeds, fuel, progress and score.</summary>
    public static string ComponiTesto(StatoVolo stato, ProgressoVolo progresso, string? evento)
    {
        var testo = new StringBuilder();
        testo.AppendLine($"✈ {stato.Nominativo} {stato.Partenza} → {stato.Arrivo}{(stato.Aereo.Length > 0 ? $" ({stato.Aereo})" : string.Empty)}");
        if (!string.IsNullOrWhiteSpace(evento))
            testo.AppendLine($"» {evento}");
        testo.AppendLine($"Fase: {stato.DescrizioneFase}");
        testo.AppendLine(string.Create(CultureInfo.InvariantCulture, $"Posizione: {stato.Lat:F3}, {stato.Lon:F3}"));
        testo.AppendLine($"Quota: {stato.QuotaLeggibile} · GS {stato.VelocitaSuoloKt:0} kt · IAS {stato.VelocitaIndicataKt:0} kt");
        if (stato.Carburante is { } carburante)
            testo.AppendLine($"Carburante: {carburante:N0} {stato.UnitaPeso}"
                             + (stato.CarburanteBlock is { } block ? $" (block {block:N0})" : string.Empty));
        if (progresso.Frazione is { } frazione)
            testo.AppendLine($"Progresso: {frazione:P0} · {progresso.RimanenteNm:N0} nm rimanenti"
                             + (progresso.EtaUtc is { } eta ? $" · ETA {eta:HH:mm}Z" : string.Empty));
        if (stato.LandingRateFpm is { } rateo)
            testo.AppendLine($"Atterraggio: {rateo:N0} fpm");
        if (!string.IsNullOrEmpty(stato.Punteggio.Voto))
            testo.AppendLine($"Punteggio: {stato.Punteggio.Punti:0} ({stato.Punteggio.Voto})");
        return testo.ToString().TrimEnd();
    }
}
