/*
 * Holds helper code for the Excel add-in. It checks whether the block described by a table marker
 * covers a given range, and builds ribbon button specs that point at handlers by method name. It
 * finds loaded assemblies and registers or re-enables the macros automation add-in. It parses the
 * sphere menu JSON and unhooks event handlers when the add-in disconnects. Nested types turn page
 * configs into a sphere menu whose images load concurrently, wrap ribbon invalidation, query a
 * market connection step by step for data hub access, and compare ranges by full address. An
 * extension method gives windows Excel's window as their owner and records telemetry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using QuadeRex.Text;
using Ellevo.Data;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data.Telemetry;
using Newtonsoft.Json;
using Storm.DataSource;
using Storm.Layout;
using Application = Microsoft.Office.Interop.Excel.Application;
using Task = System.Threading.Tasks.Task;
using Trace = System.Diagnostics.Trace;
using TraceSource = System.Diagnostics.TraceSource;
using Window = System.Windows.Window;

namespace Storm.Ui
{
	public partial class StormUi : IDTExtensibility2, IRibbonExtensibility
	{
		/// <summary>
		/// Reads the marker at the start cell and sizes a block from it. Returns true only when
		/// that block contains both the first and the last cell of the given range. With no marker
		/// at the start cell it returns false.
		/// </summary>
		private static bool TryCellWithMarker(Range starCell, ref (Range firstRangeCell, Range lastRangeCell, int firstEmptyRow1) rangeCells)
		{
			if (!TableFinder.TryGetMarker(starCell, out var marker))
				return false;

			// The tuple holds the row and column counts passed to Resize, swapped by direction. A
			// vertical marker with 10 rows and 2 columns gives 12 rows by 3 columns. The same
			// marker laid out horizontally gives 3 rows by 12 columns.
			var (startRow, startColumn) = marker.QuotesDirection == QuotesDirection.Vertical
				? (marker.NumberOfRows + 2, marker.NumberOfColumns + 1)
				: (marker.NumberOfColumns + 1, marker.NumberOfRows + 2);

			var range = starCell.Resize[startRow, startColumn];
			var firstCell = ExcelUtilities.FirstCell(range);
			var lastCell = ExcelUtilities.LastCell(range);

			// Containment needs all four edges to hold. A block that covers the range's first cell
			// but ends one row short of its last cell fails.
			return firstCell.Row <= rangeCells.firstRangeCell.Row
				&& firstCell.Column <= rangeCells.firstRangeCell.Column
				&& lastCell.Row >= rangeCells.lastRangeCell.Row
				&& lastCell.Column >= rangeCells.lastRangeCell.Column;
		}

		#region IDTExtensibility2

		#endregion
		#region IRibbonExtensibility

		/// <summary>
		/// Handlers are given as method names through nameof, so renaming those methods keeps the
		/// spec in step. Size is nullable and defaults to Large.
		/// </summary>
		internal static RibbonButtonSpec RibbonButton(
			RibbonItemId id,
			string label,
			string image,
			string screenTip,
			RibbonButtonSize? size = RibbonButtonSize.Large) =>
			new(id)
			{
				Label = label,
				ShowImage = true,
				Size = size,
				Image = image,
				Screentip = screenTip,
				GetVisibleHandler = nameof(OnGetRibbonItemVisible),
				OnActionHandler = nameof(OnRibbonButtonPressed)
			};

		/// <summary>
		/// Unlike RibbonButton, sphere buttons take no fixed image name. Their image is asked for
		/// through GetSphereButtonImage, and their visibility and action handlers are separate
		/// ones.
		/// </summary>
		internal static RibbonButtonSpec RibbonSphereButton(
			RibbonItemId id,
			string label,
			string screenTip,
			RibbonButtonSize buttonSize = RibbonButtonSize.Large) =>
			new(id)
			{
				ShowImage = true,
				Size = buttonSize,
				Label = label,
				Screentip = screenTip,
				GetVisibleHandler = nameof(OnGetSphereRibbonItemVisible),
				OnActionHandler = nameof(OnSphereButtonPressed),
				GetImageHandler = nameof(GetSphereButtonImage)
			};

		#endregion

		/// <summary>
		/// The body is an iterator, so the assembly list is read only when enumeration starts. The
		/// outer loop runs over names, so results follow the order of names. An assembly loaded
		/// more than once under the same simple name is yielded once per copy. A null names yields
		/// nothing.
		/// </summary>
		internal static IEnumerable<Assembly> GetLoadedAssemblies(string[] names)
		{
			var assemblies = AppDomain.CurrentDomain.GetAssemblies();
			if (names == null)
				yield break;

			for (var i = 0; i < names.Length; i++)
				for (var assemblyNo = 0; assemblyNo < assemblies.Length; assemblyNo++)
				{
					var a = assemblies[assemblyNo];
					if (a.GetName().Name == names[i])
						yield return a;
				}
		}

		/// <summary>
		/// Success means only that AddIns.Add threw nothing; the add-in is not marked installed
		/// here. Passing false asks Excel not to copy the file. Any exception is traced and turned
		/// into false.
		/// </summary>
		internal static bool AutomaticallyRegisterExcelMacros(Application application)
		{
			try
			{
				Trace.TraceInformation("Attempting to dynamically register ExcelMacros automation add-in...");
				application.AddIns.Add("Storm.ExcelMacros", false);
				Trace.TraceInformation("ExcelMacros automation add-in was added dynamically.");
				return true;
			}
			catch (Exception ex)
			{
				Trace.TraceError("Error registering ExcelMacros: " + ex);
				return false;
			}
		}

		/// <summary>
		/// Looks for the automation add-in by ProgID, ignoring case. It returns true at the first
		/// match that ends up installed. A match that stays uninstalled is traced and the search
		/// goes on. The method returns false when no match succeeds or an exception is thrown.
		/// </summary>
		internal static bool AutomaticallyReregisterExcelMacros(Application application)
		{
			try
			{
				Trace.TraceInformation("Looking for ExcelMacros automation add-in...");
				foreach (AddIn addIn in application.AddIns)
				{
					if (!string.Equals(addIn.progID, "Storm.ExcelMacros", StringComparison.OrdinalIgnoreCase))
						continue;

					Trace.TraceInformation("ExcelMacros automation add-in found. Ensuring it is enabled...");
					// Turning Installed off and then on makes Excel unload and load the add-in
					// again, even if it was already installed.
					addIn.Installed = false;
					addIn.Installed = true;
					if (addIn.Installed)
					{
						Trace.TraceInformation("ExcelMacros automation add-in enabled.");
						return true;
					}
					Trace.TraceError("Couldn't enable ExcelMacros automation add-in.");
				}
			}
			catch (Exception ex)
			{
				Trace.TraceError("Error re-enabling ExcelMacros: " + ex);
			}
			return false;
		}

		/// <summary>
		/// Returns null on a parse failure, on JSON null and on an empty array, so callers test for
		/// null alone to mean there is no menu.
		/// </summary>
		internal static ExternalPageConfig[] TryParseSphereMenu(string serialized)
		{
			try
			{
				ExternalPageConfig[] result = JsonConvert.DeserializeObject<ExternalPageConfig[]>(serialized);
				return result is { Length: > 0 } ? result : null;
			}
			catch (Exception ex)
			{
				TraceExt.TraceError("SphereMenu", $"Failed to parse SphereMenu options due to {ex}");
				return null;
			}
		}

		/// <summary>
		/// Removes the handlers this class added, then disposes the telemetry logger. It does
		/// nothing if no application was set. Any exception goes to the reporter instead of
		/// escaping.
		/// </summary>
		private void OnDisconnection()
		{
			try
			{
				using var t = new HierarchicalTracer("Storm.Ui.OnDisconnection");
				if (_application == null)
					return;

				if (_events != null)
				{
					_events.WorkbookOpenEvent -= _workbookOpenDelegate;
					_events.SheetChangeEvent -= _sheetChangeDelegate;
					_events.Dispose();
				}

				DataSourceManager.Instance.ConnectionCreated -= OnConnectionCreated;
				DataSourceManager.Instance.ConnectionStatusChanged -= OnConnectionStatusChanged;
				DataSourceManager.CredentialsNeeded -= ShowLogin;

				// Facet handlers can only be removed from a connection that still exists. Without
				// one, this step is skipped.
				if (DataSourceManager.Instance.TryGetConnection(out var connectionSet))
				{
					var credentialsFacet = connectionSet.AsFacet<CredentialsFacet>();
					if (credentialsFacet != null)
					{
						credentialsFacet.CredentialsSet -= OnCredentialsSet;
					}

					var statusFacet = connectionSet.AsFacet<StatusFacet>();
					if(statusFacet != null)
					{
						statusFacet.StatusChanged -= OnDataSourceStatusChanged;
					}
				}

				// The logger is disposed last, after every handler is gone.
				DataSourceManager.Instance.TelemetryLogger?.Dispose();
			}
			catch (Exception ex)
			{
				_reporter.QuickReport(ex, true);
			}
		}

		/// <summary>
		/// Orders reports by where their sheet name appears in the list. A name missing from the
		/// list gets index -1 and sorts ahead of all listed sheets. With the list [A, B], report B
		/// compares greater than report A.
		/// </summary>
		internal static int CompareByWorksheetOrder(List<string> worksheetNames, SheetRefreshReports x, SheetRefreshReports y)
		{
			var xIndex = worksheetNames.IndexOf(x.Name);
			var yIndex = worksheetNames.IndexOf(y.Name);
			return xIndex.CompareTo(yIndex);
		}

		/// <summary>
		/// The writer reports UTF-8 as its Encoding. Anything that reads Encoding from it, such as
		/// an XML declaration, then names UTF-8 instead of the UTF-16 a StringWriter reports by
		/// default.
		/// </summary>
		private sealed class Utf8StringWritter : StringWriter
		{
			public Utf8StringWritter(StringBuilder sb) : base(sb)
			{
			}

			public override Encoding Encoding => Encoding.UTF8;
		}

		/// <summary>
		/// Data for one sphere menu entry: display text, an image and the absolute page address.
		/// </summary>
		private sealed class SphereFeature
		{
			public SphereFeature(string name, string description, Bitmap image, Uri uri)
			{
				Name = name;
				Description = description;
				Image = image;
				Uri = uri;
			}

			public string Name { get; }
			public string Description { get; }
			public Uri Uri { get; }
			public Bitmap Image { get; private set; }

			/// <summary>
			/// Produces text such as "Sphere Feature: Name at (uri)  - Description".
			/// </summary>
			public override string ToString()
			{
				var self = new StringBuilder("Sphere Feature: ");
				self.Append(Name);
				self.Append(" at (").Append(Uri).Append(") ");
				self.Append(" - ").Append(Description);
				return self.ToString();
			}
		}

		private sealed class SphereMenu
		{
			private static readonly TraceSource __trace = TraceSources.New(nameof(SphereMenu));

			/// <summary>
			/// Ids are compared after trimming and lower-casing, so these constants must stay lower
			/// case.
			/// </summary>
			private static class FeatureIds
			{
				public const string CurveBuilder = "curve-builder";
				public const string CustomerDataHub = "customer-data-hub";
				public const string CriticalLists = "critical-lists";
				public const string CurveTraceability = "curve-traceability";
				public const string SelfServiceWorkflows = "self-service-workflows";
				public const string Kpler = "kpler";
				public const string Calendars = "calendars";
				public const string DataInsights = "data-insights";
			}

			/// <summary>
			/// Keyed by ribbon item id, so each ribbon button maps to at most one feature.
			/// </summary>
			private readonly Dictionary<RibbonItemId, SphereFeature> _features;

			public SphereMenu(Dictionary<RibbonItemId, SphereFeature> features)
			{
				_features = features;
			}

			/// <summary>
			/// Skips entries with an unknown id, a repeated id or missing required fields, tracing
			/// each one. It starts image downloads for the rest and builds the menu once every
			/// download has settled.
			/// </summary>
			public static async Task<SphereMenu> CreateFromAsync(
				IEnumerable<ExternalPageConfig> pageConfigs,
				Uri basePath,
				int imageSize,
				Bitmap fallbackImage)
			{
				// Yields first so the caller gets control back before the config loop runs.
				await Task.Yield();

				var featureData = new List<(RibbonItemId Id, ExternalPageConfig PageConfig, Task<Bitmap> ImageLoader)>();
				foreach (var pageConfig in pageConfigs)
				{
					if (!TryConvertToRibbonId(pageConfig.Id, out var ribbonId))
					{
						__trace.TraceError($"Unknown feature id - {pageConfig}");
						continue;
					}

					// Only accepted entries are checked, so the first valid entry for an id wins
					// and later ones are dropped.
					if (featureData.FirstOrNull(f => f.Id == ribbonId) != null)
					{
						__trace.TraceError($"Duplicated sphere menu item - {ribbonId}.");
						continue;
					}

					if (!IsValid(pageConfig))
					{
						__trace.TraceError($"Invalid page entry - {pageConfig}");
						continue;
					}

					// The loader is stored without awaiting it, so all downloads run at the same
					// time.
					var imageLoader = LoadImageAsync(pageConfig, imageSize, fallbackImage);
					featureData.Add((ribbonId, pageConfig, imageLoader));
				}

				// LoadImageAsync catches its own failures and returns the fallback image. The wait
				// therefore ends with every loader completed, and reading Result below does not
				// block.
				await Task.WhenAll(featureData.Select(t => t.ImageLoader));

				return new SphereMenu(featureData.ToDictionary(
					t => t.Id,
					t => new SphereFeature(
						t.PageConfig.Name,
						t.PageConfig.Description,
						t.ImageLoader.Result,
						new Uri(basePath, t.PageConfig.Path))));
			}

			/// <summary>
			/// Fills the size into the entry's image pattern with string.Format and downloads it
			/// with a 30 second timeout. Any failure, including a timeout, returns the fallback
			/// bitmap, so every entry still gets an image.
			/// </summary>
			private static async Task<Bitmap> LoadImageAsync(ExternalPageConfig pageConfig, int imageSuffix, Bitmap fallback)
			{
				var sw = Stopwatch.StartNew();
				try
				{
					var imageUri = string.Format(pageConfig.ImageSizePatternUri, imageSuffix);
					using (var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
					using (var imageStream = await MvNet.SharedHttpClient.GetStreamAsync(imageUri).WithCancellation(timeoutSource.Token))
					{
						Bitmap image;
						// A bitmap built from a stream needs that stream to stay open. Copying it
						// into a new bitmap lets the stream be closed.
						using (var streamImage = new Bitmap(imageStream))
						{
							image = new Bitmap(streamImage);
						}
						sw.Stop();
						__trace.TraceInformation($"Successfully loaded image for {pageConfig.Name} (from {imageUri}) after {sw.Elapsed.TotalSeconds:0.##} s.");
						return image;
					}
				}
				catch (Exception ex)
				{
					sw.Stop();
					__trace.TraceError($"Failed to load image for {pageConfig.Name} (from {pageConfig.ImageUri}) after {sw.Elapsed.TotalSeconds:0.##} s due to:\n{ex}.");
					return fallback;
				}
			}

			/// <summary>
			/// Trims and lower-cases the id before matching, so " Kpler " maps to the Kpler button.
			/// Null, empty or unknown ids return false with a default id.
			/// </summary>
			private static bool TryConvertToRibbonId(string rawId, out RibbonItemId ribbonItemId)
			{
				var rawFeatureId = rawId?.Trim()?.ToLower();
				if(string.IsNullOrEmpty(rawFeatureId))
				{
					ribbonItemId = default;
					return false;
				}

				switch(rawFeatureId)
				{
					case FeatureIds.CurveBuilder:
						ribbonItemId = RibbonItemId.SphereButton_CurveBuilder;
						return true;
					case FeatureIds.CurveTraceability:
						ribbonItemId = RibbonItemId.SphereButton_CurveTraceability;
						return true;
					case FeatureIds.DataInsights:
						ribbonItemId = RibbonItemId.SphereButton_DataInsights;
						return true;
					case FeatureIds.CustomerDataHub:
						ribbonItemId = RibbonItemId.SphereButton_CustomerDatahub;
						return true;
					case FeatureIds.CriticalLists:
						ribbonItemId = RibbonItemId.SphereButton_CriticalLists;
						return true;
					case FeatureIds.SelfServiceWorkflows:
						ribbonItemId = RibbonItemId.SphereButton_SelfServiceWorkflows;
						return true;
					case FeatureIds.Calendars:
						ribbonItemId = RibbonItemId.SphereButton_Calendars;
						return true;
					case FeatureIds.Kpler:
						ribbonItemId = RibbonItemId.SphereButton_Kpler;
						return true;
					default:
						ribbonItemId = default;
						return false;
				}
			}

			/// <summary>
			/// Requires only Id, Name and Path. Description and the image pattern may be empty.
			/// </summary>
			private static bool IsValid(ExternalPageConfig pageConfig)
			{
				// NOTE: Basic schema validation
				return !(
					string.IsNullOrEmpty(pageConfig.Id)
					|| string.IsNullOrEmpty(pageConfig.Name)
					|| string.IsNullOrEmpty(pageConfig.Path));
			}

			public bool TryGetFeature(RibbonItemId id, out SphereFeature feature)
				=> _features.TryGetValue(id, out feature);
		}

		/// <summary>
		/// Wraps the ribbon so that invalidating does nothing before a ribbon exists, and so that
		/// failures are traced instead of thrown.
		/// </summary>
		private sealed class CustomRibbon
		{
			private readonly IRibbonUI _ribbon;

			public CustomRibbon(IRibbonUI ribbon)
			{
				_ribbon = ribbon;
			}

			public void InvalidateControl(RibbonItemId id)
			{
				try
				{
					// The control id is the enum member's name, so member names must match the
					// ribbon's control ids.
					_ribbon?.InvalidateControl(id.ToString());
				}
				catch (Exception ex)
				{
					Trace.TraceError($"Ribbon: Invalidate failed due to \n{ex}");
				}
			}

			internal void Invalidate()
			{
				try
				{
					_ribbon?.Invalidate();
				}
				catch(Exception ex)
				{
					Trace.TraceError($"Ribbon: Invalidate failed due to \n{ex}");
				}
			}
		}

		/// <summary>
		/// Asks a market connection, in order, whether data hub is enabled, for an auth token and
		/// for the base URL, and keeps each answer in a property. The base URL starts at the
		/// default.
		/// </summary>
		private sealed class LaunchDataHubManagerServiceWorker
		{
			private const string DefaultDataHubBaseUrl = "https://datahub.example";

			private readonly MarketConnection _marketConnection;
			
			public string DataHubBaseUrl { get; private set; } = DefaultDataHubBaseUrl;

			public LaunchDataHubManagerServiceWorker(MarketConnection marketConnection)
			{
				_marketConnection = marketConnection;
			}

			public bool? IsDataHubEnabled { get; private set; }

			public string AuthToken { get; private set; }

			/// <summary>
			/// Stops at the first missing facet, so properties set in earlier steps keep their
			/// values. For example, IsDataHubEnabled is already set when the auth step returns
			/// AuthNotSupported. A missing metadata facet or an empty URL still gives OK with the
			/// default URL. Cancellation, checked between steps and passed into each await, gives
			/// Canceled. Other exceptions propagate.
			/// </summary>
			public async Task<CheckStatus> Send(SendTransactionHost transactionHost, CancellationToken cancellationToken)
			{
				try
				{
					cancellationToken.ThrowIfCancellationRequested();
					var dataHubSymbolsFacet = _marketConnection.AsFacet<DataHubSymbolsFacet>();
					if (dataHubSymbolsFacet == null)
					{
						IsDataHubEnabled = false;
						TraceExt.TraceInfo(nameof(LaunchDataHubManagerServiceWorker), "DataHubSymbolsFacet is not supported in provided MarketConnection instance.");
						return CheckStatus.DhNotSupported;
					}

					transactionHost.SetOperationText("Checking availability...");
					using (var dataHubIsEnabled = dataHubSymbolsFacet.IsDataHubEnabled.WithCancellation(cancellationToken))
					{
						IsDataHubEnabled = await dataHubIsEnabled;
					}

					cancellationToken.ThrowIfCancellationRequested();
					var authTokenFacet = _marketConnection?.AsFacet<AuthTokenProviderFacet>();
					if (authTokenFacet == null)
					{
						AuthToken = null;
						TraceExt.TraceInfo(nameof(LaunchDataHubManagerServiceWorker), "AuthTokenProviderFacet is not supported in provided MarketConnection instance.");
						return CheckStatus.AuthNotSupported;
					}

					transactionHost.SetOperationText("Obtaining authorization...");
					using (var authTokenSource = authTokenFacet.GetAuthenticationToken().WithCancellation(cancellationToken))
					{
						// An empty token is stored as null, the same as no token.
						AuthToken = (await authTokenSource)?.NullIfEmpty();
					}

					cancellationToken.ThrowIfCancellationRequested();
					var dataHubMetadataFacet = _marketConnection?.AsFacet<DataHubMetadataFacet>();
					if (dataHubMetadataFacet == null)
					{
						DataHubBaseUrl = DefaultDataHubBaseUrl;
						TraceExt.TraceWarning(nameof(LaunchDataHubManagerServiceWorker), $"DataHubMetadataFacet is not supported in provided MarketConnection instance: falling back to default: {DefaultDataHubBaseUrl}");
						return CheckStatus.OK;
					}

					transactionHost.SetOperationText("Obtaining service URL...");
					using (var dataHubBaseUrlSource = dataHubMetadataFacet.GetDataHubBaseUrl(null).WithCancellation(cancellationToken))
					{
						var dataHubBaseUrl = (await dataHubBaseUrlSource)?.NullIfEmpty();
						if (dataHubBaseUrl == null)
						{
							TraceExt.TraceWarning(nameof(LaunchDataHubManagerServiceWorker), $"Retrieved invalid or empty Data Hub base URL: falling back to default: {DefaultDataHubBaseUrl}");
							DataHubBaseUrl = DefaultDataHubBaseUrl;
							return CheckStatus.OK;
						}

						TraceExt.TraceInfo(nameof(LaunchDataHubManagerServiceWorker), $"Retrieved Data Hub base URL: {dataHubBaseUrl}");
						DataHubBaseUrl = StripEndSlash(dataHubBaseUrl);
						return CheckStatus.OK;
					}
				}
				catch (OperationCanceledException)
				{
					TraceExt.TraceInfo(nameof(LaunchDataHubManagerServiceWorker), "User canceled Data Hub launch.");
					return CheckStatus.Canceled;
				}
			}
		}

		/// <summary>
		/// Two Range wrappers are equal when their absolute A1 addresses, with workbook and sheet
		/// included, match. Distinct objects for the same cells therefore compare equal, and ranges
		/// on different sheets do not.
		/// </summary>
		private sealed class RangeComparer : IEqualityComparer<Range>
		{
			public bool Equals(Range x, Range y)
			{
				return string.Equals(x.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true], y.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true]);
			}

			public int GetHashCode(Range range)
			{
				return range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1, true].GetHashCode();
			}
		}
	}

	/// <summary>
	/// The add-in's windows, owned by Excel's window. An extension of <see cref="StormUi"/>, not a member: its constraint
	/// names WPF's Window, and the add-in's class then loads where WPF does not run.
	/// </summary>
	internal static class StormUiWindows
	{
		/// <summary>
		/// Sets Excel's window as the owner, hands the window the telemetry logger and records the
		/// window title as a ribbon press. The trace is skipped when there is no logger. It returns
		/// the same window so calls can be chained.
		/// </summary>
		internal static TWindow GetAppOwnedWindow<TWindow>(this StormUi ui, TWindow window, bool centerOwner = true)
			where TWindow : Window
		{
			ui.TrySetAppWindowOwner(window, centerOwner);
			window.SetTelemetryLogger(DataSourceManager.Instance.TelemetryLogger);

			DataSourceManager.Instance.TelemetryLogger?.Trace(new ActionOutcomeEvent
			{
				Data = window.Title,
				Description = "Ribbon button pressed",
				MethodData = MethodBase.GetCurrentMethod()
			});
			return window;
		}
	}
}
