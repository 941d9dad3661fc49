/*
 * Shows the available and installed versions, and on accept downloads the installer to the temp
 * folder, starts it and closes with true. A failed download or start shows the error and enables
 * only the "Later" button.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Quasavia.Services;

namespace Quasavia.Views;

/// <summary>
/// Offers a newer client. On accept it downloads the installer, starts it and closes with true,
/// so the main window closes and the installer can replace the program.
/// </summary>
public partial class AggiornamentoWindow : Window
{
    /// <summary>
    /// One client is shared by every instance; its five-minute timeout surfaces as
    /// TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly InfoAggiornamento _info;

    public AggiornamentoWindow(InfoAggiornamento info)
    {
        InitializeComponent();
        _info = info;
        TestoVersioni.Text = $"Version {GestoreAggiornamenti.VersioneLeggibile(info)} is available; "
                             + $"version {GestoreAggiornamenti.VersioneCorrente.ToString(3)} is installed. "
                             + "The ACARS closes while the update is installed.";
    }

    private async void BtnAggiorna_Click(object sender, RoutedEventArgs e)
    {
        BtnAggiorna.IsEnabled = false;
        BtnDopo.IsEnabled = false;
        TestoStato.Visibility = Visibility.Visible;
        TestoStato.Text = "Downloading the installer…";
        try
        {
            // The file name comes from the URL's path, so an installer URL ending in setup.exe is
            // saved as setup.exe in the temp folder, overwriting any earlier file of that name.
            var percorso = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(_info.UrlInstallatore).LocalPath));
            await File.WriteAllBytesAsync(percorso, await Http.GetByteArrayAsync(_info.UrlInstallatore));
            Process.Start(new ProcessStartInfo(percorso) { UseShellExecute = true });
            // Setting DialogResult closes the dialog and returns true to the caller.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException
                                      or UriFormatException or System.ComponentModel.Win32Exception)
        {
            TestoStato.Text = "The update could not be installed: " + ex.Message;
            // Only "Later" is enabled again, so the dialog can be closed but the update cannot be
            // retried.
            BtnDopo.IsEnabled = true;
        }
    }
}
