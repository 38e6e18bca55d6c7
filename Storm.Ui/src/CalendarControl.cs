/*
 * Wraps a calendar selection model built from a market connection and exposes its calendars,
 * status, error message and selected calendar to the screen. Setting Connection creates a fresh
 * model and subscribes to its changes. Each model change then raises change notifications for the
 * control's own properties and copies the model's selection into the SelectedCalendar dependency
 * property. LoadCalendar works only after a connection is set.
 */
using QuadeRex;
using Ellevo.Data;
using Ellevo.Presentation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Ellevo.Windows.Controls.Data;

namespace Storm.Ui
{
	/// <summary>
	/// Interaction logic for CalendarControl.xaml
	/// </summary>
	public partial class CalendarControl : UserControl, WithSynchronizationStatus, INotifyPropertyChanged
	{
		public static readonly DependencyProperty SelectedCalendarProperty;

		static CalendarControl()
		{
			PropertyHelper<CalendarControl>.Register(ref SelectedCalendarProperty, nameof(SelectedCalendar));
		}

		private CalendarsSelectionModel _model;
		private MarketConnection _connection;

		public CalendarControl()
		{
			InitializeComponent();
		}

		public MarketConnection Connection
		{
			get => _connection;
			set
			{
				// Assigning the same connection again keeps the current model and its
				// subscription.
				if (ReferenceEquals(_connection, value)) return;
				if (_model != null) _model.PropertyChanged -= OnModelPropertyChanged;
				_connection = value;
				if (_connection != null)
				{
					_model = new CalendarsSelectionModel(value);
					_model.PropertyChanged += OnModelPropertyChanged;
					// A model that is already available may raise no further change, so its state
					// is pushed at once; otherwise the first model change pushes it.
					if (_model.Status == SynchronizationStatus.Available)
					{
						FirePropertyUpdates();
						SelectedCalendar = _model.SelectedCalendar;
					}
				}
				else
				{
					// With no model, Status reports Initial and Calendars and ErrorMessage return
					// null.
					_model = null;
					SelectedCalendar = null;
					FirePropertyUpdates();
				}
			}
		}

		private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			FirePropertyUpdates();
			SelectedCalendar = _model.SelectedCalendar;
		}

		private void FirePropertyUpdates()
		{
			// Copying the delegate first means a handler removed on another thread cannot leave a
			// null between the check and the call.
			var handler = PropertyChanged;
			handler?.RaiseAllPropertiesChanged(this);
		}

		public CalendarInfo? SelectedCalendar
		{
			get => (CalendarInfo?)GetValue(SelectedCalendarProperty);
			set => SetValue(SelectedCalendarProperty, value);
		}

		public IEnumerable<CalendarInfo> Calendars => _model?.Calendars;

		public event PropertyChangedEventHandler PropertyChanged;

		public SynchronizationStatus Status => _model?.Status ?? SynchronizationStatus.Initial;

		public string ErrorMessage => _model?.ErrorMessage;

		internal void LoadCalendar(string calendar)
		{
			// Throws when Connection has not been set or has been cleared.
			if (_model == null)
			{
				throw new InvalidOperationException(
					$"Internal calendar model not available. Connection property must be set to a {nameof(MarketConnection)} instance.");
			}
			_model.LoadCalendar(calendar);
		}
	}
}
