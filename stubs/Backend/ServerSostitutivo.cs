// Replacement of the airline's backend (a WordPress plug-in that is not available here). It
// serves the routes AcarsApiClient and GestoreAggiornamenti call under /wp-json/va-system/v1,
// answers from the data file dati.json (pilots, plans, rules, branding, home, messages) and keeps
// what it receives (live positions, PIREPs, acknowledgements) in memory, with the checks the real
// one makes: 401 for a wrong password or a missing token, 404 with no plan, "unchanged" for a
// version that is current, and WordPress-style errors for a PIREP it refuses. The installer that
// /client-version names is the placeholder QuasaviaSetup.cmd beside it, which installs nothing.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Quasavia.Backend;

/// <summary>What the replacement keeps of what it received, readable by the tests that start it.</summary>
public sealed class ArchivioBackend(JsonObject dati)
{
    public JsonObject Dati { get; } = dati;
    public ConcurrentDictionary<string, int> PilotaPerToken { get; } = new();
    public ConcurrentDictionary<int, JsonObject> UltimaPosizione { get; } = new();
    /// <summary>Accepted PIREPs by session id: a second send of the same session is not stored twice.</summary>
    public ConcurrentDictionary<string, JsonObject> Pirep { get; } = new();
    public ConcurrentDictionary<string, byte> Consegnati { get; } = new();
    public ConcurrentDictionary<string, byte> Letti { get; } = new();

    public JsonObject? Pilota(int id) => Dati["pilots"]!.AsArray().Select(p => p!.AsObject())
        .FirstOrDefault(p => (int)p["id"]! == id);
}

public static class ServerSostitutivo
{
    private const string Radice = "/wp-json/va-system/v1";

    /// <summary>The app, with its <see cref="ArchivioBackend"/> among its services.</summary>
    public static WebApplication Crea(string[] args, string? fileDati = null)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var dati = JsonNode.Parse(File.ReadAllText(fileDati ?? Path.Combine(AppContext.BaseDirectory, "dati.json")))!.AsObject();
        var archivio = new ArchivioBackend(dati);
        builder.Services.AddSingleton(archivio);
        var app = builder.Build();
        var api = app.MapGroup(Radice);

        api.MapPost("/login", (JsonObject richiesta) =>
        {
            var pilota = dati["pilots"]!.AsArray().Select(p => p!.AsObject())
                .FirstOrDefault(p => (string?)p["username"] == (string?)richiesta["username"]);
            if (pilota is null || (string?)pilota["password"] != (string?)richiesta["password"])
                return Errore(401, "invalid_credentials", "Invalid username or password.");
            var token = Guid.NewGuid().ToString("N");
            archivio.PilotaPerToken[token] = (int)pilota["id"]!;
            return Results.Json(new JsonObject
            {
                ["pilot_id"] = (int)pilota["id"]!,
                ["pilot_name"] = (string?)pilota["name"],
                ["auth_token"] = token,
                ["va_settings"] = dati["va_settings"]?.DeepClone(),
                ["pilot"] = pilota["profile"]?.DeepClone()
            });
        });

        api.MapGet("/dispatch/active-flight", (HttpRequest r) => ConPilota(r, archivio, pilota =>
            pilota["plan"] is JsonObject piano
                ? Results.Json(piano)
                : Errore(404, "no_active_flight", "No active flight plan.")));

        api.MapGet("/rules", (HttpRequest r, string? version, string? aircraft) => ConPilota(r, archivio, _ =>
        {
            var regole = dati["rules"]!.AsObject();
            var riferimento = aircraft is null ? null : regole["aircraft"]?[aircraft]?.DeepClone();
            if (version == (string?)regole["version"])
                return Results.Json(new JsonObject { ["unchanged"] = true, ["version"] = version, ["reference"] = riferimento });
            var risposta = regole.DeepClone().AsObject();
            risposta["reference"] = riferimento;
            return Results.Json(risposta);
        }));

        api.MapGet("/home", (string? version) => Versionato(dati["home"]!.AsObject(), version));
        api.MapGet("/branding", (string? version) => Versionato(dati["branding"]!.AsObject(), version));

        api.MapPost("/live", (HttpRequest r, JsonObject posizione) => ConPilota(r, archivio, pilota =>
        {
            archivio.UltimaPosizione[(int)pilota["id"]!] = posizione;
            return Results.Json(new JsonObject
            {
                ["rules_version"] = (string?)dati["rules"]!["version"],
                ["home_version"] = (string?)dati["home"]!["version"],
                ["branding_version"] = (string?)dati["branding"]!["version"]
            });
        }));

