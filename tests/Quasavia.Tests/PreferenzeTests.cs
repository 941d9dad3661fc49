/*
 * Checks ArchivioPreferenze's saves and their change event, and how the session resolves units
 * from local preferences, company branding and login. It also checks that GestoreCredenziali has
 * nothing to load once cleared, and that GestoreAggiornamenti offers an update only when the
 * backend's client version changes. Tests that alter preferences, branding or the backend's
 * version set them back at the end, because the "Sessione" collection shares them.
 */
using Quasavia.Models;
using Quasavia.Services;

namespace Quasavia.Tests;

/// <summary>Preferences, units of the session, remembered login and the update check.</summary>
[Collection("Sessione")]
public sealed class PreferenzeTests
{
    [Fact]
    public void SalvaAvvisaESalvaSilenziosamenteNo()
    {
        var avvisi = 0;
        ArchivioPreferenze.Cambiate += () => avvisi++;
        // The change goes through a copy and Salva, so that Cambiate fires once for it.
        var preferenze = ArchivioPreferenze.Correnti.Copia();
        preferenze.MinutiPreavvisoAtc = 7;
        preferenze.ReteAtc = Services.Atc.ReteAtc.Ivao;

        ArchivioPreferenze.Salva(preferenze);
        Assert.Equal(1, avvisi);
        Assert.Equal(7, ArchivioPreferenze.Correnti.MinutiPreavvisoAtc);

        // Correnti is changed in place and written without raising Cambiate, so the count stays at
        // 1.
        ArchivioPreferenze.Correnti.FinestraLarghezza = 1024;
        ArchivioPreferenze.SalvaSilenziosamente();
        Assert.Equal(1, avvisi);
        // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, which Supporto points at a
        // temporary folder, so this reads the test's own file. Keys are snake_case and the network
        // enum is written by name.
        var file = File.ReadAllText(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuasaVia", "preferences.json"));
        Assert.Contains("\"finestra_larghezza\": 1024", file);
        Assert.Contains("\"rete_atc\": \"Ivao\"", file);
        ArchivioPreferenze.Salva(new PreferenzeLocali());
    }

    /// <summary>Local choice over branding over login, each field on its own; the company can forbid the local one.</summary>
    [Fact]
    public async Task LeUnitaSeguonoPilotaPoiBrandingPoiLogin()
    {
        await Supporto.AccediAsync(new AcarsApiClient(), "mrossi", "volare");
        var sessione = SessionManager.Istanza;
        // Branding sets only the weight. Altitude and pressure fall back to the login's units,
        // feet and hPa.
        sessione.ImpostaBranding(new BrandingContent { Units = new BrandingUnits { Weight = "lbs" } });
        Assert.Equal((UnitaPeso.Lbs, UnitaAltitudine.Feet, UnitaPressione.Hpa),
            (sessione.Preferenze.Peso, sessione.Preferenze.Altitudine, sessione.Preferenze.Pressione));

        // Local kg and meters override the branding's lbs, field by field.
        ArchivioPreferenze.Salva(new PreferenzeLocali { UnitaPeso = "kg", UnitaAltitudine = "meters" });
        sessione.RicalcolaPreferenze();
        Assert.Equal((UnitaPeso.Kg, UnitaAltitudine.Meters), (sessione.Preferenze.Peso, sessione.Preferenze.Altitudine));

        // With the pilot override forbidden, branding's lbs wins and altitude goes back to the
        // login's feet, even though the local choices are still saved.
        sessione.ImpostaBranding(new BrandingContent { Units = new BrandingUnits { Weight = "lbs", AllowPilotOverride = false } });
        Assert.Equal((UnitaPeso.Lbs, UnitaAltitudine.Feet), (sessione.Preferenze.Peso, sessione.Preferenze.Altitudine));

        ArchivioPreferenze.Salva(new PreferenzeLocali());
        // Clears the branding so later tests resolve units from login and local preferences only.
        sessione.ImpostaBranding(null!);
    }

    [Fact]
    public void SenzaCredenzialiSalvateNonSiAccedeDaSoli()
    {
        GestoreCredenziali.Cancella();
        Assert.Null(GestoreCredenziali.Carica());
    }

    [Fact]
    public async Task LAggiornamentoEOffertoSoloSeLaVersioneENuova()
    {
        // At the backend's current client version no update is offered.
        Assert.Null(await GestoreAggiornamenti.VerificaAsync());

        // Raising the version the backend reports makes the check offer it; finally puts back
        // 1.0.0 for later tests.
        Supporto.Backend.Dati["client"]!["version"] = "9.1.0";
        try
        {
            var info = await GestoreAggiornamenti.VerificaAsync();
            Assert.Equal("9.1.0", GestoreAggiornamenti.VersioneLeggibile(info!));
            // The window downloads what the answer names and starts it.
            using var http = new HttpClient();
            // The installer URL named in the answer is downloadable and holds a batch script.
            Assert.StartsWith("@echo off", System.Text.Encoding.ASCII.GetString(await http.GetByteArrayAsync(info!.UrlInstallatore)));
        }
        finally
        {
            Supporto.Backend.Dati["client"]!["version"] = "1.0.0";
        }
    }
}
