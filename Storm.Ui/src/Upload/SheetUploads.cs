using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Storm.Ui.Upload
{
    /// <summary>
    /// The tables of one sheet whose edits are uploaded, with the uploads of all their symbols and how many stand in
    /// each state.
    /// </summary>
    public sealed class SheetUploads
    {
        private readonly Dictionary<UploadProperty, int> _counts = new Dictionary<UploadProperty, int>();

        public SheetUploads(string name, IEnumerable<TableUploads> tableUploads)
        {
            Name = name;
            TableUploads = tableUploads.ToArray();
            SymbolUploads = new ObservableCollection<SymbolDataUpload>(TableUploads.SelectMany(t => t.Uploads));
            foreach (var upload in SymbolUploads)
            {
                Count(upload.Status, 1);
                upload.StatusChanged += OnStatusChanged;
            }
        }

        public event UploadStatsChangedHandler UploadStatsChanged;

        public string Name { get; }

        public IReadOnlyList<TableUploads> TableUploads { get; }

        public ObservableCollection<SymbolDataUpload> SymbolUploads { get; }

        public int GetCount(UploadProperty property) => _counts.TryGetValue(property, out var count) ? count : 0;

        public override string ToString() => Name;

        private void OnStatusChanged(SymbolDataUpload upload, UploadStatus oldStatus)
        {
            Count(oldStatus, -1);
            Count(upload.Status, 1);
        }

        private void Count(UploadStatus status, int delta)
        {
            var property = status switch
            {
                UploadStatus.Loading => UploadProperty.Loading,
                UploadStatus.Success => UploadProperty.Successfull,
                UploadStatus.Error => UploadProperty.Failed,
                UploadStatus.Canceled => UploadProperty.Canceled,
                _ => UploadProperty.Waiting
            };
            var old = GetCount(property);
            _counts[property] = old + delta;
            UploadStatsChanged?.Invoke(this, property, old, old + delta);
        }
    }
}
