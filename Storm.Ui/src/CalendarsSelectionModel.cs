using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Storm.Ui
{
	/// <summary>
	/// The calendars of a market connection and the one selected among them. The calendars load once; a calendar asked
	/// for by <see cref="LoadCalendar"/> before they arrive is selected when they do.
	/// </summary>
	public sealed class CalendarsSelectionModel : WithSynchronizationStatus
	{
		private readonly SynchronizedResult<ReadOnlyArray<CalendarInfo>> _calendars;
		private string _calendarToSelect;

		public CalendarsSelectionModel(MarketConnection connection)
		{
			var facet = connection.AsFacet<CalendarsFacet>();
			if (facet == null)
			{
				ErrorMessage = "The connection offers no calendars.";
				return;
			}

			_calendars = facet.GetCalendars();
			_calendars.PropertyChanged += OnCalendarsChanged;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public SynchronizationStatus Status => _calendars?.Status ?? SynchronizationStatus.Error;

		public string ErrorMessage { get; private set; }

		public IEnumerable<CalendarInfo> Calendars => Status == SynchronizationStatus.Available ? _calendars.Result : null;

		public CalendarInfo? SelectedCalendar { get; private set; }

		/// <summary>
		/// Selects the calendar whose symbol is <paramref name="calendar"/>.
		/// </summary>
		public void LoadCalendar(string calendar)
		{
			_calendarToSelect = calendar;
			SelectRequestedCalendar();
			PropertyChanged?.RaiseAllPropertiesChanged(this);
		}

		private void OnCalendarsChanged(object sender, PropertyChangedEventArgs e)
		{
			ErrorMessage = _calendars.ErrorMessage;
			SelectRequestedCalendar();
			PropertyChanged?.RaiseAllPropertiesChanged(this);
		}

		private void SelectRequestedCalendar()
		{
			var calendars = Calendars;
			if (_calendarToSelect != null && calendars != null)
			{
				SelectedCalendar = calendars.Where(c => c.Symbol.Expression == _calendarToSelect).Select(c => (CalendarInfo?)c).FirstOrDefault();
			}
		}
	}
}
