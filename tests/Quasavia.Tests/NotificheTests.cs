/*
 * Checks ProgressoVolo's distances, fraction and ETA along the planned route, the status text
 * SchedaStatoVolo builds from them, and the messages ServizioTelegram returns for missing or
 * malformed settings. InVolo takes StatoVolo.Esempio and puts the aircraft exactly on the middle
 * point of a three-point route, so the remaining distance is the second leg alone.
 */
using Quasavia.Models;
using Quasavia.Services.Notifiche;

namespace Quasavia.Tests;

/// <summary>The flight-status reminder's progress, its text and the Telegram sender's motives.</summary>
public sealed class NotificheTests
{
    /// <summary>LIRF to EGLL through a point 300 nm along the way, the aircraft at that point doing 480 kt.</summary>
    private static StatoVolo InVolo() => StatoVolo.Esempio() with
    {
        Partenza = "LIRF", Arrivo = "EGLL", Fase = FaseVolo.InFlight, VelocitaSuoloKt = 480,
        Rotta = [(41.8003, 12.2389), (45.95, 6.35), (51.47, -0.4543)], Lat = 45.95, Lon = 6.35,
        IstanteUtc = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc)
    };

    [Fact]
    public void IlProgressoMisuraLungoLaRottaEDaLEta()
    {
        // The second argument is left null; progress is worked out from the route and position
        // alone.
        var progresso = ProgressoVolo.Calcola(InVolo(), null);
        var primoTratto = Services.Geografia.DistanzaNm(41.8003, 12.2389, 45.95, 6.35);
        var secondoTratto = Services.Geografia.DistanzaNm(45.95, 6.35, 51.47, -0.4543);

        // The total is the sum of the two legs. Because the aircraft sits on the middle point, the
        // remaining distance is the second leg, and the fraction flown is the first leg over the
        // total.
        Assert.Equal(primoTratto + secondoTratto, progresso.TotaleNm!.Value, 3);
        Assert.Equal(secondoTratto, progresso.RimanenteNm!.Value, 1);
        Assert.Equal(primoTratto / (primoTratto + secondoTratto), progresso.Frazione!.Value, 2);
        // ETA is the current time plus the remaining distance over 480 kt; for example, 480 nm
        // left would add exactly one hour. Only the minute of the day is compared.
        Assert.Equal(InVolo().IstanteUtc.AddHours(secondoTratto / 480).TimeOfDay.TotalMinutes, progresso.EtaUtc!.Value.TimeOfDay.TotalMinutes, 0);

        var aTerra = ProgressoVolo.Calcola(InVolo() with { Fase = FaseVolo.TaxiIn }, null);
        // On the ground after landing, the remaining distance is 0, the fraction is 1 and there is
        // no ETA.
        Assert.Equal((0.0, 1.0, null), (aTerra.RimanenteNm, aTerra.Frazione, aTerra.EtaUtc));
    }

    [Fact]
    public void LaSchedaRiportaNominativoTrattaFaseEdEvento()
    {
        var stato = InVolo();
        // The event text appears after "»", InFlight is shown as "Crociera", and the callsign,
        // type and altitude come from StatoVolo.Esempio.
        var testo = SchedaStatoVolo.ComponiTesto(stato, ProgressoVolo.Calcola(stato, null), "Decollato");

        Assert.StartsWith("✈ ICA123 LIRF → EGLL (A320)", testo);
        Assert.Contains("» Decollato", testo);
        Assert.Contains("Fase: Crociera", testo);
        Assert.Contains("Quota: FL360", testo);
    }

    [Fact]
    public async Task TelegramDiceIlMotivoSenzaToccareLaRete()
    {
        // An empty token, or a chat ID that is only whitespace, gets the missing-settings message.
        Assert.Equal("Bot token or chat ID missing.", await ServizioTelegram.InviaAsync("", "42", "ciao"));
        Assert.Equal("Bot token or chat ID missing.", await ServizioTelegram.InviaAsync("123:abc", " ", "ciao"));
        // A token containing a space and path characters is refused as not valid.
        Assert.Equal("The bot token is not valid.", await ServizioTelegram.InviaAsync("123 abc/../x", "42", "ciao"));
    }
}
