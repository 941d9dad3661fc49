/*
 * Maps each TipoEventoVolo to a fixed snake_case name used in JSON, and back again. Types numbered
 * no higher than SpoilerArmati also expose their enum number as the historic ordinal; types above
 * it get null. ConvertitoreTipoEvento writes the name and accepts either a number or a name when
 * reading, so both numeric and name-based data load.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quasavia.Models;

/// <summary>
/// Nomi stabili dei tipi di evento e ordinale per chi legge lo schema storico.
/// </summary>
public static class TipiEvento
{
    /// <summary>
    /// Boundary for the historic ordinal; OrdinaleStorico compares enum integer values against this
    /// member's value.
    /// </summary>
    public const TipoEventoVolo UltimoTipoConOrdinaleStorico = TipoEventoVolo.SpoilerArmati;

    /// <summary>
    /// Returns the enum's integer value when it is not greater than SpoilerArmati's value,
    /// otherwise null.
    /// </summary>
    public static int? OrdinaleStorico(TipoEventoVolo tipo)
        => (int)tipo <= (int)UltimoTipoConOrdinaleStorico ? (int)tipo : null;

    /// <summary>
    /// These names are what goes into and comes out of JSON, so renaming one stops TryDaNome from
    /// matching data written with the old name. A value outside the listed members, such as 99,
    /// becomes "unknown_99".
    /// </summary>
    public static string Nome(TipoEventoVolo tipo) => tipo switch
    {
        TipoEventoVolo.LuceBeacon => "beacon_light",
        TipoEventoVolo.LuceNav => "nav_light",
        TipoEventoVolo.LuceStrobo => "strobe_light",
        TipoEventoVolo.LuceTaxi => "taxi_light",
        TipoEventoVolo.LuceAtterraggio => "landing_light",
        TipoEventoVolo.LuceLogo => "logo_light",
        TipoEventoVolo.CarrelloManiglia => "gear_handle",
        TipoEventoVolo.Apu => "apu",
        TipoEventoVolo.FlapManiglia => "flap_handle",
        TipoEventoVolo.Autopilota => "autopilot",
        TipoEventoVolo.Touchdown => "touchdown_event",
        TipoEventoVolo.FrenoStazionamento => "parking_brake",
        TipoEventoVolo.Spoiler => "spoiler",
        TipoEventoVolo.Transponder => "transponder",
        TipoEventoVolo.Approccio => "approach_mode",
        TipoEventoVolo.SpoilerArmati => "spoilers_armed",
        TipoEventoVolo.Cinture => "seatbelt_sign",
        TipoEventoVolo.Overspeed => "overspeed",
        TipoEventoVolo.Stallo => "stall",
        TipoEventoVolo.Rimbalzo => "bounce",
        TipoEventoVolo.LimiteVelocitaSotto10000 => "speed_limit_10000",
        TipoEventoVolo.CarrelloOverspeed => "gear_overspeed",
        TipoEventoVolo.FlapOverspeed => "flaps_overspeed",
        TipoEventoVolo.FattoreCaricoEccessivo => "overg",
        TipoEventoVolo.InclinazioneEccessiva => "excessive_bank",
        TipoEventoVolo.VelocitaRullaggio => "taxi_speed",
        TipoEventoVolo.SlewMode => "slew",
        TipoEventoVolo.Pausa => "pause",
        TipoEventoVolo.Collisione => "crash",
        TipoEventoVolo.Frenata => "braking",
        TipoEventoVolo.ApproccioNonStabilizzato => "unstable_approach",
        TipoEventoVolo.RegolaggioAltimetrico => "altimeter_setting",
        TipoEventoVolo.AltimetroErrato => "altimeter_mis_set",
        TipoEventoVolo.SforamentoQuota => "altitude_bust",
        TipoEventoVolo.CentroGravitaFuoriLimiti => "cg_out_of_limits",
        TipoEventoVolo.CarburanteRiserva => "fuel_reserve",
        TipoEventoVolo.CrashProbabile => "crash_suspected",
        TipoEventoVolo.Rifornimento => "refuel",
        _ => $"unknown_{(int)tipo}"
    };

    /// <summary>
    /// Linear, case-sensitive search over the declared values by their Nome. On failure the out
    /// value is LuceBeacon and the result is false.
    /// </summary>
    public static bool TryDaNome(string nome, out TipoEventoVolo tipo)
    {
        foreach (var candidato in Enum.GetValues<TipoEventoVolo>())
        {
            if (Nome(candidato) == nome)
            {
                tipo = candidato;
                return true;
            }
        }

        tipo = TipoEventoVolo.LuceBeacon;
        return false;
    }
}

/// <summary>
/// Serializza <see cref="TipoEventoVolo"/> con il suo nome stabile.
/// Rilegge però anche l'ordinale numerico, così i dati prodotti con lo schema
/// precedente si deserializzano comunque.
/// </summary>
public sealed class ConvertitoreTipoEvento : JsonConverter<TipoEventoVolo>
{
    public override TipoEventoVolo Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Numeric tokens from the older schema are cast straight to the enum.
        if (reader.TokenType == JsonTokenType.Number)
            return (TipoEventoVolo)reader.GetInt32();

        // A null or unrecognised name falls back to LuceBeacon instead of throwing.
        string? valore = reader.GetString();
        return valore is not null && TipiEvento.TryDaNome(valore, out var tipo)
            ? tipo
            : TipoEventoVolo.LuceBeacon;
    }

    public override void Write(Utf8JsonWriter writer, TipoEventoVolo value, JsonSerializerOptions options)
        => writer.WriteStringValue(TipiEvento.Nome(value));
}
