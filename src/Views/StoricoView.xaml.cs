/*
 * Code-behind for a WPF page that lists archived flights and shows the selected one in detail. It
 * can also open the archive folder, resend a flight through the view model, or save its report as
 * indented JSON. Ricarica reloads the list from ArchivioVoli when the page loads, when the user
 * refreshes, and after each resend. Selecting a row fills the detail panel through
 * MostraDettaglio, which also sets the resend warning and the button states. The action handlers
 * read the grid's current selection, and resending requires the control's DataContext to be a
 * FlightDataViewModel.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Quasavia.Models;
using Quasavia.Services;
using Quasavia.ViewModels;
using Microsoft.Win32;

namespace Quasavia.Views;

/// <summary>Pagina dell'archivio voli: riepilogo, dettaglio, reinvio, esportazione.</summary>
public partial class StoricoView : UserControl
{
    /// <summary>
    /// Holds the last listing and starts empty, so it always has a Count, even before the first
    /// load.
    /// </summary>
    private IReadOnlyList<VoloStorico> _voli = Array.Empty<VoloStorico>();

    public StoricoView()
    {
        InitializeComponent();
        // The list is reloaded on every Loaded event, which WPF can raise again each time the
        // control is put back into the visual tree.
        Loaded += (_, _) => Ricarica();
    }

    /// <summary>Rilegge la cartella di archivio e ripopola la griglia.</summary>
    public void Ricarica()
    {
        // The session id is captured before ItemsSource is replaced, because the reloaded items
        // are new objects and the selection can only be restored by matching ids.
        var selezionato = (GrigliaVoli.SelectedItem as VoloStorico)?.IdSessione;
        _voli = ArchivioVoli.Elenca();
        GrigliaVoli.ItemsSource = _voli;
        // Only Autentico results count as verified. For example, 5 flights with 3 authentic give
        // "5 flight(s) - 3 verified as yours".
        var verificati = _voli.Count(v => v.Esito == EsitoVerificaVolo.Autentico);
        TestoConteggio.Text = _voli.Count == 0
            ? "No archived flights yet."
            : $"{_voli.Count} flight(s) - {verificati} verified as yours";
        // The key warning is appended to whichever count text was set, including the empty-archive
        // message.
        if (FirmaVoli.ChiaveTransitoria)
        {
            TestoConteggio.Text += " - WARNING: the signing key could not be saved to disk, "
                + "flights archived in this session will not verify after a restart.";
        }
        if (selezionato is not null)
        {
            GrigliaVoli.SelectedItem = _voli.FirstOrDefault(v => v.IdSessione == selezionato);
        }
    }

    private void BtnAggiorna_Click(object sender, RoutedEventArgs e) => Ricarica();

    private void BtnApriCartella_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so the shell can open it before any flight has been
            // archived. Any failure is shown in a dialog rather than thrown.
            Directory.CreateDirectory(ArchivioVoli.Cartella);
            Process.Start(new ProcessStartInfo(ArchivioVoli.Cartella) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Unable to open the folder:\n" + ex.Message,
                "QuasaVia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void GrigliaVoli_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var voce = GrigliaVoli.SelectedItem as VoloStorico;
        PannelloDettaglio.Visibility = voce is null ? Visibility.Collapsed : Visibility.Visible;
        TestoNessunaSelezione.Visibility = voce is null ? Visibility.Visible : Visibility.Collapsed;
        if (voce is null) return;

        MostraDettaglio(voce);
    }

    private void MostraDettaglio(VoloStorico volo)
    {
        var p = volo.Pirep;
        TestoTitoloDettaglio.Text = $"{volo.Callsign}  -  {volo.Rotta}";
        TestoStatoDettaglio.Text = volo.Spiegazione;
        TestoPilota.Text = volo.Archivio is null
            ? "unknown - the file carries no archive envelope"
            : $"{volo.Pilota} (id {volo.Archivio.IdPilota})";
        TestoOooi.Text = string.Join("\n",
            $"OUT  {Orario(p?.BlocksOffUtc)}",
            $"OFF  {Orario(p?.TakeoffUtc)}",
            $"ON   {Orario(p?.LandingUtc)}",
            $"IN   {Orario(p?.BlocksOnUtc)}");
        // The fuel unit comes from the report's "weight" entry. It is empty when the report or the
        // entry is missing, and then Numero prints no suffix.
        var unaFuel = p?.Unita.GetValueOrDefault("weight") ?? string.Empty;
        TestoCarburante.Text = string.Join("\n",
            $"Block out  {Numero(p?.BlockFuelInitial, unaFuel)}",
            $"Block in   {Numero(p?.BlockFuelFinal, unaFuel)}",
            $"Used       {Numero(p?.CarburanteConsumato, unaFuel)}");
        // The landing block appears when either the touchdown or the landing rate is present. Each
        // missing value then prints as "--".
        TestoTouchdown.Text = p?.Touchdown is null && p?.LandingRateFpm is null
            ? "no landing recorded"
            : string.Join("\n", $"Rate  {Numero(p?.LandingRateFpm, "fpm")}",
                                $"Dist  {Numero(p?.DistanzaPercorsa, "nm")}");
        // The archive envelope's log is preferred when it has lines. When Archivio is null the
        // comparison is false, so the report's own FlightLog is used instead.
        var log = volo.Archivio?.LogVolo.Count > 0 ? volo.Archivio.LogVolo : p?.FlightLog;
        TestoDatiRegistrati.Text = string.Join("\n",
            $"{p?.Telemetry.Count ?? 0} telemetry samples",
            $"{p?.Events.Count ?? 0} events",
            $"{p?.CancelliAvvicinamento.Count ?? 0} approach gates",
            $"{log?.Count ?? 0} log lines");
        // On the else branch p cannot be null, because a null p gives a null note, which takes the
        // "(none)" branch.
        TestoNota.Text = string.IsNullOrWhiteSpace(p?.Note) ? "(none)" : p!.Note;
        TestoIdSessione.Text = string.IsNullOrWhiteSpace(volo.IdSessione) ? "(none)" : volo.IdSessione;
        ListaLog.ItemsSource = log;

        AggiornaPulsanteInvio(volo);
    }

    private void AggiornaPulsanteInvio(VoloStorico volo)
    {
        // The first matching case sets the warning: unreadable file, not resendable, already sent,
        // then missing from the ledger. The resend button follows only Rispedibile, so a warning
        // can show next to an enabled button.
        string? avviso = null;
        if (volo.Pirep is null)
        {
            avviso = "This file could not be read as a flight report.";
        }
        else if (!volo.Rispedibile)
        {
            avviso = volo.Spiegazione;
        }
        else if (volo.InviatoUtc is not null)
        {
            avviso = $"This flight was already sent on {volo.InviatoUtc:dd MMM yyyy HH:mm}Z. "
                   + "Sending it again is safe - the site recognises the session id - but it is rarely what you want.";
        }
        else if (volo.Esito == EsitoVerificaVolo.FuoriRegistro)
        {
            avviso = volo.Spiegazione;
        }

        TestoAvvisoInvio.Text = avviso ?? string.Empty;
        TestoAvvisoInvio.Visibility = avviso is null ? Visibility.Collapsed : Visibility.Visible;
        BtnRinvia.IsEnabled = volo.Rispedibile;
        BtnEsporta.IsEnabled = volo.Pirep is not null;
    }

    private async void BtnRinvia_Click(object sender, RoutedEventArgs e)
    {
        // The handler needs a selected flight, a readable report, the view model and a resendable
        // flight; if any is missing, the click does nothing.
        if (GrigliaVoli.SelectedItem is not VoloStorico volo || volo.Pirep is null) return;
        if (DataContext is not FlightDataViewModel viewModel) return;
        if (!volo.Rispedibile) return;

        var messaggio = $"Send this flight to the Virtual Airline?\n\n{volo.Callsign}  {volo.Rotta}\n{volo.Data}";
        if (volo.Esito == EsitoVerificaVolo.FuoriRegistro)
            messaggio += "\n\nWARNING: the signature is valid but this PC's ledger does not list this flight. "
                       + "Send it only if you recognise it as your own.";
        if (volo.InviatoUtc is not null)
            messaggio += $"\n\nWARNING: it was already sent on {volo.InviatoUtc:dd MMM yyyy HH:mm}Z.";

        // No is the default button, so pressing Enter does not send the flight.
        if (MessageBox.Show(Window.GetWindow(this), messaggio, "QuasaVia",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // The button stays disabled while the send is awaited. Ricarica then reselects the flight,
        // and the resulting SelectionChanged sets the button state again.
        BtnRinvia.IsEnabled = false;
        var (ok, info) = await viewModel.InviaPirepDaFileAsync(volo.Pirep);
        MessageBox.Show(Window.GetWindow(this), ok ? "Flight sent successfully." : "Submission failed:\n" + info,
            "QuasaVia", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Error);
        Ricarica();
    }

    private void BtnEsporta_Click(object sender, RoutedEventArgs e)
    {
        if (GrigliaVoli.SelectedItem is not VoloStorico volo || volo.Pirep is null) return;

        // The suggested name follows pirep_<callsign>_yyyyMMdd_HHmm.json, built from
        // DataOrdinamento.
        var dialogo = new SaveFileDialog
        {
            Filter = "File JSON (*.json)|*.json",
            FileName = $"pirep_{volo.Callsign}_{volo.DataOrdinamento:yyyyMMdd_HHmm}.json"
        };
        if (dialogo.ShowDialog() != true) return;

        try
        {
            // Only the report is written, without the archive envelope or its log.
            File.WriteAllText(dialogo.FileName,
                JsonSerializer.Serialize(volo.Pirep, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Unable to write the file:\n" + ex.Message,
                "QuasaVia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Invariant culture keeps the month abbreviations the same on every system. A null time shows
    /// as "--".
    /// </summary>
    private static string Orario(DateTime? istante)
        => istante?.ToString("dd MMM HH:mm:ss", CultureInfo.InvariantCulture) ?? "--";

    /// <summary>
    /// N0 rounds to a whole number with invariant thousands separators. For example, -182.4 with
    /// "fpm" gives "-182 fpm", and 12345.6 with no unit gives "12,346".
    /// </summary>
    private static string Numero(double? valore, string unita)
        => valore.HasValue
            ? valore.Value.ToString("N0", CultureInfo.InvariantCulture) +
              (string.IsNullOrEmpty(unita) ? string.Empty : " " + unita)
            : "--";
}
