using CoreLib.Abstractions;
using CoreLib.Events;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CoreLib.Wpf.Mvvm
{
    /// <summary>
    /// Base of the view models: property change notification, the language-change hook (a view
    /// model resolved from the container is registered with CoreLib's LocationManager through
    /// IChangeLang) and disposal.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged, IChangeLang, IDisposable
    {
        private bool disposed;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Stores value and raises PropertyChanged when it differs; returns whether it changed.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            RaisePropertyChanged(propertyName!);
            return true;
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// A disposed view model stays registered until it is collected; it is not revived.
        /// </summary>
        void IChangeLang.ChangeLang(SettingChangedEventArgs e)
        {
            if (!disposed)
            {
                OnChangeLang(e);
            }
        }

        /// <summary>
        /// Called after the language changed; by default raises PropertyChanged for all
        /// properties so localized getters are read again.
        /// </summary>
        protected virtual void OnChangeLang(SettingChangedEventArgs e)
        {
            RaisePropertyChanged(string.Empty);
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                OnDispose(true);
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            PropertyChanged = null;
        }
    }
}
