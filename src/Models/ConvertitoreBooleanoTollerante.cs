/*
 * Reads a JSON boolean field leniently by mapping JSON true/false, numbers and strings to a bool,
 * with other tokens falling back to false. Writing always emits a plain JSON boolean.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quasavia.Models
{
    /// <summary>Accetta bool, numeri e stringhe (1/0, true/false, yes/no, on/off) come valori booleani.</summary>
    public sealed class ConvertitoreBooleanoTollerante : JsonConverter<bool>
    {
        public override bool Read(ref Utf8JsonReader leggitore, Type tipo, JsonSerializerOptions opzioni)
        {
            // A number is true when non-zero, so 0.5 and -1 read true and 0 reads false. A JSON
            // null reaches the last arm and reads false.
            return leggitore.TokenType switch
            {
                JsonTokenType.True => true,
                JsonTokenType.False => false,
                JsonTokenType.Number => leggitore.GetDouble() != 0,
                JsonTokenType.String => Interpreta(leggitore.GetString()),
                _ => false
            };
        }

        private static bool Interpreta(string? valore)
        {
            // Only "1" and, ignoring case, "true", "yes" or "on" give true. So "ON" is true, while
            // "2", "0", "no" and " on" with a leading space are false.
            return valore is not null && (valore.Equals("1", StringComparison.Ordinal)
                || valore.Equals("true", StringComparison.OrdinalIgnoreCase)
                || valore.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || valore.Equals("on", StringComparison.OrdinalIgnoreCase));
        }

        public override void Write(Utf8JsonWriter scrittore, bool valore, JsonSerializerOptions opzioni)
        {
            scrittore.WriteBooleanValue(valore);
        }
    }

}
