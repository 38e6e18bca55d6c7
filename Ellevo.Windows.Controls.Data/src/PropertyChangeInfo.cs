/*
 * Records a pending change notice. NotSet means none is pending; a set instance with a null Name
 * means all properties; otherwise it names one property. Reading Name while unset throws, so check
 * IsSet first.
 */
using System;

namespace Ellevo.Windows.Controls.Data
{
    public class PropertyChangeInfo
    {
        string _name;

        public PropertyChangeInfo()
        {
        }

        public PropertyChangeInfo(string propertyName)
        {
            Name = propertyName;
            IsSet = true;
        }

        public string Name
        {
            get => IsSet ? _name : throw new InvalidOperationException("Name is not set");
            set => _name = value;
        }
        public bool IsSet { get; private set; }

        public static readonly PropertyChangeInfo AllProperties = new PropertyChangeInfo(null);

        public static readonly PropertyChangeInfo NotSet = new PropertyChangeInfo();
    }
}
