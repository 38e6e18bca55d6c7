/*
 * Handles the formula browser's routed commands: cut, copy and paste through the clipboard,
 * delete, rename, description edit, expand, refresh, new formula or folder, revision history, and
 * export to or import from XML files. It also auto-expands a folder after the drag pointer rests
 * on it. Every change to stored formulas goes through HandleFacetOperation, which gets an
 * operation on the facet and a refresh of the affected tree node. Cut is tracked in
 * CutInformation: copying clears it, and a paste that follows a cut deletes the source. New items
 * go under CurrentBranch, which is captured before each await so that later selection changes do
 * not redirect an operation already under way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;

namespace Ellevo.Windows.Controls.Data
{
	public partial class FormulaBrowser : Control
	{
		/// <summary>
		/// Arms or cancels the drag-hover expand. Null clears the target and disposes the timer. A
		/// branch restarts a one-shot 350 ms countdown (period -1 turns off repeating), so each
		/// call pushes expansion back and only a branch hovered 350 ms without another call
		/// expands.
		/// </summary>
		private void ExpandBranchOnDragOverTimer(SymbolTreeBranch branch)
		{
			if (branch == null)
			{
				_dragOverBranch = null;
				if (_dragExpandBranchTimer != null)
				{
					_dragExpandBranchTimer.Dispose();
					_dragExpandBranchTimer = null;
				}
			}
			else
			{
				_dragOverBranch = branch;
				if (_dragExpandBranchTimer == null)
				{
					// The browser is passed as timer state; the callback casts it back to reach
					// its Dispatcher.
					_dragExpandBranchTimer = new Timer(OnPageSwitchOnDragOverTimerCallback, this, 350, -1);
				}
				else
				{
					_dragExpandBranchTimer.Change(350, -1);
				}
			}
		}

		/// <summary>
		/// Runs on the dispatcher thread. The target is read into a local first, because the null
		/// call clears _dragOverBranch and disposes the timer; the branch is then expanded with
		/// true.
		/// </summary>
		private void OnExpandBranchOnDragOverTimer()
		{
			SymbolTreeBranch dragOverBranch = _dragOverBranch;
			ExpandBranchOnDragOverTimer(null);
			if (dragOverBranch != null)
			{
				ToggleExpanded(dragOverBranch, true);
			}
		}

		/// <summary>
		/// Timer callbacks run on a thread-pool thread, so the expansion is queued to the UI
		/// dispatcher instead of touching WPF objects here.
		/// </summary>
		private void OnPageSwitchOnDragOverTimerCallback(object state)
		{
			((FormulaBrowser)state).Dispatcher.BeginInvoke(new Action(OnExpandBranchOnDragOverTimer));
		}

		/// <summary>
		/// Builds clipboard data from the first selected item, and a selected folder wins over a
		/// formula. A folder with no Id gives null. A formula is wrapped as a symbol entity with
		/// its visibility as a parameter, and Public is used when the visibility is unset.
		/// </summary>
		private global::System.Windows.IDataObject TryGetSelectedDataObject(ItemsControl control)
		{
			SymbolTreeBranchAdapter branchAdapter = GetSelectedItems<SymbolTreeBranchAdapter>(control).FirstOrDefault();
			if (branchAdapter != null)
			{
				if (!branchAdapter.Id.HasValue)
				{
					return null;
				}
				FolderEntity folderEntity = new FolderEntity((UserDefinedFormulaFolderInfo)branchAdapter);
				return folderEntity.ToDataObject();
			}
			UserDefinedFormulaSymbolTreeLeaf leaf = GetSelectedItems<UserDefinedFormulaSymbolTreeLeaf>(control).FirstOrDefault();
			if (leaf != null)
			{
				FormulaVisibility visibility = new FormulaVisibility(((UserDefinedFormulaItem)leaf).Visibility.GetValueOrDefault(UserDefinedFormulaVisibility.Public));
				SingleSymbolEntity symbolEntity = new SingleSymbolEntity(((MarketSymbol)leaf).Symbol, new Parameter[] { visibility });
				return SymbolEntityConversions.ToDataObject(EnumerableExtensions.AsEnumerable(symbolEntity), true, true);
			}
			return null;
		}

		private void CopySelectedToClipboard()
		{
			// A copy must not later be pasted as a move, so any pending cut mark is cleared first.
			if (CutInformation?.Cutting == true)
			{
				SetCutMode(CutInformation.Item, false);
			}
			global::System.Windows.IDataObject dataObject = TryGetSelectedDataObject(_treeView);
			ClipboardHelpers.TrySetClipboardData(dataObject, false, 3, 100, null);
		}

		/// <summary>
		/// Both clipboard formats are handled in one paste: a folder entity first, then any formula
		/// entities. A folder is only pasted when its source is found under CurrentRoot without
		/// loading; otherwise that part is skipped silently.
		/// </summary>
		private async void PasteFromClipboard()
		{
			global::System.Windows.IDataObject dataObject = global::System.Windows.Clipboard.GetDataObject();
			FolderEntity folderEntity = DragDropUtilities.TryGetData<FolderEntity>(dataObject, null);
			if (folderEntity != null)
			{
				UserDefinedFormulaSymbolTreeBranch branchToPaste = CurrentBranch;
				SymbolTreeBranchAdapter branch = CurrentRoot?.FindChildNoLoad(folderEntity.FolderId);
				if (branch != null)
				{
					UserDefinedFormulaSymbolTreeBranch item = await HandleFacetOperation<Suid?, UserDefinedFormulaSymbolTreeBranch>("copy folder", (UserDefinedSymbolsFacet facet) => TryCopyFolder(facet, branch, branchToPaste, ((WithUdfProperties)branchToPaste).Visibility), (Suid? res) => RefreshCopyFolder(branchToPaste, res));
					// For a cut, the source folder is deleted only after the copy returned a new
					// branch, so a failed copy never loses the original.
					if (CutInformation?.Cutting == true && item != null)
					{
						await HandleFacetOperation<UserDefinedFormulaSymbolTreeBranch, UserDefinedFormulaSymbolTreeBranch>("delete folder", (UserDefinedSymbolsFacet facet) => TryDeleteFolder(facet, branch), (UserDefinedFormulaSymbolTreeBranch res) => RefreshDeleteFolder(branch));
						SetCutMode(CutInformation.Item, false);
					}
				}
			}
			SymbolEntityCollection symbolEntities = DragDropUtilities.TryGetData<SymbolEntityCollection>(dataObject, null);
			if (symbolEntities != null)
			{
				// Formulas are pasted one at a time, each awaited, so their facet operations never
				// overlap.
				foreach (SingleSymbolEntity current in symbolEntities.OfType<SingleSymbolEntity>())
				{
					// Re-read for each formula, so that formula's lambdas use the branch that is
					// current when its copy starts.
					UserDefinedFormulaSymbolTreeBranch branchToPaste = CurrentBranch;
					UserDefinedFormulaSymbolTreeLeaf formula = await GetFormulaFromSymbolEntity(Facet, current);
					if (formula != null)
					{
						UserDefinedFormulaSymbolTreeLeaf item2 = await HandleFacetOperation<string, UserDefinedFormulaSymbolTreeLeaf>("copy formula", (UserDefinedSymbolsFacet facet) => TryCopyFormula(facet, formula, ((WithId)branchToPaste).Id, ((WithUdfProperties)branchToPaste).Visibility), (string res) => RefreshCopyFormula(branchToPaste, res));
						// In cut mode the source formula is deleted only when the copy gave a
						// leaf, but the cut mark is cleared in either case.
						if (CutInformation?.Cutting == true)
						{
							if (item2 != null)
							{
								await HandleFacetOperation<UserDefinedFormulaSymbolTreeLeaf, UserDefinedFormulaSymbolTreeLeaf>("delete formula", (UserDefinedSymbolsFacet facet) => TryDeleteFormula(facet, formula), (UserDefinedFormulaSymbolTreeLeaf res) => RefreshDeleteFormula(formula));
							}
							SetCutMode(CutInformation.Item, false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Command handlers are static; each casts the sender to the browser and does nothing for
		/// any other sender. Edit opens the leaf through OnAddLeafRequested with false.
		/// </summary>
		private static void OnEditFormulaCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			if (browser != null)
			{
				UserDefinedFormulaSymbolTreeLeaf leaf = e.Parameter as UserDefinedFormulaSymbolTreeLeaf;
				if (leaf != null)
				{
					browser.OnAddLeafRequested(leaf, false);
				}
			}
		}

		/// <summary>
		/// The copy must come before the cut mark, because CopySelectedToClipboard clears any
		/// existing cut mark and would undo it.
		/// </summary>
		private static void OnCutCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			if (browser != null)
			{
				// The target is the command's original source or its nearest TreeViewItem
				// ancestor; if neither is found, nothing happens.
				TreeViewItem treeItem = VisualTreeUtils.OriginalSourceOrVisualParent<TreeViewItem>(e, browser);
				if (treeItem != null)
				{
					browser.CopySelectedToClipboard();
					browser.SetCutMode(treeItem, true);
				}
			}
		}

		private static void OnCopyCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			if (browser != null)
			{
				browser.CopySelectedToClipboard();
			}
		}

		/// <summary>
		/// async void, because command handlers must return void; DeleteTreeItem receives the raw
		/// command parameter.
		/// </summary>
		private static async void OnDeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			if (browser != null)
			{
				await browser.DeleteTreeItem(e.Parameter);
			}
		}

		private static void OnRenameCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			if (browser != null)
			{
				TreeViewItem treeItem = VisualTreeUtils.OriginalSourceOrVisualParent<TreeViewItem>(e, browser);
				if (treeItem != null)
				{
					browser.EnterNameEditMode(treeItem);
				}
			}
		}

		private static void OnEditDescriptionCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			if (browser != null)
			{
				TreeViewItem treeItem = VisualTreeUtils.OriginalSourceOrVisualParent<TreeViewItem>(e, browser);
				if (treeItem != null)
				{
					browser.EnterDescriptionEditMode(treeItem);
				}
			}
		}

		private static void OnPasteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			if (browser != null)
			{
				browser.PasteFromClipboard();
			}
		}

		private static void OnToggleExpandCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			if (browser != null)
			{
				browser.ToggleExpanded(browser.CurrentBranch, null);
			}
		}

		/// <summary>
		/// The sync animation is shown only when the whole root is refreshed. Comparing as object
		/// checks reference identity, so a subfolder refresh leaves RefreshStatusValue as it is.
		/// </summary>
		private static async void OnRefreshFolderCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			if (browser != null)
			{
				bool showSyncAnimation = (object)browser.CurrentRoot == (object)browser.CurrentBranch;
				if (showSyncAnimation)
				{
					browser.RefreshStatusValue = SynchronizationStatus.Synchronizing;
				}
				await browser.TryRefresh(browser.CurrentBranch);
				if (showSyncAnimation)
				{
					browser.RefreshStatusValue = SynchronizationStatus.Synchronized;
				}
			}
		}

		private static void OnNewFormulaCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			if (browser != null)
			{
				browser.AddNewFormula(browser.CurrentBranch);
			}
		}

		private static void OnNewFolderCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			if (browser != null)
			{
				browser.AddNewFolder(browser.CurrentBranch);
			}
		}

		/// <summary>
		/// Hosts get the first chance through a routed event, and the built-in dialog opens only
		/// when RaiseRoutedEvent returns false. Only user-defined formula leaves have that
		/// fallback; other leaves do nothing.
		/// </summary>
		private static void OnShowRevisionHistoryCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			SymbolTreeLeaf symbolTreeLeaf;
			if (browser == null || (symbolTreeLeaf = browser.SelectedItem as SymbolTreeLeaf) == null)
			{
				return;
			}
			ShowRevisionHistoryRequestedEventArgs args = new ShowRevisionHistoryRequestedEventArgs(browser, symbolTreeLeaf);
			if (browser.RaiseRoutedEvent(args))
			{
				return;
			}
			UserDefinedFormulaSymbolTreeLeaf formulaLeaf = browser.SelectedItem as UserDefinedFormulaSymbolTreeLeaf;
			if (formulaLeaf != null)
			{
				// Modal window owned by the browser's window, built from the formula's symbol,
				// definition and description.
				RevisionHistoryWindow historyWindow = new RevisionHistoryWindow(browser.Facet, ((MarketSymbol)formulaLeaf).Symbol, ((UserDefinedFormulaInfo)formulaLeaf).Definition, ((MarketSymbol)formulaLeaf).Description)
				{
					Owner = Window.GetWindow(browser)
				};
				historyWindow.ShowDialog();
			}
		}

		private static void OnExportCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			if (browser != null)
			{
				object selectedItem = browser.SelectedItem;
				SaveFileDialog dialog = new SaveFileDialog
				{
					Title = "Export MarketScript formula",
					Filter = "MarketScript file|*.msf"
				};
				if (selectedItem is SymbolTreeBranchAdapter)
				{
					SymbolTreeBranchAdapter branchAdapter = selectedItem as SymbolTreeBranchAdapter;
					dialog.FileName = branchAdapter.Name;
				}
				else
				{
					UserDefinedFormulaSymbolTreeLeaf leaf = selectedItem as UserDefinedFormulaSymbolTreeLeaf;
					string fileName = ((MarketSymbol)leaf).Symbol.Substring(1);
					dialog.FileName = fileName;
				}
				if (dialog.ShowDialog().GetValueOrDefault())
				{
					browser.ExportSymbolTreeItem(dialog.FileName, selectedItem);
				}
			}
		}

		/// <summary>
		/// A folder's content is fetched by an export worker run through the send-transaction
		/// window, and if that returns false no file is written. A single formula is serialized
		/// locally. The file always has an Elements root holding the exported elements, which the
		/// import reads back.
		/// </summary>
		private void ExportSymbolTreeItem(string filePath, object treeItem)
		{
			IEnumerable<XElement> enumerable;
			if (treeItem is SymbolTreeBranchAdapter)
			{
				SymbolTreeBranchAdapter branchAdapter = treeItem as SymbolTreeBranchAdapter;
				UserDefinedFormulaSerialization.BranchXmlExportWorker exportWorker = branchAdapter.MakeBranchXmlExportWorker();
				bool sent = SendTransactionWindow.HandleSendTransactionRequest(Window.GetWindow(this), (SendServiceWorker)exportWorker, (object)null, (ShowDialogOverrideCallback)null, (int?)null);
				if (!sent)
				{
					return;
				}
				enumerable = exportWorker.Xml.Elements();
			}
			else
			{
				enumerable = EnumerableExtensions.AsEnumerable(UserDefinedFormulaSerialization.ToXml((UserDefinedFormulaSymbolTreeLeaf)treeItem));
			}
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = "\t";
			// The settings leave out the XML declaration, even though WriteStartDocument is called
			// below.
			settings.OmitXmlDeclaration = true;
			// XmlWriter.Create creates the file or overwrites an existing one at filePath.
			using (XmlWriter writer = XmlWriter.Create(filePath, settings))
			{
				writer.WriteStartDocument();
				writer.WriteStartElement("Elements");
				foreach (XElement element in enumerable)
				{
					element.WriteTo(writer);
				}
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}
		}

		private static void OnImportCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FormulaBrowser browser = sender as FormulaBrowser;
			if (browser != null)
			{
				OpenFileDialog dialog = new OpenFileDialog();
				dialog.Title = "Import MarketScript formula";
				// The filter accepts both .msf and .gvfl files.
				dialog.Filter = "MarketScript file|*.msf;*.gvfl|All files|*.*";
				if (dialog.ShowDialog().GetValueOrDefault())
				{
					browser.ImportSymbolTreeItems(dialog.FileName);
				}
			}
		}

		/// <summary>
		/// The target branch is captured before any await. A file whose root is UDFFormula holds a
		/// single formula. Any other root is read as a container whose direct MarketScriptFormula
		/// and MarketScriptFolder children are converted, which matches the Elements files written
		/// by export.
		/// </summary>
		private async void ImportSymbolTreeItems(string filePath)
		{
			UserDefinedFormulaSymbolTreeBranch selectedBranch = CurrentBranch;
			XElement element;
			// DTDs are ignored and no resolver is set, so the reader loads no external documents
			// or entities.
			XmlReaderSettings readerSettings = new XmlReaderSettings
			{
				DtdProcessing = DtdProcessing.Ignore,
				XmlResolver = null,
				IgnoreWhitespace = true
			};
			try
			{
				using (XmlReader reader = XmlReader.Create(filePath, readerSettings))
				{
					element = XElement.Load(reader);
				}
			}
			catch (XmlException ex)
			{
				MessageDialog.Show(Window.GetWindow(this), ex.Message, "Import MarketScript formula", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			if (element.Name == (XName)"UDFFormula")
			{
				EnumerableExtensions.SingleEnumerable<UserDefinedFormulaSymbolTreeLeaf> leaves = EnumerableExtensions.AsEnumerable(UserDefinedFormulaSerialization.ToUdfLeaf(element));
				IEnumerable<UserDefinedFormulaSymbolTreeBranch> branches = EmptyEnumerable<UserDefinedFormulaSymbolTreeBranch>.Instance;
				await HandleFacetOperation<UserDefinedFormulaSymbolTreeBranch, SymbolTreeBranch>("import formula", (UserDefinedSymbolsFacet facet) => HandleMergeFolder(facet, selectedBranch, ((WithUdfProperties)selectedBranch).Visibility, leaves, branches), (UserDefinedFormulaSymbolTreeBranch res) => TryRefresh(res));
			}
			else
			{
				IEnumerable<XElement> formulaCollection = element.Elements((XName)"MarketScriptFormula");
				IEnumerable<XElement> folderCollection = element.Elements((XName)"MarketScriptFolder");
				// Select is lazy, so each element is converted only when HandleMergeFolder
				// enumerates the sequence.
				IEnumerable<UserDefinedFormulaSymbolTreeLeaf> leaves = formulaCollection.Select((XElement x) => UserDefinedFormulaSerialization.ToUdfLeaf(x));
				IEnumerable<UserDefinedFormulaSymbolTreeBranch> branches = folderCollection.Select((XElement x) => UserDefinedFormulaSerialization.ToUdfBranch(x));
				// After the merge, the branch that the operation returned is refreshed.
				await HandleFacetOperation<UserDefinedFormulaSymbolTreeBranch, SymbolTreeBranch>("import formula", (UserDefinedSymbolsFacet facet) => HandleMergeFolder(facet, selectedBranch, ((WithUdfProperties)selectedBranch).Visibility, leaves, branches), (UserDefinedFormulaSymbolTreeBranch res) => TryRefresh(res));
			}
		}

		private async void AddNewFormula(UserDefinedFormulaSymbolTreeBranch parentBranch)
		{
			if (parentBranch == null)
			{
				return;
			}
			string symbol = "@NEW_FORMULA";
			string uniqueName = await _nameGenerator.FindUniqueFormulaName(Facet, symbol, ((WithUdfProperties)parentBranch).Visibility);
			if (string.IsNullOrEmpty(uniqueName))
			{
				return;
			}
			UserDefinedFormulaLeaf formulaInfo = new UserDefinedFormulaLeaf
			{
				Symbol = uniqueName,
				Definition = "",
				ParentId = ((WithId)parentBranch).Id,
				SyntaxVersion = 2,
				Visibility = ((WithUdfProperties)parentBranch).Visibility,
				Namespace = ((WithNamespace)parentBranch).Namespace,
				Description = ""
			};
			UserDefinedFormulaSymbolTreeLeaf newLeaf = await HandleFacetOperation<string, UserDefinedFormulaSymbolTreeLeaf>("create new formula", (UserDefinedSymbolsFacet facet) => TryCopyFormula(facet, formulaInfo, ((WithId)parentBranch).Id, formulaInfo.Visibility), (string res) => RefreshCopyFormula(parentBranch, formulaInfo.Symbol));
			// Name editing starts only if the refresh left the new leaf as the current tree item's
			// DataContext.
			if (newLeaf != null && _currentTreeItem.DataContext == (object)newLeaf)
			{
				EnterFormulaNameEditMode(_currentTreeItem);
			}
		}

		/// <summary>
		/// Works like AddNewFormula: finds a unique folder name, creates the folder through
		/// AddFolder, then starts name editing if the new folder is the current tree item.
		/// </summary>
		private async void AddNewFolder(UserDefinedFormulaSymbolTreeBranch parentBranch)
		{
			if (parentBranch == null)
			{
				return;
			}
			string folderName = await UdfNodeNameGenerator.FindUniqueFolderName(parentBranch, null);
			if (string.IsNullOrEmpty(folderName))
			{
				return;
			}
			UserDefinedFormulaSymbolTreeBranch addedFolder = await AddFolder(folderName, parentBranch);
			if (addedFolder != null && _currentTreeItem.DataContext == (object)addedFolder)
			{
				EnterFolderNameEditMode(_currentTreeItem);
			}
		}

		/// <summary>
		/// Creates a formula under parentBranch and settles name clashes by asking the user. Null
		/// input, an empty unique name, or a closed or closing window returns null before any
		/// change.
		/// </summary>
		public async Task<UserDefinedFormulaSymbolTreeLeaf> AddFormula(UserDefinedFormulaLeaf leaf, UserDefinedFormulaSymbolTreeBranch parentBranch)
		{
			if (leaf == null || parentBranch == null)
			{
				return null;
			}
			string uniqueName = await _nameGenerator.FindUniqueFormulaName(Facet, leaf.Symbol, leaf.Visibility);
			if (string.IsNullOrEmpty(uniqueName))
			{
				return null;
			}
			Window window = Window.GetWindow(this);
			if (WindowHelpers.IsClosedOrClosing(window))
			{
				return null;
			}
			if (leaf.Symbol != uniqueName)
			{
				string message = $"There is already formula with name \"{leaf.Symbol}\"";
				List<string> buttonsCollection = new List<string>
				{
					$"Save formula as \"{uniqueName}\"",
					"Overwrite existing formula"
				};
				// Button index 0 saves under the unique name, index 1 overwrites, and any other
				// result cancels with null.
				int num = MessageDialog.Show(window, "Rename Formula", (object)message, (IEnumerable<object>)buttonsCollection, (Orientation?)Orientation.Vertical, (ImageSource)null, -1, (DataTemplate)null, (DataTemplate)null);
				if (num != 0)
				{
					if (num == 1)
					{
						// Overwrite changes the existing formula in place through DoModifyFormula,
						// telling it whether the leaf sits directly under the subtree root.
						bool isDirectRootChild = IsSubtreeRootDirectChild(leaf);
						return await HandleFacetOperation<string, UserDefinedFormulaSymbolTreeLeaf>("create formula", (UserDefinedSymbolsFacet facet) => DoModifyFormula(facet, leaf, null, isDirectRootChild), (string res) => RefreshCopyFormula(parentBranch, leaf.Symbol));
					}
					return null;
				}
				// The symbol is changed on the caller's leaf object itself, so the caller sees the
				// new name.
				leaf.Symbol = uniqueName;
			}
			return await HandleFacetOperation<string, UserDefinedFormulaSymbolTreeLeaf>("create formula", (UserDefinedSymbolsFacet facet) => TryCopyFormula(facet, leaf, ((WithId)parentBranch).Id, leaf.Visibility), (string res) => RefreshCopyFormula(parentBranch, leaf.Symbol));
		}

		/// <summary>
		/// Creates a folder under parentBranch with the parent's visibility, passing folderName for
		/// both name arguments, and refreshes the parent with the new Id.
		/// </summary>
		public async Task<UserDefinedFormulaSymbolTreeBranch> AddFolder(string folderName, UserDefinedFormulaSymbolTreeBranch parentBranch)
		{
			if (parentBranch == null)
			{
				return null;
			}
			return await HandleFacetOperation<Suid?, UserDefinedFormulaSymbolTreeBranch>("create new folder", (UserDefinedSymbolsFacet facet) => HandleCreateFolder(facet, folderName, parentBranch, folderName, ((WithUdfProperties)parentBranch).Visibility), (Suid? res) => RefreshCopyFolder(parentBranch, res));
		}

		/// <summary>
		/// Checks whether the leaf's ParentId equals the Id of the user-defined symbols subtree
		/// root; the curve subtree root is used only when the symbols root is not a WithId. Two
		/// null ids count as equal, and one null with one set does not. If neither root is a
		/// WithId, the result is false.
		/// </summary>
		private bool IsSubtreeRootDirectChild(UserDefinedFormulaSymbolTreeLeaf leaf)
		{
			WithId symbolsRoot = (object)Facet.UserDefinedSymbolsSubtreeRoot as WithId;
			if (symbolsRoot != null)
			{
				Suid? parentId = ((WithParentId)leaf).ParentId;
				Suid? id = symbolsRoot.Id;
				if (parentId.HasValue != id.HasValue)
				{
					return false;
				}
				if (parentId.HasValue)
				{
					return parentId.GetValueOrDefault() == id.GetValueOrDefault();
				}
				return true;
			}
			WithId curveRoot = (object)Facet.UserDefinedCurveSubtreeRoot as WithId;
			if (curveRoot == null)
			{
				return false;
			}
			Suid? parentId2 = ((WithParentId)leaf).ParentId;
			Suid? id2 = curveRoot.Id;
			if (parentId2.HasValue != id2.HasValue)
			{
				return false;
			}
			if (parentId2.HasValue)
			{
				return parentId2.GetValueOrDefault() == id2.GetValueOrDefault();
			}
			return true;
		}
	}
}
