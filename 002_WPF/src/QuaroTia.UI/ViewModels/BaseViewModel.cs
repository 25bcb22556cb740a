/*
 * Base class that gives view models PropertyChanged support. SetProperty stores a new value and
 * raises the event only when the value differs by object.Equals, then returns whether a change
 * happened. CallerMemberName supplies the calling property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuaroTia.UI.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
