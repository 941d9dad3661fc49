/*
 * Sends the flight status to Telegram when the flight reaches InFlight or Arrived, and again each
 * time a configurable interval elapses while the flight is under way. A DispatcherTimer polls
 * ControllaAsync every 20 seconds, which keeps the next due time in _prossimoInvioUtc. Phase
 * changes arrive through SegnalaCambioFase, which announces each phase once and restarts that
 * countdown. Both paths end in InviaAsync, which reads a fresh status and delegates to the static
 * InviaSuTelegramAsync.
 */
using System.Windows.Threading;
using Quasavia.Services.Atc;

namespace Quasavia.Services.Notifiche;

/// <summary>
/// Invia lo stato del volo su Telegram ai cambi di fase e a intervalli regolari.
/// </summary>
public sealed class PromemoriaStatoVolo
{
    private readonly Func<StatoVolo?> _leggiStato;
    private readonly Action<string> _log;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Phases already sent; HashSet.Add returning false is what stops a phase from being announced
    /// twice until Reimposta clears the set.
    /// </summary>
    private readonly HashSet<FaseVolo> _fasiAnnunciate = [];
    /// <summary>
    /// Null means no countdown is running, so the next tick starts one instead of sending.
    /// </summary>
    private DateTime? _prossimoInvioUtc;
    /// <summary>
    /// True while a send is awaited, so timer ticks in the meantime skip rather than start an
    /// overlapping send.
    /// </summary>
    private bool _invioInCorso;

    public PromemoriaStatoVolo(Func<StatoVolo?> leggiStato, Action<string> log)
    {
        _leggiStato = leggiStato;
        _log = log;
        // The handler is async void, so exceptions are caught and logged here instead of escaping
        // onto the dispatcher.
        _timer.Tick += async (_, _) =>
        {
            try
            {
                await ControllaAsync();
            }
            catch (Exception ex)
            {
                _log($"[Status] Reminder failed: {ex.Message}");
            }
        };
    }

    public void Avvia() => _timer.Start();
    public void Ferma() => _timer.Stop();

    public void Reimposta()
    {
        _fasiAnnunciate.Clear();
        _prossimoInvioUtc = null;
    }

    /// <summary>
    /// Segna come già annunciate le fasi raggiunte, così non vengono inviate di nuovo.
    /// </summary>
    public void SegnalaFasiGiaAnnunciate(FaseVolo fase)
    {
        // Relies on the enum order: passing Arrived marks both InFlight and Arrived, while passing
        // InFlight marks only InFlight.
        if (fase >= FaseVolo.InFlight) _fasiAnnunciate.Add(FaseVolo.InFlight);
        if (fase >= FaseVolo.Arrived) _fasiAnnunciate.Add(FaseVolo.Arrived);
    }

    public async void SegnalaCambioFase(FaseVolo fase)
    {
        var preferenze = ArchivioPreferenze.Correnti;
        if (!preferenze.PromemoriaStatoAttivo
            || !preferenze.PromemoriaAlleFasi
            || fase is not (FaseVolo.InFlight or FaseVolo.Arrived)
            || !_fasiAnnunciate.Add(fase))
        {
            return;
        }
        try
        {
            await InviaAsync(fase == FaseVolo.InFlight ? "Decollato" : "Arrivato");
            // After a phase message the periodic countdown restarts, so a periodic send does not
            // follow right behind it.
            _prossimoInvioUtc = DateTime.UtcNow.AddMinutes(IntervalloMinuti(preferenze));
        }
        catch (Exception ex)
        {
            _log($"[Status] Reminder failed: {ex.Message}");
        }
    }

    private async Task ControllaAsync()
    {
        var preferenze = ArchivioPreferenze.Correnti;
        if (!preferenze.PromemoriaStatoAttivo || _invioInCorso)
        {
            return;
        }
        var stato = _leggiStato();
        // At the gate or after arrival there is nothing to report periodically, and clearing the
        // schedule makes the countdown start fresh once the flight is under way again.
        if (stato is null || stato.Fase is FaseVolo.Boarding or FaseVolo.Arrived)
        {
            _prossimoInvioUtc = null;
            return;
        }
        var intervallo = IntervalloMinuti(preferenze);
        var ora = DateTime.UtcNow;
        if (_prossimoInvioUtc is not { } prossimo)
        {
            _prossimoInvioUtc = ora.AddMinutes(intervallo);
            return;
        }
        // If the interval was shortened after scheduling, the due time is pulled in; e.g. due in
        // 60 minutes with a new 15-minute interval, it becomes now plus 15.
        if (prossimo - ora > TimeSpan.FromMinutes(intervallo))
        {
            _prossimoInvioUtc = prossimo = ora.AddMinutes(intervallo);
        }
        if (ora < prossimo)
        {
            return;
        }
        // Rescheduling before awaiting the send keeps the next due time set even if the send
        // throws.
        _prossimoInvioUtc = ora.AddMinutes(intervallo);
        await InviaAsync(evento: null);
    }

    /// <summary>
    /// Bounds the user setting to 5–180 minutes: 2 becomes 5 and 240 becomes 180.
    /// </summary>
    private static int IntervalloMinuti(PreferenzeLocali preferenze) =>
        Math.Clamp(preferenze.PromemoriaIntervalloMinuti, 5, 180);

    private async Task InviaAsync(string? evento)
    {
        var stato = _leggiStato();
        if (stato is null)
        {
            return;
        }
        _invioInCorso = true;
        try
        {
            var preferenze = ArchivioPreferenze.Correnti;
            var errore = await InviaSuTelegramAsync(stato, evento, preferenze);
            _log(errore is null
                ? $"[Status] Flight status sent to Telegram{(evento is null ? string.Empty : $" ({evento})")}."
                : $"[Status] Telegram error: {errore}");
        }
        finally
        {
            _invioInCorso = false;
        }
    }

    /// <summary>
    /// Una fotografia che non si riesce a generare non interrompe l'invio: il testo non dipende
    /// dal rendering, quindi il promemoria esce comunque.
    /// </summary>
    public static async Task<string?> InviaSuTelegramAsync(StatoVolo stato, string? evento,
        PreferenzeLocali preferenze)
    {
        // Returns an error text for missing credentials, otherwise the result of ServizioTelegram,
        // which InviaAsync logs as success when it is null.
        var token = SegretiLocali.Rivela(preferenze.TelegramTokenProtetto);
        if (token.Length == 0 || string.IsNullOrWhiteSpace(preferenze.TelegramChatId))
        {
            return "Bot token or chat ID missing.";
        }
        var progresso = ProgressoVolo.Calcola(stato, await DatiVatspy.CondivisaAsync());
        var testo = SchedaStatoVolo.ComponiTesto(stato, progresso, evento);
        if (preferenze.PromemoriaConImmagine)
        {
            byte[]? png = null;
            // Only these three exception types are absorbed; png then stays null and the text-only
            // send below is used, while any other exception propagates.
            try { png = SchedaStatoVolo.GeneraPng(stato, progresso, evento); } catch (Exception ex) when (
                ex is InvalidOperationException or OutOfMemoryException or NotSupportedException)
            {
                // Il rendering fallito non blocca il testo, che viene inviato comunque.
            }
            if (png is not null)
            {
                return await ServizioTelegram.InviaFotoAsync(token, preferenze.TelegramChatId, png, testo);
            }
        }
        return await ServizioTelegram.InviaAsync(token, preferenze.TelegramChatId, testo);
    }
}
