/*
 * Holds the data behind symbol updates shown in the UI. SymbolDataEntry is one key/value point,
 * and SymbolDataUpdate carries one symbol's entries with a status and message that notify bound
 * views when they change. TableUpdatePack ties a worksheet range to its updates, and it can only
 * be built once that range's marker has been read.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection.Emit;
using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    public class SymbolDataEntry
    {
        public SymbolDataEntry(string key, object value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>
        /// Serialized under the JSON name "tenor", so each entry's key is written as the tenor of
        /// the data point.
        /// </summary>
        [JsonProperty("tenor")]
        public string Key { get; }

        [JsonProperty("value")]
        public object Value { get; set; }
    }

    public class SymbolDataUpdate : System.ComponentModel.INotifyPropertyChanged
    {
        public string Symbol { get; }

        public DateTime OnDate { get; }

        private UpdateStatus _status;

        public List<SymbolDataEntry> Data { get; internal set; }

        public UpdateStatus Status
        {
            get { return _status; }
            // Raises PropertyChanged only when the value really changes, so assigning the same
            // status again triggers no UI refresh.
            set
            {
                if (_status == value) return;
                _status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }

        private string _message;
        public string Message
        {
            get { return _message; }
            set
            {
                // Compared with string equality, so setting an equal message raises no event.
                if (_message == value) return;
                _message = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Message)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True only when a date was passed in. OnDate alone cannot show this, because a missing
        /// date is stored as DateTime.MaxValue.
        /// </summary>
        public bool HasDate { get; }

        public SymbolDataUpdate(string symbol, DateTime? onDate, UpdateStatus updateStatus, string message = "")
        {
            Symbol = symbol;
            HasDate = onDate.HasValue;
            OnDate = onDate ?? DateTime.MaxValue;
            Status = updateStatus;
            Message = message;
        }

        public void SetError(string message)
        {
            // Status is set before message, so listeners get two separate notifications, and the
            // first arrives while the old message is still in place.
            Status = UpdateStatus.Error;
            Message = message;
        }

        public string StatusString
        {
            get
            {
                // Uneditable and Error share the free-text Message, while the other states map to
                // fixed text. Any status not listed falls through to "Internal Error.".
                switch (Status)
                {
                    case UpdateStatus.Ready:
                        return "Ready to update.";
                    case UpdateStatus.InProgress:
                        return "Uploading data...";
                    case UpdateStatus.FetchingKeyInfo:
                        return "Obtaining key info...";
                    case UpdateStatus.Unchanged:
                        return "No changes were made, nothing to update.";
                    case UpdateStatus.Cancelled:
                        return "Cancelled.";
                    case UpdateStatus.Uneditable:
                    case UpdateStatus.Error:
                        return Message;
                    case UpdateStatus.Success:
                        return "Success.";
                }

                return "Internal Error.";
            }
        }
    }

    public class TableUpdatePack
    {
        public Range Table { get; }
        public List<SymbolDataUpdate> Updates { get; }

        public bool TableIncludedInRefresh { get; }

        public TableUpdatePack(Range table, List<SymbolDataUpdate> updates)
        {
            // IncludeInRefresh is copied from the marker once, here. A range without a readable
            // marker makes construction throw, so no pack exists without that flag.
            if (!TableFinder.TryGetMarker(table, out var markerData))
            {
                throw new MarkerFormulaMissingException(table);
            }
            Table = table;
            Updates = updates;
            TableIncludedInRefresh = markerData.IncludeInRefresh;
        }
    }
}
