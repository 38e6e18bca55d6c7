using Ellevo.Data;
using System.ComponentModel;

namespace Storm.Ui
{
    /// <summary>
    /// Represents an item in the calendar list
    /// </summary>
    public class CalendarItem : INotifyPropertyChanged
    {
        private readonly CalendarInfo _calendar;
        private bool _isChecked;

        /// <summary>
        /// The name of the calendar and whether or not it is selected
        /// </summary>
        public CalendarItem(CalendarInfo cInfo, bool isChecked)
        {
            _calendar = cInfo;
            IsChecked = isChecked;
        }

        /// <summary>
        /// The name of the calendar, whether or not it is selected, and a property changed callback
        /// </summary>
        public CalendarItem(CalendarInfo cInfo, bool isChecked, PropertyChangedEventHandler callback)
            : this(cInfo, isChecked)
        {
            PropertyChanged += callback;
        }

        /// <summary>
        /// Whether or not the calendar is selected to be shown in the calendar grid
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    PropertyChanged?.Invoke(this, IsCheckedEventArgs);
                }
            }
        }

        /// <summary>
        /// Implement the shared interface method
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Repeated instance of the event args since it's the same each time
        /// </summary>
        private static readonly PropertyChangedEventArgs IsCheckedEventArgs = new PropertyChangedEventArgs(nameof(IsChecked));
    }
}
