using System;
using Quasavia.Services.AircraftProfiles;

namespace Quasavia.Services.Datalink;

/// <summary>
/// Sceglie l'iniettore giusto in base al titolo dell'aereo; per l'A350
/// iniBuilds lo chiede a
/// <see cref="RiconoscimentoVelivolo"/>.
/// </summary>
public static class FabbricaIniettoriCabina
{
    public static IIniettoreCabina Risolvi(string title, PonteWasmMobiFlight ponteWasm,
                                           PontePmdg pontePmdg, ConfigurazioneRelayLocale relay,
                                           Action<string>? diagnostica = null)
    {
        // A blank title can match no aircraft, so it goes straight to the unsupported injector.
        if (string.IsNullOrWhiteSpace(title))
            return new IniettoreNonSupportato(title);

        // PMDG is checked before the other brands. A title without 777 or 747 defaults to the NG3
        // variant.
        if (Contiene(title, "pmdg"))
        {
            var variante = Contiene(title, "777") ? VariantePmdg.Triple7
                         : Contiene(title, "747") ? VariantePmdg.Queen747
                                                  : VariantePmdg.Ng3;
            return new IniettorePmdg(pontePmdg, variante);
        }

        if (Contiene(title, "fenix"))
            return new IniettoreLVar("Fenix A320 family", "fenix", ponteWasm);

        // Any of these three fragments selects FlyByWire, which tries the local relay first.
        if (Contiene(title, "flybywire") || Contiene(title, "a32nx") || Contiene(title, "a380x"))
            return new IniettoreFlyByWire(ponteWasm, relay, diagnostica);

        // A350 prima degli altri rami iniBuilds e del generico "inibuilds":
        // miglior match per velivolo, non per produttore.
        if (RiconoscimentoVelivolo.EIniBuildsA350(title))
            return new IniettoreLVar("iniBuilds A350", "inibuilds-a350", ponteWasm);

        // Among iniBuilds aircraft, only the A300/A310 family has a mapping key here, with a
        // 240-character length limit.
        if (Contiene(title, "inibuilds") || Contiene(title, "ini builds"))
        {
            if (Contiene(title, "a300") || Contiene(title, "a310"))
                return new IniettoreLVar("iniBuilds A300/A310", "inibuilds-a300", ponteWasm,
                                         lunghezzaMassima: 240);
            // iniBuilds ha piu' famiglie interne con nomi propri spesso non
            // ovvi (A220, A340, ...): senza riconoscimento certo non si
            // indovina una chiave della mappatura.
            return new IniettoreNonSupportato(title);
        }

        // Titles that match no known brand keep the message in the client only.
        return new IniettoreNonSupportato(title);
    }

    private static bool Contiene(string title, string frammento)
        => title.Contains(frammento, StringComparison.OrdinalIgnoreCase);
}
