using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Quasavia.Models;
using Quasavia.ViewModels;

namespace Quasavia.Views
{
    /// <summary>
    /// Vista di mappa live nel placeholder a destra della schermata di avvio.
    ///
    /// La pagina della mappa viene servita dalla WebView2 sotto un host
    /// virtuale che punta alla cartella Assets/Map. La rotta si disegna a
    /// partire dal navlog del piano di volo attivo.
    ///
    /// Verso la pagina si spinge tramite JSON: eventuali caratteri speciali
    /// nei nomi dei waypoint non diventano così codice da eseguire.
    /// </summary>
    public partial class LiveMapView : UserControl
    {
        /// <summary>
        /// Set only after the first NavigationCompleted; until then every call that scripts the
        /// page returns without doing anything.
        /// </summary>
        private bool _webViewPronta;
        /// <summary>
        /// Guards against a second Loaded, which WPF raises again when the control is re-added to
        /// the tree, so the handler and host mapping are registered only once.
        /// </summary>
        private bool _navigazioneAvviata;

        /// <summary>
        /// Host virtuale sotto cui viene mostrata la mappa.
        /// </summary>
        private const string HostVirtualeMappa = "mappa.quasavia.example";

        public LiveMapView()
        {
            InitializeComponent();
            Loaded += LiveMapView_Loaded;
        }

        private async void LiveMapView_Loaded(object sender, RoutedEventArgs e)
        {
            if (_navigazioneAvviata) return;
            _navigazioneAvviata = true;

            // EnsureCoreWebView2Async deve partire dal thread UI. Lo fa questo
            // handler.
            await Browser.EnsureCoreWebView2Async();

            // Subscribed before Navigate so the first completion cannot be missed.
            Browser.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;

            // Mappatura a sola lettura della cartella della mappa.
            string cartellaMappa = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Map");
            // The host mapping must exist before navigating to it, otherwise the https address
            // does not resolve to the local folder.
            Browser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                HostVirtualeMappa, cartellaMappa, CoreWebView2HostResourceAccessKind.DenyCors);

            Browser.CoreWebView2.Navigate($"https://{HostVirtualeMappa}/mappa.html");
        }

        private async void CoreWebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Unsubscribed at once: later navigations inside the page must not redraw the route or
            // reset the ready flag.
            Browser.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
            _webViewPronta = true;

            // La pagina è pronta: se un navlog c'è già, va disegnato adesso.
            // Senza questo controllo, arrivarci dopo la navigazione
            // perderebbe la rotta fino al primo aggiornamento dal simulatore
            // (sim fermo al gate = nessun giro = nessuna posizione).
            if (DataContext is FlightDataViewModel vm && vm.PianoVolo is { } pianoVolo)
            {
                await DisegnaRotta(pianoVolo.Navlog);
            }
        }

        /// <summary>
        /// Aggiorna la posizione dell'aereo sulla mappa.
        /// </summary>
        public async void UpdateMapPosition(double lat, double lon, double headingGradi, double altitudeFt)
        {
            // Position updates that arrive before the page loads are dropped, not queued; the next
            // sample from the simulator replaces them.
            if (!_webViewPronta) return;

            // Protezione in profondità: la WebView2 potrebbe essere già stata
            // disposta. Il guard CoreWebView2 è la difesa primaria in FlightDataView.
            if (Browser.CoreWebView2 == null) return;

            // Punto decimale fisso: senza InvariantCulture, su una macchina
            // italiana 46.52 diventerebbe 46,52 e lo script non sarebbe valido.
            var script = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"aggiornaPosizioneAereo({lat}, {lon}, {headingGradi}, {altitudeFt});");

            // Fire-and-forget from an async void method: an exception here is not observed by the
            // caller.
            await Browser.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Disegna la linea di rotta tra i waypoint indicati, ognuno con la
        /// sigla letta dal navlog così com'è.
        /// </summary>
        public async Task DisegnaRotta(IEnumerable<NavlogWaypoint> waypoints)
        {
            // Before the page is ready the route is not lost: the navigation handler draws it from
            // the DataContext once loading completes.
            if (!_webViewPronta || Browser.CoreWebView2 == null) return;

            // Niente calcolo di percorsi in C#: l'unica rotta che esiste è
            // quella già calcolata e messa nel navlog. Alla pagina bastano
            // posizione e sigla di ogni waypoint.
            var datiRotta = waypoints
                .Select(w => new { w.Lat, w.Lon, w.Ident })
                .ToList();

            // Serializing to JSON yields a JavaScript literal, so quotes or backslashes in an
            // Ident stay inside strings. An empty navlog becomes [] and the page receives an empty
            // route.
            string json = JsonSerializer.Serialize(datiRotta);
            string script = $"disegnaRotta({json});";

            await Browser.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Riporta la visuale della mappa allo stato iniziale.
        /// </summary>
        public async void Reimposta()
        {
            // A reset before the page is ready does nothing, since the page starts from its
            // initial view anyway.
            if (!_webViewPronta || Browser.CoreWebView2 == null) return;
            await Browser.CoreWebView2.ExecuteScriptAsync("resetMappa();");
        }
    }
}
