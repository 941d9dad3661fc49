using Quasavia.Models;

namespace Quasavia.Services;

/// <summary>What the OOOI machine reads from one pair of core and OOOI packets, weights in the pilot's unit.</summary>
public sealed class FlightStateSnapshot
{
    public bool ParkingBrakeSet { get; init; }
    public bool PushbackActive { get; init; }
    public bool AnyEngineRunning { get; init; }
    public bool AllEnginesOff { get; init; }
    public bool SimOnGround { get; init; }
    public double GroundSpeedKt { get; init; }
    public double FuelTotalWeight { get; init; }
    public double TotalWeight { get; init; }
    public double ZeroFuelWeight { get; init; }
}

/// <summary>One OOOI transition, raised once when it happens.</summary>
public sealed class FlightPhaseChangedEventArgs(FlightPhase fasePrecedente, FlightPhase faseNuova, DateTime timestampUtc) : EventArgs
{
    public FlightPhase FasePrecedente { get; } = fasePrecedente;
    public FlightPhase FaseNuova { get; } = faseNuova;
    public DateTime TimestampUtc { get; } = timestampUtc;
}

/// <summary>
/// The OOOI phases of a flight: Out when the aircraft leaves the blocks (brake released and
/// pushed or moving), Off at lift-off, On at touchdown, In when it stops with the brake set or the
/// engines off. Each phase keeps its time and the fuel and weights that the PIREP reports.
/// </summary>
public sealed class FlightStateManager
{
    /// <summary>Below this ground speed the aircraft counts as standing still.</summary>
    private const double VelocitaFermoKt = 1;

    public event EventHandler<FlightPhaseChangedEventArgs>? PhaseChanged;

    public FlightPhase FaseCorrente { get; private set; }
    public DateTime? BlockOutUtc { get; private set; }
    public DateTime? TakeoffUtc { get; private set; }
    public DateTime? LandingUtc { get; private set; }
    public DateTime? BlockInUtc { get; private set; }
    public double? BlockFuelInitial { get; private set; }
    public double? TakeoffWeightInitial { get; private set; }
    public double? ZeroFuelWeight { get; private set; }
    public double? BlockFuelFinal { get; private set; }

    /// <summary>Block fuel at Out less block fuel at In; null until both are known.</summary>
    public double? CarburanteConsumato => BlockFuelInitial - BlockFuelFinal;

    public void Aggiorna(FlightStateSnapshot istantanea)
    {
        var adesso = DateTime.UtcNow;
        switch (FaseCorrente)
        {
            case FlightPhase.PreFlight when istantanea.SimOnGround && !istantanea.ParkingBrakeSet
                                            && (istantanea.PushbackActive || istantanea.GroundSpeedKt > VelocitaFermoKt):
                BlockOutUtc = adesso;
                BlockFuelInitial = istantanea.FuelTotalWeight;
                TakeoffWeightInitial = istantanea.TotalWeight;
                ZeroFuelWeight = istantanea.ZeroFuelWeight;
                CambiaFase(FlightPhase.Out, adesso);
                break;
            case FlightPhase.Out when !istantanea.SimOnGround:
                TakeoffUtc = adesso;
                CambiaFase(FlightPhase.Off, adesso);
                break;
            case FlightPhase.Off when istantanea.SimOnGround:
                LandingUtc = adesso;
                CambiaFase(FlightPhase.On, adesso);
                break;
            case FlightPhase.On when istantanea.SimOnGround && istantanea.GroundSpeedKt < VelocitaFermoKt
                                     && (istantanea.ParkingBrakeSet || istantanea.AllEnginesOff):
                BlockInUtc = adesso;
                BlockFuelFinal = istantanea.FuelTotalWeight;
                CambiaFase(FlightPhase.In, adesso);
                break;
        }
    }

    public StatoOooiRipristinabile CatturaRipristino() => new()
    {
        Fase = FaseCorrente,
        BlockOutUtc = BlockOutUtc,
        TakeoffUtc = TakeoffUtc,
        LandingUtc = LandingUtc,
        BlockInUtc = BlockInUtc,
        BlockFuelInitial = BlockFuelInitial,
        TakeoffWeightInitial = TakeoffWeightInitial,
        ZeroFuelWeight = ZeroFuelWeight,
        BlockFuelFinal = BlockFuelFinal
    };

    /// <summary>Takes the saved state back without raising PhaseChanged: those phases were announced before.</summary>
    public void ApplicaRipristino(StatoOooiRipristinabile stato)
    {
        FaseCorrente = stato.Fase;
        BlockOutUtc = stato.BlockOutUtc;
        TakeoffUtc = stato.TakeoffUtc;
        LandingUtc = stato.LandingUtc;
        BlockInUtc = stato.BlockInUtc;
        BlockFuelInitial = stato.BlockFuelInitial;
        TakeoffWeightInitial = stato.TakeoffWeightInitial;
        ZeroFuelWeight = stato.ZeroFuelWeight;
        BlockFuelFinal = stato.BlockFuelFinal;
    }

    public void Reimposta() => ApplicaRipristino(new StatoOooiRipristinabile());

    private void CambiaFase(FlightPhase nuova, DateTime adesso)
    {
        var precedente = FaseCorrente;
        FaseCorrente = nuova;
        PhaseChanged?.Invoke(this, new FlightPhaseChangedEventArgs(precedente, nuova, adesso));
    }
}
