using System.Windows;
using System.Windows.Controls;
using Quasavia.ViewModels;

namespace Quasavia.Views;

/// <summary>
/// The flight at a glance: connection, phase, live values, score, log and events, the live map
/// (<c>Mappa</c>, driven by MainWindow), the PIREP button and "New flight".
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    private async void BtnPirep_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not FlightDataViewModel viewModel || Window.GetWindow(this) is not MainWindow finestra) return;
        TestoEsitoPirep.Text = "Sending the PIREP…";
        var (ok, info) = await viewModel.InviaPirepAsync(finestra.FlightStateManager, finestra.RecorderService);
        TestoEsitoPirep.Text = ok ? "PIREP sent." + (info is null ? string.Empty : " " + info) : "Not sent: " + info;
    }

    private async void BtnNuovoVolo_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is not MainWindow finestra) return;
        if (finestra.DataContext is FlightDataViewModel { VoloInCorso: true }
            && MessageBox.Show(finestra, "A flight is being recorded. Start a new one and discard it?", "QuasaVia",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        TestoEsitoPirep.Text = string.Empty;
        await finestra.AvviaNuovoVoloAsync();
    }
}
