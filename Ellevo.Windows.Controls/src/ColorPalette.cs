/*
 * Builds the colors a picker shows and tracks the user's choice. A fixed list of 78 packed RGB
 * values, 13 rows of 6, is turned lazily into shared brushes and a read-only table. The factory
 * methods turn those brushes into ColorRecord items: CreateColors and GetColorsForAnnotations give
 * grid positions, while CreateColors2 and CreateCurveColors give section names and command
 * parameters. On an instance, SelectedColorRecord, SelectedColor and Alpha feed one another
 * through their change callbacks, so picking a record or changing alpha yields one ARGB
 * SelectedColor and raises SelectedColorChanged. ColorTableWrapper gives indexed and named access
 * to the table.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using QuadeRex.Functional;
using Ellevo.Presentation;

#endregion

namespace Ellevo.Windows.Controls
{
    public class ColorPalette : System.Windows.Controls.Control
    {
        private static readonly Color __defaultStartingColor = System.Windows.Media.Colors.Red;
        /// <summary>
        /// Shared default value for ColorRecords, built around Colors.Red when the class loads.
        /// Each instance replaces it in its constructor with records around its own brush.
        /// </summary>
        private static readonly ColorRecord[] __defaultColorRecords = CreateColors(0, BrushFactory.Solid(ColorPalette.__defaultStartingColor)).ToArray();
        /// <summary>
        /// Only this private key can set ColorRecords, so outside code can read the property
        /// through ColorRecordsProperty but cannot assign it.
        /// </summary>
        private static readonly DependencyPropertyKey __colorRecordsPropertyKey = DependencyProperty.RegisterReadOnly("ColorRecords", typeof(IEnumerable<ColorRecord>), typeof(ColorPalette), new FrameworkPropertyMetadata(__defaultColorRecords) );
        public static readonly DependencyProperty ColorRecordsProperty = __colorRecordsPropertyKey.DependencyProperty;
        public static readonly DependencyProperty StartingColorProperty = DependencyProperty.Register("StartingColor", typeof(Color), typeof(ColorPalette), new PropertyMetadata(__defaultStartingColor, OnStartingColorChanged));
        public static readonly DependencyProperty SelectedColorRecordProperty = DependencyProperty.Register("SelectedColorRecord", typeof(ColorRecord), typeof(ColorPalette), new PropertyMetadata(null, OnSelectedColorRecordChanged));
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register("SelectedColor", typeof(Color), typeof(ColorPalette), new PropertyMetadata(System.Windows.Media.Colors.Blue, OnSelectedColorChanged));
        /// <summary>
        /// Alpha starts at 255, so a record picked before any alpha change gives a fully opaque
        /// SelectedColor.
        /// </summary>
        public static readonly DependencyProperty AlphaProperty = DependencyProperty.Register("Alpha", typeof(byte), typeof(ColorPalette), new PropertyMetadata((byte)255, OnAlphaChanged));
        public static readonly DependencyProperty IsAlphaSliderVisibleProperty = DependencyProperty.Register("IsAlphaSliderVisible", typeof(bool), typeof(ColorPalette), new PropertyMetadata( false));
        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent("SelectedColorChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ColorPalette));

        /// <summary>
        /// Each palette owns this brush, and the first record in its ColorRecords holds it.
        /// Changing StartingColor therefore recolors that record in place without rebuilding the
        /// list.
        /// </summary>
        private readonly SolidColorBrush _startingColorBrush;
        static ColorPalette()
        {
            // IntToColor splits each packed int into RGB, which gives the 13 brushes that
            // CreateCurveColors lists after its current-color record.
            ColorPalette._curveBrushes = new[] { 12254976, 3276624, 65502, 3590655, 2265087, 7432185, 12471547, 16734398, 16197952, 16731672, 16758298, 16771584, 16777215 }.Select(color => BrushFactory.Solid(ColorPalette.IntToColor(color))).ToArray();
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ColorPalette), new FrameworkPropertyMetadata(typeof(ColorPalette)));
            // The wrapper reads its table from ColorTable, which builds itself on first read.
            ColorPalette.Colors = new ColorPalette.ColorTableWrapper();
        }

        public ColorPalette()
        {
            // StartingColor still holds its metadata default here. Later assignments reach this
            // brush through OnStartingColorChanged.
            _startingColorBrush = new SolidColorBrush( StartingColor);
            // With startingRow 0, the current-color record sits in row 0 across all 13 columns,
            // and the table colors fill row 2 and rows 4 to 8.
            ColorRecords = CreateColors(0, _startingColorBrush).ToArray();
        }

        public Color StartingColor
        {
            get { return (Color)GetValue(StartingColorProperty); }
            set { SetValue(StartingColorProperty, value); }
        }

        private static void OnStartingColorChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ColorPalette)sender).OnStartingColorChanged((Color)e.NewValue);
        }

        private void OnStartingColorChanged(Color newValue)
        {
            // Changes the existing brush instead of replacing it, because the first ColorRecord
            // built in the constructor keeps a reference to this brush object.
            this._startingColorBrush.Color = newValue;
        }

        public ColorRecord SelectedColorRecord
        {
            get { return (ColorRecord)GetValue(SelectedColorRecordProperty); }
            set { SetValue(SelectedColorRecordProperty, value); }
        }

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        private static void OnSelectedColorRecordChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ColorPalette)sender).OnSelectedColorRecordChanged((ColorRecord)e.NewValue);
        }

        private void OnSelectedColorRecordChanged(ColorRecord cr)
        {
            // Picking a record keeps the current Alpha: with Alpha 128 and a record of RGB
            // (10,20,30), SelectedColor becomes ARGB (128,10,20,30). A null record resets
            // SelectedColor to its metadata default.
            if(cr != null)
                this.SelectedColor = ColorPalette.AddAlpha(cr.Color, this.Alpha);
            else
                this.ClearValue(ColorPalette.SelectedColorProperty);
        }

        private static void OnSelectedColorChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ColorPalette)sender).OnSelectedColorChanged((Color)e.NewValue);
        }

        private void OnSelectedColorChanged(Color newValue)
        {
            // Copies the new color's alpha back into Alpha. This inequality check and the one in
            // OnAlphaChanged stop the two callbacks from re-triggering each other without end.
            if(newValue.A != this.Alpha)
                this.Alpha = newValue.A;

            // Raised on every change, whether it came from a record, from Alpha or from a direct
            // assignment.
            RaiseEvent(new RoutedEventArgs(SelectedColorChangedEvent));
        }

        public event RoutedEventHandler SelectedColorChanged
        {
            add { AddHandler(SelectedColorChangedEvent, value); }
            remove { RemoveHandler(SelectedColorChangedEvent, value); }
        }

        public byte Alpha
        {
            get { return (byte)GetValue(AlphaProperty); }
            set { SetValue(AlphaProperty, value); }
        }

        private static void OnAlphaChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ColorPalette)sender).OnAlphaChanged((byte)e.NewValue);
        }

        private void OnAlphaChanged(byte alpha)
        {
            // With no selected record, changing Alpha leaves SelectedColor alone. Otherwise
            // SelectedColor is rebuilt from the record's RGB, and the rebuild is skipped when the
            // alpha already matches, as it does when this change came from OnSelectedColorChanged.
            if(this.SelectedColorRecord != null)
            { 
                if (this.SelectedColor.A != alpha)
                    this.SelectedColor = ColorPalette.AddAlpha(this.SelectedColorRecord.Color, alpha);
            }
        }


        public bool IsAlphaSliderVisible
        {
            get { return (bool)GetValue(IsAlphaSliderVisibleProperty); }
            set { SetValue(IsAlphaSliderVisibleProperty, value); }
        }

        public IEnumerable<ColorRecord> ColorRecords
        {
            get { return (IEnumerable<ColorRecord>)GetValue(ColorPalette.ColorRecordsProperty); }
            private set { SetValue(ColorPalette.__colorRecordsPropertyKey, value); }
        }


        public static IEnumerable<ColorRecord> CreateColors(int startingRow, SolidColorBrush startingColorBrush)
        {
            // Both first flags are true on this record, which gives it ColumnSpan 13, so it
            // stretches over the full width above the table colors.
            yield return new ColorRecord(startingColorBrush, 0, startingRow, true, true) { IsCurrentColor = true };
            SolidColorBrush[] brushes = ColorPalette.Brushes;

            // Walks the table tone by tone: offset picks a position within each 6-color row, and
            // the inner loop steps through all 13 rows. Each table row thus becomes a grid column.
            for (int offset = 0; offset < 6; offset++)
            {
                for (int pos = offset; pos < brushes.Length; pos += 6)
                {
                    // b is the table row, used as the grid column. c puts tone 0 in row 2 and
                    // tones 1 to 5 in rows 4 to 8, leaving rows 1 and 3 empty. Example: pos 20,
                    // offset 2, startingRow 0 gives b 3 and c 5.
                    int b = (pos - offset) / 6;
                    int c = (offset > 0 ? offset + 3 : 2) + startingRow;
                    // FirstColumn is true only for records in column 0, and FirstRow is false for
                    // every table color here.
                    yield return new ColorRecord(brushes[pos], b, c, b == 0, false);
                }
            }
            
        }

        public static IEnumerable<ColorRecord> GetColorsForAnnotations()
        {
            SolidColorBrush[] brushes = ColorPalette.Brushes;

            // Takes tone 0 of table rows 3 to 12 (indexes 18, 24 … 72), giving 10 records in row 0
            // whose column is the table row. For example, index 30 goes to column 5.
            for (int i = 18; i < brushes.Length; i += 6)
            {
                yield return new ColorRecord(brushes[i], i / 6, 0, false, true);
            }
        }

        public static IEnumerable<ColorRecord> CreateColors2(SolidColorBrush startingColorBrush, string currentColorSection, string colorSection)
        {
            // With Identity, each record's command parameter is its own brush.
            return ColorPalette.CreateColors2(startingColorBrush, currentColorSection, colorSection, Functions.Identity<Brush>);
        }

        public static IEnumerable<ColorRecord> CreateColors2(SolidColorBrush startingColorBrush, string currentColorSection, string colorSection, Func<Brush, object> commandParameterGetter)
        {
            // Uses the same order as CreateColors, but records carry a section name and a getter
            // result instead of grid positions. The getter runs once per record each time the
            // sequence is enumerated.
            yield return new ColorRecord(startingColorBrush, currentColorSection, commandParameterGetter(startingColorBrush)) { IsCurrentColor = true };
            SolidColorBrush[] brushes = ColorPalette.Brushes;

            for (int offset = 0; offset < 6; offset++)
            {
                for (int pos = offset; pos < brushes.Length; pos += 6)
                {
                    yield return new ColorRecord(brushes[pos], colorSection, commandParameterGetter(brushes[pos]));
                }
            }

        }

        public static IEnumerable<ColorRecord> CreateCurveColors(SolidColorBrush startingColorBrush, string currentColorSection, string colorSection, Func<Brush, object> commandParameterGetter)
        {
            yield return new ColorRecord(startingColorBrush, currentColorSection, commandParameterGetter(startingColorBrush)) { IsCurrentColor = true };

            // Lists the 13 fixed curve brushes from the static constructor rather than the
            // 78-color table.
            foreach (SolidColorBrush brush in ColorPalette._curveBrushes)
            {
                yield return new ColorRecord(brush, colorSection, commandParameterGetter(brush));
            }

        }

        private static Color AddAlpha(Color baseColor, byte alpha)
        {
            return Color.FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);
        }

        private static Color IntToColor(int x)
        {
            // Reads bits 16–23 as red, 8–15 as green and 0–7 as blue, and always produces an
            // opaque color. For example, 0x123456 gives R 0x12, G 0x34 and B 0x56; any higher bits
            // are dropped.
            return Color.FromRgb((byte)((x >> 16) & 255), (byte)((x >> 8) & 255), (byte)(x & 255));
        }
        private static readonly SolidColorBrush[] _curveBrushes;
        private static SolidColorBrush[] __Brushes;
        private static SolidColorBrush[] Brushes
        {
            get
            {
                // Built on first use from DefaultColors and then reused by every factory method,
                // so records from different calls share the same brush objects.
                if (__Brushes == null)
                {
                    SolidColorBrush[] brushes = new SolidColorBrush[DefaultColors.Colors.Length];

                    for (int i = 0; i < brushes.Length; i++)
                    {
                        brushes[i] = BrushFactory.Solid(IntToColor(DefaultColors.Colors[i]));
                    }

                    __Brushes = brushes;
                }

                return __Brushes;
            }
        }

        private static ReadOnlyCollection<ReadOnlyCollection<Color>> _colorTable;
        public static ReadOnlyCollection<ReadOnlyCollection<Color>> ColorTable
        {
            get
            {
                ReadOnlyCollection<ReadOnlyCollection<Color>> table = ColorPalette._colorTable;

                if (table == null)
                {
                    List<ReadOnlyCollection<Color>> rows = new List<ReadOnlyCollection<Color>>();

                    // Groups the flat list into rows of 6. The j bound would leave a short last
                    // row if the count were not a multiple of 6; 78 gives 13 full rows.
                    for (int i = 0; i < DefaultColors.Colors.Length; i += 6)
                    {
                        List<Color> columns = new List<Color>(6);

                        for (int j = 0; j < 6 && (i + j) < DefaultColors.Colors.Length; j++)
                        {
                            columns.Add(IntToColor(DefaultColors.Colors[i + j]));
                        }

                        columns.TrimExcess();
                        rows.Add(new ReadOnlyCollection<Color>(columns));
                    }

                    rows.TrimExcess();
                    table = new ReadOnlyCollection<ReadOnlyCollection<Color>>(rows);

                    // If another thread stored a table first, CompareExchange returns that one and
                    // this copy is dropped. Otherwise it returns null and this table is kept, so
                    // every caller gets the stored instance.
                    return Interlocked.CompareExchange(ref _colorTable, table, null) ?? table;
                }

                return table;
            }
        }

        public static ColorTableWrapper Colors { get;}

        private static class DefaultColors
        {
            public static readonly int[] Colors = new int[]
                                        {
                                            0xffffff, 0xf2f2f2, 0xd9d9d9, 0xbfbfbf, 0xa6a6a6, 0x737373,
                                            0x000000, 0x666666, 0x4c4c4c, 0x404040, 0x333333, 0x141414,
                                            0x272f7f, 0xbec0d8, 0x9397bf, 0x676da5, 0x222862, 0x1a1e4a,
                                            0x0e8dc2, 0xb6dded, 0x86c6e0, 0x56afd4, 0x126e94, 0x0e536f,
                                            0xbe1717, 0xebb9b9, 0xde8b8b, 0xd15c5c, 0x911818, 0x6d1212,
                                            0xec932a, 0xf9debf, 0xf5c994, 0xf2b369, 0xb57429, 0x88571f,
                                            0x6aab17, 0xd2e6b9, 0xb4d58b, 0x96c45c, 0x548318, 0x3f6312,
                                            0xd365d9, 0xf2d0f4, 0xe9b2ec, 0xe093e4, 0xa455a9, 0x7b407f,
                                            0x76489a, 0xd6c8e1, 0xbaa3cc, 0x9f7fb8, 0x5d3d78, 0x462e5a,
                                            0x848192, 0xdad9de, 0xc1c0c8, 0xa9a7b2, 0x6a6774, 0x504e57,
                                            0x8ad4b5, 0xdcf2e9, 0xc4e9da, 0xade1cb, 0x71a790, 0x557e6c,
                                            0xadd16f, 0xe6f1d4, 0xd6e8b7, 0xc5df9a, 0x89a35d, 0x677b46,
                                            0xe8df42, 0xf8f5c6, 0xf3efa0, 0xefe97a, 0xb3ab3b, 0x87812c,
                                        };
        }

        public sealed class ColorTableWrapper
        {
            /// <summary>
            /// Captures the table once. hue selects one of the 13 rows and tone a position 0–5
            /// within it; ReadOnlyCollection throws ArgumentOutOfRangeException outside those
            /// ranges.
            /// </summary>
            private static readonly ReadOnlyCollection<ReadOnlyCollection<Color>> _colorTable = ColorTable;
            public Color this[int hue, int tone]
            {
                get { return _colorTable[hue][tone]; }
            }

            /// <summary>
            /// Each named color is one fixed cell, so reordering DefaultColors changes what these
            /// properties return.
            /// </summary>
            public Color White { get { return this[0, 0]; } }
            public Color OffWhite { get { return this[0, 1]; } }
            public Color Gray { get { return this[0, 5]; } }
            public Color DarkGray { get { return this[1, 2]; } }
            public Color Black { get { return this[1, 0]; } }
            public Color Blue { get { return this[3, 0]; } }
            public Color Red { get { return this[4, 0]; } }
            public Color Orange { get { return this[5, 0]; } }
            public Color Green {  get { return this[6, 0]; } }
            public Color Yellow { get { return this[12, 0]; } }
        }
    }

    /// <summary>
    /// Item shown in palette views: a brush plus either a grid position or a section name and
    /// command parameter, depending on the constructor. Fields the chosen constructor does not set
    /// keep their defaults, such as 0, false or null.
    /// </summary>
    public class ColorRecord
    {
        private SolidColorBrush _brush;

        public ColorRecord(SolidColorBrush brush, string section)
        {
            this._brush = brush;
            this._section = section;
        }

        public ColorRecord(SolidColorBrush brush, string section, object commandParameter)
        {
            this._brush = brush;
            this._section = section;
            this._commandParameter= commandParameter;
        }
        public ColorRecord(SolidColorBrush brush, int columnIndex, int rowIndex, bool firstColumn, bool firstRow)
        {
            this._brush = brush;
            this._columnIndex = columnIndex;
            this._rowIndex = rowIndex;
            this._firstColumn = firstColumn;
            this._firstRow = firstRow;
        }

        public SolidColorBrush Brush
        {
            get { return this._brush; }
        }

        public Color Color
        {
            get { return this._brush.Color; }
        }

        public object CommandParameter
        {
            // Falls back to the brush when no parameter was given or the getter returned null.
            get { return this._commandParameter ?? _brush; }
        }

        public int ColumnIndex
        {
            get { return _columnIndex; }
        }

        public int RowIndex
        {
            get { return _rowIndex; }
        }

        public bool FirstColumn
        {
            get { return _firstColumn; }
        }

        public bool FirstRow
        {
            get { return _firstRow; }
        }

        public int ColumnSpan
        {
            // Only a record with both flags set spans all 13 columns; in CreateColors, that is
            // only the current-color record.
            get { return _firstColumn && _firstRow ? 13 : 1; }
        }

        public string Section
        {
            get { return this._section; }
        }

        /// <summary>
        /// Settable, unlike the rest of the record; the factory methods set it only on the first
        /// record they yield.
        /// </summary>
        public bool IsCurrentColor { get; set; }
        private readonly int _columnIndex;
        private readonly int _rowIndex;
        private readonly bool _firstRow;
        private readonly bool _firstColumn;
        private readonly string _section;
        private readonly object _commandParameter;
    }

}
