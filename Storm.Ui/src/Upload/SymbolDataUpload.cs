using System;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;

namespace Storm.Ui.Upload
{
    /// <summary>
    /// The upload of one symbol's edited data from a table: the request it makes and the body it sends.
    /// </summary>
    public abstract class SymbolDataUpload : INotifyPropertyChanged
    {
        protected SymbolDataUpload(TableUploads table, string symbol)
        {
            Table = table;
            Symbol = symbol;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised with the status left when the status changes.
        /// </summary>
        public event Action<SymbolDataUpload, UploadStatus> StatusChanged;

        public TableUploads Table { get; }

        public string Symbol { get; }

        public UploadStatus Status { get; private set; } = UploadStatus.Waiting;

        public string StatusMessage { get; private set; }

        public virtual bool SupportsReason => false;

        public string Reason { get; set; }

        protected abstract AvalancheRequestWithBody<AvalancheKnownFields> MakeRequest(IAvalancheConnection avalancheConnection);

        protected abstract string PrepareBody(TableReader reader, string[] keys);

        protected void SetStatus(UploadStatus status, string message = null)
        {
            var old = Status;
            Status = status;
            StatusMessage = message;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusMessage)));
            if (old != status)
            {
                StatusChanged?.Invoke(this, old);
            }
        }

        /// <summary>
        /// Sends the body read from the table (on the calling, Excel, thread) and waits for the server's answer.
        /// </summary>
        public async Task UploadAsync(IAvalancheConnection connection, TableReader reader, string[] keys, CancellationToken cancellationToken)
        {
            if (Status != UploadStatus.Waiting)
            {
                return;
            }
            if (cancellationToken.IsCancellationRequested)
            {
                SetStatus(UploadStatus.Canceled);
                return;
            }

            SetStatus(UploadStatus.Loading);
            try
            {
                using (var query = MakeRequest(connection).WithBody(PrepareBody(reader, keys)).Select<AvalancheKnownFields>())
                {
                    var answer = query.AsTask();
                    var canceled = Task.Delay(Timeout.Infinite, cancellationToken);
                    if (await Task.WhenAny(answer, canceled) == canceled)
                    {
                        SetStatus(UploadStatus.Canceled);
                    }
                    else if (query.DownloadStatus == DownloadStatus.Done)
                    {
                        SetStatus(UploadStatus.Success);
                    }
                    else
                    {
                        SetStatus(UploadStatus.Error, query.ErrorDescription?.ToString() ?? "Upload failed.");
                    }
                }
            }
            catch (Exception e)
            {
                SetStatus(UploadStatus.Error, e.Message);
            }
        }

        protected static void AppendQuoted(StringBuilder builder, string text)
        {
            builder.Append('"').Append((text ?? string.Empty).Replace("\"", "\"\"")).Append('"');
        }

        protected static void AppendSeparator(StringBuilder builder)
        {
            builder.Append(',');
        }
    }
}
