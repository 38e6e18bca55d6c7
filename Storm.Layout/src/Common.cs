/*
 * Builds spreadsheet formula text from pieces that implement WithValue, whose Value property
 * returns that text. GenericFormula renders a function call from a name and an argument list. The
 * history, description and combined-dates formulas fill a fresh GenericFormula in a fixed argument
 * order on each read of Value. The concatenation, inequality and DATE formulas wrap other values,
 * so pieces nest by calling Value on their children. The formulas that also implement WithIndex
 * copy themselves with a new Index, so one template yields indexed variants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuadeRex;

namespace Storm.Layout
{
    public class ExcelDateFormula : WithValue
    {
        private readonly DateTime _date;

        public ExcelDateFormula(DateTime date)
        {
            _date = date;
        }

        /// <summary>
        /// A null date falls back to DateTime.MinValue, so Value then reads DATE(1, 1, 1).
        /// </summary>
        public ExcelDateFormula(Date? date) : this(date != null ? ((Date)date).AsDateTime : DateTime.MinValue)
        {
        }

        public String Value
        {
            get
            {
                return String.Format("DATE({0}, {1}, {2})", _date.Year, _date.Month, _date.Day);
            }
        }
    }

    public class ExcelConcatenationFormula : WithValue
    {
        public void Add(String value)
        {
            _values.Add(new StringValue(value));
        }

        public void Add(WithValue value)
        {
            _values.Add(value);
        }

        public String Value
        {
            // Null entries become empty text, so adding a, null and b gives a&&b, with each
            // non-null part rendered by its own Value.
            get { return String.Join("&", _values.Select(x => x != null ? x.Value : String.Empty).ToArray()); }
        }

        readonly List<WithValue> _values = new List<WithValue>();
    }

    public class ExcelNotEqualFormula : WithValue
    {
        public ExcelNotEqualFormula(WithValue formula, String other)
        {
            _formula = formula;
            _other = other;
        }

        /// <summary>
        /// _other is appended as raw text, so it must already be valid formula syntax, such as a
        /// quoted string or a number.
        /// </summary>
        public String Value { get { return _formula.Value + " <> " + _other; } }

        private WithValue _formula;
        private String _other;
    }

    /// <summary>
    /// A call of a spreadsheet function; its arguments may be given by a collection initializer.
    /// </summary>
    public class GenericFormula : WithValue, IEnumerable<WithValue>
    {
        public GenericFormula(String name)
        {
            _name = name;
        }

        public void Add(WithValue parameter)
        {
            _parameters.Add(parameter);
        }

        public void AddRange(IEnumerable<WithValue> parameters)
        {
            _parameters.AddRange(parameters);
        }

        public string Value
        {
            get
            {
                // Arguments are joined with a comma and a space, and a null argument leaves an
                // empty slot, so F with a, null and b renders F(a, , b).
                return String.Format("{0}({1})", _name, String.Join(", ", _parameters.Select(x => x == null ? String.Empty : x.Value)));
            }
        }

        private readonly String _name;

        private readonly List<WithValue> _parameters = new List<WithValue>();

        public IEnumerator<WithValue> GetEnumerator() => _parameters.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GvDescriptionFormula : WithValue
    {
        public GvDescriptionFormula(WithValue symbol, Boolean alwaysShow, IEnumerable<WithValue> pars)
        {
            _symbol = symbol;
            _alwaysShow = alwaysShow;
            _pars = pars;
        }

        public string Value
        {
            get
            {
                // The call is rebuilt on each read, so later changes to the objects passed in, and
                // a fresh enumeration of _pars, show up in the text.
                var g = new GenericFormula("GvDescription");
                g.Add(_symbol);
                g.Add(new PrimitiveValue<bool>(_alwaysShow));
                g.AddRange(_pars);
                return g.Value;
            }
        }

        private readonly WithValue _symbol;

        private readonly Boolean _alwaysShow;

        private readonly IEnumerable<WithValue> _pars;
    }

    public class GvHistoryFormula : WithValue, WithIndex
    {
        public GvHistoryFormula(String name)
        {
            _name = name;
        }

        private readonly String _name;

        public CellReference Symbol { get; set; }

        public int? Compression { get; set; }

        public WithValue Field { get; set; }

        public WithValue Date { get; set; }

        public int? Index { get; set; }

        public IEnumerable<WithValue> Parameters { get; set; }

        public String Value
        {
            get
            {
                var g = new GenericFormula(_name);
                g.Add(Symbol);
                g.Add(Field);
                // Compression is left out entirely when unset, which moves Date and the index one
                // place left. The index slot is always present and holds a StringValue built from
                // null when Index is unset.
                if (Compression.HasValue)
                    g.Add(new PrimitiveValue<int>(Compression.Value));
                g.Add(Date);
                g.Add(IndexValue);

                if (Parameters != null)
                    g.AddRange(Parameters);

                return g.Value;
            }
        }

        /// <summary>
        /// Returns a copy that differs only in Index. Symbol, Field, Date and the Parameters
        /// sequence are shared by reference with this instance.
        /// </summary>
        public WithIndex WithIndex(Int32 index)
        {
            return new GvHistoryFormula(_name)
                       {
                           Symbol = Symbol,
                           Compression = Compression,
                           Field = Field,
                           Date = Date,
                           Index = index,
                           Parameters = Parameters
                       };
        }

        private WithValue IndexValue
        {
            get
            {
                return Index != null ? (WithValue)new PrimitiveValue<int>((Int32)Index) : new StringValue(null);
            }
        }
    }

    public class RtdHistoryFormula : WithValue
    {
        public RtdHistoryFormula(String name, Cell value = null)
        {
            _name = name;
            _value = value;
        }

        public String Symbol { get; set; }

        public WithValue Field { get; set; }

        public WithValue Date { get; set; }

        public IEnumerable<WithValue> Parameters { get; set; }

        public String Value
        {
            get
            {
                // ToTitleCase with the invariant culture upper-cases the first letter of each word
                // and lower-cases the rest unless the word is all capitals, so the name close
                // yields GvClose.
                var text = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(_name);
                var g = new GenericFormula(String.Format("Gv{0}", text));
                g.Add(StringValue.From(Symbol));
                g.Add(Field);
                g.Add(Date);
                // A fixed null-string argument fills the fourth slot, where GvHistoryFormula puts
                // its index.
                g.Add(StringValue.From(null));
                if (Parameters != null)
                    g.AddRange(Parameters);

                // With a fallback cell the call is wrapped as IF(ISERROR(call), fallback, call),
                // so the sheet shows the cell's value whenever the call errors.
                var formula = _value != null ? String.Format("IF(ISERROR({0}), {1}, {0})", g.Value, _value.Value) : g.Value;
                return formula;
            }
        }

        private readonly String _name;

        private readonly Cell _value;
    }

    public class GvCombinedDatesFormula : WithValue, WithIndex
    {
        public String Period { get; set; }

        public int? Compression { get; set; }

        public IEnumerable<ExcelConcatenationFormula> Symbols { get; set; }

        public WithValue Date { get; set; }

        public int? Index { get; set; }

        public bool IsStatic { get; set; }

        public String Value
        {
            get
            {
                // A non-null Period selects GvCombineSymbolGroupDates with Period as a string
                // argument. Otherwise Compression must be set, because casting a null int? to
                // Int32 throws InvalidOperationException.
                var functionName = Period != null ? "GvCombineSymbolGroupDates" : "GvCombineSymbolGroupDatesIntraday";
                var compression = Period != null ? (WithValue)new StringValue(Period) : new PrimitiveValue<int>((Int32)Compression);
                var g = new GenericFormula(functionName);
                g.Add(compression);
                // Symbols must hold at least one item, because First throws on an empty sequence.
                // The first symbol comes before Date and the index, and the rest follow them.
                g.Add(Symbols.First());
                g.Add(Date);
                g.Add(IndexValue);

                foreach (var symbol in Symbols.Skip(1))
                    g.Add(symbol);

                // A static group gets a trailing # string argument after all symbols.
                if (IsStatic)
                    g.Add(new StringValue("#"));

                return g.Value;
            }
        }

        /// <summary>
        /// Copies every setting with the new index. The Symbols sequence is shared, not cloned.
        /// </summary>
        public WithIndex WithIndex(Int32 index)
        {
            return new GvCombinedDatesFormula
            {
                Period = Period,
                Compression = Compression,
                Symbols = Symbols,
                Date = Date,
                Index = index,
                IsStatic = IsStatic
            };
        }

        private WithValue IndexValue
        {
            get
            {
                return Index != null ? (WithValue)new PrimitiveValue<int>((Int32)Index) : new StringValue(null);
            }
        }
    }
}
