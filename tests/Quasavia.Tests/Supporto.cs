using System.Net;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Quasavia.Backend;
using Quasavia.Models;
using Quasavia.Services;

namespace Quasavia.Tests;

/// <summary>
/// Test helpers: every test process keeps the program's local data (preferences, caches, archive)
/// in a folder of its own, and outside services are answered by a handler the test fills.
/// </summary>
internal static class Supporto
{
    /// <summary>What the replacement backend, started once on a free loopback port, has received.</summary>
    internal static ArchivioBackend Backend { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Prepara()
    {
        var cartella = Path.Combine(Path.GetTempPath(), "quasavia-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(cartella);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", cartella);

        // The client reads QUASAVIA_API_URL once, so the backend is up before any test runs.
        var app = ServerSostitutivo.Crea(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        Backend = app.Services.GetRequiredService<ArchivioBackend>();
        Environment.SetEnvironmentVariable("QUASAVIA_API_URL", app.Urls.First());
    }

    /// <summary>Logs in as the login view does: the client asks, the session keeps the answer.</summary>
    internal static async Task<LoginResponse> AccediAsync(AcarsApiClient api, string utente, string password)
    {
        var (esito, risposta, errore) = await api.LoginAsync(utente, password);
        Assert.True(esito == EsitoLogin.Riuscito, errore);
        SessionManager.Istanza.ImpostaSessione(risposta!);
        return risposta!;
    }

    /// <summary>An HttpClient whose answers come from the given map of URL to body.</summary>
    internal static HttpClient ClientCon(Func<Uri, string?> risposte) => new(new Gestore(risposte));

    private sealed class Gestore(Func<Uri, string?> risposte) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var corpo = risposte(request.RequestUri!);
            return Task.FromResult(corpo is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(corpo) });
        }
    }
}
