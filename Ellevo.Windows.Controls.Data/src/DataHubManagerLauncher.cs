/*
 * Opens the Data Hub Manager web page in the user's browser for a symbol-tree folder and an
 * optional symbol. Launch hands the Worker's Send method to SendTransactionWindow.Do, which
 * supplies a host for progress text and a cancellation token. Send waits for the folder to load
 * and builds a backslash-delimited path by walking up parent folders. It then asks the market
 * connection's facets for an auth token and a base URL, assembles a query string and has the shell
 * open it from a background task. A cancellation becomes Canceled and an unusable URL becomes
 * Failure.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using QuadeRex.Diagnostics;
using QuadeRex.Text;
using Ellevo.Data;
using Ellevo.Data.TorriRix;


namespace Ellevo.Windows.Controls.Data
{
	public static class DataHubManagerLauncher
	{
		public const string DefaultDataHubUrl = @"https://datahub.example";



		/// <summary>
		/// Passed to SendTransactionWindow.Do; on a Failure result Launch shows its own message
		/// dialog instead.
		/// </summary>
		const bool __allowErrorDialog = false;

		public static bool Launch (Window ownerWindow, MarketConnection marketConnection, SymbolTreeBranch folder, SymbolTreeLeaf symbol = null)
		{
			var worker = new Worker(marketConnection, folder, symbol);
			// The Do call's result and opResult are both needed: false from Do returns false
			// without reading opResult.
			if (SendTransactionWindow.Do(ownerWindow, worker.Send, out var opResult, text: null, allowErrorDialog: __allowErrorDialog, state: null, showOverrideCallback: null, cancelButtonTimeout: 2000))
			{
				if (opResult == WorkerResult.Failure)
				{
					MessageDialog.Show(ownerWindow, "An error occurred while attempting to open Data Hub Manager in a Browser.", "TorriRix", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
				}
				// Canceled and Failure both return false here, but only Failure shows the dialog
				// above.
				return (opResult == WorkerResult.Success);
			}
			return false;
		}



		enum WorkerResult
		{
			Failure,
			Success,
			Canceled,
		}

		sealed class Worker
		{
			public Worker (MarketConnection marketConnection, SymbolTreeBranch targetFolder, SymbolTreeLeaf targetSymbol)
			{
				// The folder is required because Send always reads it; the symbol may be null and
				// is then left out of the URL.
				_marketConnection = marketConnection ?? throw new ArgumentNullException(nameof(marketConnection));
				_targetFolder = targetFolder ?? throw new ArgumentNullException(nameof(targetFolder));
				_targetSymbol = targetSymbol;
			}

			public async Task<WorkerResult> Send (SendTransactionHost transactionHost, CancellationToken cancellationToken)
			{
				try
				{
					transactionHost.SetOperationText("Opening Data Hub Manager...");

					await EnsureFolderLoaded(_targetFolder, cancellationToken);
					string folderPath = null;
					// With no DataHubNodeAttribute, or an empty Namespace, dataSourceName is empty
					// and folderPath stays null, so the URL targets the Data Hub root with no
					// namespace, path or symbol.
					string dataSourceName = (SymbolTreeNodeAttributes.Where<SymbolTreeNodeAttributes.DataHubNodeAttribute>(_targetFolder) is SymbolTreeNodeAttributes.DataHubNodeAttribute dataHubNodeAttr) ? dataHubNodeAttr.Namespace : string.Empty;
					if (string.IsNullOrEmpty(dataSourceName))
					{
						TraceInfo("No namespace available for DH folder: assuming Data Hub root...");
					}
					else
					{
						folderPath = await ComposePath(_targetFolder, dataSourceName, cancellationToken);
						// An empty path means ComposePath appended nothing, which happens when the
						// folder has neither the data-source-root nor the Data Hub attribute.
						if (string.IsNullOrEmpty(folderPath))
						{
							throw new InvalidOperationException("Unable to determine folder's path in the Data Hub symbol tree.");
						}
					}

					transactionHost.SetOperationText("Obtaining authorization...");
					string authToken = await GetAuthToken(cancellationToken);
					TraceInfo("Received authorization token for launching Data hub Manager.");

					transactionHost.SetOperationText("Obtaining service host...");
					string urlBase = await GetDataHubUrl(cancellationToken);
					// Every later parameter starts with "&" because "?view=symboltree" always
					// opens the query string.
					StringBuilder linkUrlBuilder = new StringBuilder(urlBase + @"?view=symboltree");
					if (!string.IsNullOrEmpty(dataSourceName))
					{
						linkUrlBuilder.Append(@"&namespace=").Append(Uri.EscapeDataString(dataSourceName));
						// The symbol is appended only inside this branch, so it is dropped
						// whenever no namespace or path was found.
						if (folderPath != null)
						{
							linkUrlBuilder.Append(@"&path=").Append(Uri.EscapeDataString(folderPath));

							string symbol = _targetSymbol?.Symbol;
							if (!string.IsNullOrEmpty(symbol))
							{
								linkUrlBuilder.Append(@"&symbol=").Append(Uri.EscapeDataString(symbol));
							}
						}
					}
					if (!string.IsNullOrEmpty(authToken))
					{
						linkUrlBuilder.Append(@"&authtoken=").Append(Uri.EscapeDataString(authToken));
					}

					transactionHost.SetOperationText("Launching Browser...");
					string linkUrl = linkUrlBuilder.ToString();
					bool success = await LaunchExternalBrowserWindow(linkUrl);

					return success ? WorkerResult.Success : WorkerResult.Failure;
				}
				catch (OperationCanceledException)
				{
					TraceInfo("User canceled DH launch operation.");
					return WorkerResult.Canceled;
				}
			}

			async Task<string> GetAuthToken(CancellationToken cancellationToken)
			{
				// A connection without the token facet yields null, and the URL is then built with
				// no authtoken parameter.
				var authTokenProvider = _marketConnection.AsFacet<AuthTokenProviderFacet>();
				if (authTokenProvider == null)
				{
					return null;
				}
				using (var authTokenResult = authTokenProvider.GetAuthenticationToken().WithCancellation(cancellationToken))
				{
					var secret = await authTokenResult;
					return secret?.NullIfEmpty();
				}
			}

			async Task<string> GetDataHubUrl(CancellationToken cancellationToken)
			{
				var dataHubMetadata = _marketConnection.AsFacet<DataHubMetadataFacet>();
				if (dataHubMetadata == null)
				{
					return DefaultDataHubUrl;
				}
				using (var urlResult = dataHubMetadata.GetDataHubBaseUrl(null).WithCancellation(cancellationToken))
				{
					var url = (await urlResult)?.NullIfEmpty();
					if (url?.EndsWith(@"/") == true)
					{
						url = url.Substring(0, url.Length - 1);
					}
					// A missing facet or an empty result both fall back to DefaultDataHubUrl.
					return url ?? DefaultDataHubUrl;
				}
			}

			static async Task<bool> LaunchExternalBrowserWindow (string url)
			{
				if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
				{
					url = @"https://" + url;
					if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
					{
						return false;
					}
				}
				// Masks the token for tracing, e.g. "&authtoken=abc&x=1" is logged as
				// "&authtoken=***&x=1"; url itself keeps the real token.
				string loggedUrl = Regex.Replace(url, @"([?&]authtoken=)[^&]*", "$1***", RegexOptions.IgnoreCase);
				await TaskEx.Run(delegate
				{
					try
					{
						using (var process = new Process())
						{
							// With shell execute the URL goes to whatever handler the system
							// associates with it, rather than to a named executable.
							process.StartInfo.UseShellExecute = true;
							process.StartInfo.FileName = url;

							TraceExt.TraceInfo(nameof(DataHubManagerLauncher), "Launching external browser for page \"" + (loggedUrl ?? "<null>") + "\"");

							process.Start();
							try
							{
								// An InvalidOperationException here is swallowed, so a page handed
								// off to an already running browser still counts as success.
								process.WaitForInputIdle(); // ensure window is created, etc.?
							}
							catch (InvalidOperationException)
							{
								// no associated process or window to wait on; the page was handed off
							}
						}
					}
					catch (Exception e)
					{
						// Rethrown after tracing, so the error escapes the awaited task and Send.
						TraceExt.TraceError(nameof(DataHubManagerLauncher), "Failed to launch external browser for page \"" + (loggedUrl ?? "<null>") + "\".", e.ToString());
						throw;
					}
				});
				return true;
			}



			readonly MarketConnection _marketConnection;
			readonly SymbolTreeBranch _targetFolder;
			readonly SymbolTreeLeaf _targetSymbol;
		} // end of private class Worker



		static async Task<string> ComposePath (SymbolTreeBranch targetFolder, string dataSourceName, CancellationToken cancellationToken)
		{
			StringBuilder sb = new StringBuilder();
			await ComposePath(targetFolder, sb, dataSourceName, cancellationToken);
			return sb.ToString();
		}

		/// <summary>
		/// Only Synchronizing waits and only Error throws; Loaded and any other status return at
		/// once without waiting.
		/// </summary>
		static async Task EnsureFolderLoaded (SymbolTreeBranch folder, CancellationToken cancellationToken)
		{
			switch (folder.Status)
			{
				case SynchronizationStatus.Synchronizing:
					TraceInfo("Waiting on folder " + folder.Name + " in DH symbol tree to finish loading...");
					await folder.EnsureLoaded(cancellationToken);
					TraceInfo("Target DH folder finished loading.");
					break;
				case SynchronizationStatus.Loaded:
					break;
				case SynchronizationStatus.Error:
					throw new InvalidOperationException("Target folder is in error state: " + folder.ErrorMessage);
			}
		}
		
		static void TraceInfo (string message)
		{
			TraceExt.TraceInfo(nameof(DataHubManagerLauncher), message);
		}

		internal static async Task ComposePath(SymbolTreeBranch folder, StringBuilder sb, string dataSourceName, CancellationToken cancellationToken)
		{
			await EnsureFolderLoaded(folder, cancellationToken);
			// The data-source root contributes only the leading "\" and ends the recursion, so the
			// root's own name never appears in the path.
			if (SymbolTreeNodeAttributes.HasAttribute<SymbolTreeNodeAttributes.DataSourceRootNodeAttribute>(folder))
			{
				sb.Append(@"\");
			}
			else if (SymbolTreeNodeAttributes.HasAttribute<SymbolTreeNodeAttributes.DataHubNodeAttribute>(folder))
			{
				// Parents are composed first so names come out root-first, e.g. root R, then A,
				// then B gives "\A\B\". A parent with neither attribute adds nothing and stops the
				// walk.
				var parent = folder.Parent;
				if (parent != null)
				{
					await ComposePath(parent, sb, dataSourceName, cancellationToken);
				}

				string folderName = folder.Name;
				if (string.IsNullOrEmpty(folderName))
				{
					// sb holds the path built so far from the ancestors, which locates the unnamed
					// folder in the message.
					throw new InvalidOperationException("Invalid DH folder name in " + dataSourceName + ", at path: " + sb.ToString());
				}
				sb.Append((folder as SymbolTreeBranchItem).Name).Append(@"\");
			}
		}
	}
}
