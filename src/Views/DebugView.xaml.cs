using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Quasavia.Models;
using Quasavia.ViewModels;

namespace Quasavia.Views;

/// <summary>
/// What the ACARS receives from the simulator: groups and packets, the aircraft profile, the
/// indicators and the variables, fuel and endurance; and a PIREP file sent by hand.
/// </summary>
public partial class DebugView : UserControl
{
    public DebugView()
    {
        InitializeComponent();
    }

    /// <summary>Sends a PIREP JSON file (an export, an unsigned archive) as it is, after a confirmation.</summary>
    private async void BtnImportaPirep_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not FlightDataViewModel viewModel) return;
        var dialogo = new OpenFileDialog { Filter = "File JSON (*.json)|*.json" };
        if (dialogo.ShowDialog() != true) return;

        PirepPayload? pirep;
        try
        {
            using var documento = JsonDocument.Parse(File.ReadAllText(dialogo.FileName));
            // An archive carries the report under "pirep"; an export is the report itself.
            var radice = documento.RootElement.TryGetProperty("pirep", out var interno) ? interno : documento.RootElement;
            pirep = radice.Deserialize<PirepPayload>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            TestoEsitoImport.Text = "Unable to read the file: " + ex.Message;
            return;
        }
        if (pirep is null) return;
        if (MessageBox.Show(Window.GetWindow(this), $"Send this PIREP?\n\n{pirep.Callsign}  {pirep.DepIcao} - {pirep.ArrIcao}",
                "QuasaVia", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        BtnImportaPirep.IsEnabled = false;
        var (ok, info) = await viewModel.InviaPirepDaFileAsync(pirep);
        BtnImportaPirep.IsEnabled = true;
        TestoEsitoImport.Text = ok ? "PIREP sent." + (info is null ? string.Empty : " " + info) : "Not sent: " + info;
    }
}
