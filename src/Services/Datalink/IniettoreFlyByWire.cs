/*
 * Delivers a company message to the A32NX/A380X cockpit by first posting it as JSON to the local
 * relay, then falling back to the inherited L:Var alert path when the relay does not report
 * success. IniettaAsync calls ProvaRelayAsync only when the relay is enabled, and every outcome
 * other than Riuscita ends in AccendiAvviso.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Quasavia.Models;

namespace Quasavia.Services.Datalink;

/// <summary>
/// A32NX / A380X: prova prima il relay locale, se abilitato; se non
/// consegna, ripiega sulle L:Vars come gli altri profili.
/// </summary>
public sealed class IniettoreFlyByWire : IniettoreLVar
{
    /// <summary>
    /// A single client shared by every instance; each request's time limit comes from the linked
    /// token, not from the client's own Timeout.
    /// </summary>
    private static readonly HttpClient Http = new();

    private readonly ConfigurazioneRelayLocale _relay;
    private readonly Action<string>? _diagnostica;

    public IniettoreFlyByWire(PonteWasmMobiFlight ponte, ConfigurazioneRelayLocale relay,
                              Action<string>? diagnostica = null)
        : base("FlyByWire A32NX/A380X", "fbw", ponte)
    {
        _relay = relay;
        _diagnostica = diagnostica;
    }

    public override async Task<RisultatoIniezione> IniettaAsync(MessaggioCompagnia messaggio, CancellationToken token)
    {
        if (_relay.Abilitato)
        {
            var esitoRelay = await ProvaRelayAsync(messaggio, token);
            // Fallita and PonteAssente both fall through to the L:Vars. Cancellation by the caller
            // escapes ProvaRelayAsync as an exception and skips the fallback.
            if (esitoRelay?.Esito == EsitoIniezione.Riuscita)
                return esitoRelay.Value;
        }
        return AccendiAvviso(messaggio);
    }

    private async Task<RisultatoIniezione?> ProvaRelayAsync(MessaggioCompagnia messaggio, CancellationToken token)
    {
        // Text is cut to the inherited LunghezzaMassima (500 unless set otherwise), and the
        // priority name is lowercased, so Normale becomes "normale".
        var corpo = new
        {
            mittente = messaggio.Mittente,
            destinatario = "SELF",
            testo = TestoAcars.Tronca(messaggio.Testo, LunghezzaMassima),
            priorita = messaggio.Priorita.ToString().ToLowerInvariant(),
        };

        try
        {
            using var attesa = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Either the caller's token or the relay timeout (2 s by default) aborts the POST.
            attesa.CancelAfter(_relay.Timeout);
            using var contenuto = new StringContent(JsonSerializer.Serialize(corpo), Encoding.UTF8, "application/json");
            using var risposta = await Http.PostAsync(_relay.Endpoint, contenuto, attesa.Token);

            if (risposta.IsSuccessStatusCode)
                return RisultatoIniezione.Riuscita("SimBridge relay", _relay.Endpoint.ToString());

            _diagnostica?.Invoke($"[FBW] Local relay answered {(int)risposta.StatusCode}, falling back to L:Vars.");
            return RisultatoIniezione.Fallita("SimBridge relay", $"HTTP {(int)risposta.StatusCode}");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // The filter means only the relay's own timeout lands here.
            _diagnostica?.Invoke("[FBW] Local relay did not answer within the timeout, falling back to L:Vars.");
            return RisultatoIniezione.PonteAssente("SimBridge relay", "timeout");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets the caller's cancellation propagate, while connection errors such as
            // a refused port are reported here.
            _diagnostica?.Invoke($"[FBW] Local relay unreachable ({ex.Message}), falling back to L:Vars.");
            return RisultatoIniezione.PonteAssente("SimBridge relay", ex.Message);
        }
    }
}
