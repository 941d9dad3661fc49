using System.Net;
using System.Runtime.CompilerServices;

namespace Quasavia.Tests;

/// <summary>
/// Test helpers: every test process keeps the program's local data (preferences, caches, archive)
/// in a folder of its own, and outside services are answered by a handler the test fills.
/// </summary>
internal static class Supporto
{
    [ModuleInitializer]
    internal static void IsolaDatiLocali()
    {
        var cartella = Path.Combine(Path.GetTempPath(), "quasavia-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(cartella);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", cartella);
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
