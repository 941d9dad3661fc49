using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Quasavia.Models;

namespace Quasavia.Services;

/// <summary>
/// Client HTTP per il backend quasavia (autenticazione e PIREP).
/// Gli endpoint sono versionati sotto /wp-json/va-system/v1 ed
/// autenticano con JWT Bearer.
/// </summary>
public sealed class AcarsApiClient
{
    /// <summary>
    /// The airline's backend; QUASAVIA_API_URL, when set, points the client at another one (the
    /// replacement in stubs/Backend, for instance).
    /// </summary>
    internal static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("QUASAVIA_API_URL")?.TrimEnd('/') is { Length: > 0 } indirizzo
            ? indirizzo
            : "https://va-backend.example";
    private static readonly string UrlLogin = $"{BaseUrl}/wp-json/va-system/v1/login";
    private static readonly string UrlLiveTracking = $"{BaseUrl}/wp-json/va-system/v1/live";
    private static readonly string UrlPirep = $"{BaseUrl}/wp-json/va-system/v1/pirep";
    private static readonly string UrlActiveFlight = $"{BaseUrl}/wp-json/va-system/v1/dispatch/active-flight";
    private static readonly string UrlRules = $"{BaseUrl}/wp-json/va-system/v1/rules";
    private static readonly string UrlHome = $"{BaseUrl}/wp-json/va-system/v1/home";
    private static readonly string UrlBranding = $"{BaseUrl}/wp-json/va-system/v1/branding";
    private static readonly string UrlMessaggiCompagnia = $"{BaseUrl}/wp-json/va-system/v1/company-messages";
    private static readonly string UrlConfermaMessaggi = $"{BaseUrl}/wp-json/va-system/v1/company-messages/ack";

    /// <summary>
    /// A single shared HttpClient for every call; the 15-second timeout applies to every request,
    /// including the PIREP and login.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Whitespace-only tokens count as absent, so no request is ever sent with an empty Bearer
    /// value.
    /// </summary>
    private static bool TokenPresente => !string.IsNullOrWhiteSpace(SessionManager.Istanza.AuthToken);

