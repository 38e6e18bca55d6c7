/*
 * Records exceptions as XML report files in a per-user folder and uploads pending reports to a
 * server with HTTP PUT. A static constructor adds a ring-buffer trace listener to Trace.Listeners,
 * so recent traced text can go into each report. The public constructor hooks
 * AppDomain.UnhandledException, and QuickReport sends caught exceptions down the same path without
 * terminating. Both reach OnUnhandledException, which runs the registered filter and skips any
 * exception within 30 seconds of the last one handled. It then builds the report with
 * GenerateErrorReport, saves it and calls UploadReports, which runs uploads one at a time under a
 * static lock. Exception text is traced with the tail listener suppressed.
 */
using Ellevo.Connectivity;
using QuadeRex;
using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Xml;
using System.Xml.Linq;

namespace Ellevo.CrashReporting
{
    public class CrashReporter
    {
        #region GDI handle counting

        /// <summary>
        /// GetGuiResources returns how many GDI or USER objects a process holds, chosen by the
        /// flags value; the two wrappers below pass this process's handle and feed the GDIHandles
        /// and UserHandles report elements.
        /// </summary>
        [DllImport("user32")]
        private static extern uint GetGuiResources(IntPtr process, uint flags);
        
        private static uint GetGuiResourcesGdiCount()
        {
            return GetGuiResources(Process.GetCurrentProcess().Handle, 0); // GR_GDIOBJECTS
        }

