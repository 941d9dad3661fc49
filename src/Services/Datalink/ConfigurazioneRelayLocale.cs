using System;

namespace Quasavia.Services.Datalink;

/// <summary>
/// <para>Endpoint di un <b>relay locale</b> da contattare <b>prima</b>
/// dell' iniezione L: sugli A32NX / A380X: quando e' disabilitato, non
/// risponde o rifiuta, l' iniettore ripiega sulle L:Vars.</para>
///
/// <para><b>Contratto del relay.</b>
///
/// <code>POST {Endpoint}
/// Content-Type: application/json
/// {
///   "mittente": "...",        // mittente del messaggio
///   "destinatario": "SELF",   // sempre l' aereo proprio
///   "testo": "...",           // troncato alla lunghezza massima
///   "priorita": "..."         // nome della priorita' in minuscolo
/// }
/// </code>
/// Una risposta di successo vale come consegna.</para>
/// </summary>
public sealed class ConfigurazioneRelayLocale
{
    /// <summary>
    /// Senza l' interruttore acceso non si manda niente: un relay assente
    /// deve costare al massimo un <c>timeout</c>, mai bloccare la consegna.
    /// </summary>
    public bool Abilitato { get; init; }

    /// <summary>
    /// By default the relay is on the local machine. Both parts can be overridden through init.
    /// </summary>
    public string UrlBase { get; init; } = "http://localhost:8380";
    public string Percorso { get; init; } = "/api/v1/company-message";

    /// <summary>
    /// A path that begins with "/" replaces any path already present in UrlBase when the two are
    /// combined.
    /// </summary>
    public Uri Endpoint => new(new Uri(UrlBase), Percorso);

    /// <summary>
    /// Tempo massimo di attesa della risposta del relay; oltre si ripiega
    /// sulle L:Vars.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(2);
}
