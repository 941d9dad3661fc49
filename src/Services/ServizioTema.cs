/*
 * Preference enums for theme, start view and altitude, pressure and weight units; each first
 * member is zero.
 */
using System.Windows;

namespace Quasavia.Services;

public enum ModalitaTema { Sistema, Chiaro, Scuro }
public enum VistaIniziale { Dashboard, Compagnia, LiveMap }
public enum UnitaAltitudine { Feet, Meters }
public enum UnitaPressione { InHg, Hpa }
public enum UnitaPeso { Kg, Lbs }
