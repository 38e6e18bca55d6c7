using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Window = System.Windows.Window;

using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// The calendars table's window: the holiday or rollover calendars, the dates they are shown between (given, or
    /// read from cells) and what is shown of them.
    /// </summary>
    public partial class InsertCalendarsWindow : Window, ITableInserter
    {
        private readonly MarketConnection _connection;
        private readonly string[] _currentCalendars;

        public InsertCalendarsWindow( MarketConnection connection, string[] currentCalendars, ICalendarsTableOptions options )
        {
            _connection = connection;
            _currentCalendars = currentCalendars;
            Options = options;
            InitializeComponent();
            _fieldsPlaceComboBox.ItemsSource = Enum.GetValues( typeof( FieldsHeaderPlace ) );
            _typeComboBox.ItemsSource = Enum.GetValues( typeof( CalendarType ) );
            _typeComboBox.SelectedItem = options.SelectedType;
        }

        public ICalendarsTableOptions Options { get; }

        public CalendarData CalendarData { get; private set; }

        public InsertTableDialogResult InsertionDialogResult { get; private set; }

        public InsertTableDialogResult ShowInsertionDialog()
        {
            InsertionDialogResult = InsertTableDialogResult.XButton;
            ShowDialog();
            return InsertionDialogResult;
        }

        private async void OnCalendarTypeChanged( object sender, SelectionChangedEventArgs e )
        {
            var type = (CalendarType)_typeComboBox.SelectedItem;
            Options.SelectedType = type;
            _calendarsList.ItemsSource = null;
            _tbStatusText.Text = "Loading";
            try {
                var facet = _connection.AsFacet<CalendarsFacet>();
                var calendars = await ( type == CalendarType.Rollover ? facet.GetRolloverCalendars() : facet.GetCalendars() );
                if( type != (CalendarType)_typeComboBox.SelectedItem )
                    return;
                _calendarsList.ItemsSource = calendars.ToList();
                foreach( var calendar in calendars.Where( c => _currentCalendars.Contains( c.Symbol.Symbol ) ) )
                    _calendarsList.SelectedItems.Add( calendar );
                _tbStatusText.Text = null;
            }
            catch( Exception ex ) {
                _tbStatusText.Text = ex.Message;
            }
        }

        private void OnCancelButtonClicked( object sender, RoutedEventArgs e )
        {
            InsertionDialogResult = InsertTableDialogResult.CancelButton;
            DialogResult = false;
            Close();
        }

        private void OnOkButtonClicked( object sender, RoutedEventArgs args )
        {
            try {
                var calendars = _calendarsList.SelectedItems.Cast<CalendarInfo>().ToList();
                if( calendars.Count == 0 )
                    ExceptionHelpers.ThrowArgument( "At least one calendar must be selected." );

                var start = GetDate( Options.StartDateCell, Options.StartDate, "start" );
                var end = GetDate( Options.EndDateCell, Options.EndDate, "end" );
                if( start > end )
                    ExceptionHelpers.ThrowArgument( "The start date is after the end date." );

                var facet = _connection.AsFacet<CalendarsFacet>();
                var results = new List<CalendarResult>();
                var action = FetcherProgressWindow.Run( this, async ( progress, ct ) => {
                    foreach( var calendar in calendars )
                        results.Add( new CalendarResult( await facet.GetCalendarDays( calendar.Symbol, (Date)start, (Date)end ), calendar.Symbol.Symbol ) );
                } );
                switch( action ) {
                    case FetcherOperationResult.Error error:
                        throw error.Exception ?? new ArgumentException( "Failed to load data from the server." );
                    case FetcherOperationResult.Success _:
                        break;
                    default:
                        return;
                }

                CalendarData = new CalendarData( results, start, Options.StartDateCell, end, Options.EndDateCell,
                    Options.SelectedType, Options.ShowDescriptions, Options.ShowRelative, Options.FieldsHeaderPlace );
            }
            catch( Exception ex ) {
                _tbErrorText.Text = ex.Message;
                _errorPopup.StaysOpen = false;
                _errorPopup.IsOpen = true;
                return;
            }

            InsertionDialogResult = InsertTableDialogResult.ConfirmButton;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The date in the given cell if there is one, else the date given.
        /// </summary>
        private static DateTime GetDate( string cell, DateTime? date, string name )
        {
            if( !string.IsNullOrEmpty( cell ) ) {
                var (value, success) = cell.GetDateFromRange();
                date = success ? value : null;
            }
            if( date == null )
                ExceptionHelpers.ThrowArgument( $"The {name} date is missing or its cell holds no date." );
            return date.Value;
        }
    }
}
