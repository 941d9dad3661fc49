using System.Text.Json.Serialization;

namespace Quasavia.Models
{
    /// <summary>
    /// Every field is nullable so an unknown figure is told apart from a real zero.
    /// </summary>
    public class AircraftPerformance
    {
        // null = il web non lo sa: il client usa il default predefinito su quel campo, e basta.
        [JsonPropertyName("vref")]      public double? Vref { get; set; }
        [JsonPropertyName("mlw")]       public double? Mlw { get; set; }
        [JsonPropertyName("brake_g_max")]   public double? BrakeGMax { get; set; }
        [JsonPropertyName("flare_max_s")]   public double? FlareMaxS { get; set; }
    }

    /// <summary>
    /// Adds the fuel reserve to the performance figures; null keeps the same meaning as in the base
    /// class.
    /// </summary>
    public sealed class FlightReference : AircraftPerformance
    {
        // null = il web non lo sa.
        [JsonPropertyName("fuel_reserve_kg")] public double? FuelReserveKg { get; set; }
    }

}
