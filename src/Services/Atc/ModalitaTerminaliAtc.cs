/*
 * Three-way setting valued Mai zero, InAvvicinamento one, Sempre two.
 */
using Quasavia.Models;

namespace Quasavia.Services.Atc;

public enum ModalitaTerminaliAtc { Mai, InAvvicinamento, Sempre }
