/*
 * Describes one scoring rule as received in JSON: a metric tested with operator Op against Value,
 * or ValueText for text metrics, with optional duration and peak thresholds, the points and money
 * it carries, and extra metrics it needs. Exclusive and ClientSide go through the lenient
 * converter and accept 1/0 or yes/on strings; every other field uses the serializer's standard
 * conversion.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Quasavia.Models
{
    public sealed class ScoreRule
    {
        /// <summary>
        /// Strings default to empty and Needs to an empty list, so a rule missing these keys never
        /// holds null.
        /// </summary>
        [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
        [JsonPropertyName("label")] public string Label { get; set; } = string.Empty;
        [JsonPropertyName("metric")] public string Metric { get; set; } = string.Empty;
        [JsonPropertyName("op")] public string Op { get; set; } = string.Empty;
        [JsonPropertyName("value")] public double Value { get; set; }
        [JsonPropertyName("min_duration")] public double? MinDuration { get; set; }
        [JsonPropertyName("min_peak")] public double? MinPeak { get; set; }
        [JsonPropertyName("points")] public double Points { get; set; }
        [JsonPropertyName("money")] public double Money { get; set; }
        /// <summary>
        /// A JSON null or an unrecognised string such as "2" reads as false instead of failing the
        /// whole rule.
        /// </summary>
        [JsonPropertyName("exclusive"), JsonConverter(typeof(ConvertitoreBooleanoTollerante))]
        public bool Exclusive { get; set; }
        [JsonPropertyName("event")] public string Event { get; set; } = string.Empty;
        /// <summary>Valore testuale per le metriche non numeriche (es. wing.location = LEFT).</summary>
        [JsonPropertyName("value_text")] public string ValueText { get; set; } = string.Empty;
        /// <summary>Metriche extra richieste dalla regola.</summary>
        [JsonPropertyName("needs")] public List<string> Needs { get; set; } = new();
        [JsonPropertyName("client_side"), JsonConverter(typeof(ConvertitoreBooleanoTollerante))]
        public bool ClientSide { get; set; }
    }

}
