using System.ComponentModel;

namespace Storm.Ui
{
    /// <summary>
    /// Settings that tell their window when they were replaced as a whole.
    /// </summary>
    internal interface IPropertyChangedNotifier : INotifyPropertyChanged
    {
        void NotifyPropertyChanged(string propertyName = null);
    }
}
