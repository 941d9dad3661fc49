namespace Quasavia.Services.Atc;

/// <summary>Contesto di posizione per il feed ATC.</summary>
public sealed record OpzioniFeedAtc(bool IncludiTerminali, double QuotaMassimaAvvicinamentiFt, string? IcaoArrivo = null);
