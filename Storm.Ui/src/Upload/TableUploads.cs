using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using Storm.DataSource;

namespace Storm.Ui.Upload
{
    /// <summary>
    /// The uploads of one table found by its marker cell: what kind of table it is, the range read and one upload per
    /// symbol. Symbol-properties tables upload one symbol a column (<see cref="PropertiesDataUpload"/>).
    /// </summary>
    public sealed class TableUploads
    {
        private TableUploads(Range starCell, UploadableTableType type, TableReader reader)
        {
            StarCell = starCell;
            Type = type;
            TableRange = InitialTableRange = reader.TableRange;
            Uploads = CreateUploads(reader).ToArray();
            Status = Uploads.Count > 0 ? UploadStatus.Waiting : UploadStatus.Error;
        }

        public Range StarCell { get; }

        public UploadableTableType Type { get; }

        public Range InitialTableRange { get; }

        public Range TableRange { get; set; }

        public UploadStatus Status { get; }

        public IReadOnlyList<SymbolDataUpload> Uploads { get; }

        /// <summary>
        /// The first and last dates of a history table's edited rows; null for other tables.
        /// </summary>
        public DateTime? DateFrom { get; }

        public DateTime? DateTo { get; }

        /// <summary>
        /// Reads the table whose marker formula is in the first cell of <paramref name="range"/> (the table's own size when
        /// the range is that one cell); false when no table there can be uploaded.
        /// </summary>
        public static bool ReadFrom(Range range, out TableUploads tableUploads)
        {
            tableUploads = null;
            var starCell = range.FirstCell();
            if (!TableFinder.TryGetFormula(starCell, out var formula, out _))
                return false;

            switch (formula)
            {
                case GvTableFormula.SymbolProperties:
                    tableUploads = new TableUploads(starCell, UploadableTableType.SymbolProperties, SymbolPropertiesTableReader.From(range));
                    return true;
                default:
                    return false;
            }
        }

        public Task UploadAsync(ConnectionSet connections, CancellationToken cancellationToken)
        {
            var reader = CreateReader(TableRange);
            var keys = reader.GetKeyColumn(CellTransformers.Value2).Select(k => Convert.ToString(k, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty).ToArray();
            return Task.WhenAll(Uploads.Select(u => u.UploadAsync(connections.AvalancheConnection, reader, keys, cancellationToken)).ToArray());
        }

        private TableReader CreateReader(Range range)
        {
            return Type == UploadableTableType.SymbolProperties ? SymbolPropertiesTableReader.From(range) : null;
        }

        private IEnumerable<SymbolDataUpload> CreateUploads(TableReader reader)
        {
            if (reader is SymbolPropertiesTableReader properties)
            {
                var symbols = properties.GetTableHeaders(CellTransformers.Value2);
                for (int i = 0; i < symbols.Count; i++)
                {
                    yield return new PropertiesDataUpload(this, symbols[i]?.ToString(), new FieldColumn(i));
                }
            }
        }
    }
}
