using System.Runtime.CompilerServices;

namespace Quasavia.ViewModels
{
    /// <summary>
    /// Debug indicator for one simulator variable: a label fixed at construction, plus a value and
    /// a colour state that the UI observes.
    /// </summary>
    public sealed class SpiaDebug : ViewModelBase
    {
        private StatoSpia _stato;
        /// <summary>
        /// The dash placeholder is shown until the first update arrives, so an empty cell is never
        /// confused with a real empty value.
        /// </summary>
        private string _valore = "—";

        public SpiaDebug(string etichetta, string? descrizione = null)
        {
            Etichetta = etichetta;
            // A null description falls back to the label, so the tooltip is never empty.
            Descrizione = descrizione ?? etichetta;
        }

        /// <summary>Nome della variabile SimConnect monitorata.</summary>
        public string Etichetta { get; }

        /// <summary>Spiegazione da tooltip (cosa misura la variabile).</summary>
        public string Descrizione { get; }

        public string Valore
        {
            get => _valore;
            set => SetProperty(ref _valore, value);
        }

        public StatoSpia Stato
        {
            get => _stato;
            set => SetProperty(ref _stato, value);
        }

        /// <summary>
        /// Value is set before state, so each raises its own change notification; the UI may
        /// briefly see the new text with the old colour.
        /// </summary>
        public void Aggiorna(string valore, StatoSpia stato)
        {
            Valore = valore;
            Stato = stato;
        }

        /// <summary>
        /// Scorciatoia per le variabili SimConnect booleane: acceso/spento.
        /// </summary>
        public void AggiornaBooleana(bool acceso, string testoVero = "ON", string testoFalso = "OFF")
            => Aggiorna(acceso ? testoVero : testoFalso,
                        acceso ? StatoSpia.Acceso : StatoSpia.Spento);

        /// <summary>
        /// Scorciatoia per gli allarmi di telemetria: rosso se attivo.
        /// </summary>
        public void AggiornaAllarme(bool attivo, string testoVero = "SÌ",
                                    string testoFalso = "no")
            => Aggiorna(attivo ? testoVero : testoFalso,
                        attivo ? StatoSpia.Allarme : StatoSpia.Spento);
    }

    /// <summary>
    /// Coppia nome+valore per le variabili di errore (debuggerInput / debuggerString),
    /// senza lo stato colorato delle spie di stato.
    /// </summary>
    public sealed class VariabileDebug : ViewModelBase
    {
        private string _valore = string.Empty;

        /// <summary>
        /// The constructor writes the field directly, so no change notification fires before anyone
        /// can be subscribed.
        /// </summary>
        public VariabileDebug(string nome, string valore)
        {
            Nome = nome;
            _valore = valore;
        }

        public string Nome { get; }

        public string Valore
        {
            get => _valore;
            set => SetProperty(ref _valore, value);
        }
    }
}
