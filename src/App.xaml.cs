/*
 * Applies the theme and then recalculates the session's preferences once at startup, and repeats
 * both steps, in the same order, whenever the stored preferences raise their change event.
 */
using System.Windows;
using Quasavia.Services;

namespace Quasavia;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        GestoreTema.Applica();
        SessionManager.Istanza.RicalcolaPreferenze();
        ArchivioPreferenze.Cambiate += () =>
        {
            GestoreTema.Applica();
            SessionManager.Istanza.RicalcolaPreferenze();
        };
    }
}
