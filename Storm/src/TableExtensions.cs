/*
 * Finds a live table's key column and turns string keys back into that column's type. The key
 * column is the first column whose key marker is zero. Its type selects a parser from a fixed map
 * keyed by nullable types. GetTableKeyInfo opens a table for a symbol just long enough to report
 * both the column name and the parser.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

using QuadeRex.Diagnostics;
using Ellevo.Data;

namespace Storm
{
    public static class LiveTableExtensions
    {
        /// <summary>
        /// Scans columns left to right and returns the first one whose GetColumnKey is 0. A table
        /// with no such column raises an argument error.
        /// </summary>
        public static int GetKeyIndex(this LiveTable table)
        {
            for (var i = 0; i < table.Columns; i++)
            {
                if (table.GetColumnKey(i) == 0)
                {
                    return i;
                }
            }

            ExceptionHelpers.ThrowArgument("Table contains no keys");
            return 0;
        }

        /// <summary>
        /// Pairs the key column's name with the parser for that column's values.
        /// </summary>
        public struct TableKeyInfo
        {
            public string KeyColumn { get; }

            public DataTableKeyDeserializer KeyDeserializer { get; }

            public TableKeyInfo(string key, DataTableKeyDeserializer deserializer)
            {
                KeyColumn = key;
                KeyDeserializer = deserializer;
            }
        }

        public static Type GetKeyType(this LiveTable table)
        {
            var index = GetKeyIndex(table);
            return table.GetColumnType(index);
        }

        public static string GetKeyColumn(this LiveTable table)
        {
            var index = GetKeyIndex(table);
            return table.GetColumnName(index);
        }

        /// <summary>
        /// Uses the indexer, so an unlisted key type throws KeyNotFoundException rather than the
        /// argument error that EnsureKeyDeserializer in LiveTableSubscription raises.
        /// </summary>
        public static DataTableKeyDeserializer GetKeyDeserializer(this LiveTable table)
        {
            var type = GetKeyType(table);
            return KeyDeserializers.Deserializers[type];
        }

        /// <summary>
        /// Retrieve type information for symbol, if connection does not support it a 
        /// default will be assumed.
        /// </summary>
        public static async Task<TableKeyInfo> GetTableKeyInfo(this MarketConnection connection, string symbol)
        {
            // Throws an invalid-operation error when the connection lacks the live table facet.
            // The table is awaited before its columns are read. The using declaration disposes it
            // when the method returns, after the key info has been taken.
            var liveTableFacet = connection.AsFacet<LiveTableFacet>();
            if (liveTableFacet == null)
                ExceptionHelpers.ThrowInvalidOperation("Connection does not support the required facet");
            var seriesKey = new SingleSymbolEntity(symbol);
            using var liveTable = liveTableFacet.GetTable(seriesKey, null, CurveVersionLabel.Final, false);
            await liveTable;
            var keyDeserializer = liveTable.GetKeyDeserializer();
            var keyColumn = liveTable.GetKeyColumn();
            return new TableKeyInfo(keyColumn, keyDeserializer);
        }
    }

    public static class KeyDeserializers
    {
        /// <summary>
        /// Each parser is wrapped in a delegate once and reused through the Deserializers map.
        /// </summary>
        private static readonly DataTableKeyDeserializer __dateAndTime = new(DateAndTime);

        /// <summary>
        /// Parses with the current culture, so the same key text can read differently under other
        /// culture settings. Text that does not parse throws.
        /// </summary>
        public static object DateAndTime(string key)
        {
            return DateTime.Parse(key, CultureInfo.CurrentCulture);
        }

        private static readonly DataTableKeyDeserializer __date = new(Date);

        public static object Date(string key)
        {
            return QuadeRex.Date.Parse(key, CultureInfo.CurrentCulture);
        }

        private static readonly DataTableKeyDeserializer __boolean = new(Boolean);
        /// <summary>
        /// bool.Parse accepts true or false in any letter case and throws on anything else.
        /// </summary>
        public static object Boolean(string key)
        {
            return bool.Parse(key);
        }

        private static readonly DataTableKeyDeserializer __int = new(Int);

        /// <summary>
        /// The numeric parsers parse with the current culture. They return null instead of throwing
        /// when the text does not parse, so a bad key becomes a null lookup key.
        /// </summary>
        public static object Int(string key)
        {
            if (!int.TryParse(key, out var result))
            {
                return null;
            }

            return result;
        }

        private static readonly DataTableKeyDeserializer __uint = new(UInt);

        public static object UInt(string key)
        {
            if (!uint.TryParse(key, out var result))
            {
                return null;
            }

            return result;
        }

        private static readonly DataTableKeyDeserializer __short = new(Short);

        public static object Short(string key)
        {
            if (!short.TryParse(key, out var result))
            {
                return null;
            }

            return result;
        }

        private static readonly DataTableKeyDeserializer __long = new(Long);

        public static object Long(string key)
        {
            if (!long.TryParse(key, out var result))
            {
                return null;
            }

            return result;
        }

        private static readonly DataTableKeyDeserializer __double = new(Double);

        public static object Double(string key)
        {
            if (!double.TryParse(key, out var result))
            {
                return null;
            }

            return result;
        }

        private static readonly DataTableKeyDeserializer __string = new(String);

        /// <summary>
        /// Strings need no conversion and are returned as given.
        /// </summary>
        public static object String(string key)
        {
            return key;
        }

        /// <summary>
        /// Keyed by nullable types, so a key column must report, for example, int? to be found; a
        /// column reported as plain int has no entry.
        /// </summary>
        public static Dictionary<Type, DataTableKeyDeserializer> Deserializers { get; } = new Dictionary<Type, DataTableKeyDeserializer>()
        {
            { typeof(string), __string },
            { typeof(QuadeRex.Date?), __date },
            { typeof(bool?), __boolean },
            { typeof(DateTime?), __dateAndTime },
            { typeof(int?), __int },
            { typeof(double?), __double },
            { typeof(uint?), __uint },
            { typeof(short?), __short },
            { typeof(long?), __long },
        };
    }
}
