/*
 * Names the columns of an option chain grid and gives the display format of each base field.
 * Option fields and quote fields are kept in separate maps. From them, the static constructor
 * builds the full mirrored column list, the option field list without Strike, and a set of quote
 * field names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Collections;

namespace Storm
{
    public static class OptionChainFields
    {
        private static readonly ReadOnlyMap<string, CellFormat> __fieldsAndFormats;
        private static readonly ReadOnlyMap<string, CellFormat> __quoteFieldsAndFormats;

        static OptionChainFields()
        {
            __fieldsAndFormats = new MapBuilder<string, CellFormat>()
            {
                { "Strike", CellFormat.Price }, 
                { "Symbol", CellFormat.Default }, 
                { "ImpVol", CellFormat.Percentage }, 
                { "TheoVal", CellFormat.Price }, 
                { "Delta", CellFormat.Price }, 
                { "Gamma", CellFormat.Price }, 
                { "Rho", CellFormat.Price }, 
                { "Theta", CellFormat.Price }, 
                { "Vega", CellFormat.Price },
            };

            __quoteFieldsAndFormats = new MapBuilder<string, CellFormat>()
            {
                { "Last", CellFormat.Price },
                { "Trade Time", CellFormat.Time },
                { "Bid", CellFormat.Price },
                { "Ask", CellFormat.Price },
                { "Open Interest", CellFormat.Quantity },
                { "Volume", CellFormat.Quantity }
            };

            // Strike is left out here because it appears once, in the middle of the row, rather
            // than once per side.
            var fields = __fieldsAndFormats.Keys.Where(field => field != "Strike");
            var quotes = __quoteFieldsAndFormats.Keys;

            // Call columns come first, then Strike, then the put columns in reverse order, so the
            // layout mirrors around Strike. With 8 option fields and 6 quote fields this gives 8 +
            // 6 + 1 + 6 + 8 = 29 names.
            AllFields = fields
                .Select(x => "Call " + x)
                .Concat(quotes.Select(x => "Call " + x))
                .Concat(Enumerable.Repeat("Strike", 1))
                .Concat(quotes.Reverse().Select(x => "Put " + x))
                .Concat(fields.Reverse().Select(x => "Put " + x))
                .ToArray();

            OptionFields = fields.ToArray();

            // A set, so it serves membership tests; the field order is not kept.
            QuoteFields = new ReadOnlyCollectionEx<string>(new HashSet<string>(quotes));
        }

        public static ReadOnlyArray<string> OptionFields { get; }

        public static ReadOnlyArray<string> AllFields { get; }

        public static IReadOnlyCollectionEx<string> QuoteFields { get; }

        /// <summary>
        /// Takes a bare field name such as "Bid" or "Delta". Prefixed names such as "Call Bid" are
        /// in neither map and get Default.
        /// </summary>
        public static CellFormat GetFormat(string field)
        {
            CellFormat format;
            if (__fieldsAndFormats.TryGetValue(field, out format) ||
                __quoteFieldsAndFormats.TryGetValue(field, out format)) return format;
            return CellFormat.Default;
        }
    }
}
