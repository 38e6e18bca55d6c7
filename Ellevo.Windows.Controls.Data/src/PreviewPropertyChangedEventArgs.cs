/*
 * Carries a property name to preview handlers, which set SuppressNotification to hold the notice
 * back.
 */
using System.ComponentModel;

namespace Ellevo.Windows.Controls.Data
{
    public class PreviewPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        public bool SuppressNotification;

        public PreviewPropertyChangedEventArgs(string propertyName) : base(propertyName)
        {
            SuppressNotification = false;
        }
    }
}
