using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Quasavia.ViewModels
{
    /// <summary>
    /// Base minimale per i ViewModel: gestisce la notifica di cambiamento proprietà
    /// e fornisce un helper generico per i setter.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Returns false and raises nothing when the value is unchanged, so bindings are not
        /// refreshed for repeated identical writes.
        /// </summary>
        protected bool SetProperty<T>(ref T campo, T valore,
            [CallerMemberName] string? nomeProprieta = null)
        {
            // For reference types this uses the type's own Equals, so two equal but distinct
            // strings count as unchanged.
            if (EqualityComparer<T>.Default.Equals(campo, valore)) return false;
            campo = valore;
            OnPropertyChanged(nomeProprieta);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string? nomeProprieta = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nomeProprieta));
    }
}
