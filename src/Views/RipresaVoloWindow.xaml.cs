using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Quasavia.Models;

namespace Quasavia.Views
{
    /// <summary>
    /// All'avvio, se c'è un volo interrotto e non inviato, chiede al pilota
    /// se riprenderlo (DialogResult true) o scartarlo e iniziare un volo
    /// nuovo (DialogResult false, solo dopo conferma, perché qui non si
    /// torna indietro).
    /// </summary>
    public partial class RipresaVoloWindow : Window
    {
        /// <summary>
        /// Kept so the discard confirmation can repeat the same flight summary.
        /// </summary>
        private readonly VoloRipristinabile _volo;

        public RipresaVoloWindow(VoloRipristinabile volo)
        {
            InitializeComponent();

            _volo = volo;
            TestoIntroduzione.Text =
                $"The ACARS was recording a flight when it stopped {DaQuanto(volo.SalvatoUtc)}. "
                + "It was not sent, and it is still here.";
            TestoVolo.Text = DescriviVolo(volo.Volo.PianoVolo);
            TestoVelivolo.Text = DescriviVelivolo(volo.Volo);
            TestoFase.Text = DescriviFase(volo);
            TestoBlockOut.Text = DescriviBlockOut(volo.Oooi.BlockOutUtc);
            TestoRegistrato.Text = DescriviRegistrato(volo);
        }

        private static string DescriviVolo(ActiveFlightPlan? piano)
        {
            if (piano is null) return "No flight plan";

            // The route is shown only when both ICAO codes are present; a single airport would
            // give an incomplete arrow.
            string tratta = string.IsNullOrWhiteSpace(piano.DepIcao) || string.IsNullOrWhiteSpace(piano.ArrIcao)
                ? string.Empty
                : $"{piano.DepIcao} → {piano.ArrIcao}";

            string callsign = piano.Callsign;
            if (string.IsNullOrWhiteSpace(callsign))
                return string.IsNullOrWhiteSpace(tratta) ? "No flight plan" : tratta;

            // Three spaces separate callsign and route visually, for example "ABC123   LIRF →
            // LIMC".
            return string.IsNullOrWhiteSpace(tratta) ? callsign : $"{callsign}   {tratta}";
        }

        private static string DescriviVelivolo(StatoVoloRipristinabile stato)
        {
            // Livery first, then type: the most specific description available.
            if (!string.IsNullOrWhiteSpace(stato.LivreaVelivolo)) return stato.LivreaVelivolo;
            if (!string.IsNullOrWhiteSpace(stato.TipoVelivolo)) return stato.TipoVelivolo;
            return "Unknown";
        }

        /// <summary>
        /// Riepilogo della fase: a volo chiuso lo dice, altrimenti mostra
        /// la fase del volo e, se già oltre lo Standby, anche la fase OOOI.
        /// </summary>
        private static string DescriviFase(VoloRipristinabile volo)
        {
            if (volo.Volo.VoloChiuso)
                return "Flight closed – PIREP ready to send";

            // PreFlight means the aircraft has not moved, so the OOOI phase adds nothing and is
            // omitted.
            if (volo.Oooi.Fase != FlightPhase.PreFlight)
                return $"{volo.Volo.Fase} (OOOI: {volo.Oooi.Fase})";

            return volo.Volo.Fase.ToString();
        }

        /// <summary>
        /// Block-out assente se il volo è stato interrotto prima di uscire
        /// dal gate: altrimenti orario UTC + quanto tempo fa.
        /// </summary>
        private static string DescriviBlockOut(DateTime? blockOutUtc)
        {
            if (blockOutUtc is not { } blockOut)
                return "Not yet – still at the gate";

            // The "Z" suffix marks UTC; the invariant culture keeps the hour format independent of
            // the machine's locale.
            return blockOut.ToString("HH:mm", CultureInfo.InvariantCulture) + "Z, " + DaQuanto(blockOut);
        }

        private static string DescriviRegistrato(VoloRipristinabile volo)
        {
            int eventi = volo.ScatolaNera.Eventi.Count;
            int telemetria = volo.ScatolaNera.Telemetria.Count;
            return $"{eventi} {(eventi == 1 ? "event" : "events")}, " +
                   $"{telemetria} telemetry {(telemetria == 1 ? "sample" : "samples")}";
        }

        /// <summary>
        /// Tempo trascorso dall'istante indicato, in forma compatta.
        /// </summary>
        private static string DaQuanto(DateTime istanteUtc)
        {
            TimeSpan trascorso = DateTime.UtcNow - istanteUtc;
            // A save time in the future (clock skew) is shown as recent rather than as a negative
            // duration.
            if (trascorso < TimeSpan.Zero)
                return "a moment ago";

            if (trascorso < TimeSpan.FromMinutes(1))
                return "moments ago";

            if (trascorso < TimeSpan.FromHours(1))
            {
                // Truncated, not rounded: 59.9 minutes shows "59 minutes ago".
                int minuti = (int)trascorso.TotalMinutes;
                return $"{minuti} {(minuti == 1 ? "minute" : "minutes")} ago";
            }

            if (trascorso < TimeSpan.FromDays(1))
            {
                int ore = (int)trascorso.TotalHours;
                return $"{ore} {(ore == 1 ? "hour" : "hours")} ago";
            }

            // Beyond a day only whole days are shown: 47 hours shows "1 day ago".
            int giorni = (int)trascorso.TotalDays;
            return $"{giorni} {(giorni == 1 ? "day" : "days")} ago";
        }

        private void BtnRiprendi_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog already closes it; Close is
            // then redundant but harmless.
            DialogResult = true;
            Close();
        }

        private void BtnNuovoVolo_Click(object sender, RoutedEventArgs e)
        {
            // Un clic mancato qui perderebbe orari, scatola nera e telemetria
            // di un volo vero e non è recuperabile: a questa scelta, e solo
            // a questa, si chiede conferma prima di procedere. Il messaggio
            // riporta il volo, così chi lo legge sa cosa sta per cancellare.
            string messaggio =
                "The interrupted flight will be permanently discarded.\n\n" +
                $"{DescriviVolo(_volo.Volo.PianoVolo)}\n" +
                $"{DescriviRegistrato(_volo)}\n\n" +
                "OOOI times, the event timeline and the telemetry recorded so far will be lost, " +
                "and the flight will not be sendable to the Virtual Airline.\n\n" +
                "Start a new flight anyway?";

            // The dialog is owned by this window, so it stays on top of the borderless window. No
            // is the default button, so Enter alone does not discard the flight.
            MessageBoxResult conferma = MessageBox.Show(
                this,
                messaggio,
                "QuasaVia",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            // Closing the box or choosing No leaves the dialog open with the flight intact.
            if (conferma != MessageBoxResult.Yes) return;

            DialogResult = false;
            Close();
        }

        // Barra di titolo custom: la finestra è senza bordi, il
        // trascinamento passa di qui.
        private void BarraTitolo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, hence the check.
            if (e.ChangedButton != MouseButton.Left) return;
            DragMove();
        }
    }
}
