/*
 * Records telemetry events as JSON arrays in per-user log files and uploads them gzip-compressed.
 * The constructor reads the config JSON and starts the background writer loop. It then registers
 * WPF class handlers for the routed events listed in the tracked-events JSON. Each raised event
 * becomes a UIEvent that Trace serializes on the caller's thread and queues. The writer loop
 * drains the queue into the current file; once the file's age or size passes the configured limit,
 * it closes the file, uploads every pending file through Send and opens a new one. Dispose cancels
 * the token the loop polls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Shapes;
using QuadeRex;
using QuadeRex.Diagnostics;
using QuadeRex.Reflection;
using Ellevo.Presentation;
using Newtonsoft.Json;

namespace Ellevo.Windows.Controls.Data.Telemetry
{
    public class Logger : ITelemetryLogger, IDisposable, ReflectionUtilities.ITypeResolver
    {
        private const string __logFileExtension = ".log";
        private readonly LoggerHelper _loggerHelper;
        private readonly string _prefix;
        private readonly Task _writerTask;

        /// <summary>
        /// Each entry pairs the already-serialized JSON with its event. The writer writes the
        /// string and uses the event only to classify it as the start marker or a UI event.
        /// </summary>
        private readonly ConcurrentQueue<(string, ITelemetryEvent)> _queue = new ConcurrentQueue<(string, ITelemetryEvent)>();

        /// <summary>
        /// The same folder is written by the writer, cleaned at startup and scanned by Send for
        /// files to upload.
        /// </summary>
        private readonly string _logsDir = MvEnvironment.GetUserFolderPath("Telemetry", true);
        private readonly string _userAgent;
        private readonly HttpClient _httpClient = MvNet.SharedHttpClient;

        private CancellationToken _token;
        private CancellationTokenSource _tokenSource = new CancellationTokenSource();

        /// <summary>
        /// Only the three JsonProperty members are read from the config JSON. With SendFrequencyMin
        /// 30 and MaxFileSizeMB 5, the derived limits are 1 800 000 ms and 5 242 880 bytes. The -1
        /// defaults make both limits negative, and Send then returns without uploading.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        private class LoggerConfig
        {
            [JsonProperty]
            public string Server { get; set; } = "https://usage.example/UsageTracking.UploadData";
            [JsonProperty]
            public int SendFrequencyMin { get; set; } = -1;
            [JsonProperty]
            public int MaxFileSizeMB { get; set; } = -1;
            public int MaxFileSize => MaxFileSizeMB * 1024 * 1024;
            /// <summary>
            /// Converted to milliseconds to match the Environment.TickCount values that
            /// LogFileWriter compares against.
            /// </summary>
            public int SendFrequency => SendFrequencyMin * 60 * 1000;
        }

        private struct EventData
        {
            public string Name { get; set; }
            public int Active { get; set; }
            public string Type { get; set; }
        }

        /// <summary>
        /// Shape of one tracked-events JSON entry: Element is a full type name, and each
        /// RoutedEvents item names a static RoutedEvent field. Type is another type to search when
        /// Element's type lacks that field, and an Active of 0 skips the item.
        /// </summary>
        private struct TrackedElementEventData
        {
            public string Element { get; set; }
            public List<EventData> RoutedEvents { get; set; }
        }

        private 
        LoggerConfig _config;
        /// <summary>
        /// Set to 1 by the first Dispose call through Interlocked, so disposal work runs once.
        /// </summary>
        private int _disposed;

        /// <summary>
        /// The prefix is the user agent up to the first '/', so "Tool/abc" gives "Tool"; it names
        /// log files and filters uploads. The config is parsed before the writer starts because the
        /// writer's first step, Send, reads _config.
        /// </summary>
        public Logger(string userAgent, string trackedEvents, string config, ReflectionUtilities.ITypeResolver typeResolver, ILoggerHelper externalHelper)
        {
            _prefix = userAgent.Split('/')[0];
            _token = _tokenSource.Token;
            _userAgent = userAgent;
            ParseLoggerConfig(config);
            _writerTask = Task.Factory.StartNew(WriteToFile, _token).Unwrap();
            _loggerHelper = new LoggerHelper { ExternalHelper = externalHelper};
            RegisterConfiguratedEvents(trackedEvents, typeResolver);
        }

        /// <summary>
        /// On malformed JSON, _config stays null, which disables uploads and file rotation; the
        /// error is only traced.
        /// </summary>
        private void ParseLoggerConfig(string config)
        {
            try
            {
                _config = JsonConvert.DeserializeObject<LoggerConfig>(config);
            }
            catch(Exception e)
            {
                System.Diagnostics.Trace.TraceWarning("Could not read Telemetry logger config, error: " + e.Message);
            }
        }

        /// <summary>
        /// Maps a type name's namespace prefix to an assembly known to hold such types, for example
        /// "System.Windows.Controls.Button" to the assembly declaring Button. More specific
        /// prefixes are tested before "System.Windows", and the ActionImportance namespace before
        /// the AboutBox one. Otherwise the shorter prefix would also match and return the wrong
        /// assembly.
        /// </summary>
        public Assembly FindAssembly(string elementName)
        {
            if(string.IsNullOrEmpty(elementName))
                    return null;

                if(elementName.StartsWith("System.Windows.Controls") == true) 
                    return typeof(System.Windows.Controls.Button).Assembly;

                if(elementName.StartsWith("System.Windows.Documents") == true) 
                    return typeof(System.Windows.Documents.Adorner).Assembly;

                if(elementName.StartsWith("System.Windows.Shapes") == true) 
                    return typeof(Shape).Assembly;

                if(elementName.StartsWith("System.Windows.Navigation") == true) 
                    return typeof(BaseUriHelper).Assembly;

                if (elementName.StartsWith("Ellevo.Windows.Controls.Data") == true) 
                    return typeof(ActionImportance).Assembly;

                if (elementName.StartsWith("Ellevo.Windows.Controls") == true) 
                    return typeof(AboutBox).Assembly;

                if (elementName.StartsWith("System.Windows") == true) 
                    return typeof(Window).Assembly;

            return null;
        }

        /// <summary>
        /// This class's own mapping is tried first, then the caller's resolver, which may be null.
        /// </summary>
        private Assembly FindAssembly(string elementName, ReflectionUtilities.ITypeResolver typeResolver)
        {
            return FindAssembly(elementName) ?? typeResolver?.FindAssembly(elementName);
        }

        /// <summary>
        /// Assembly.GetType returns null for an unknown name, so an unresolved type gives null
        /// rather than an exception.
        /// </summary>
        private Type GetType(string typeName, ReflectionUtilities.ITypeResolver typeResolver)
        {
            return FindAssembly(typeName, typeResolver)?.GetType(typeName);
        }

        /// <summary>
        /// For each active item, the RoutedEvent is looked up as a static field first on the
        /// element type, then on the item's Type. The handler is always registered against the
        /// element type. Any exception, including from malformed or null JSON, stops the rest of
        /// the list and is traced; handlers already registered stay in place.
        /// </summary>
        private void RegisterConfiguratedEvents(string events, ReflectionUtilities.ITypeResolver typeResolver)
        {
            try
            {
                var data = JsonConvert.DeserializeObject<List<TrackedElementEventData>>(events);
                foreach(var element in data)
                {
                    var elementType = GetType(element.Element, typeResolver);

                    foreach (var @event in element.RoutedEvents)
                    {
                        if(@event.Active == 0)
                            continue;

                        var re = (elementType?.GetFieldRecursive(@event.Name)?.GetValue(null) as RoutedEvent) ??
                            (GetType(@event.Type, typeResolver)?.GetFieldRecursive(@event.Name)?.GetValue(null) as RoutedEvent);

                        if(re != null && elementType != null) 
                            RegisterClassHandler(elementType, re);
                        else
                            TraceSources.TraceWarning(__trace, $"Could not register event handler for {element.Element} {@event.Name}");
                    }
                }
            }
            catch(Exception e)
            {
                TraceSources.TraceWarning(__trace, "Could not register event handlers, error: " + e.Message);
            }
        }

        /// <summary>
        /// handledEventsToo is true, so the handler also sees events that another handler marked
        /// handled. EventManager cannot remove a class handler, so it stays registered after
        /// Dispose and keeps this Logger reachable.
        /// </summary>
        public void RegisterClassHandler(Type forClass, RoutedEvent routedEvent)
        {
            // align handledEventsToo option to generic Logger handledEventsToo
            EventManager.RegisterClassHandler(forClass, routedEvent, new RoutedEventHandler(RoutedEventArgsHandler), true);
        }

        private void RoutedEventArgsHandler(object sender, RoutedEventArgs e)
        {
            Trace(new UIEvent
            {
                EventArgs = e,
                Sender = sender,
                LoggerHelper = _loggerHelper
            });
        }

        private static readonly TraceSource __trace = TraceSources.New("Telemetry");

        ~Logger()
        {
            Dispose(false);
        }

        /// <summary>
        /// CompareExchange lets only the first caller, even among concurrent callers, run
        /// Dispose(true) and suppress the finalizer.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _disposed, 1, 0) == 0)
            {
                try
                {
                    Dispose(true);
                }
                finally
                {
                    GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// The token source is swapped to null before it is cancelled, so a second pass, such as
        /// from the finalizer, skips Cancel and Dispose. The writer loop sees the cancellation at
        /// the start of its next cycle, writes what is queued, then closes the file.
        /// </summary>
        protected void Dispose(bool isDisposing)
        {
            var tokenSource = _tokenSource;
            _tokenSource = null;
            // Maybe null if calling this a second time.
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                tokenSource.Dispose();
            }

            // maybe null if shutting down unexpectedly.
            _writerTask?.Wait();
        }

        /// <summary>
        /// Serialization runs on the caller's thread, which is the UI thread for routed events, so
        /// the writer only does file I/O. If ToJson throws, a TelemetryErrorEvent describing the
        /// failure is queued in place of the event.
        /// </summary>
        public void Trace(ITelemetryEvent tevent)
        {
            if (tevent.ShouldLog())
            {
                try
                {
                    var s = tevent.ToJson();
                    _queue.Enqueue((s, tevent));
                }
                catch (Exception e)
                {
                    TraceSources.TraceError(__trace, string.Format("Failed to trace event due to {0}{1}", Environment.NewLine, e));
                    var te = new TelemetryErrorEvent
                    {
                        Description = string.Format("Could not serialize TelemetryEvent. Exception {0}, event: {1}", e.Message, tevent)
                    };
                    // We aren't in error state so this shouldn't be possible. If it happens, its a problem.
                    _queue.Enqueue((te.ToJson(), te));
                }
            }
        }

        /// <summary>
        /// Computed anew on every access from the folder and the prefix, so each rotation asks
        /// LogHelper for a fresh name.
        /// </summary>
        private string FileName => LogHelper.EnsureUniqueLogFileName(_logsDir, LogHelper.GetLogFileName(_prefix));

        /// <summary>
        /// Before opening its own file, the loop cleans outdated logs and uploads files left by
        /// earlier runs. Each cycle drains the queue, flushes only if something was written, waits
        /// 100 ms, checks for cancellation and then rotates the file if needed.
        /// </summary>
        private async Task WriteToFile()
        {
            LogHelper.CleanOutdatedLogs(_logsDir, _prefix);
            await Send();

            var fileStream = LogFileWriter.Create(FileName);

            // Set by the first StartLoggingUIEvents dequeued and never cleared. UI events dequeued
            // before it are dropped, and the marker itself is never written.
            var logUIEvents = false;
            while (true)
            {
                var cancelled = _token.IsCancellationRequested;
                var flush = false;
                while (_queue.TryDequeue(out var result))
                {
                    if (result.Item2.IsStartLoggingEvent())
                    {
                        logUIEvents = true;
                        continue;
                    }

                    if(!logUIEvents)
                        if (result.Item2.IsUIEvent())
                            continue;

                    // When file creation failed, fileStream is null and the dequeued events are
                    // not written anywhere.
                    try
                    {
                        await (fileStream?.WriteLine(result.Item1) ?? Task.CompletedTask);
                        flush = true;
                    }
                    catch (Exception e)
                    {
                        TraceSources.TraceWarning(__trace, "Could not write Telemetry log line, error: " + e.Message);
                    }
                }

                if (flush)
                    fileStream?.Flush();

                await Task.Delay(100);

                // Cancellation is read before the drain, so events queued before it was requested
                // are written before the file is closed.
                if (cancelled)
                {
                    fileStream?.Dispose();
                    return;
                }

                // Without a config the file is never rotated and a failed creation is never
                // retried; with a config, a failed creation is retried every cycle.
                if (_config != null)
                {
                    if (fileStream != null)
                    {
                        if (_config.SendFrequency > 0 && _config.MaxFileSize > 0 && fileStream.IsReadyToSend(_config.MaxFileSize, _config.SendFrequency))
                        {
                            // The file is closed first so its closing bracket is written before
                            // Send reads the folder.
                            fileStream.Dispose();
                            await Send();
                            fileStream = LogFileWriter.Create(FileName);
                        }
                    }
                    else
                    {
                        fileStream = LogFileWriter.Create(FileName);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one JSON array per file: '[' on open, the first event bare, each later event
        /// prefixed with ',', and ']' on close. Three events give "[{a}" then ",{b}", ",{c}" and
        /// "]" across lines.
        /// </summary>
        private class LogFileWriter : IDisposable
        {
            private StreamWriter _stream;
            private bool _firstLine = true;
            /// <summary>
            /// Compared with later TickCount readings in milliseconds; the int subtraction stays
            /// correct across TickCount's wrap to negative because arithmetic is unchecked.
            /// </summary>
            private readonly int _createdTS = Environment.TickCount;

            private LogFileWriter(string path)
            {
                _stream = File.CreateText(path);
                _stream.Write('[');
                _firstLine = true;
            }

            /// <summary>
            /// Returns null instead of throwing, and callers guard with ?.; File.CreateText
            /// replaces any existing file at the path.
            /// </summary>
            public static LogFileWriter Create(string path)
            {
                try
                {
                    return new LogFileWriter(path);
                }
                catch(Exception e)
                {
                    TraceSources.TraceWarning(__trace, "Could not create Telemetry log file, error: " + e.Message);
                }

                return null;
            }

            /// <summary>
            /// True once the file's age in milliseconds reaches interval or its underlying length
            /// in bytes exceeds size. A negative interval makes the age test pass at once.
            /// </summary>
            public bool IsReadyToSend(int size, int interval)
            {
                return Environment.TickCount - _createdTS >= interval || _stream.BaseStream.Length > size;
            }

            public void Flush()
            {
                _stream?.Flush();
            }

            public void Dispose()
            {
                Close();
            }

            public Task WriteLine(string val)
            {
                if (_stream == null)
                    ExceptionHelpers.ThrowNullReference("Stream cannot be null");

                if(_firstLine == true)
                {
                    _firstLine = false;
                    return _stream.WriteLineAsync(val);
                }

                return _stream.WriteLineAsync("," + val);
            }

            /// <summary>
            /// Nulling the stream makes later Close calls do nothing and makes WriteLine throw.
            /// </summary>
            public void Close()
            {
                if (_stream != null)
                {
                    _stream.Write("]");
                    _stream.Flush();
                    _stream.Dispose();
                    _stream = null;
                }
            }
        }

        /// <summary>
        /// leaveOpen keeps the MemoryStream usable after the inner using closes the GZipStream,
        /// which writes the gzip trailer. The bytes are then copied into a new MemoryStream at
        /// position 0, because ms is disposed on return.
        /// </summary>
        private static async Task<Stream> GetCompressedStream(string data)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(data);
            using (var ms = new MemoryStream())
            {
                using (var dzip = new GZipStream(ms, CompressionMode.Compress, true))
                    await dzip.WriteAsync(buffer, 0, buffer.Length);

                ms.Position = 0;

                var buf2 = new byte[ms.Length];
                ms.Read(buf2, 0, buf2.Length);
                return new MemoryStream(buf2);
            }
        }

        /// <summary>
        /// Uploads every file in the folder matching the prefix and ".log", including those from
        /// earlier runs. Names shorter than the prefix plus the date format are skipped, and empty
        /// or "[]" files are deleted without upload. A success status deletes the file, while a
        /// failure status keeps it for the next Send. Only HttpRequestException is handled per
        /// file; any other exception ends the whole pass and is traced.
        /// </summary>
        private async Task Send()
        {
            if (_config == null)
                return;

            try
            {
                if (!Directory.Exists(_logsDir) || _config.SendFrequency <= 0 || _config.MaxFileSize<=0) return;

                string[] filesToBeUploaded = Directory.GetFiles(_logsDir, _prefix + "*.log", SearchOption.TopDirectoryOnly);
                for (int i=0;i< filesToBeUploaded.Length;i++)
                {
                    var fileName = System.IO.Path.GetFileName(filesToBeUploaded[i]);
                    if (fileName == null || fileName.Length < _prefix.Length + LogHelper.LogFileDateFormat.Length) continue;
                    var data = System.IO.File.ReadAllText(filesToBeUploaded[i]);
                    if (data.Length == 0 || data.Equals("[]"))
                    {
                        System.IO.File.Delete(filesToBeUploaded[i]);
                        continue;
                    }
                    try
                    {
                        // A file whose writer was never closed lacks the closing bracket, so one
                        // is appended before compressing.
                        if (!data.EndsWith("]")) data += "]";

                        var dataStream = await GetCompressedStream(data);
                        var dataContent = new StreamContent(dataStream);
                        // Tells the server the body is gzip; the length is the compressed size.
                        dataContent.Headers.Add("Content-Encoding", "gzip");
                        dataContent.Headers.ContentLength = dataStream.Length;

                        var post = new HttpRequestMessage(HttpMethod.Post, _config.Server);
                        if (!string.IsNullOrEmpty(_userAgent))
                        {
                            // Sent under the header name "UserAgent", not the standard
                            // "User-Agent".
                            post.Headers.Add("UserAgent", _userAgent);
                        }

                        post.Content = dataContent;
                        var responseMessage = await _httpClient.SendAsync(post);
                        if (responseMessage.IsSuccessStatusCode)
                            System.IO.File.Delete(filesToBeUploaded[i]);
                    }
                    catch(HttpRequestException e)
                    {
                        TraceSources.TraceWarning(__trace, $"Could not send UI tracking file {filesToBeUploaded[i]} to server {_config.Server}. Error {e}");
                    }
                }
            }
            catch (Exception e)
            {
                TraceSources.TraceWarning(__trace, "Could not send UI tracking files. Exception " + e.Message);
            }
        }
    }

    /// <summary>
    /// Marker event that switches on UI-event logging in the writer loop. ToJson returns null
    /// because the writer consumes the marker without writing it.
    /// </summary>
    public class StartLoggingUIEvents : ITelemetryEvent
    {
        public bool ShouldLog()
        {
            return true;
        }

        public bool IsUIEvent()
        {
            return false;
        }

        public bool IsStartLoggingEvent()
        {
            return true;
        }

        public string ToJson()
        {
            return null;
        }

        public DateTime Timestamp { get; } = DateTime.UtcNow;

        public StartLoggingUIEvents()
        {
            
        }
    }

    public class BaseEvent : ITelemetryEvent
    {
        /// <summary>
        /// A single shared resolver lets Json.NET reuse the contracts it caches per resolver
        /// instance across all events.
        /// </summary>
        private static ShouldSerializeContractResolver ContractResolver = new ShouldSerializeContractResolver();

        [JsonProperty]
        public static Guid SessionId { get; } = Guid.NewGuid();

        [JsonProperty]
        public string EventClass => GetType().Name;

        [JsonProperty]
        public string Description { get; set; }

        [JsonProperty]
        public MethodBase MethodData { get; set; }

        [JsonProperty]
        public virtual string EventId => MethodData?.Name;

        public virtual bool ShouldLog()
        {
            return true;
        }

        public virtual bool IsUIEvent()
        {
            return false;
        }

        public virtual bool IsStartLoggingEvent()
        {
            return false;
        }

        /// <summary>
        /// Null-valued properties are left out, and System-declared members are filtered by the
        /// contract resolver.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = ContractResolver
            });
        }

        [JsonProperty]
        public DateTime Timestamp { get; } = DateTime.UtcNow;
    }

    // Properties declared by System types are not serialized unless the member carries a TelemetricAttribute,
    // which then decides whether it is serialized.
    public class ShouldSerializeContractResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
    {
        /// <summary>
        /// Checks run in order. A TelemetricAttribute on the member decides by itself. Otherwise
        /// Source and OriginalSource of RoutedEventArgs are excluded, then any property whose
        /// declaring type's full name starts with "System". For example, RoutedEventArgs.Handled is
        /// dropped, while a property declared on a project-defined subclass is kept.
        /// </summary>
        protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(System.Reflection.MemberInfo member,Newtonsoft.Json.MemberSerialization memberSerialization)
        {
            var prop = base.CreateProperty(member, memberSerialization);
            var attr = member.GetCustomAttribute(typeof(Ellevo.Presentation.Telemetry.TelemetricAttribute)) as Ellevo.Presentation.Telemetry.TelemetricAttribute;
            if (attr != null)
            {
                // The attribute's Serialize value is captured once per member and applies to every
                // instance.
                prop.ShouldSerialize = instance => {
                    return attr.Serialize;
                };
                return prop;
            }
            else if (prop.DeclaringType == typeof(System.Windows.RoutedEventArgs) &&
                     (prop.PropertyName == "Source" || prop.PropertyName == "OriginalSource"))
            {
                prop.ShouldSerialize = instance =>{
                    return false;
                };
                return prop;
            }
            else if (prop.DeclaringType.FullName.StartsWith("System"))
            {
                prop.ShouldSerialize = instance => {
                    return false;
                };
            }
            
            return prop;
        }
    }
}
