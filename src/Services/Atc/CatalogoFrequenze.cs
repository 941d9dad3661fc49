/*
 * Declares ATC position kinds and the two networks as enums.
 */
namespace Quasavia.Services.Atc;

public enum TipoPosizioneAtc { Area, Avvicinamento, Torre }
public enum ReteAtc { Vatsim, Ivao }
