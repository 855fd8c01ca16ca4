/*
 * Base for bindable objects: a property setter calls SetProperty, which stores the value and
 * raises PropertyChanged with the setter's name only when the value changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DaltaNia.Models.Core
{
    class NotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T current, T value,
            [CallerMemberName] string propertyName = null)
        {
            // The static object.Equals handles nulls and uses the type's own Equals, so assigning
            // an equal value returns false and raises no event.
            if (Equals(current, value))
            {
                return false;
            }

            current = value;
            OnPropertyChanged(propertyName);

            return true;
        }
    }
}
