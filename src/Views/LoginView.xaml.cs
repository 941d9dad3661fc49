using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Quasavia.Models;
using Quasavia.Services;

namespace Quasavia.Views
{
    /// <summary>
    /// Form username/password. Al successo la sessione viene impostata nel
    /// SessionManager e, se richiesto, le credenziali vengono salvate per
    /// il prossimo avvio.
    /// </summary>
    public partial class LoginView : UserControl
    {
        /// <summary>
        /// One client per view, used for every login attempt from this form.
        /// </summary>
        private readonly AcarsApiClient _apiClient = new();

        /// <summary>
        /// Login riuscito: il Guscio passa dal login a FlightDataView.
        /// </summary>
        public event EventHandler<LoginResponse>? LoginRiuscito;

        public LoginView()
        {
            InitializeComponent();

            ApplicaPreferenzeDiAspetto();
            // Static event: the handler keeps this view reachable for as long as
            // ArchivioPreferenze lives, because it is never unsubscribed.
            ArchivioPreferenze.Cambiate += ApplicaPreferenzeDiAspetto;

            // Ripristino silenzioso: con credenziali salvate i campi vengono
            // riempiti qui e il login parte da solo al Loaded.
            if (GestoreCredenziali.Carica() is var (username, password))
            {
                TxtUsername.Text = username;
                TxtPassword.Password = password;
                ChkRicordaCredenziali.IsChecked = true;
                // The login is deferred to Loaded so the spinner and any error are shown in a view
                // that is already on screen.
                Loaded += async (_, _) => await EseguiLoginAsync();
            }
        }

        /// <summary>
        /// Applica le preferenze di aspetto a questa schermata: il logo
        /// obbedisce, senza riavvio.
        /// </summary>
        private void ApplicaPreferenzeDiAspetto() =>
            LogoLogin.Visibility = ArchivioPreferenze.Correnti.MostraLogo
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// Mostra o nasconde il pannello contenuto home e regola la
        /// colonna dello split: senza contenuto la colonna si chiude.
        /// </summary>
        /// <param name="scaricatoUtc">Istante del download effettivo, dal
        /// Guscio; null = non noto.</param>
        public void MostraHome(HomeContent? contenuto, DateTime? scaricatoUtc)
        {
            if (contenuto == null)
            {
                PannelloHome.Visibility = Visibility.Collapsed;
                // Width 0 collapses the split, so the login form gets the whole width.
                ColonnaHome.Width = new GridLength(0);
                return;
            }

            PannelloHome.Visibility = Visibility.Visible;
            ColonnaHome.Width = new GridLength(1, GridUnitType.Star);
            PannelloHome.Mostra(contenuto, scaricatoUtc);
        }

        /// <summary>
        /// Imposta il logo di testata. Null rimette il logo predefinito.
        /// </summary>
        public void ImpostaLogo(ImageSource? logo)
        {
            // Null restores the resource named in the XAML, so a custom logo can be undone.
            LogoLogin.Source = logo ?? (ImageSource)Application.Current.FindResource("LogoOrizzontale");
        }

        private async void TxtPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                await EseguiLoginAsync();
            }
        }

        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            await EseguiLoginAsync();
        }

        private async Task EseguiLoginAsync()
        {
            // Only the username is trimmed; the password is sent exactly as typed, including
            // spaces.
            string username = TxtUsername.Text.Trim();
            string password = TxtPassword.Password;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                MostraErrore("Enter username/email and password.");
                return;
            }

            // Fields stay disabled for the whole await, so Enter and click cannot start a second
            // login while one is in progress.
            ImpostaCaricamento(true);
            var (esito, login, messaggio) = await _apiClient.LoginAsync(username, password);
            // Re-enabled before the result is handled, whatever the outcome.
            ImpostaCaricamento(false);

            switch (esito)
            {
                // A Riuscito result with no login body falls through to default and is shown as an
                // error, not treated as success.
                case EsitoLogin.Riuscito when login is not null:
                    NascondiErrore();
                    // The session is set before the event is raised, so whoever handles
                    // LoginRiuscito already finds it in SessionManager.
                    SessionManager.Istanza.ImpostaSessione(login);
                    // Credentials are saved or cleared only after a successful login, so a wrong
                    // password never overwrites stored ones.
                    AggiornaCredenzialiSalvate(username, password);
                    LoginRiuscito?.Invoke(this, login);
                    break;

                case EsitoLogin.CredenzialiErrate:
                    MostraErrore("Invalid credentials.");
                    break;

                default:
                    // Any other outcome uses the server's message if present, otherwise a generic
                    // network error.
                    MostraErrore(messaggio ?? "Unable to reach the server.");
                    break;
            }
        }

        /// <summary>
        /// La ProgressBar si vede mentre il login è in corso. Disattivare
        /// anche il resto dei campi evita invii doppi.
        /// </summary>
        private void ImpostaCaricamento(bool inCorso)
        {
            Spinner.Visibility = inCorso ? Visibility.Visible : Visibility.Collapsed;
            BtnLogin.IsEnabled = !inCorso;
            TxtUsername.IsEnabled = !inCorso;
            TxtPassword.IsEnabled = !inCorso;
        }

        private void MostraErrore(string messaggio)
        {
            TxtErrore.Text = messaggio;
            TxtErrore.Visibility = Visibility.Visible;
        }

        private void NascondiErrore() => TxtErrore.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Col flag attivo il login salva le credenziali, rinnovandole ad
        /// ogni accesso riuscito; col flag tolto quelle salvate vengono
        /// cancellate.
        /// </summary>
        private void AggiornaCredenzialiSalvate(string username, string password)
        {
            // IsChecked is a nullable bool; the indeterminate state counts as unchecked and clears
            // the stored credentials.
            if (ChkRicordaCredenziali.IsChecked == true)
                GestoreCredenziali.Salva(username, password);
            else
                GestoreCredenziali.Cancella();
        }
    }
}
