using System;
using Quasavia.Models;

namespace Quasavia.Services;

/// <summary>
/// Preferenze di unità attive per la sessione: unità da chiedere a SimConnect ed
/// etichette da mostrare al pilota.
/// </summary>
public sealed class UnitsPreference
{
    public UnitaPeso Peso { get; init; }
    public UnitaAltitudine Altitudine { get; init; }
    /// <summary>
    /// Weight and altitude default to their enum's first value, while pressure is set explicitly;
    /// unrecognised server strings fall back to these same values.
    /// </summary>
    public UnitaPressione Pressione { get; init; } = UnitaPressione.Hpa;

    public static UnitsPreference Default { get; } = new();

    public string UnitaSimConnectPeso => Peso == UnitaPeso.Lbs ? "pounds" : "kilograms";
    public string UnitaSimConnectAltitudine => Altitudine == UnitaAltitudine.Meters ? "meters" : "feet";

    /// <summary>
    /// Unità SimConnect della pressione altimetrica.
    /// </summary>
    public string UnitaSimConnectPressione => Pressione == UnitaPressione.Hpa ? "millibars" : "inHg";

    public string EtichettaPeso => Peso == UnitaPeso.Lbs ? "lbs" : "kg";
    public string EtichettaAltitudine => Altitudine == UnitaAltitudine.Meters ? "m" : "ft";
    public string EtichettaPressione => Pressione == UnitaPressione.Hpa ? "hPa" : "inHg";

    /// <summary>
    /// Costruisce le preferenze dalle stringhe di <c>va_settings</c>.
    ///
    /// Tollera sia l'italiano sia l'inglese; un valore non riconosciuto cade sul default.
    /// </summary>
    public static UnitsPreference DaImpostazioniServer(string pesoGrezzo, string altitudineGrezza, string pressioneGrezza)
        => new()
        {
            Peso = ParsePeso(pesoGrezzo),
            Altitudine = ParseAltitudine(altitudineGrezza),
            Pressione = ParsePressione(pressioneGrezza),
        };

    private static UnitaPeso ParsePeso(string valore)
        => Normalizza(valore) switch
        {
            "lbs" or "lb" or "pounds" => UnitaPeso.Lbs,
            "kgs" or "kg" or "kilograms" or "kilogram" => UnitaPeso.Kg,
            _ => Default.Peso,
        };

    private static UnitaAltitudine ParseAltitudine(string valore)
        => Normalizza(valore) switch
        {
            "m" or "metri" or "meter" or "meters" => UnitaAltitudine.Meters,
            "ft" or "piedi" or "feet" => UnitaAltitudine.Feet,
            _ => Default.Altitudine,
        };

    private static UnitaPressione ParsePressione(string valore)
        => Normalizza(valore) switch
        {
            "hpa" or "mb" or "millibar" or "millibars" or "hectopascal" or "hectopascals" => UnitaPressione.Hpa,
            "inhg" or "in hg" or "hg" => UnitaPressione.InHg,
            _ => Default.Pressione,
        };

    /// <summary>
    /// Null becomes empty and case is folded, so " LBS " and "lbs" parse alike; empty input reaches
    /// the default branch.
    /// </summary>
    private static string Normalizza(string valore) => (valore ?? string.Empty).Trim().ToLowerInvariant();
}

/// <summary>
/// Memoria globale della sessione corrente di QuasaVia.
/// Singleton statico, thread-safe grazie a Lazy&lt;T&gt;.
/// </summary>
public sealed class SessionManager
{
    /// <summary>
    /// Lazy defers construction to first access and, by default, builds the instance once even
    /// under concurrent first reads.
    /// </summary>
    private static readonly Lazy<SessionManager> _istanza = new(() => new SessionManager());

    /// <summary>
    /// Impostazioni di unità della COMPAGNIA ricevute alla login, così come sono sul
    /// server. Restano memorizzate anche quando il pilota usa le proprie.
    /// </summary>
    private string _unitaPesoServer;
    /// <summary>
    /// These raw strings are kept unparsed so the company values can be recombined later with
    /// branding and local choices.
    /// </summary>
    private string _unitaAltitudineServer;
    private string _unitaPressioneServer;

    /// <summary>
    /// Ultime unità RACCOLTE dal branding - distinte da quelle "di compagnia" del login.
    /// Un branding con unità prevale su quelle del login; un branding senza unità
    /// lascia valere quelle di login.
    /// </summary>
    private BrandingUnits _unitaBranding;

    /// <summary>
    /// Istanza unica della sessione.
    /// </summary>
    public static SessionManager Istanza => _istanza.Value;

    public string PilotName { get; private set; } = string.Empty;
    public string AuthToken { get; private set; } = string.Empty;
    public string PrimaryColorHex { get; private set; } = string.Empty;
    public string LogoUrl { get; private set; } = string.Empty;