    /// <summary>
    /// Costruisce una richiesta autenticata che, oltre al classico
    /// "Authorization: Bearer", aggiunge anche "X-VA-API-KEY" con lo stesso
    /// token, nel caso l'header standard venga scartato lungo il percorso.
    /// </summary>
    private static HttpRequestMessage CreaRichiestaAutenticata(HttpMethod metodo, string url)
    {
        var richiesta = new HttpRequestMessage(metodo, url)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", SessionManager.Istanza.AuthToken) }
        };
        // TryAddWithoutValidation accepts any token text without throwing on format.
        richiesta.Headers.TryAddWithoutValidation("X-VA-API-KEY", SessionManager.Istanza.AuthToken);
        return richiesta;
    }

    private static StringContent CreaContenutoJson<T>(T valore)
        => new(JsonSerializer.Serialize(valore), Encoding.UTF8, "application/json");

    /// <summary>
    /// Invia un frame di telemetria live al backend. È un invio best-effort: in caso
    /// di errore di rete, di autenticazione mancante o di risposta non valida ritorna
    /// null. Altrimenti ritorna la risposta del server.
    /// </summary>
    public async Task<LiveResponse?> InviaTelemetriaLiveAsync(LiveTelemetryPayload payload)
    {
        // Without a token no network call is made; the caller cannot tell this apart from a failed
        // send, since both return null.
        if (!TokenPresente) return null;

        try
        {
            using var richiesta = CreaRichiestaAutenticata(HttpMethod.Post, UrlLiveTracking);
            richiesta.Content = CreaContenutoJson(payload);

            using var risposta = await Http.SendAsync(richiesta);
            if (!risposta.IsSuccessStatusCode) return null;

            var corpo = await risposta.Content.ReadAsStringAsync();
            // An empty body on success is treated as no response rather than as a parse failure.
            return string.IsNullOrWhiteSpace(corpo)
                ? null
                : JsonSerializer.Deserialize<LiveResponse>(corpo, ScoringRules.OpzioniLettura);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Scarica le regole di scoring. Se presenti, passa al server la versione
    /// in cache e il tipo ICAO dell'aereo come parametri della richiesta.
    /// </summary>
    public async Task<(EsitoRichiesta Esito, ScoringRules? Regole)> GetRulesAsync(
        string? versioneInCache = null,
        string? tipoIcao = null)
    {
        // Checked before building the URL, so a missing token reports TokenScaduto without
        // touching the network.
        if (!TokenPresente)
            return (EsitoRichiesta.TokenScaduto, null);

        var parametri = new List<string>();
        if (!string.IsNullOrWhiteSpace(versioneInCache))
            parametri.Add("version=" + Uri.EscapeDataString(versioneInCache));
        if (!string.IsNullOrWhiteSpace(tipoIcao))
            parametri.Add("aircraft=" + Uri.EscapeDataString(tipoIcao));

        // Example: version "3" and type "A320" give "rules?version=3&aircraft=A320"; with neither,
        // no query string is added.
        string url = parametri.Count > 0
            ? UrlRules + "?" + string.Join("&", parametri)
            : UrlRules;

        try
        {
            using var richiesta = CreaRichiestaAutenticata(HttpMethod.Get, url);
            using var risposta = await Http.SendAsync(richiesta);

            // 404 means the server lacks the endpoint and is reported separately from a generic
            // error, so callers can stop retrying.
            if (risposta.StatusCode == System.Net.HttpStatusCode.NotFound)
                return (EsitoRichiesta.NonDisponibile, null);
            if (risposta.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (EsitoRichiesta.TokenScaduto, null);
            if (!risposta.IsSuccessStatusCode)
                return (EsitoRichiesta.Errore, null);

            string corpo = await risposta.Content.ReadAsStringAsync();
            var regole = JsonSerializer.Deserialize<ScoringRules>(corpo, ScoringRules.OpzioniLettura);
            // A body that deserializes to null, such as the literal "null", counts as an error
            // rather than success.
            return regole == null
                ? (EsitoRichiesta.Errore, null)
                : (EsitoRichiesta.Riuscito, regole);
        }
        catch (Exception)
        {
            return (EsitoRichiesta.Errore, null);
        }
    }

    /// <summary>
    /// Scarica il contenuto della Home dal server. Se presente, passa la
    /// versione in cache come parametro della richiesta.
    /// </summary>
    public async Task<(EsitoRichiesta Esito, HomeContent? Contenuto)> GetHomeAsync(
        string? versioneInCache = null)
    {
        string url = string.IsNullOrWhiteSpace(versioneInCache)
            ? UrlHome
            : $"{UrlHome}?version={Uri.EscapeDataString(versioneInCache)}";

        try
        {
            // Home and branding are fetched without authentication headers, so they work even with
            // no token.
            using var risposta = await Http.GetAsync(url);

            if (risposta.StatusCode == System.Net.HttpStatusCode.NotFound)
                return (EsitoRichiesta.NonDisponibile, null);
            if (!risposta.IsSuccessStatusCode)
                return (EsitoRichiesta.Errore, null);

            string corpo = await risposta.Content.ReadAsStringAsync();
            var contenuto = JsonSerializer.Deserialize<HomeContent>(corpo, ScoringRules.OpzioniLettura);
            return contenuto == null
                ? (EsitoRichiesta.Errore, null)
                : (EsitoRichiesta.Riuscito, contenuto);
        }
        catch (Exception)
        {
            return (EsitoRichiesta.Errore, null);
        }
    }

    /// <summary>
    /// Scarica il catalogo del branding dei tipi d'aereo del server.
    /// Se presente, passa la versione in cache come parametro della richiesta.
    /// </summary>
    public async Task<(EsitoRichiesta Esito, BrandingContent? Contenuto)> GetBrandingAsync(
        string? versioneInCache = null)
    {
        string url = string.IsNullOrWhiteSpace(versioneInCache)
            ? UrlBranding
            : $"{UrlBranding}?version={Uri.EscapeDataString(versioneInCache)}";

        try
        {
            using var risposta = await Http.GetAsync(url);

            if (risposta.StatusCode == System.Net.HttpStatusCode.NotFound)
                return (EsitoRichiesta.NonDisponibile, null);
            if (!risposta.IsSuccessStatusCode)
                return (EsitoRichiesta.Errore, null);

            string corpo = await risposta.Content.ReadAsStringAsync();
            var contenuto = JsonSerializer.Deserialize<BrandingContent>(corpo, ScoringRules.OpzioniLettura);
            return contenuto == null
                ? (EsitoRichiesta.Errore, null)
                : (EsitoRichiesta.Riuscito, contenuto);
        }
        catch (Exception)
        {
            return (EsitoRichiesta.Errore, null);
        }
    }

    /// <summary>
    /// Invia il PIREP dopo aver verificato che il payload contenga i campi
    /// obbligatori (block_off_utc, block_on_utc, aircraft_type). Ritorna
    /// l'esito, l'eventuale messaggio di errore e se l'invio è stato
    /// segnalato dal server come tardivo.
    /// </summary>
    public async Task<(bool Riuscito, string? Errore, bool Accodato)> InviaPirepAsync(PirepPayload payload)
    {
        // Checked before validation, so an expired session is reported even when required fields
        // are also missing.
        if (!TokenPresente)
            return (false, "Sessione scaduta: effettua di nuovo il login prima di inviare il PIREP.", false);

        // Local validation runs before any network call, so an incomplete PIREP is never sent.
        string? erroreValidazione = ValidaCampiObbligatori(payload);
        if (erroreValidazione != null)
            return (false, erroreValidazione, false);

        try
        {
            using var richiesta = CreaRichiestaAutenticata(HttpMethod.Post, UrlPirep);
            richiesta.Content = CreaContenutoJson(payload);

            using var risposta = await Http.SendAsync(richiesta);

            if (risposta.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (false, "Session expired or invalid token: log in again and retry sending the PIREP.", false);

            if (!risposta.IsSuccessStatusCode)
                return (false, await LeggiErroreServerAsync(risposta), false);

            // Read only after success; a body that cannot be parsed still counts as accepted, just
            // not late.
            bool accodato = await LeggiInvioDifferitoAsync(risposta);
            return (true, null, accodato);
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout, becomes a failed result carrying the exception
            // text instead of propagating.
            return (false, ex.Message, false);
        }
    }

    /// <summary>
    /// Legge il campo facoltativo "late_submission" dalla risposta di accettazione
    /// del PIREP. Se la risposta non è JSON o il campo manca, ritorna false senza
    /// propagare errori.
    /// </summary>
    private static async Task<bool> LeggiInvioDifferitoAsync(HttpResponseMessage risposta)
    {
        // The catch covers both reading and parsing, so a non-JSON acceptance body can never turn
        // a successful send into a failure.
        try
        {
            string corpo = await risposta.Content.ReadAsStringAsync();
            using var documento = JsonDocument.Parse(corpo);

            return documento.RootElement.TryGetProperty("late_submission", out var campo)
                   && campo.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    private static string? ValidaCampiObbligatori(PirepPayload payload)
    {
        var mancanti = new List<string>();

        if (!payload.BlocksOffUtc.HasValue)
            mancanti.Add("block_off_utc (Block Off time)");
        if (!payload.BlocksOnUtc.HasValue)
            mancanti.Add("block_on_utc (Block On time)");
        if (string.IsNullOrWhiteSpace(payload.AircraftType))
            mancanti.Add("aircraft_type (aircraft type)");

        // Every missing field is listed at once, not just the first one found.
        if (mancanti.Count == 0) return null;

        return "Incomplete PIREP data - missing required field(s): " +
               string.Join(", ", mancanti) +
               ". The server requires these to accept a PIREP.";
    }

    private static async Task<string> LeggiErroreServerAsync(HttpResponseMessage risposta)
    {
        string messaggioGenerico =
            $"The server responded with status code {(int)risposta.StatusCode} " +
            $"({risposta.ReasonPhrase}).";

        try
        {
            string corpo = await risposta.Content.ReadAsStringAsync();
            // An empty body or a missing message falls back to status code and reason phrase.
            if (string.IsNullOrWhiteSpace(corpo)) return messaggioGenerico;

            using var doc = JsonDocument.Parse(corpo);
            var radice = doc.RootElement;

            string? messaggio = radice.TryGetProperty("message", out var msgEl)
                ? msgEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(messaggio)) return messaggioGenerico;

            string? codice = radice.TryGetProperty("code", out var codEl)
                ? codEl.GetString() : null;

            // WordPress riporta in data.params i campi che non hanno superato
            // la validazione lato server.
            string campi = radice.TryGetProperty("data", out var dataEl)
                           && dataEl.TryGetProperty("params", out var paramsEl)
                           && paramsEl.ValueKind == JsonValueKind.Array
                ? string.Join(", ", paramsEl.EnumerateArray().Select(p => p.ToString()))
                : string.Empty;

            string dettaglio = codice != null
                ? $"{messaggio} ({codice})"
                : messaggio;

            return string.IsNullOrEmpty(campi)
                ? dettaglio
                : $"{dettaglio} - Fields: {campi}";
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return messaggioGenerico;
        }
    }

    /// <summary>
    /// Recupera il piano di volo attivo associato alla sessione corrente.
    /// Ogni fallimento ritorna con un messaggio leggibile invece di propagare
    /// l'errore al chiamante.
    /// </summary>
    public async Task<(bool Successo, ActiveFlightPlan? Piano, string? Errore)> GetActiveFlightPlanAsync()
    {
        if (!TokenPresente)
            return (false, null, "No active session: log in before requesting the flight plan.");

        try
        {
            using var richiesta = CreaRichiestaAutenticata(HttpMethod.Get, UrlActiveFlight);
            using var risposta = await Http.SendAsync(richiesta);

            if (risposta.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (false, null, "Session expired or invalid token: log in again.");

            if (risposta.StatusCode == System.Net.HttpStatusCode.NotFound)
                return (false, null, "No active flight plan: import a plan from SimBrief before connecting.");

            if (!risposta.IsSuccessStatusCode)
                return (false, null, await LeggiErroreServerAsync(risposta));

            // This uses the default web JSON options of ReadFromJsonAsync rather than
            // ScoringRules.OpzioniLettura, unlike the other reads.
            var piano = await risposta.Content.ReadFromJsonAsync<ActiveFlightPlan>();
            return piano != null
                ? (true, piano, null)
                : (false, null, "Invalid server response.");
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    public async Task<(EsitoLogin Esito, LoginResponse? Risposta, string? Errore)> LoginAsync(string username, string password)
    {
        try
        {
            var request = new LoginRequest { Username = username, Password = password };
            using var risposta = await Http.PostAsync(UrlLogin, CreaContenutoJson(request));

            // 401 is mapped to wrong credentials; every other non-success status becomes a generic
            // error that shows the status code.
            if (risposta.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (EsitoLogin.CredenzialiErrate, null, "Invalid credentials.");

            if (!risposta.IsSuccessStatusCode)
                return (EsitoLogin.Errore, null,
                    $"The server responded with status code {(int)risposta.StatusCode} ({risposta.ReasonPhrase}).");

            var dati = await risposta.Content.ReadFromJsonAsync<LoginResponse>();
            return dati != null
                ? (EsitoLogin.Riuscito, dati, null)
                : (EsitoLogin.Errore, null, "Invalid server response.");
        }
        catch (Exception ex)
        {
            return (EsitoLogin.Errore, null, ex.Message);
        }
    }

    /// <summary>
    /// Scarica i messaggi-compagnia dal server, eventualmente a partire dal
    /// cursore indicato. Ritorna <see cref="EsitoRichiesta.NonDisponibile"/>
    /// se il server non supporta l'endpoint, così il chiamante può distinguerlo
    /// da un errore.
    /// </summary>
    public async Task<(EsitoRichiesta Esito, RispostaMessaggiCompagnia? Risposta)> GetMessaggiCompagniaAsync(
        string? cursore = null,
        CancellationToken token = default)
    {
        if (!TokenPresente)
            return (EsitoRichiesta.TokenScaduto, null);

        // With no cursor the full list is requested; otherwise only messages after the escaped
        // cursor are asked for.
        string url = string.IsNullOrWhiteSpace(cursore)
            ? UrlMessaggiCompagnia
            : $"{UrlMessaggiCompagnia}?since={Uri.EscapeDataString(cursore)}";

        try
        {
            using var richiesta = CreaRichiestaAutenticata(HttpMethod.Get, url);
            using var risposta = await Http.SendAsync(richiesta, token);

            if (risposta.StatusCode == System.Net.HttpStatusCode.NotFound)
                return (EsitoRichiesta.NonDisponibile, null);
            if (risposta.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (EsitoRichiesta.TokenScaduto, null);
            if (!risposta.IsSuccessStatusCode)
                return (EsitoRichiesta.Errore, null);

            string corpo = await risposta.Content.ReadAsStringAsync(token);
            // A successful empty body is treated as "no messages" and returns an empty response
            // instead of an error.
            if (string.IsNullOrWhiteSpace(corpo))
                return (EsitoRichiesta.Riuscito, new RispostaMessaggiCompagnia());

            var dati = JsonSerializer.Deserialize<RispostaMessaggiCompagnia>(
                corpo, ScoringRules.OpzioniLettura);
            return dati == null
                ? (EsitoRichiesta.Errore, null)
                : (EsitoRichiesta.Riuscito, dati);
        }
        catch (Exception)
        {
            return (EsitoRichiesta.Errore, null);
        }
    }

    /// <summary>
    /// Conferma al server i messaggi-compagnia consegnati e letti.
    /// Se <paramref name="conferma"/> non contiene nulla da confermare non viene
    /// inoltrata alcuna richiesta di rete e il metodo ritorna true.
    /// </summary>
    public async Task<bool> ConfermaMessaggiCompagniaAsync(ConfermaMessaggiCompagnia conferma, CancellationToken token = default)
    {
        if (!TokenPresente) return false;
        // The empty check comes after the token check, so with no session even an empty
        // confirmation returns false.
        if (conferma.Consegnati.Count == 0 && conferma.Letti.Count == 0) return true;

        try
        {
            using var richiesta = CreaRichiestaAutenticata(HttpMethod.Post, UrlConfermaMessaggi);
            richiesta.Content = new StringContent(
                JsonSerializer.Serialize(conferma),
                Encoding.UTF8,
                "application/json");

            using var risposta = await Http.SendAsync(richiesta, token);
            return risposta.IsSuccessStatusCode;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
