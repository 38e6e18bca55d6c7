using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Extensibility;
using Microsoft.Office.Core;
using Ellevo.Connectivity.IpcClient;
using Ellevo.CrashReporting;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Windows.Controls.Data.Telemetry;
using Newtonsoft.Json;
using QuadeRex;
using QuadeRex.Diagnostics;
using Storm.DataSource;
using Excel = Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
	/// <summary>
	/// The add-in's start and end as Excel drives them (IDTExtensibility2), and the handlers of the events it hooks.
	/// </summary>
	public partial class StormUi
	{
		private const string ShowMarketScriptBlockKey = "ShowMarketScriptBlock";
		private const string __showGdmConvertButtonKeyName = "ShowGdmConvertButton";
		private const string __invalidSelectionErrorMessage = "Your selection doesn't belong to a table, nothing to upload.";
		private const string __commandBarName = "Worksheet Menu Bar";
		private const int __sphereImageSize = 32;

		private readonly Excel.AppEvents_WorkbookOpenEventHandler _workbookOpenDelegate;
		private readonly Excel.AppEvents_SheetChangeEventHandler _sheetChangeDelegate;

		private Excel.Application _application;
		private EventSink _events;
		private CustomRibbon _ribbon;
		private CrashReporter _reporter;
		private FeatureFlags _featureFlags = new FeatureFlags();
		private ProductVersionsService _productVersionsService;
		private SphereMenu _sphereMenu;
		private string _examplesUrl;
		private string _loggedInName;
		private bool _loggedOutWithoutRestart;
		private bool _manualRefreshStarted;
		private Upload.UploadWindow _uploadWindow;

		private CommandBarButton _examplesButton;
		private CommandBarButton _autoCommitButton;
		private CommandBarButton _commitChangesButton;
		private CommandBarButton _showWarningsButton;
		private CommandBarButton _notConnectedButton;

		public StormUi()
		{
			_workbookOpenDelegate = OnWorkbookOpen;
			_sheetChangeDelegate = OnSheetChange;
		}

		/// <summary>The add-in that Excel connected last.</summary>
		public static StormUi Instance { get; private set; }

		/// <summary>The Excel that the add-in runs in.</summary>
		public Excel.Application Application => _application;

		private static Version StormVersion => typeof(StormUi).Assembly.GetName().Version;

		/// <summary>What the server tells of its owner (the support page).</summary>
		private ProprietaryInfo Proprietary { get; set; }

		#region IDTExtensibility2

		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			using var t = new HierarchicalTracer("Storm.Ui.OnConnection");

			_application = (Excel.Application)application;
			Instance = this;
			_reporter = SharedProperties.CrashReporter;

			_events = new EventSink(_application);
			_events.WorkbookOpenEvent += _workbookOpenDelegate;
			if (IsAutoCommit() && GetShowEditableQuoteOptions())
				_events.SheetChangeEvent += _sheetChangeDelegate;

			if (AutomaticallyRegisterExcelMacros(_application))
				AutomaticallyReregisterExcelMacros(_application);

			DataSourceManager.Instance.ConnectionStatusChanged += OnConnectionStatusChanged;
			DataSourceManager.CredentialsNeeded += ShowLogin;
			if (DataSourceManager.Instance.TryGetConnection(out var connectionSet))
				OnConnectionCreated(connectionSet);
			else
				DataSourceManager.Instance.ConnectionCreated += OnConnectionCreated;

			CreateCommandBarButtons();
		}

		public void OnStartupComplete(ref Array custom)
		{
			// The workbooks Excel opened with the add-in were opened before the event sink listened.
			foreach (var workbook in ExcelUtilities.GetWorkbooks(_application).ToList())
				OnWorkbookOpen(workbook);

			// The login, when no connection has been made yet.
			DataSourceManager.FireCredentialsNeeded();
		}

		public void OnAddInsUpdate(ref Array custom)
		{
		}

		public void OnBeginShutdown(ref Array custom)
		{
		}

		public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
		{
			OnDisconnection();
			_application = null;
			if (Instance == this)
				Instance = null;
		}

		#endregion

		private void CreateCommandBarButtons()
		{
			try
			{
				CommandBarControls controls = _application.CommandBars[__commandBarName].Controls;
				CommandBarButton Add(string caption, bool visible)
				{
					CommandBarButton button = controls.Add(MsoControlType.msoControlButton, Type.Missing, Type.Missing, Type.Missing, true);
					button.Caption = caption;
					button.Visible = visible;
					return button;
				}

				bool quoteOptions = GetShowEditableQuoteOptions();
				_examplesButton = Add("Examples", GetShowExampleButton());
				_commitChangesButton = Add("Commit changes", quoteOptions);
				_autoCommitButton = Add("Auto commit", quoteOptions);
				_autoCommitButton.State = IsAutoCommit() ? MsoButtonState.msoButtonDown : MsoButtonState.msoButtonUp;
				_showWarningsButton = Add("Show warnings", quoteOptions);
				_showWarningsButton.State = RegistryUtils.ReadBool("ShowWarnings") ? MsoButtonState.msoButtonDown : MsoButtonState.msoButtonUp;
				_notConnectedButton = Add("Not connected", GetShowNotConnected());
			}
			catch (Exception ex)
			{
				Trace.TraceError("Failed to create the command bar buttons: " + ex);
			}
		}

		private void InvalidateAppCaches()
		{
			ExcelMacros.InvalidateCaches();
			_productVersionsService = null;
			_sphereMenu = null;
			_ribbon?.Invalidate();
		}

		#region Data source

		private void OnConnectionCreated(ConnectionSet connectionSet)
		{
			DataSourceManager.Instance.ConnectionCreated -= OnConnectionCreated;

			var credentialsFacet = connectionSet.AsFacet<CredentialsFacet>();
			if (credentialsFacet != null)
				credentialsFacet.CredentialsSet += OnCredentialsSet;

			var statusFacet = connectionSet.AsFacet<StatusFacet>();
			if (statusFacet != null)
				statusFacet.StatusChanged += OnDataSourceStatusChanged;

			QuoteUploadEnabled = connectionSet.AsFacet<UploadPriceFacet>()?.UploadPriceSupported == true;

			if (_loggedOutWithoutRestart)
			{
				_loggedOutWithoutRestart = false;
				ExcelMacros.IgnoreTableFormulas = false;
			}

			_ = LoadServerParametersAsync(connectionSet);
			SetShowNotConnectedButton(GetShowNotConnected());
		}

		/// <summary>
		/// Reads what the server sets for this user: feature flags, telemetry, product releases, example workbooks,
		/// the web features and the support page.
		/// </summary>
		private async Task LoadServerParametersAsync(ConnectionSet connectionSet)
		{
			try
			{
				var parameters = ServerParameterSet.From(await Task.Run(() =>
					BootstrapQueries.GetBootstrapParametersBlocking(connectionSet.AvalancheConnection, null).ToArray()));

				// A parameter the server does not send is null: its parser gives the feature's default.
				string Raw(string key) => parameters.TryGetRaw(key, out var raw) ? raw : null;

				_featureFlags = FeatureFlags.Parse(Raw(ServerParameterSet.KnownKeys.FeatureFlags));
				Proprietary = ProprietaryInfo.Parse(Raw(ServerParameterSet.KnownKeys.Proprietary));
				_examplesUrl = parameters.TryGetUrl(StormBootstrapKeys.ExampleSheetsUrl);

				var trackedEvents = Raw(ServerParameterSet.KnownKeys.TrackedEvents);
				if (trackedEvents != null && DataSourceManager.Instance.TelemetryLogger == null)
				{
					try
					{
						DataSourceManager.Instance.TelemetryLogger = new Logger(
							"Storm/" + StormVersion, trackedEvents, Raw(ServerParameterSet.KnownKeys.FeatureTrackConfig), null, null);
					}
					catch (Exception ex)
					{
						// The logger tracks WPF events: where WPF does not load, it can't start, and the other parameters are still read.
						TraceExt.TraceWarning("StormUi", $"The telemetry logger did not start: {ex.Message}");
					}
				}

				var versionsUrl = parameters.TryGetUrl(ServerParameterSet.KnownKeys.ProductVersionsServiceUri);
				if (versionsUrl != null)
				{
					var service = new ProductVersionsService(new Uri(versionsUrl));
					await service.LoadAsync();
					_productVersionsService = service;
				}

				var pageConfigs = TryParseSphereMenu(Raw(ServerParameterSet.KnownKeys.SphereActions));
				var sphereBaseUrl = parameters.GetSphereBaseUrl(DataSourceManager.Instance.ServerSet?.Environment?.Id);
				if (pageConfigs != null && sphereBaseUrl != null)
				{
					// A feature whose image can't be loaded has none: the ribbon then shows its blank placeholder (OnLoadImage).
					_sphereMenu = await SphereMenu.CreateFromAsync(pageConfigs, new Uri(sphereBaseUrl), __sphereImageSize, null);
				}
			}
			catch (Exception ex)
			{
				TraceExt.TraceError("StormUi", $"Failed to read the server parameters: {ex}");
			}

			_ribbon?.Invalidate();
			if (_examplesButton != null)
				_examplesButton.Visible = GetShowExampleButton();
		}

		private void OnConnectionStatusChanged(ConnectionSet connectionSet)
		{
			_ribbon?.Invalidate();
		}

		private void OnDataSourceStatusChanged(ReconnectReason reason)
		{
			SetShowNotConnectedButton(GetShowNotConnected());
		}

		private void OnCredentialsSet(string username)
		{
			if (!string.IsNullOrEmpty(username))
				LoggedInName = username;

			_ribbon?.Invalidate();
		}

		#endregion

		#region Excel events

		/// <summary>
		/// A workbook of the add-in that opens has its formulas calculated: its table markers then refresh the tables that
		/// are older than their data.
		/// </summary>
		private void OnWorkbookOpen(Excel.Workbook workbook)
		{
			try
			{
				if (CustomDocumentProperties.GetCustomProperties(workbook).Contains(TableUi.CustomPropertyNames.WorkbookVersion))
					ExcelMacros.RefreshRTD(workbook);
			}
			catch (Exception ex)
			{
				Trace.TraceError($"Failed to calculate the tables of {workbook.Name}: {ex}");
			}
		}

		/// <summary>Commits the prices typed over updatable quotes (auto commit).</summary>
		private void OnSheetChange(object sheet, Excel.Range target)
		{
			if (!DataSourceManager.Instance.TryGetConnection(out var connectionSet))
				return;

			var uploadFacet = connectionSet.AsFacet<UploadPriceFacet>();
			var subscriptions = UpdatableQuoteHolder.Subscriptions?.ToList();
			if (uploadFacet == null || subscriptions == null)
				return;

			var sheetName = target.Worksheet.Name;
			foreach (Excel.Range cell in target.Cells)
			{
				var quote = subscriptions.FirstOrDefault(s => s.Row == cell.Row && s.Column == cell.Column && s.Worksheet == sheetName);
				if (quote == null || !(cell.Value2 is double price) || quote.LastValue == price)
					continue;

				quote.LastValue = price;
				var result = uploadFacet.UploadPrice(quote.Symbol, DateTime.Today, price);
				result.PropertyChanged += (s, e) =>
				{
					if (result.Status == SynchronizationStatus.Error)
					{
						Trace.TraceError($"Upload of {quote.Symbol} failed: {result.ErrorMessage}");
						if (RegistryUtils.ReadBool("ShowWarnings"))
							ShowInfoDialog(_application, $"Upload of {quote.Symbol} failed: {result.ErrorMessage}");
					}
				};
			}
		}

		#endregion

		private static string StripEndSlash(string url) => url.TrimEnd('/');

		/// <summary>Feature flags the server sets (a JSON object of named booleans).</summary>
		private sealed class FeatureFlags
		{
			public bool ShowNewUpload { get; set; } = true;

			public static FeatureFlags Parse(string json)
			{
				try
				{
					return string.IsNullOrWhiteSpace(json) ? new FeatureFlags() : JsonConvert.DeserializeObject<FeatureFlags>(json) ?? new FeatureFlags();
				}
				catch (Exception ex)
				{
					TraceExt.TraceError("FeatureFlags", $"Invalid feature flags {json}: {ex.Message}");
					return new FeatureFlags();
				}
			}
		}

		/// <summary>What the server says of its owner (a JSON object).</summary>
		private sealed class ProprietaryInfo
		{
			public string ContactSupportUrl { get; set; }

			public static ProprietaryInfo Parse(string json)
			{
				try
				{
					return string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<ProprietaryInfo>(json);
				}
				catch (Exception ex)
				{
					TraceExt.TraceError("Proprietary", $"Invalid proprietary information {json}: {ex.Message}");
					return null;
				}
			}
		}

		/// <summary>The releases of the add-in that the server offers (a JSON array of <see cref="ProductReleaseInfo"/>).</summary>
		private sealed class ProductVersionsService
		{
			private readonly Uri _uri;

			public ProductVersionsService(Uri uri)
			{
				_uri = uri;
			}

			public IReadOnlyList<ProductReleaseInfo> Releases { get; private set; } = Array.Empty<ProductReleaseInfo>();

			public async Task LoadAsync()
			{
				var json = await MvNet.SharedHttpClient.GetStringAsync(_uri);
				Releases = (JsonConvert.DeserializeObject<List<ProductReleaseInfo>>(json) ?? new List<ProductReleaseInfo>())
					.Where(r => r.Version != null)
					.OrderByDescending(r => r.Version)
					.ToList();
			}

			public bool TryGetLatestReleaseAfter(Version version, out ProductReleaseInfo release)
			{
				release = Releases.FirstOrDefault();
				return release != null && release.Version > version;
			}
		}
	}
}
