namespace Storm.Ui
{
    using System;
    using System.Globalization;
    using System.Threading;
    using System.Threading.Tasks;
    using Ellevo.Connectivity.AvalancheClient;
    using Ellevo.Connectivity.IpcClient;
    using Newtonsoft.Json;
    using QuadeRex.Authentication;
    using LiveTableExtensions = Storm.LiveTableExtensions;

    /// <summary>
    /// Uploads a symbol's edited data (<see cref="SymbolDataUpdate"/>) to its table on the server.
    /// </summary>
    internal static class UpdateManager
    {
        /// <summary>
        /// Sends the update's entries as JSON to the server's data upload for the symbol (and its date, when it has one).
        /// A key the symbol's key column cannot read fails the upload; so does the server's error. Canceling ends the wait.
        /// </summary>
        public static async Task UpdateSymbolDataAsync(string server, string environmentId, AuthData authData, SymbolDataUpdate update,
                                                       LiveTableExtensions.TableKeyInfo keyInfo, CancellationToken token)
        {
            foreach (var entry in update.Data)
            {
                object key;
                try
                {
                    key = keyInfo.KeyDeserializer?.Invoke(entry.Key) ?? entry.Key;
                }
                catch (FormatException)
                {
                    key = null;
                }
                if (key == null)
                    throw new InvalidOperationException($"'{entry.Key}' is not a valid {keyInfo.KeyColumn}.");
            }

            var connection = new AvalancheConnection(server, authData, null, environment: environmentId);
            var symbol = update.Symbol;
            var onDate = update.OnDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            using (var query = connection.UploadTable()
                                         .Where(fields => fields.Symbol == symbol)
                                         .WhereIf(update.HasDate, fields => fields.OnDate == onDate)
                                         .WithBody(JsonConvert.SerializeObject(update.Data))
                                         .Select<AvalancheKnownFields>())
            {
                var answer = query.AsTask();
                var canceled = Task.Delay(Timeout.Infinite, token);
                if (await Task.WhenAny(answer, canceled) == canceled)
                    token.ThrowIfCancellationRequested();
                if (query.DownloadStatus != DownloadStatus.Done)
                    throw new Exception(query.ErrorDescription?.ToString() ?? "Upload failed.");
            }
        }
    }
}
