/*
 * Raises PropertyChanged for one named property or for given args. Null args become one shared
 * instance with a null property name, which signals that all properties changed.
 */
using System.ComponentModel;

namespace Ellevo.Connectivity.IpcClient
{
    public class LiveObjectBase : INotifyPropertyChanged
    {
        private static readonly PropertyChangedEventArgs AllPropertiesArgs = new PropertyChangedEventArgs(null);

        public event PropertyChangedEventHandler? PropertyChanged;

        protected internal virtual void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected internal virtual void OnPropertyChanged(PropertyChangedEventArgs? args)
        {
            PropertyChanged?.Invoke(this, args ?? AllPropertiesArgs);
        }
    }
}
