using System.Windows.Controls;
using Quasavia.Models;

namespace Quasavia.Views;

/// <summary>The company's home page: its name, its page, its news and when they were downloaded.</summary>
public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }

    /// <summary>Null content clears the view; a null time means only the disk copy is known.</summary>
    public void Mostra(HomeContent? contenuto, DateTime? scaricatoUtc)
    {
        TestoCompagnia.Text = contenuto?.Company?.Name ?? string.Empty;
        TestoTitoloPagina.Text = contenuto?.Page?.Title ?? string.Empty;
        TestoPagina.Text = contenuto?.Page?.Body ?? string.Empty;
        ListaNotizie.ItemsSource = contenuto?.News;
        TestoScaricato.Text = contenuto is null ? string.Empty
            : scaricatoUtc is { } istante ? $"Updated {istante:dd MMM yyyy HH:mm}Z"
            : "Saved copy";
    }
}