    /// <summary>
    /// Unità di misura in vigore durante la sessione corrente. Si ricalcola a ogni
    /// cambio di sessione, di branding o di preferenze locali.
    /// </summary>
    public UnitsPreference Preferenze { get; private set; } = UnitsPreference.Default;

    private SessionManager() { }

    public int PilotId { get; private set; }
    public PilotProfile ProfiloPilota { get; private set; }
    public DatalinkConfig Datalink { get; private set; }

    /// <summary>
    /// Impostazione di compagnia presa dal branding: se true il pilota può usare le
    /// proprie unità, se false vale quella del VA. Senza branding è consentito.
    /// </summary>
    public bool PilotaPuoSovrascrivereUnita => _unitaBranding?.PilotaPuoSovrascrivere ?? true;

    /// <summary>
    /// Preferenze della COMPAGNIA: è il default di ogni campo non scelto dal pilota e, se
    /// il pilota non può sovrascriverle, è ciò che vale per davvero. Le unità del branding
    /// prevalgono su quelle del login.
    /// </summary>
    public UnitsPreference PreferenzeCompagnia =>
        UnitsPreference.DaImpostazioniServer(
            _unitaBranding?.Weight ?? _unitaPesoServer,
            _unitaBranding?.Altitude ?? _unitaAltitudineServer,
            _unitaBranding?.Pressure ?? _unitaPressioneServer);

    /// <summary>Il pacchetto grafico del VA in vigore: i colori e il logo passano da qui.</summary>
    public BrandingContent Branding { get; private set; }

    /// <summary>
    /// Adotta un pacchetto grafico e ne raccoglie le unità.
    /// </summary>
    public void ImpostaBranding(BrandingContent branding)
    {
        Branding = branding;

        // Le unità del pacchetto si raccolgono appena arriva, e le preferenze si ricalcolano.
        _unitaBranding = branding?.Units;
        // Recomputing here makes a branding change take effect at once, including a switch of the
        // override permission.
        RicalcolaPreferenze();
    }

    public bool AutenticatoConSuccesso { get; private set; }

    public void ImpostaSessione(LoginResponse risposta)
    {
        PilotId = risposta.PilotId;
        PilotName = risposta.PilotName;
        AuthToken = risposta.AuthToken;
        PrimaryColorHex = risposta.VaSettings?.PrimaryColor ?? string.Empty;
        LogoUrl = risposta.VaSettings?.LogoUrl ?? string.Empty;

        // Le stringhe grezze si conservano così come arrivano. Se la compagnia non ne ha
        // scelta nessuna, ogni campo cade sul default.
        _unitaPesoServer = risposta.VaSettings?.UnitWeight;
        _unitaAltitudineServer = risposta.VaSettings?.UnitAltitude;
        _unitaPressioneServer = risposta.VaSettings?.UnitPressure;

        ProfiloPilota = risposta.Pilot;
        Datalink = risposta.Datalink;
        // Preferences are recomputed only after the profile and raw units are stored, since the
        // recomputation reads them.
        RicalcolaPreferenze();

        AutenticatoConSuccesso = true;
    }

    /// <summary>
    /// Le preferenze del PILOTA prevalgono su quelle della compagnia - ma solo se la
    /// compagnia lo consente: altrimenti si ignora il locale, non si cancella.
    /// </summary>
    public void RicalcolaPreferenze()
    {
        // When overriding is forbidden, local choices are ignored but left in storage, so they
        // return if the company later allows them.
        if (!PilotaPuoSovrascrivereUnita)
        {
            Preferenze = PreferenzeCompagnia;
            return;
        }

        PreferenzeLocali locali = ArchivioPreferenze.Correnti;
        // Each field falls back independently: local choice, then branding, then login value, then
        // the parser default. A pilot may set only weight and still inherit company altitude.
        Preferenze = UnitsPreference.DaImpostazioniServer(
            locali.UnitaPeso ?? _unitaBranding?.Weight ?? _unitaPesoServer,
            locali.UnitaAltitudine ?? _unitaBranding?.Altitude ?? _unitaAltitudineServer,
            locali.UnitaPressione ?? _unitaBranding?.Pressure ?? _unitaPressioneServer);
    }

    public void Logout()
    {
        PilotId = 0;
        PilotName = string.Empty;
        AuthToken = string.Empty;
        PrimaryColorHex = string.Empty;
        LogoUrl = string.Empty;

        // Tornare alla schermata di accesso non lascia indietro le unità del login
        // precedente.
        _unitaPesoServer = null;
        _unitaAltitudineServer = null;
        _unitaPressioneServer = null;
        ProfiloPilota = null;
        Datalink = null;
        // Branding units are not cleared here, so after logout they still decide the company
        // fallback and the override permission.
        RicalcolaPreferenze();

        AutenticatoConSuccesso = false;
    }
}
