using Microsoft.FlightSimulator.SimConnect;

namespace Quasavia.Services.AircraftProfiles;

/// <summary>Definizione di una variabile SimConnect con unità e tipo dato.</summary>
public readonly record struct VariabileSimConnect(string Nome, string Unita, SIMCONNECT_DATATYPE Tipo);