        api.MapPost("/pirep", (HttpRequest r, JsonObject pirep) => ConPilota(r, archivio, _ =>
        {
            var mancanti = new[] { "session_id", "callsign", "aircraft_type", "block_off_utc", "block_on_utc" }
                .Where(campo => string.IsNullOrWhiteSpace(pirep[campo]?.ToString())).ToList();
            if (mancanti.Count == 0 && (DateTime)pirep["block_on_utc"]! <= (DateTime)pirep["block_off_utc"]!)
                mancanti.Add("block_on_utc");
            if (mancanti.Count > 0)
                return Errore(400, "rest_invalid_param", "Invalid parameter(s): " + string.Join(", ", mancanti), mancanti);
            archivio.Pirep.TryAdd((string)pirep["session_id"]!, pirep);
            // Reports filed more than three days after block-on are accepted as late.
            var tardivo = DateTime.UtcNow - (DateTime)pirep["block_on_utc"]! > TimeSpan.FromDays(3);
            return Results.Json(new JsonObject { ["ok"] = true, ["late_submission"] = tardivo });
        }));

        api.MapGet("/company-messages", (HttpRequest r, string? since) => ConPilota(r, archivio, pilota =>
        {
            var propri = dati["messages"]!.AsArray().Select(m => m!.AsObject())
                .Where(m => (int)m["pilot_id"]! == (int)pilota["id"]!).ToList();
            var dopo = since is null ? 0 : propri.FindIndex(m => (string?)m["id"] == since) + 1;
            var nuovi = propri.Skip(dopo).Where(m => !archivio.Consegnati.ContainsKey((string)m["id"]!)).ToList();
            return Results.Json(new JsonObject
            {
                ["messages"] = new JsonArray(nuovi.Select(m => (JsonNode)m.DeepClone()).ToArray()),
                ["cursor"] = propri.Count > 0 ? (string?)propri[^1]["id"] : since
            });
        }));

        api.MapPost("/company-messages/ack", (HttpRequest r, JsonObject conferma) => ConPilota(r, archivio, _ =>
        {
            foreach (var id in conferma["delivered"]?.AsArray() ?? []) archivio.Consegnati[(string)id!] = 0;
            foreach (var id in conferma["read"]?.AsArray() ?? []) archivio.Letti[(string)id!] = 0;
            return Results.Json(new JsonObject { ["ok"] = true });
        }));

        api.MapGet("/client-version", (HttpRequest r) =>
        {
            var client = dati["client"]!;
            return Results.Json(new JsonObject
            {
                ["version"] = (string?)client["version"],
                ["installer_url"] = $"{r.Scheme}://{r.Host}{client["installer_url"]}"
            });
        });
        var installatore = (string)dati["client"]!["installer_url"]!;
        app.MapGet(installatore, () => Results.File(Path.Combine(AppContext.BaseDirectory, Path.GetFileName(installatore)), "application/octet-stream"));

        return app;
    }

    /// <summary>The pilot the request's token belongs to (Bearer or X-VA-API-KEY), else 401.</summary>
    private static IResult ConPilota(HttpRequest richiesta, ArchivioBackend archivio, Func<JsonObject, IResult> risposta)
    {
        var token = richiesta.Headers.Authorization.ToString().Replace("Bearer ", string.Empty).Trim();
        if (token.Length == 0) token = richiesta.Headers["X-VA-API-KEY"].ToString();
        return archivio.PilotaPerToken.TryGetValue(token, out var id) && archivio.Pilota(id) is { } pilota
            ? risposta(pilota)
            : Errore(401, "rest_forbidden", "Missing or invalid token.");
    }

    private static IResult Versionato(JsonObject contenuto, string? versione) =>
        versione == (string?)contenuto["version"]
            ? Results.Json(new JsonObject { ["ok"] = true, ["unchanged"] = true, ["version"] = versione })
            : Results.Json(ConOk(contenuto));

    private static JsonObject ConOk(JsonObject contenuto)
    {
        var copia = contenuto.DeepClone().AsObject();
        copia["ok"] = true;
        return copia;
    }

    /// <summary>A WordPress REST error body: code, message and data.status, with data.params for bad fields.</summary>
    private static IResult Errore(int stato, string codice, string messaggio, IEnumerable<string>? campi = null)
    {
        var dati = new JsonObject { ["status"] = stato };
        if (campi is not null) dati["params"] = new JsonArray(campi.Select(c => (JsonNode)c).ToArray());
        return Results.Json(new JsonObject { ["code"] = codice, ["message"] = messaggio, ["data"] = dati }, statusCode: stato);
    }
}
