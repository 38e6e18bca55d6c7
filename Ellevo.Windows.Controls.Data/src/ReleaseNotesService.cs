/*
 * Finds and records release notes for the running version. A load runs TryLoadReleaseNotesAsync
 * inside a send-transaction worker. That method consults a local file of dismissed versions and
 * downloads the main release-notes XML. It then reads a bracketed-id manifest of data sets, drops
 * ids already stored as dismissed in the file store, downloads the rest and merges everything into
 * one ReleaseNotesData. _dismissIds is filled while filtering and later turned into text by
 * SetDismissedDataReleaseNotes for SaveDismissedSets, so those calls follow a load. When a load
 * yields nothing, the worker marks the current version as dismissed locally.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;

using Ellevo.Connectivity;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.AvalancheClient.FileStore;
using Ellevo.Connectivity.AvalancheClient.Structured;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;


using static QuadeRex.Diagnostics.ExceptionHelpers;

#endregion

namespace Ellevo.Windows.Controls.Data
{
    public class ReleaseNotesService
    {
        #region Constants

        static readonly TraceSource __trace = TraceSources.New("ReleaseNotesService");

        /// <summary>
        /// Captures the text between a "[" and the next "]"; ParseManifest also requires the
        /// bracket to open the line.
        /// </summary>
        private static readonly Regex __dataSetManifestRegex = new Regex(@"\[([^]]*)\]");

        #endregion Constants

        #region Fields

        private readonly FileStoreService _fileService;
        /// <summary>
        /// Ids from the last load: those stored as dismissed plus those about to be shown. Cleared
        /// at each load start, and emptied again when no new data set remains, so nothing gets
        /// saved.
        /// </summary>
        private readonly List<string> _dismissIds;

        #endregion Fields

        #region Properties

        public ReleaseNotesServiceSettings Settings { get; }

        #endregion Properties

        #region Methods

        #region Constructors

        public ReleaseNotesService(FileStoreService fileService, ReleaseNotesServiceSettings settings)
        {
            ThrowIfNull(fileService, nameof(fileService));
            ThrowIfNull(settings, nameof(settings));

            _fileService = fileService;
            _dismissIds = new List<string>();

            Settings = settings;
        }

        #endregion Constructors

        #region IO

        /// <summary>
        /// Runs the worker through SendTransactionWindow and returns true only when the transaction
        /// succeeds and notes exist; the out value is null otherwise.
        /// </summary>
        public bool TryLoadReleaseNotes(out ReleaseNotesData releaseNotes, bool showErrorDialog = false)
        {
            var worker = new LoadReleaseNotesWorker(Settings.CurrentVersion, this, _fileService);
            worker.AllowErrorDialog = showErrorDialog;
            bool success = SendTransactionWindow.HandleSendTransactionRequest(worker);

            if (success && worker.ReleaseNotes != null)
            {
                releaseNotes = worker.ReleaseNotes;
                return true;
            }

            releaseNotes = null;
            return false;
        }

        /// <summary>
        /// Null or empty text writes nothing and returns false, which is the case after a load with
        /// no new data sets.
        /// </summary>
        public bool SaveDismissedSets(string dataToBeDismissed)
        {
            if (!string.IsNullOrEmpty(dataToBeDismissed))
            {
                var worker = new WriteFileServiceWorker(dataToBeDismissed, _fileService, Settings.FileServiceCategoryName, Settings.DismissedDataSetsName);
                return SendTransactionWindow.HandleSendTransactionRequest(worker);
            }

            return false;
        }

        #endregion IO

        public bool CheckShouldAttemptToLoadReleaseNotes(Version currentVersion, out Version lastDismissedVersion)
        {
            ThrowIfNull(currentVersion, nameof(currentVersion));

            lastDismissedVersion = null;

            try
            {
                if (!File.Exists(Settings.DismissedNotesVersionPath))
                {
                    return true;
                }
                var lines = File.ReadAllLines(Settings.DismissedNotesVersionPath);
                foreach (var line in lines)
                {
                    Version dismissedVersion;
                    if (Version.TryParse(line.Trim(), out dismissedVersion))
                    {
                        if (currentVersion.Equals(dismissedVersion))
                        {
                            __trace.TraceInformation("Found dismissed version release notes: " + currentVersion.ToString(4) + " - skipping download attept...");
                            return false;
                        }
                        // The highest version reaches the out parameter even when false is
                        // returned.
                        if (lastDismissedVersion == null || dismissedVersion > lastDismissedVersion)
                        {
                            lastDismissedVersion = dismissedVersion;
                        }
                    }
                }
                if (lastDismissedVersion != null && lastDismissedVersion > currentVersion)
                {
                    __trace.TraceInformation("Found newer dismissed version release notes: " + lastDismissedVersion.ToString(4) + " - skipping download attept...");
                    return false;
                }
            }
            catch (Exception ex)
            {
                __trace.TraceError($"Failed to read dissmised release notes.{Environment.NewLine}{ex}");
            }

            return true;
        }

        /// <summary>
        /// Leaves the file alone if any stored line is equal to or above the new version. Otherwise
        /// it replaces the whole file with this one four-part version, so after a write it holds a
        /// single line. File errors are logged, not thrown.
        /// </summary>
        public void SetDismissedReleaseNotes(Version dismissedVersion)
        {
            ThrowIfNull(dismissedVersion, nameof(dismissedVersion));

            var dismissedVersionStr = dismissedVersion.ToString(4);
            __trace.TraceInformation("Setting dismissed version release notes: " + dismissedVersionStr);

            try
            {
                if (File.Exists(Settings.DismissedNotesVersionPath))
                {
                    Version existingHighestDismissedVersion = null;
                    var lines = File.ReadAllLines(Settings.DismissedNotesVersionPath);
                    foreach (var line in lines)
                    {
                        Version dismissedVersionKey;
                        if (Version.TryParse(line.Trim(), out dismissedVersionKey))
                        {
                            if (dismissedVersionKey >= dismissedVersion)
                            {
                                return;
                            }
                            if (existingHighestDismissedVersion == null || dismissedVersionKey > existingHighestDismissedVersion)
                            {
                                existingHighestDismissedVersion = dismissedVersionKey;
                            }
                        }
                    }
                    // Reached only when every parsed line is below the new version, including when
                    // none parse.
                    if (existingHighestDismissedVersion == null || existingHighestDismissedVersion < dismissedVersion)
                    {
                        File.WriteAllText(Settings.DismissedNotesVersionPath, dismissedVersionStr);
                        __trace.TraceInformation("Updated dismissed version release notes to: " + dismissedVersionStr);
                    }
                }
                else
                {
                    File.WriteAllText(Settings.DismissedNotesVersionPath, dismissedVersionStr);
                }
            }
            catch (Exception ex)
            {
                __trace.TraceError($"Failed to read dissmised release notes.{Environment.NewLine}{ex}");
            }
        }

        /// <summary>
        /// Main notes are downloaded only when the check allows it, but data sets are fetched
        /// regardless. With no data sets the main notes, possibly null, are returned unchanged.
        /// Otherwise the merging constructor is used, so data sets alone can produce notes. An
        /// exception from the main download propagates and skips the data sets.
        /// </summary>
        public async Task<ReleaseNotesData> TryLoadReleaseNotesAsync(Version currentVersion, FileStoreService fileService)
        {
            ThrowIfNull(fileService, nameof(fileService));
            
            _dismissIds.Clear();

            ReleaseNotesData releaseNotes = null;
            Version lastDismissedVersion;
            if (CheckShouldAttemptToLoadReleaseNotes(currentVersion, out lastDismissedVersion))
            {
                releaseNotes = await LoadReleaseNotesManifestAsync(currentVersion, lastDismissedVersion);
            }

            var dataSets = await LoadDataSetManifestAsync(currentVersion, fileService);
            if (dataSets.IsEmpty())
                return releaseNotes;
            return new ReleaseNotesData(dataSets, currentVersion, releaseNotes);
        }

        /// <summary>
        /// Uses default credentials, the configured proxy for that address and the application's
        /// user agent.
        /// </summary>
        HttpWebRequest CreateRequest(Uri requestUri)
        {
            var request = (HttpWebRequest)WebRequest.Create(requestUri);
            request.UseDefaultCredentials = true;
            request.Proxy = ProxySettings.GetProxy(requestUri, TraceSwitches.AvalancheTraffic.Level);
            request.UserAgent = HttpSettings.GetUserAgent();
            return request;
        }

        /// <summary>
        /// Resolves the file name against the manifest location, waits up to the configured timeout
        /// and parses the body as XML with whitespace kept. Errors are logged and rethrown; no XML,
        /// or a non-"notes" root, gives null.
        /// </summary>
        private async Task<ReleaseNotesData> LoadReleaseNotesManifestAsync(Version currentVersion, Version lastDismissedVersion)
        {
            try
            {
                var fileUri = new Uri(Settings.ReleaseNotesManifestLocation, Settings.ReleaseNotesFileName);
                HttpWebRequest request = CreateRequest(fileUri);
                var asyncResult = request.BeginGetResponse(null, null);
                await asyncResult.WaitResultAsync(Settings.TimeoutInMilis);

                using (var response = (HttpWebResponse)request.EndGetResponse(asyncResult))
                {
                    
                    // From the retrieved content, create an in-memory XML tree so we can then pass it to
                    // the one of the FromXml(XElement,...) functions for processing.
                    var xmlResponse = await response.ReadXmlResponseAsync(loadOptions: LoadOptions.PreserveWhitespace);

                    if (xmlResponse != null)
                    {
                        return ReleaseNotesData.FromXml(xmlResponse, currentVersion, lastDismissedVersion);
                    }
                }
            }
            catch (Exception ex)
            {
                __trace.TraceError($"Unable to get {Settings.ReleaseNotesFileName}{Environment.NewLine}{ex}");
                throw;
            }

            return null;
        }

        /// <summary>
        /// One id per line, each with a newline; an empty list gives an empty string, which
        /// SaveDismissedSets declines to write.
        /// </summary>
        public string SetDismissedDataReleaseNotes()
        {
            var builder = new StringBuilder();
            _dismissIds.ForEach(id =>
            {
                builder.AppendLine(id);
            });
            return builder.ToString();
        }

        /// <summary>
        /// Removes every id in the stored dismissed file from the given dictionary and returns what
        /// remains. Stored lines go into _dismissIds; remaining ids are added too, or the list is
        /// cleared if none remain. Non-text content leaves the manifest unchanged. A missing stored
        /// file returns the whole manifest with all ids passed to _dismissIds; other file-store
        /// errors and other exceptions give null.
        /// </summary>
        private async Task<Dictionary<string, string> > GetAppropriateDataSetReleasesFromManifest(Dictionary<string, string> manifest, FileStoreService fileService)
        {
            if (manifest == null)
            {
                return null;
            }

            try
            {
                var response = await fileService.ReadFileAsync(Settings.FileServiceCategoryName, Settings.DismissedDataSetsName);
                var data = response.Data as string;
                if (response.ContentType == StoredFileContentType.Text)
                {
                    using (var reader = new StringReader(data))
                    {
                        string line;
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            _dismissIds.Add(line);
                            if (manifest.ContainsKey(line))
                            {
                                manifest.Remove(line);
                            }
                        }
                    }
                }

                // Example: stored ids a and b against manifest ids b and c leave c, and the list
                // becomes a, b, c.
                if (manifest.Keys.Any()) //Store list of dismissed Ids so they can be saved later
                {
                    foreach (var key in manifest.Keys)
                    {
                        _dismissIds.Add(key);
                    }
                }
                else
                {
                    _dismissIds.Clear();
                }

                return manifest;
            }
            catch (FileStoreServiceErrorMessageException ex)
            {
                if (ex.ErrorCode == FileStoreServiceErrorCode.DataNotFoundDisk)
                {
                    __trace.TraceInformation($"{Settings.DismissedDataSetsName} doesn't exist yet, nothing to dismiss.{Environment.NewLine}{ex}");
                    manifest.Keys.Iter(_dismissIds.Add);
                    return manifest; //Sending back usable data, no read file exception on first run, all sets to be downloaded
                }

            }
            catch (Exception ex)
            {
                __trace.TraceError($"{Settings.DismissedDataSetsName} doesn't exist yet, nothing to dismiss.{Environment.NewLine}{ex}");
            }

            return null;
        }

        /// <summary>
        /// Parse manifest file.
        /// 
        /// Each line of the file has the following format:
        /// [{id of block}] {link}
        /// </summary>
        /// <returns>Dictionary, where key - is the block id, value is the link</returns>
        private async Task <Dictionary<string, string> > ParseManifest()
        {
            var map = new Dictionary<string, string>();

            try
            {
                var fileUri = new Uri(Settings.DataSetsBaseLocation, Settings.DataSetsManifestName);
                HttpWebRequest request = CreateRequest(fileUri);
                var asyncResult = request.BeginGetResponse(null, null);
                await asyncResult.WaitResultAsync(Settings.TimeoutInMilis);

                using (var response = (HttpWebResponse)request.EndGetResponse(asyncResult))
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        var idTag = __dataSetManifestRegex.Match(line);
                        // Lines without a bracketed id at their very start are skipped.
                        if (!idTag.Success || idTag.Index != 0)
                        {
                            continue;
                        }
                        var key = idTag.Groups[1].Value;
                        // The rest of the line after the id and its two brackets, trimmed: "[abc]
                        // notes/abc.xml" gives key "abc" and value "notes/abc.xml".
                        var value = line.Substring(key.Length + 2).Trim();
                        if (!Uri.IsWellFormedUriString(value, UriKind.Absolute))
                        {
                            // Relative links are joined to the base location by plain string
                            // concatenation, so any separator must come from the base location's
                            // text.
                            value = Settings.DataSetsBaseLocation.ToString() + value;
                        }

                        // A repeated id makes Add throw, which the general handler turns into a
                        // null result for the whole manifest.
                        map.Add(key, value);
                    }
                    return map;
                }
            }
            catch (WebException ex)
            {
                __trace.TraceError($"{Settings.DataSetsManifestName} not found{Environment.NewLine}{ex}");
                return null;
            }
            catch (Exception ex)
            {
                __trace.TraceError($"Unable to get {Settings.DataSetsManifestName}{Environment.NewLine}{ex}");
                return null;
            }
        }

        /// <summary>
        /// Downloads each remaining data-set link in turn; a failed download or parse is logged and
        /// skipped so the others still load. Returns an empty sequence, not null, when nothing
        /// loads.
        /// </summary>
        private async Task<IEnumerable<ReleaseNotesData>> LoadDataSetManifestAsync(Version current, FileStoreService fileService)
        {
            var manifest = await ParseManifest();

            manifest = await GetAppropriateDataSetReleasesFromManifest(manifest, fileService);

            if (manifest.IsEmpty())
            {
                return EmptyEnumerable<ReleaseNotesData>.Instance;
            }

            List<ReleaseNotesData> result = null;

            
            //We need only links to the datasets
            foreach (var item in manifest.Values)
            {
                try
                {
                    var fileUri = new Uri(item);
                    HttpWebRequest request = CreateRequest(fileUri);
                    var asyncResult = request.BeginGetResponse(null, null);
                    await asyncResult.WaitResultAsync(Settings.TimeoutInMilis);

                    using (var response = (HttpWebResponse)request.EndGetResponse(asyncResult))
                    {
                        // From the retrieved content, create an in-memory XML tree so we can then pass it to
                        // FromXml(XElement,...) for processing.
                        var xmlResponse = await response.ReadXmlResponseAsync(loadOptions: LoadOptions.PreserveWhitespace);
                        if (xmlResponse != null)
                        {
                            // The id is found by a reverse lookup on the link, so ids sharing a
                            // link all get the first match's id.
                            var key = manifest.FirstOrDefault(kvp => kvp.Value == item).Key;
                            var dataSet = ReleaseNotesData.FromXml(xmlResponse, current, key);
                            if (dataSet != null)
                            {
                                if (result == null)
                                {
                                    result = new List<ReleaseNotesData>();
                                }
                                result.Add(dataSet);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    __trace.TraceError($"Unable to get {Settings.DataSetsManifestName}{Environment.NewLine}{ex}");
                    continue;
                }
            }

            return result ?? EmptyEnumerable<ReleaseNotesData>.Instance;
        }
        #endregion Methods

        /// <summary>
        /// Holds the loaded notes so TryLoadReleaseNotes can read them after the transaction.
        /// </summary>
        sealed class LoadReleaseNotesWorker : SendServiceWorker
        {
            readonly Version _version;
            readonly FileStoreService _fileStoreService;
            ReleaseNotesService _releaseNotesService;
            ReleaseNotesData _releaseNotes;

            public LoadReleaseNotesWorker(Version version, ReleaseNotesService releaseNotesService, FileStoreService fileStoreService)
            {
                this._version = version;
                this._releaseNotesService = releaseNotesService;
                this._fileStoreService = fileStoreService;
            }

            public ReleaseNotesData ReleaseNotes => this._releaseNotes;
            
            public bool AllowErrorDialog { get; set; }

            public async Task<bool> Send(SendTransactionHost transactionHost, CancellationToken cancellationToken)
            {
                // Cancellation is checked only before the load starts.
                cancellationToken.ThrowIfCancellationRequested();

                transactionHost.SetOperationText("Loading release notes...");
                this._releaseNotes = await this._releaseNotesService.TryLoadReleaseNotesAsync(this._version, this._fileStoreService);

                // No notes records this version as dismissed, so later checks skip the main
                // download for it.
                if (_releaseNotes == null)
                {
                    this._releaseNotesService.SetDismissedReleaseNotes(this._version);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Writes the dismissed data-set ids under the configured category and file name and never
        /// asks for an error dialog.
        /// </summary>
        sealed class WriteFileServiceWorker : SendServiceWorker
        {
            readonly string _dataToBeDismissed;
            readonly FileStoreService _fileService;            
            string _categoryName;            
            string _fileName;

            public WriteFileServiceWorker(string dataToBeDismissed, FileStoreService fileService, string categoryName, string fileName)
            {
                ThrowIfNull(fileService, nameof(fileService));
                ThrowIfNull(fileService, nameof(categoryName));
                ThrowIfNull(fileService, nameof(fileName));

                _fileService = fileService;
                _dataToBeDismissed = dataToBeDismissed;
                _categoryName = categoryName;
                _fileName = fileName;
            }

            public bool AllowErrorDialog => false;

            public async Task<bool> Send(SendTransactionHost transactionHost, CancellationToken cancellationToken)
            {
                transactionHost.SetOperationText("Making sure not to bother you with this again...");
                var response = await _fileService.WriteFileAsync(_categoryName, _fileName, _dataToBeDismissed, cancellationToken: cancellationToken);
                // Success means the store's response carries string data.
                return response.Data is string;
            }
        }
    }
}
