using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The daily bars of a symbol up to the end of a year, kept in a file of the user data folder: bars of past years
    /// don't change, so a daily series reads them from here instead of asking the server again. One file per symbol
    /// (with its options), field list and year: a header line of the field names, then a line per bar (time, then
    /// each field's value), values escaped.
    /// </summary>
    internal static class TimeSeriesCache
    {
        private const string __folder = "DailyCache";

        internal sealed class CachedData : IDisposable
        {
            public CachedData(CustomFieldsStorage storage)
            {
                Storage = storage;
            }

            public CustomFieldsStorage Storage { get; }

            public void Dispose() { }
        }

        /// <summary>The bars saved for the symbol and fields up to the end of <paramref name="lastYear"/>, or null.</summary>
        public static Task<CachedData> Load(SymbolData symbol, IEnumerable<Field> fields, int lastYear)
        {
            var fieldList = fields.ToList();
            var path = GetPath(symbol, fieldList, lastYear);
            return Task.Run(() =>
            {
                try
                {
                    if (!File.Exists(path))
                        return null;

                    var lines = File.ReadAllLines(path);
                    if (lines.Length == 0 || lines[0] != GetHeader(fieldList))
                        return null;

                    var storage = new CustomFieldsStorage(fieldList, lines.Length - 1);
                    var serializers = CustomFieldsStorage.GetFieldSerializers(fieldList, CultureInfo.InvariantCulture).ToArray();
                    for (var row = 1; row < lines.Length; row++)
                    {
                        var values = lines[row].Split('\t');
                        var index = storage.Count;
                        storage.Add(new DateTime(long.Parse(values[0], CultureInfo.InvariantCulture)));
                        for (var i = 0; i < serializers.Length; i++)
                        {
                            storage.Add<object>(i, null);
                            serializers[i].DeserializeTo(storage, index, Uri.UnescapeDataString(values[i + 1]));
                        }
                    }
                    return new CachedData(storage);
                }
                catch (Exception ex)
                {
                    TraceExt.TraceWarning(nameof(TimeSeriesCache), "Failed to read cached daily bars of " + symbol.Symbol + ": " + ex.Message);
                    return null;
                }
            });
        }

        /// <summary>Saves the bars of the symbol up to the end of <paramref name="lastYear"/>.</summary>
        public static void Save(SymbolData symbol, CustomFieldsStorage storage, int lastYear)
        {
            var fieldList = storage.Fields.ToList();
            var serializers = CustomFieldsStorage.GetFieldSerializers(fieldList, CultureInfo.InvariantCulture).ToArray();
            var text = new StringBuilder(GetHeader(fieldList)).AppendLine();
            for (var index = 0; index < storage.Count; index++)
            {
                text.Append(storage[index].Ticks.ToString(CultureInfo.InvariantCulture));
                foreach (var serializer in serializers)
                    text.Append('\t').Append(Uri.EscapeDataString(serializer.SerializeFrom(storage, index) ?? string.Empty));
                text.AppendLine();
            }

            try
            {
                File.WriteAllText(GetPath(symbol, fieldList, lastYear), text.ToString());
            }
            catch (Exception ex)
            {
                TraceExt.TraceWarning(nameof(TimeSeriesCache), "Failed to save daily bars of " + symbol.Symbol + ": " + ex.Message);
            }
        }

        private static string GetHeader(IEnumerable<Field> fields) => "time\t" + string.Join("\t", fields.Select(f => f.Name));

        private static string GetPath(SymbolData symbol, IEnumerable<Field> fields, int lastYear)
        {
            var key = symbol + "|" + GetHeader(fields);
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
            return MvEnvironment.GetUserFilePath(Path.Combine(__folder, hash + "_" + lastYear.ToString(CultureInfo.InvariantCulture) + ".txt"));
        }
    }
}
