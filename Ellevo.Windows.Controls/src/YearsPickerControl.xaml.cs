/*
 * Lets the user enter a set of years either as separated text or by toggling buttons in a popup
 * grid covering the current decade and the seven before it. Typing updates the grid's checked
 * buttons and the private selection list on every change. Whenever Text is set, it is normalized
 * to a comma-separated list of full years. Toggling a button edits the selection list and writes
 * it back to Text, which flows through the bound text box and so re-syncs the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// Interaction logic for YearsPickerControl.xaml
    /// </summary>
    public partial class YearsPickerControl : UserControl
    {
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// The metadata's callback runs on every change and rewrites the text into a normalized
        /// list. Setting the property again from inside the callback settles, because the second
        /// pass yields the same string.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string),
            typeof(YearsPickerControl),
            new FrameworkPropertyMetadata("", CoerceYearsCallback));

        private static void CoerceYearsCallback(DependencyObject dob, DependencyPropertyChangedEventArgs args)
        {
            var input = (string)args.NewValue;
            if (input == null)
                return;
            // Splits on commas, semicolons and spaces and drops empty pieces, so '98; 2005,x'
            // yields three parts. Parts shorter than four characters become the most recent year
            // ending in them, so '98' becomes the latest year ending in 98. Pieces that still do
            // not parse, such as 'x', are dropped.
            var parts = input.Split(",; ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            var years = new List<int>();
            foreach (var part in parts)
            {
                var yearStr = part;
                if (part.Length < 4)
                {
                    var fy = FindFirstYearThatEndsWith(part);
                    if (fy > 0)
                        yearStr = fy.ToString();
                }
                if (int.TryParse(yearStr, out var iyear))
                    years.Add(iyear);
            }

            dob.SetValue(args.Property, String.Join(", ", years));
        }

        private int GetColumn(int year)
        {
            // The last digit picks the column, so each row reads 0 to 9 within a decade.
            return year % 10;
        }

        private int GetRow(int year)
        {
            var thisYear = DateTime.Now.Year;
            var thisDecade = GetDecadeForYear(thisYear);
            var thatDecade = GetDecadeForYear(year);
            // Rows count decades back from the current one: the current decade is row 0, and the
            // decade seventy years earlier is row 7.
            return (thisDecade - thatDecade) / 10;
        }

        private int GetDecadeForYear(int year)
        {
            return 10 * (year / 10);
        }

        /// <summary>
        /// Years selected so far, in the order they were added; rebuilt from the text box on every
        /// edit.
        /// </summary>
        private List<int> _selectedYears = new List<int>();

        /// <summary>
        /// Set the main grid with the years pickers.
        /// </summary>
        public YearsPickerControl()
        {
            this.InitializeComponent();

            var grid = _yearsGrid;

            //make the 10 columns
            for (var j = 0; j < 10; j++)
            {
                var colDef = new ColumnDefinition();
                grid.ColumnDefinitions.Add(colDef);
            }

            //make the 8 rows
            for (var i = 0; i < 8; i++)
            {
                var rowDef = new RowDefinition();
                grid.RowDefinitions.Add(rowDef);
            }

            var thisYear = DateTime.Now.Year;
            // Starting seven decades back fills all 8 rows; the buttons stop at the current year,
            // leaving the rest of row 0 empty.
            var firstDecade = GetDecadeForYear(thisYear) - 70;

            for (var year = firstDecade; year <= thisYear; year++)
            {
                var tb = new ToggleButton();
                tb.Click += onYearClicked;
                // The year is stored as string content, which the click handler and the grid sync
                // parse back.
                tb.Content = year.ToString();
                tb.Style = (Style)Resources["myStyle"];
                Grid.SetColumn(tb, GetColumn(year));
                Grid.SetRow(tb, GetRow(year));
                grid.Children.Add(tb);
            }
        }

        private void onYearClicked(object sender, RoutedEventArgs e)
        {
            var tbtn = sender as ToggleButton;
            var yearAsString = tbtn.Content as string;
            var isChecked = tbtn.IsChecked.Value;
            if (isChecked)
                _selectedYears.Add(Int32.Parse(yearAsString));
            else
                _selectedYears.RemoveAll(y => y == Int32.Parse(yearAsString));

            // Writing Text normalizes it and, through the text box binding, triggers the
            // typed-text handler, which rebuilds the selection.
            SetValue(TextProperty, String.Join(", ", _selectedYears));
        }

        private void OnShowYearsPopup(object sender, RoutedEventArgs e)
        {
            if (_yearsPopup.IsOpen)
            {
                _yearsPopup.IsOpen = false;
                return;
            }
            _yearsPopup.IsOpen = true;
        }

        private void CopyYearsToYearsGrid(IEnumerable<int> years)
        {
            // Every grid child is a year toggle created in the constructor, which the cast relies
            // on.
            foreach (ToggleButton child in _yearsGrid.Children)
            {
                var year = Int32.Parse((string)child.Content);
                child.IsChecked = years.Contains(year);
            }
        }

        private static int FindFirstYearThatEndsWith(string yearStr)
        {
            var endYear = DateTime.Now.Year;
            // Searches the 80 years ending with the current one, newest first, and returns -1 when
            // no year ends with the digits.
            for (var i = endYear; i > endYear - 80; i--)
            {
                if (i.ToString().EndsWith(yearStr.ToString()))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Runs on every keystroke, unlike the Text binding, so the grid checks follow the typing
        /// immediately; its parsing matches the Text callback.
        /// </summary>
        private void OnTypedYearsTextChanged(object sender, TextChangedEventArgs e)
        {
            var text = _yearsBox.Text;
            var parts = text.Split(",; ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            var years = new List<int>();
            foreach (var part in parts)
            {
                var yearStr = part;
                if (part.Length < 4)
                {
                    var fy = FindFirstYearThatEndsWith(part);
                    if (fy > 0)
                        yearStr = fy.ToString();
                }
                if (int.TryParse(yearStr, out var iyear))
                    years.Add(iyear);
            }

            CopyYearsToYearsGrid(years);
            _selectedYears.Clear();
            _selectedYears.InsertRange(0, years);
        }
    }
}
