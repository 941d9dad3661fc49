/*
 * Gives SimConnect data requests their ids, one enum for each request, with explicit numbers.
 */
using Microsoft.FlightSimulator.SimConnect;
using Quasavia.Models;
using Quasavia.Services.AircraftProfiles;

namespace Quasavia;

/// <summary>
/// Id delle request su dati.
/// </summary>
public enum DataRequestIdViolazioni
{
    DatiViolazioni = 10
}

/// <summary>
/// The ids 5, 6, 7, 8 and 10 stay distinct because a data reply is matched to its request by id.
/// </summary>
public enum DataRequestIdProfiloAvionica { DatiProfiloAvionica = 6 }
public enum DataRequestIdProfiloSensori { DatiProfiloSensori = 5 }
public enum DataRequestIdProfiloTransponder { DatiProfiloTransponder = 7 }

public enum DataRequestIdSpoiler
{
    DatiSpoiler = 8
}
