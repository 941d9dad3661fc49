/*
 * Five states ordered from Sconosciuto, the zero default, to Allarme.
 */
using System.Windows;

namespace Quasavia.ViewModels;

public enum StatoSpia { Sconosciuto, Spento, Acceso, Attenzione, Allarme }
