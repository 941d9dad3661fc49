using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Quasavia.Services.Notifiche;

/// <summary>
/// Delivers a message to the pilot through a Telegram bot: the pilot creates the bot with
/// @BotFather, pastes the token, writes once to the bot, identifies the chat with
/// <see cref="RilevaChatAsync"/> and that is it - no server of our own in between.
/// The bot therefore only ever writes to that one chat.
/// </summary>
public static class ServizioTelegram
{
    /// <summary>Shared client with a fixed timeout: a flaky connection never hangs the app.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Sends a text. Returns <see langword="null"/> on success, otherwise the motive.</summary>
    public static async Task<string?> InviaAsync(
        string token, string chatId, string testo, CancellationToken annulla = default)
    {
        // Checked before the try, so a missing token or chat never reaches the network and comes
        // back as a motive, not an exception.
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(chatId))
            return "Bot token or chat ID missing.";
        try
        {
            using var risposta = await Http.PostAsJsonAsync(
                UrlMetodo(token, "sendMessage"),
                new { chat_id = chatId.Trim(), text = testo, disable_web_page_preview = true }, annulla);
            var esito = await LeggiAsync(risposta, annulla);
            // On ok=false, Telegram's own description is returned. A body that is not that JSON,
            // such as an HTML 502 page, reads as null and falls back to "HTTP 502".
            return esito?.Ok == true ? null : esito?.Descrizione ?? $"HTTP {(int)risposta.StatusCode}";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            // The client timeout and the caller's cancellation both surface as
            // TaskCanceledException, so both get the same timeout text.
            return ex is TaskCanceledException ? "Telegram did not answer in time." : ex.Message;
        }
    }

    /// <summary>Sends a picture (multipart, no external code) with a caption. Used for the in-flight maps.</summary>
    public static async Task<string?> InviaFotoAsync(
        string token, string chatId, byte[] png, string didascalia, CancellationToken annulla = default)
    {
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(chatId))
            return "Bot token or chat ID missing.";
        try
        {
            using var contenuto = new MultipartFormDataContent
            {
                { new StringContent(chatId.Trim()), "chat_id" },
                { new StringContent(didascalia.Length > 1024 ? didascalia[..1021] + "…" : didascalia), "caption" }
            };
            var foto = new ByteArrayContent(png);
            foto.Headers.ContentType = new("image/png");
            // Once added to contenuto, the picture content is disposed together with it.
            contenuto.Add(foto, "photo", "stato-volo.png");
            using var risposta = await Http.PostAsync(UrlMetodo(token, "sendPhoto"), contenuto, annulla);
            var esito = await LeggiAsync(risposta, annulla);
            return esito?.Ok == true ? null : esito?.Descrizione ?? $"HTTP {(int)risposta.StatusCode}";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            return ex is TaskCanceledException ? "Telegram did not answer in time." : ex.Message;
        }
    }

    /// <summary>
    /// Reads the <b>last message from the bot</b> (whoever wrote last) and returns who. At
    /// installation time the user already wrote something to the bot once; from then on Settings only
    /// offers "Read receiver from Telegram" and the chat ID is discovered with no further steps.
    /// </summary>
    public static async Task<(string? ChatId, string? Titolo, string? Errore)> RilevaChatAsync(
        string token, CancellationToken annulla = default)
    {
        try
        {
            using var risposta = await Http.GetAsync(UrlMetodo(token, "getUpdates"), annulla);
            // Parsed whatever the HTTP status, because error answers also carry ok and
            // description.
            using var documento = System.Text.Json.JsonDocument.Parse(await risposta.Content.ReadAsStringAsync(annulla));
            var radice = documento.RootElement;
            if (!radice.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                return (null, null, radice.TryGetProperty("description", out var d) ? d.GetString() ?? "error" : "error");
            string? id = null, titolo = null;
            // Each update overwrites id and titolo, so the last update with a chat wins. Within
            // one update, the later type in the list wins.
            foreach (var aggiornamento in radice.GetProperty("result").EnumerateArray())
                foreach (var tipo in new[] { "message", "edited_message", "channel_post", "my_chat_member" })
                    if (aggiornamento.TryGetProperty(tipo, out var msg) && msg.TryGetProperty("chat", out var chat))
                    {
                        // Raw text keeps the id exactly as sent, including the minus sign of group
                        // ids, with no numeric conversion.
                        id = chat.GetProperty("id").GetRawText();
                        titolo = chat.TryGetProperty("title", out var t) ? t.GetString()
                               : chat.TryGetProperty("first_name", out var f) ? f.GetString() : null;
                    }
            return id == null ? (null, null, "No messages found: open your bot in Telegram, send /start, then try again.")
                              : (id, titolo, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or
            System.Text.Json.JsonException or UriFormatException or KeyNotFoundException or InvalidOperationException)
        {
            return (null, null, ex is TaskCanceledException ? "Telegram did not answer in time." : ex.Message);
        }
    }

    /// <summary>Token format: digits, ':' and [A-Za-z0-9_-] - nothing else may end up in the URL.</summary>
    private static string UrlMetodo(string token, string metodo)
    {
        var pulito = token.Trim();
        // UriFormatException is in every caller's catch filter, so a bad token comes back as a
        // message, never as a throw.
        if (pulito.Length == 0 || !pulito.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or ':' or '_'))
            throw new UriFormatException("The bot token is not valid.");
        return "https://api.telegram.org/bot" + pulito + "/" + metodo;
    }

    /// <summary>Telegram wraps every answer in {ok, description, result}: a failure responds NOT with an HTTP error but with ok=false.</summary>
    private static async Task<RispostaApi?> LeggiAsync(HttpResponseMessage risposta, CancellationToken annulla)
    {
        // An empty or non-JSON body gives null, and callers then report the HTTP status instead.
        try { return await risposta.Content.ReadFromJsonAsync<RispostaApi>(annulla); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private sealed class RispostaApi
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("description")] public string? Descrizione { get; set; }
    }
}