        private static uint GetGuiResourcesUserCount()
        {
            return GetGuiResources(Process.GetCurrentProcess().Handle, 1); // GR_USEROBJECTS
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Runs once, before the type is first used, so one shared tail listener collects every
        /// message traced through System.Diagnostics.Trace from then on, whichever instance later
        /// writes the report.
        /// </summary>
        static CrashReporter()
        {
            var listener = new TraceTailListener();
            __traceListener = listener;
            Trace.Listeners.Add(listener);
        }

        /// <summary>
        /// Each instance built this way adds its own handler, and the handler keeps the instance
        /// reachable for the AppDomain's lifetime; the private constructor behind the static
        /// QuickReport adds none.
        /// </summary>
        public CrashReporter(
            string applicationName,
            bool showUi,
            bool terminateOnUnhandled,
            Version applicationVersion = null) :
            this(applicationName, applicationVersion)
        {
            AppDomain.CurrentDomain.UnhandledException +=
                (sender, args) =>
                {
                    // The exception text is traced before the report is made, but with the tail
                    // listener suppressed (see TraceException).
                    Exception e = (Exception) args.ExceptionObject;
                    TraceException("Unhandled exception:", e);
                    // With isQuickReport false, the file gets the .report extension and no
                    // QuickReport element, and terminateOnUnhandled may kill the process after the
                    // report.
                    OnUnhandledException(e, showUi, terminateOnUnhandled , false);
                };
        }

        #endregion

        #region Item collection and setter

        /// <summary>
        /// Extra name/value pairs set through the indexer; each becomes an element under the report
        /// root, and setting a key again replaces its value.
        /// </summary>
        private readonly Dictionary<string, string> _additional = new Dictionary<string, string>();

        /// <summary>
        /// Write-only; keys may be any string, since GenerateErrorReport passes them through
        /// XmlConvert.EncodeLocalName to make valid element names.
        /// </summary>
        public string this[string item]
        {
            set { _additional[item] = value; }
        }

        #endregion

        #region BraveTia UserName provider

        /// <summary>
        /// Called while a report is built: a non-empty result becomes a LoginCredentials element,
        /// while null, empty or a throwing getter adds nothing. Setting it again replaces the
        /// earlier getter.
        /// </summary>
        public Func<string> GVUsernameGetter
        {
            set { _gvUsernameGetter = value; }
        }

        #endregion

        #region Exception filter

        /// <summary>
        /// A handler sets ignore to true to drop the report, the message box and the termination
        /// for that exception.
        /// </summary>
        public delegate void ExceptionFilterHandler(Exception e, ref Boolean ignore);

        private readonly object _syncLock = new object();

        /// <summary>
        /// Add and remove take _syncLock, the same lock TryGetExceptionFilter uses to read the
        /// delegate, so an invocation always sees a complete delegate list.
        /// </summary>
        public event ExceptionFilterHandler ExceptionFilter
        {
            add { lock (_syncLock) { _exceptionFilter += value; } }
            remove { lock (_syncLock) { _exceptionFilter -= value; } }
        }

        #endregion

        #region Trace

        /// <summary>
        /// The tail listener is suppressed while the detail is traced, so the exception text
        /// reaches the other listeners but not the tail buffer that becomes the report's Trace
        /// element. The counter is restored in finally even if tracing throws, and any exception is
        /// swallowed.
        /// </summary>
        public static void TraceException(string preamble, Exception ex)
        {
            try
            {
                __traceListener.SuppressListen();
                TraceExceptionDetail(preamble, ex);
            }
            catch
            {
            }
            finally
            {
                __traceListener.ResumeListen();
            }
        }

        #endregion

        #region Quick reports

        /// <summary>
        /// Builds a throwaway instance through the private constructor, so no indexer values,
        /// username getter or filter apply to this report.
        /// </summary>
        public static void QuickReport(string applicationName, Exception ex, bool showUi = false)
        {
            new CrashReporter(applicationName).QuickReport(ex, showUi);
        }

        public void QuickReport(Exception ex, bool showUi = false)
        {
            TraceException("Exception quick report:", ex);
            // Never terminates; the report is saved with the .quick.report extension and gets a
            // QuickReport element.
            OnUnhandledException(ex, showUi, false, true);
        }

        #endregion

        #region Upload

        /// <summary>
        /// Uploads any crash reports that have not yet been uploaded successfully.
        /// </summary>
        /// <param name="waitTask">
        /// Whether the calling thread waits for the WebClient upload thread to complete, or not.
        /// </param>
        public void UploadReports(bool waitTask = true)
        {
            // PreventUpload is checked here as well as in OnUnhandledException, so direct callers
            // honour it too. With waitTask true the caller blocks until every pending file has
            // been tried.
            if (!PreventUpload)
            {
                var task = TaskEx.Run(UploadReportsImpl);
                if (waitTask)
                {
                    task.Wait();
                }
            }
        }

        #endregion
        
        // Remove the designator to re-enable the defined compiler warning "unused variable" here.
        #pragma warning disable 0414
        #region Configuration

        private const string _serverAddress = @"https://www.pricescope.example/crashreports/";
        /// <summary>
        /// Report files end in _reportFileExtension or _quickReportFileExtension; the search
        /// pattern matches both, since each ends in .report.
        /// </summary>
        private const string _settingsFileName = @"CrashReporterSettings.xml";
        private const string _errorMessageTitle = @"Application error";
        private const string _reportFileExtension = @".report";
        private const string _quickReportFileExtension = @".quick.report";
        private const string _reportFileSearchPattern = @"*.report";

        #endregion
        #pragma warning restore 0414

        #region Configurable properties

        /// <summary>
        /// Static, so it affects every instance; it stops uploads but not the writing of report
        /// files.
        /// </summary>
        public static bool PreventUpload { get; set; }

        /// <summary>
        /// Static; suppresses the message box even when showUi is requested.
        /// </summary>
        public static bool PreventUI { get; set; }

        /// <summary>
        /// The upload address: the ServerAddress element of CrashReporterSettings.xml in the user's data folder, else the built-in one.
        /// </summary>
        public String ServerAddress
        {
            get
            {
                try
                {
                    // Any failure while finding or reading the file falls through to the built-in
                    // address; a configured value is trimmed before use.
                    var fileName = MvEnvironment.GetUserFilePath(_settingsFileName, false);
                    if (File.Exists(fileName))
                    {
                        var address = XElement.Load(fileName).Element(@"ServerAddress")?.Value;
                        if (!String.IsNullOrWhiteSpace(address))
                        {
                            return address.Trim();
                        }
                    }
                }
                catch
                {
                }

                return _serverAddress;
            }
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Static, so the 30-second gap applies across all instances; holds the UTC time of the
        /// last exception that passed the filter and the gap check.
        /// </summary>
        private static DateTime? _lastExceptionTime;

        /// <summary>
        /// Static, so uploads from every instance run one at a time.
        /// </summary>
        private static readonly object _uploadLock = new object();
        private static readonly TraceTailListener __traceListener;

        private readonly string _applicationName;
        private readonly Version _applicationVersion;
        private readonly string _errorMessageText;

        private Func<string> _gvUsernameGetter;
        private ExceptionFilterHandler _exceptionFilter;

        #endregion

        #region Private constructors

        private CrashReporter(string applicationName, Version applicationVersion = null)
        {
            _applicationName = applicationName;
            _applicationVersion = applicationVersion;

            _errorMessageText = String.Format(@"{0} encountered an error and could not complete your request.", applicationName);
        }

        #endregion

        #region Exception callback

        private void OnUnhandledException(Exception ex, bool showUi, bool terminateOnUnhandled, bool isQuickReport)
        {
            try
            {
                // During AppDomain unload nothing is reported, shown or killed.
                if (AppDomain.CurrentDomain.IsFinalizingForUnload()) { return; }

                ExceptionFilterHandler exceptionFilter;

                // The delegate is copied under the lock and invoked outside it. With several
                // handlers, all share one ignore variable in turn, so the value left by the last
                // handler decides.
                if (TryGetExceptionFilter(out exceptionFilter))
                {
                    var ignore = false;
                    exceptionFilter(ex, ref ignore);

                    if (ignore) { return; }
                }

                // A second exception less than 30 seconds after the last one returns here, before
                // the finally below, so it gets no message box and no termination either. Example:
                // handled at t = 0 s, the next at t = 20 s is skipped, and one at t = 31 s is
                // reported and resets the time.
                if (_lastExceptionTime.HasValue &&
                    DateTime.UtcNow < (_lastExceptionTime.Value + TimeSpan.FromSeconds(30)))
                {
                    return;
                }

                _lastExceptionTime = DateTime.UtcNow;
                                
                try
                {
                    try
                    {
                        // With a debugger attached, execution stops here before the report is
                        // built.
                        if (Debugger.IsAttached)
                        {
                            Debugger.Break();
                        }

                        var xdoc = GenerateErrorReport(ex, isQuickReport);

                        // The name is the application name, a dot, the UTC time to ten-thousandths
                        // of a second and the extension, formatted with the invariant culture so
                        // digits and separators do not depend on the user's culture.
                        var name = String.Format(
                            CultureInfo.InvariantCulture,
                            @"{0}.{1:yyyy-MM-dd_HH-mm-ss-ffff}{2}", 
                            _applicationName, 
                            DateTime.UtcNow,
                            isQuickReport ? _quickReportFileExtension : _reportFileExtension);

                        xdoc.Save(Path.Combine(GetReportsDirectory().FullName, name));

                        if (!PreventUpload)
                        {
                            // Uses UploadReports' default wait, so this thread blocks until the
                            // upload attempt ends; the surrounding catch swallows any failure, so
                            // the finally still runs.
                            UploadReports();
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // Runs even when building, saving or uploading the report failed.
                    if (showUi && !PreventUI)
                    {
                        ShowErrorMessage();
                    }

                    if (terminateOnUnhandled)
                    {
                        // Comes after the message box, which blocks until dismissed, so the user
                        // sees the message before the process ends.
                        Process.GetCurrentProcess().Kill();
                    }
                }
            }
            catch
            {
            }
        }

        // MessageBox is a WPF type: it is shown from a method of its own, so that the report is made where WPF is absent.
        private void ShowErrorMessage()
        {
            MessageBox.Show(_errorMessageText, _errorMessageTitle, MessageBoxButton.OK);
        }

        #endregion

        #region Upload

        private const String __uploadUsername = @"crashreport";
        private const String __uploadPassword = @"<upload-password>";

        /// <summary>
        /// Holds _uploadLock for the whole pass, so concurrent calls run one after another and a
        /// later one finds only the files an earlier one left. An upload failure falls to the outer
        /// catch and ends the pass, leaving that file and the remaining ones for the next call.
        /// </summary>
        private void UploadReportsImpl()
        {
            lock (_uploadLock)
            {
                try
                {
                    using (var webclient = GetWebClient())
                    {
                        var dir = GetReportsDirectory();
                        var files = dir.GetFiles(_reportFileSearchPattern, SearchOption.TopDirectoryOnly);
                        // Keeps only names ending in .report, so files renamed to .report.sent are
                        // not sent again; quick reports, ending in .quick.report, pass too.
                        var reports = files.Where(fi => fi.Name.EndsWith(_reportFileExtension, StringComparison.OrdinalIgnoreCase));
                        
                        foreach (var report in reports)
                        {
                            // The bare file name is resolved against the client's BaseAddress, so
                            // each report goes to its own URL under the server address.
                            webclient.UploadFile(report.Name, "PUT", report.FullName);

                            try
                            {
                                // A sent file gets .sent appended; if renaming fails it is
                                // deleted, and if both fail it stays and is uploaded again on the
                                // next pass.
                                report.MoveTo(report.FullName + ".sent");
                            }
                            catch
                            {
                                try
                                {
                                    report.Delete();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// An address that is not an absolute URI makes the Uri constructor throw, which
        /// UploadReportsImpl catches, so nothing is uploaded. The User-Agent comes from loaded
        /// HttpSettings when they give a non-null value, else from the default.
        /// </summary>
        private WebClient GetWebClient()
        {
            var serverAddress = ServerAddress;
            var server = new Uri(serverAddress);
            var webclient = new WebClient { BaseAddress = serverAddress, Encoding = Encoding.UTF8 };
            // Default credentials are turned off so only the fixed upload account is sent.
            webclient.UseDefaultCredentials = false;
            webclient.Credentials = new NetworkCredential(__uploadUsername, __uploadPassword);
            webclient.Proxy = ProxySettings.GetProxy(server);
            webclient.Headers[HttpRequestHeader.UserAgent] = HttpSettings.Load()?.UserAgent
                ?? HttpSettings.DefaultUserAgent;

            return webclient;
        }

        #endregion

        #region Error reporting

        /// <summary>
        /// Returns whether an element was added; GenerateErrorReport ignores the result.
        /// </summary>
        private bool TryAddBraveTiaUserName(XElement reportElement)
        {
            if (_gvUsernameGetter != null)
            {
                try
                {
                    var userName = _gvUsernameGetter();
                    if (!String.IsNullOrEmpty(userName))
                    {
                        reportElement.Add(new XElement(@"LoginCredentials", userName));
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        private bool TryAddExceptionDetails(XElement reportElement, Exception ex)
        {
            try
            {
                var detailElement = new XElement(@"ExceptionDetails");

                // The comment is written only when there is a chain, matching the innermost-first
                // order AddExceptionDetail uses.
                if (ex.InnerException != null)
                {
                    detailElement.Add(new XComment(@"Innermost exception first"));
                }

                AddExceptionDetail(detailElement, ex);
                reportElement.Add(detailElement);

                return true;
            }
            catch
            {
            }

            return false;
        }

        private bool TryAddTraceTail(XElement reportElement)
        {
            // Reads the whole ring buffer, oldest character first, with CRLF in front so the text
            // starts on its own line inside the element; an empty buffer adds no element.
            var traceTail = __traceListener.ToString("\r\n");
            if (!String.IsNullOrEmpty(traceTail))
            {
                try
                {
                    var element = new XElement(@"Trace");
                    element.Value = traceTail;
                    reportElement.Add(element);
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the report root in a fixed order. The helpers and the two try blocks each swallow
        /// their own failures, so a failing part leaves out only its elements and the rest of the
        /// report is still returned. Within the handle block, a failure drops that element and
        /// every one after it in the block.
        /// </summary>
        private XDocument GenerateErrorReport(Exception ex, bool isQuickReport)
        {
            var rootElement = new XElement(@"Report");

            if (isQuickReport)
            {
                rootElement.Add(new XElement(@"QuickReport", new XText(@"True")));
            }

            var doc = new XDocument(
                rootElement);

            rootElement.Add(new XElement(@"ApplicationName", _applicationName));
            if (_applicationVersion != null)
            {
                rootElement.Add(new XElement(@"ApplicationVersion", _applicationVersion.ToString()));
            }

            var deployVersion = GetDeploymentVersion();
            if (deployVersion != null)
            {
                rootElement.Add(new XElement(@"DeploymentVersion", deployVersion.ToString()));
            }

            rootElement.Add(
                new[]
                {
                    new XElement(@"ReporterVersion", typeof (CrashReporter).Assembly.GetName().Version.ToString()),
                    new XElement(@"Time", DateTime.UtcNow),
                    new XElement(@"UserName", Environment.UserName),
                    new XElement(@"RuntimeVersion", Environment.Version),
                    new XElement(@"Is64BitProcess", Environment.Is64BitProcess),
                    new XElement(@"Is64BitOS", Environment.Is64BitOperatingSystem),
                    new XElement(@"ExceptionMethod", ex.TargetSite == null ? @"???" : ex.TargetSite.Name),
                    new XElement(@"CurrentCulture", CultureInfo.CurrentCulture.Name)
                });

            TryAddBraveTiaUserName(rootElement);
            TryAddExceptionDetails(rootElement, ex);
            TryAddTraceTail(rootElement);

            var docRootElement = doc.Root;

            // Indexer values come after the built-in elements, so a key equal to a built-in name
            // adds a second element rather than replacing one.
            foreach (var kvp in _additional)
            {
                docRootElement.Add(new XElement(XmlConvert.EncodeLocalName(kvp.Key), kvp.Value));
            }

            try
            {
                docRootElement.Add(new XElement(@"GDIHandles", GetGuiResourcesGdiCount()));
                docRootElement.Add(new XElement(@"UserHandles", GetGuiResourcesUserCount()));
                docRootElement.Add(new XElement(@"OSVersion", Environment.OSVersion.VersionString));
                docRootElement.Add(new XElement(@"UserDomainName", Environment.UserDomainName));
                // TargetSite can be null; then "???" is written for both module elements.
                docRootElement.Add(new XElement(@"ExceptionModuleVersion", ex.TargetSite == null ? @"???" : ex.TargetSite.Module.Assembly.FullName));
                docRootElement.Add(new XElement(@"ExceptionModule", ex.TargetSite == null ? @"???" : ex.TargetSite.Module.Name));
            }
            catch
            {
            }

            try
            {
                // Network-deployed applications get a ClickOnce element with details of the
                // current deployment; other applications get none.
                if (ApplicationDeployment.IsNetworkDeployed)
                {
                    var clickOnceElement = new XElement(@"ClickOnce");
                    docRootElement.Add(clickOnceElement);

                    var deployment = ApplicationDeployment.CurrentDeployment;
                    clickOnceElement.Add(new XElement(@"Version", deployment.CurrentVersion));
                    clickOnceElement.Add(new XElement(@"ActivationUri", deployment.ActivationUri));
                    clickOnceElement.Add(new XElement(@"IsFirstRun", deployment.IsFirstRun));
                    clickOnceElement.Add(new XElement(@"TimeOfLastUpdateCheck", deployment.TimeOfLastUpdateCheck));
                    clickOnceElement.Add(new XElement(@"UpdatedVersion", deployment.UpdatedVersion));
                    clickOnceElement.Add(new XElement(@"UpdateLocation", deployment.UpdateLocation));
                }
            }
            catch
            {
            }

            return doc;
        }

        /// <summary>
        /// Returns null when the application is not network deployed or the query throws, and
        /// GenerateErrorReport then omits DeploymentVersion.
        /// </summary>
        private static Version GetDeploymentVersion()
        {
            try
            {
                if (ApplicationDeployment.IsNetworkDeployed)
                {
                    return ApplicationDeployment.CurrentDeployment?.CurrentVersion;
                }
            }
            catch
            { }

            return null;
        }

        /// <summary>
        /// Recurses down the InnerException chain before yielding the exception itself, so the
        /// innermost comes first. Example: A wrapping B wrapping C yields C, B, A; null yields
        /// nothing.
        /// </summary>
        private static IEnumerable<Exception> TunnelInnerExceptions(Exception exception)
        {
            if (exception != null)
            {
                foreach (var innerException in TunnelInnerExceptions(exception.InnerException))
                {
                    yield return innerException;
                }

                yield return exception;
            }
        }

        /// <summary>
        /// Adds one Exception element per exception in the chain, innermost first, with type name,
        /// message and stack trace where present. For a ReflectionTypeLoadException, each loader
        /// exception and its own chain go into a LoaderExceptions element through a recursive call;
        /// null entries add nothing because TunnelInnerExceptions yields nothing for null.
        /// </summary>
        private static void AddExceptionDetail(XElement containerElement, Exception ex)
        {
            foreach (var exception in TunnelInnerExceptions(ex))
            {
                if (exception != null)
                {
                    var element = new XElement(@"Exception", new XAttribute(@"Type", exception.GetType().Name));

                    if (exception.Message != null)
                    {
                        element.Add(new XElement(@"Message", exception.Message));
                    }

                    if (TryGetXamlParseDetail(ex, out var baseUri, out var keyContext))
                    {
                        if (baseUri != null)
                        {
                            element.Add(new XElement(@"BaseUri", baseUri));
                        }

                        if (keyContext != null)
                        {
                            element.Add(new XElement(@"KeyContext", keyContext));
                        }
                    }

                    if (exception.StackTrace != null)
                    {
                        element.Add(new XElement(@"StackTrace", exception.StackTrace));
                    }

                    if (exception is ReflectionTypeLoadException rtlException)
                    {
                        var loaderElementContainer = new XElement(@"LoaderExceptions");

                        foreach (var loaderException in rtlException.LoaderExceptions)
                        {
                            AddExceptionDetail(loaderElementContainer, loaderException);
                        }

                        element.Add(loaderElementContainer);
                    }

                    containerElement.Add(element);
                }
            }
        }

        // XamlParseException is a WPF type: it is read in a method of its own, so that the rest runs where WPF is absent.
        private static bool TryGetXamlParseDetail(Exception ex, out Uri baseUri, out object keyContext)
        {
            // The type XamlParseException is resolved when GetXamlParseDetail is first compiled,
            // so a missing WPF assembly shows up here as FileNotFoundException and counts as no
            // XAML detail; other exceptions propagate.
            try
            {
                return GetXamlParseDetail(ex, out baseUri, out keyContext);
            }
            catch (FileNotFoundException)
            {
                baseUri = null;
                keyContext = null;
                return false;
            }
        }

        /// <summary>
        /// Returns true only for a XamlParseException, giving its BaseUri and KeyContext, either of
        /// which may be null.
        /// </summary>
        private static bool GetXamlParseDetail(Exception ex, out Uri baseUri, out object keyContext)
        {
            var xamlException = ex as XamlParseException;
            baseUri = xamlException?.BaseUri;
            keyContext = xamlException?.KeyContext;
            return xamlException != null;
        }

        /// <summary>
        /// Splits a stack trace into lines without their line breaks, so each can take the indent;
        /// null yields no lines.
        /// </summary>
        private static IEnumerable<string> ReadLines(string str)
        {
            if (str != null)
            {
                using (var reader = new StringReader(str))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        yield return line;
                    }
                }
            }
        }

        /// <summary>
        /// Writes a header line with the optional preamble, type and message, then for each
        /// exception in the chain, innermost first, its type and message, stack lines and any
        /// loader exceptions, each line prefixed by indent. When sb is given, the text is appended
        /// to it and its whole content is returned.
        /// </summary>
        public static string CreateExceptionDetail(string preamble, Exception ex, StringBuilder sb = null, string indent = null)
        {
            if (sb == null)
            {
                sb = new StringBuilder();
            }

            if (!String.IsNullOrEmpty(preamble))
            {
                sb.Append(indent).Append(preamble).Append(' ');
            }

            sb.Append(indent).Append(ex.GetType().Name).Append(": ").AppendLine(ex.Message);

            if (ex.InnerException != null)
            {
                sb.Append(indent).AppendLine(@"---- innermost exception first");
            }

            var i = 0;

            foreach (var exception in TunnelInnerExceptions(ex))
            {
                if (i > 0)
                {
                    sb.Append(indent).AppendLine(@"---- outer exception");
                }

                // The outermost exception is already in the header, so it is repeated only when it
                // comes after other exceptions. Example: A wrapping B gives the header A, then B
                // with its stack, then "---- outer exception", then A with its stack; an exception
                // with no inner one is written once.
                if ((i > 0) || !ReferenceEquals(ex, exception))
                {
                    sb.Append(indent).Append(exception.GetType().Name).Append(": ").AppendLine(exception.Message);
                }

                if (TryGetXamlParseDetail(ex, out var baseUri, out var keyContext))
                {
                    if (baseUri != null)
                    {
                        sb.Append(indent).AppendFormat(" > BaseUri: ").AppendLine(baseUri.ToString());
                    }

                    if (keyContext != null)
                    {
                        sb.Append(indent).AppendFormat(" > KeyContext: ").AppendLine(keyContext.ToString());
                    }
                }

                foreach (var line in ReadLines(exception.StackTrace))
                {
                    sb.Append(indent).AppendLine(line);
                }

                if (exception is ReflectionTypeLoadException rtlException)
                {
                    sb.Append(indent).AppendLine(@"---- type load exception(s)");

                    foreach (var loaderException in rtlException.LoaderExceptions)
                    {
                        // Loader exceptions are indented four spaces deeper than the current
                        // level.
                        TraceExceptionDetail(null, loaderException, sb, (indent ?? string.Empty) + @"    ");
                    }
                }

                ++i;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Each fallback is simpler than the one before, so a failure in formatting or in a
        /// listener still leaves some trace line, and nothing escapes to the caller.
        /// </summary>
        private static void TraceExceptionDetail(string preamble, Exception ex, StringBuilder sb = null, string indent = null)
        {
            try
            {
                Trace.TraceError(CreateExceptionDetail(preamble, ex, sb, indent));
            }
            catch (Exception outer)
            {
                try
                {
                    Trace.TraceError(@"Error tracing crash report: " + outer);
                }
                catch
                {
                    try
                    {
                        Trace.TraceError(@"Error tracing crash report");
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion

        #region Directory management

        /// <summary>
        /// Called both when saving and when uploading; creates the folder on first use so both can
        /// rely on it existing.
        /// </summary>
        private static DirectoryInfo GetReportsDirectory()
        {
            var path = MvEnvironment.GetUserFolderPath(@"Crash Reports", true);
            var dir = new DirectoryInfo(path);
            if (!dir.Exists)
            {
                dir.Create();
            }

            return dir;
        }

        #endregion
        
        #region Getters

        /// <summary>
        /// Copies the delegate field under the lock so the caller can invoke it without holding the
        /// lock; returns false when no handler is registered.
        /// </summary>
        private bool TryGetExceptionFilter(out ExceptionFilterHandler exceptionFilter)
        {
            lock (_syncLock)
            {
                exceptionFilter = _exceptionFilter;
                return exceptionFilter != null;
            }
        }

        #endregion
        
        #region Trace listener classes

        /// <summary>
        /// Keeps the last 16 × 1024 = 16384 characters written through Trace in a circular buffer,
        /// with each line prefixed by a local timestamp.
        /// </summary>
        private sealed class TraceTailListener : TraceListener
        {
            #region Constructors

            public TraceTailListener()
            {
                _buffer = new char[_bufferSizeInKb * 1024];
                _position = 0;
                _length = 0;
                _newLine = true;
            }

            #endregion

            #region Properties

            public override bool IsThreadSafe
            {
                // False makes Trace serialize calls into this listener by locking on it, since
                // Write changes buffer, position and length with no locking of its own.
                get { return false; }
            }
            
            #endregion

            #region Methods

            public override void Write(string message)
            {
                if (Interlocked.Read(ref _listenSuppressionCounter) == 0L)
                {
                    // A timestamp and a bar are added only at the start of a line; WriteLine sets
                    // _newLine after writing the line break.
                    var prepend = _newLine ? (ToLoggingString(DateTimeOffset.Now) + @"|") : null;
                    var str = prepend == null ? message : (prepend + message);

                    var chars = str;
                    // Once the buffer is full, new characters overwrite the oldest. Example: at
                    // _position 16380, writing 10 characters fills indexes 16380–16383 and 0–5,
                    // leaving _position at 6.
                    for (var i = 0; i < chars.Length; ++i)
                    {
                        var chr = chars[i];
                        _buffer[_position] = chr;
                        _position = (_position + 1) % _buffer.Length;
                    }

                    // _length counts valid characters and stops at the buffer size, so after a
                    // wrap ToString starts at _position, the oldest character.
                    _length = Math.Min(_buffer.Length, _length + str.Length);
                    _newLine = false;
                }
            }

            public override void WriteLine(string message)
            {
                // Checked here too, so a suppressed call writes no line break and leaves _newLine
                // unchanged.
                if (Interlocked.Read(ref _listenSuppressionCounter) == 0L)
                {
                    Write(message);
                    Write("\r\n");
                    _newLine = true;
                }
            }

            #endregion

            #region Logging helpers

            private const string __positiveOffsetFormatString = @"{0:yyyy-MM-dd HH:mm:ss.fff} UTC(+{1:hhmm})";
            private const string __negativeOffsetFormatString = @"{0:yyyy-MM-dd HH:mm:ss.fff} UTC(-{1:hhmm})";

            /// <summary>
            /// Custom TimeSpan formats print no sign, so the sign sits in the format string.
            /// Example: an offset of +05:30 gives UTC(+0530), and one of -04:00 gives UTC(-0400).
            /// </summary>
            public static string ToLoggingString(DateTimeOffset dt)
            {
                return dt.Offset < TimeSpan.Zero ?
                    String.Format(__negativeOffsetFormatString, dt, dt.Offset)
                    : String.Format(__positiveOffsetFormatString, dt, dt.Offset);
            }

            #endregion

            #region Buffer output

            public string ToString(string prepend)
            {
                var length = _length;
                if (length > 0)
                {
                    prepend = prepend ?? String.Empty;
                    var sb = new StringBuilder(prepend.Length + length);
                    sb.Append(prepend);

                    var buffer = _buffer;
                    var bufferSize = buffer.Length;
                    // Start index of the oldest valid character. Example: after 10 characters are
                    // written into an empty buffer, _position 10 and length 10 give (10 + 16384 -
                    // 10) % 16384 = 0.
                    var position = (_position + bufferSize - length) % bufferSize;
                    for (var i = 0; i < length; ++i)
                    {
                        sb.Append(buffer[(position + i) % bufferSize]);
                    }

                    return sb.ToString();
                }

                return prepend ?? String.Empty;
            }

            public override string ToString()
            {
                return ToString(String.Empty);
            }

            /// <summary>
            /// _position is the next index to write; _length is how many characters before it are
            /// valid, never more than the buffer size.
            /// </summary>
            private char[] _buffer;
            private int _position;
            private int _length;

            #endregion

            #region Listen suppression

            /// <summary>
            /// A counter rather than a flag, so nested suppressions keep the listener quiet until
            /// each has been resumed.
            /// </summary>
            public void SuppressListen()
            {
                Interlocked.Increment(ref _listenSuppressionCounter);
            }

            /// <summary>
            /// Returns true once the counter is back at zero or below, that is, when the listener
            /// records again.
            /// </summary>
            public bool ResumeListen()
            {
                var v = Interlocked.Decrement(ref _listenSuppressionCounter);
                return v <= 0L;
            }
            
            /// <summary>
            /// Read and changed only through Interlocked, because suppression may be toggled from
            /// several threads.
            /// </summary>
            private long _listenSuppressionCounter;

            #endregion
            
            #region Private fields

            /// <summary>
            /// True when the next Write starts a new line and so gets a timestamp; it starts true
            /// so the first message is stamped.
            /// </summary>
            private bool _newLine;

            private const int _bufferSizeInKb = 16;

            #endregion
        }

        #endregion
    }
}
