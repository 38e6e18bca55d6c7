/*
 * Hosts a multi-tab formula editor and a formula browser taken from its control template, and
 * routes open, preview, create, save, save-as and find-source requests between them. Requests that
 * arrive before the template supplies the tab controller are staged in a list and replayed, in
 * order, by OnApplyTemplate. Save and save-as are async and share the _savingFormula flag, which
 * drops a second save started while one is running and keeps tabs added meanwhile from taking the
 * selection. Commands and browser events are bound once per class in the static constructor and
 * forwarded to the instance that is the sender.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    [TemplatePart(Name = "PART_TabController", Type = typeof(MultiFormulaTabController))]
    [TemplatePart(Name = "PART_FormulaBrowser", Type = typeof(FormulaBrowser))]
    public class TabbedFormulaEditor : Control
    {
        /// <summary>
        /// AddOwner shares SymbolBrowser's routed event, so this control raises the same event
        /// identity that handlers for the browser's request already listen to.
        /// </summary>
        public static readonly RoutedEvent ShowRevisionHistoryRequestedEvent =
            SymbolBrowser.ShowRevisionHistoryRequestedEvent.AddOwner(typeof(TabbedFormulaEditor));

        public event ShowRevisionHistoryRequestedHandler ShowRevisionHistoryRequested
        {
            add { AddHandler(ShowRevisionHistoryRequestedEvent, value); }
            remove { RemoveHandler(ShowRevisionHistoryRequestedEvent, value); }
        }

        private MultiFormulaTabController _tabController;
        private FormulaBrowser _browser;
        /// <summary>
        /// Holds three kinds of staged entries: tree leaves, NewFormula and LazyLoadFormula. It
        /// stays null until something is staged and is set back to null after OnApplyTemplate
        /// replays it.
        /// </summary>
        private List<object> _leafsToAdd;

        /// <summary>
        /// True while a save or save-as is awaiting; it makes further saves return at once and is
        /// passed as the negation of select to AddTab.
        /// </summary>
        private bool _savingFormula;

        /// <summary>
        /// Read from the inherited attached property, so it comes from the nearest ancestor that
        /// set a facet, or is null.
        /// </summary>
        private UserDefinedSymbolsFacet Facet => UdfFacetHelpers.GetUdfFacet(this);

        /// <summary>
        /// Setter only; it moves the revision-history subscription from the previous browser to the
        /// new one, so applying the template again leaves no handler on the old browser.
        /// </summary>
        private FormulaBrowser Browser
        {
            set
            {
                if (_browser != value)
                {
                    if (_browser != null)
                    {
                        _browser.ShowRevisionHistoryRequested -= OnShowRevisionHistoryRequested;
                    }

                    _browser = value;

                    if (_browser != null)
                    {
                        _browser.ShowRevisionHistoryRequested += OnShowRevisionHistoryRequested;
                    }
                }
            }
        }

        /// <summary>
        /// Re-raises the browser's request with this control as source, then marks the original
        /// handled so that it stops being routed further as a separate request.
        /// </summary>
        private void OnShowRevisionHistoryRequested(
            object sender,
            ShowRevisionHistoryRequestedEventArgs args)
        {
            RaiseEvent(new ShowRevisionHistoryRequestedEventArgs(this, args.Symbol));
            args.Handled = true;
        }

        /// <summary>
        /// Class-level bindings apply to every instance; their static handlers pick the instance
        /// from the sender.
        /// </summary>
        static TabbedFormulaEditor()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(TabbedFormulaEditor),
                new FrameworkPropertyMetadata(typeof(TabbedFormulaEditor)));

            var saveFormulaBinding = new CommandBinding(EditorCommands.SaveCommand);
            saveFormulaBinding.Executed += OnSaveFormulaCommandExecuted;

            var saveFormulaAsBinding = new CommandBinding(EditorCommands.SaveAsCommand);
            saveFormulaAsBinding.Executed += OnSaveFormulaAsCommandExecuted;

            var findTabSourceBinding = new CommandBinding(TabCommands.FindTabSourceCommand);
            findTabSourceBinding.Executed += OnFindTabSourceCommandExecuted;

            CommandManager.RegisterClassCommandBinding(typeof(TabbedFormulaEditor), saveFormulaBinding);
            CommandManager.RegisterClassCommandBinding(typeof(TabbedFormulaEditor), saveFormulaAsBinding);
            CommandManager.RegisterClassCommandBinding(typeof(TabbedFormulaEditor), findTabSourceBinding);

            EventManager.RegisterClassHandler(
                typeof(TabbedFormulaEditor),
                FormulaBrowser.AddFormulaRequestedEvent,
                new AddFormulaRequestedEventHandler(OnFormulaRequested));

            EventManager.RegisterClassHandler(
                typeof(TabbedFormulaEditor),
                FormulaBrowser.FormulaChangedEvent,
                new FormulaChangedEventHandler(OnFormulaChanged));
        }

        /// <summary>
        /// Either template part may be missing, in which case the as-cast gives null. Staged
        /// entries are replayed only once a tab controller exists, so the list survives until a
        /// template provides one; afterwards the last tab is selected.
        /// </summary>
        public override void OnApplyTemplate()
        {
            Browser = GetTemplateChild("PART_FormulaBrowser") as FormulaBrowser;

            _tabController = GetTemplateChild("PART_TabController") as MultiFormulaTabController;

            if (_tabController != null && _leafsToAdd.IsNonEmpty())
            {
                foreach (var leafOrNewFormula in _leafsToAdd)
                {
                    if (leafOrNewFormula is NewFormula newFormula)
                    {
                        AddNewFormula(newFormula);
                        continue;
                    }

                    if (leafOrNewFormula is LazyLoadFormula lazyLoadFormula)
                    {
                        var tabData = new FormulaTabData(lazyLoadFormula.FormulaSymbol, lazyLoadFormula.FormulaLoader);
                        _tabController.AddTab(tabData, select: false);
                        continue;
                    }

                    // Anything that is neither NewFormula nor LazyLoadFormula was staged by
                    // StageLeaf, so the cast holds.
                    AddLeaf((UserDefinedFormulaSymbolTreeLeaf)leafOrNewFormula);
                }

                if (_tabController?.Tabs.IsNonEmpty() is true)
                {
                    _tabController.SelectedTab = _tabController.Tabs.Last();
                }

                _leafsToAdd.Clear();
                _leafsToAdd = null;
            }
        }

        /// <summary>
        /// Requires the template to have supplied the tab controller.
        /// </summary>
        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            _tabController.OnWindowClosing(sender, e);
        }

        /// <summary>
        /// Runs as an iterator, so the tabs are read when the result is enumerated, not when this
        /// is called. Only tabs holding a saved formula (not new and not showing templates) or lazy
        /// tabs are kept; a tab whose Visibility is null is written as Public.
        /// </summary>
        public IEnumerable<SymbolEntity> GetFormulaConfig()
        {
            if (_tabController is null)
            {
                yield break;
            }

            var persistableTabs = _tabController.Tabs
                .Where(x => (!x.Editor.IsNew && !x.Editor.ShowTemplates) || x.IsLazy);

            foreach (var tabData in persistableTabs)
            {
                var visibility = new FormulaVisibility(tabData.Visibility ?? UserDefinedFormulaVisibility.Public);
                yield return new SingleSymbolEntity(tabData.Header, visibility);
            }
        }

        /// <summary>
        /// Only ParametrizedSymbolEntity entries are used; other entries are skipped. Each entry
        /// gets a loader that captures that entry, so the formula is fetched only when its tab
        /// loads it, and a tab (or a staged lazy entry before the template exists) is added
        /// unselected.
        /// </summary>
        public void LoadFormulaConfig(IEnumerable<SymbolEntity> formulaConfig)
        {
            foreach (var entity in formulaConfig.OfType<ParametrizedSymbolEntity>())
            {
                Task<UserDefinedFormulaSymbolTreeLeaf> Loader() => GetFormula();

                var symbol = entity.Expression;
                
                if (_tabController is not null)
                {
                    var tabData = new FormulaTabData(symbol, Loader);
                    _tabController.AddTab(tabData, select: false);
                }
                else
                {
                    EnsureStagingList().Add(new LazyLoadFormula
                    {
                        FormulaLoader = Loader,
                        FormulaSymbol = symbol
                    });
                }

                // Any failure is traced and yields a null formula instead of propagating to the
                // tab that runs the loader.
                async Task<UserDefinedFormulaSymbolTreeLeaf> GetFormula()
                {
                    try
                    {
                        return await FormulaBrowser.GetFormulaFromSymbolEntity(Facet, entity);
                    }
                    catch (Exception ex)
                    {
                        TraceExt.TraceError(nameof(TabbedFormulaEditor) + "(LoadFormulaConfig)", ex.Message, ex.ToString);
                        return null;
                    }
                }
            }

            // Selects the last tab, including ones added earlier; before the template exists
            // nothing is selected here and OnApplyTemplate selects the last tab after replay.
            var lastFormulaTab = _tabController?.Tabs?.LastOrDefault();

            if (lastFormulaTab is not null)
            {
                _tabController.SelectedTab = lastFormulaTab;
            }
        }

        private static void OnFormulaChanged(object sender, FormulaChangedEventArgs args)
        {
            if (sender is TabbedFormulaEditor editor)
            {
                editor.UpdateFormulaData(args);
            }
        }

        /// <summary>
        /// Does nothing before the template supplies the tab controller.
        /// </summary>
        private void UpdateFormulaData(FormulaChangedEventArgs args)
        {
            _tabController?.UpdateTabData(args);
        }

        /// <summary>
        /// The Preview flag decides between a preview tab and a normally opened tab.
        /// </summary>
        private static void OnFormulaRequested(object sender, AddFormulaRequestedEventArgs args)
        {
            if (sender is TabbedFormulaEditor editor)
            {
                if (args.Preview)
                {
                    editor.PreviewFormula(args.Leaf);
                }
                else
                {
                    editor.OpenFormula(args.Leaf);
                }
            }
        }

        /// <summary>
        /// A formula that is not saved yet: only its text and description.
        /// </summary>
        private sealed class NewFormula
        {
            public string Definition;
            public string Description;
        }

        /// <summary>
        /// The symbol is used as the tab header at once; the loader is called only when the tab's
        /// content is needed.
        /// </summary>
        private sealed class LazyLoadFormula
        {
            public string FormulaSymbol;
            public Func<Task<UserDefinedFormulaSymbolTreeLeaf>> FormulaLoader;
        }

        private List<object> EnsureStagingList()
        {
            return _leafsToAdd ?? (_leafsToAdd = new List<object>());
        }

        private void StageLeaf(UserDefinedFormulaSymbolTreeLeaf leaf)
        {
            EnsureStagingList().Add(leaf);
        }

        /// <summary>
        /// A null definition is not staged, matching CreateFormula, which ignores it.
        /// </summary>
        private void StageNewFormula(string formulaDefinition, string description)
        {
            if (formulaDefinition is not null)
            {
                EnsureStagingList().Add(new NewFormula { Definition = formulaDefinition, Description = description });
            }
        }

        /// <summary>
        /// The new tab is selected only when no save is in progress.
        /// </summary>
        private FormulaTabData AddLeaf(UserDefinedFormulaSymbolTreeLeaf leaf)
        {
            return _tabController.AddTab(leaf, select: !_savingFormula);
        }

        /// <summary>
        /// Null text or description become empty strings in the tab data.
        /// </summary>
        private FormulaTabData AddNewFormula(string formulaDefinition, string description)
        {
            var formulaTabData = new FormulaTabData(formulaDefinition ?? string.Empty)
            {
                Description = description ?? string.Empty
            };

            _tabController.AddTab(formulaTabData, select: !_savingFormula);

            return formulaTabData;
        }

        /// <summary>
        /// A null entry opens a blank new-formula tab.
        /// </summary>
        private FormulaTabData AddNewFormula(NewFormula formula)
        {
            return formula is not null ?
                AddNewFormula(formula.Definition, formula.Description) : AddNewFormula(null, null);
        }

        /// <summary>
        /// Previews are not staged: with no tab controller or no leaf the call does nothing.
        /// </summary>
        public void PreviewFormula(UserDefinedFormulaSymbolTreeLeaf leaf)
        {
            if (_tabController is not null && leaf is not null)
            {
                _tabController.PreviewTab(leaf);
            }
        }

        /// <summary>
        /// With a tab controller, a null leaf opens a blank new-formula tab; without one, only a
        /// non-null leaf is staged and a null leaf is ignored.
        /// </summary>
        public void OpenFormula(UserDefinedFormulaSymbolTreeLeaf leaf)
        {
            if (_tabController is not null)
            {
                if (leaf is not null)
                {
                    AddLeaf(leaf);
                }
                else
                {
                    AddNewFormula((NewFormula)null);
                }
            }
            else if (leaf is not null)
            {
                StageLeaf(leaf);
            }
        }

        /// <summary>
        /// Adds a tab for the given text and then queues save-as for it at Background priority;
        /// before the template exists the text is only staged, and no save-as is queued for it on
        /// replay.
        /// </summary>
        public void CreateFormula(string formulaDefinition, string description = null)
        {
            if (formulaDefinition is null)
            {
                return;
            }

            if (_tabController is not null)
            {
                var tabData = AddNewFormula(formulaDefinition, description);

                // Don't call SaveFormulaAs directly because when this is called from the attached TSPropBehavior,
                // the TSP editor wants to refresh its Expression property.....

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Checked again when the queued action runs, since a save may have started or
                    // the tab may no longer be selectable by then.
                    if (!_savingFormula && _tabController.TrySelectTab(tabData))
                    {
                        SaveFormulaAs(tabData);
                    }
                }), DispatcherPriority.Background);
            }
            else
            {
                StageNewFormula(formulaDefinition, description);
            }
        }

        private static void OnSaveFormulaCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender is TabbedFormulaEditor editor)
            {
                editor.OnSaveFormulaCommandExecuted();
            }
        }

        /// <summary>
        /// Works on the selected tab, or the preview tab when none is selected; a new formula goes
        /// to save-as and an unedited one is skipped. The flag is set before the first await, so a
        /// second save command during loading or saving returns early, and finally clears it even
        /// when loading or saving throws.
        /// </summary>
        private async void OnSaveFormulaCommandExecuted()
        {
            if (_savingFormula)
            {
                return;
            }

            var tab = _tabController.SelectedTab ?? _tabController.PreviewTabData;
            if (tab is null)
            {
                return;
            }

            if (tab.Editor.IsNew)
            {
                OnSaveFormulaAsCommandExecuted();
                return;
            }

            if (!tab.Editor.IsEdited)
            {
                return;
            }

            try
            {
                _savingFormula = true;

                if (!tab.IsLoaded)
                {
                    await tab.LoadAsync();
                }

                var currentLeaf = tab.UDFLeaf;

                var savedLeaf = await _browser.ModifyFormula(currentLeaf);

                // Change markers are cleared only when the browser returns a saved leaf; on null
                // the tab stays marked as edited.
                if (savedLeaf is not null)
                {
                    tab.Editor.ResetChangeIndicators();
                }
            }
            finally
            {
                _savingFormula = false;
            }
        }

        private static void OnSaveFormulaAsCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender is TabbedFormulaEditor editor)
            {
                editor.OnSaveFormulaAsCommandExecuted();
            }
        }

        /// <summary>
        /// Loads the tab if needed, then hands its leaf to the save dialog owned by this control's
        /// window. The as-cast passes null when the tab's leaf is not a UserDefinedFormulaLeaf.
        /// When the dialog gives no formula, the tab and its change markers are left as they were.
        /// </summary>
        private async void SaveFormulaAs(FormulaTabData tab)
        {
            if (_savingFormula || tab is null)
            {
                return;
            }

            try
            {
                _savingFormula = true;

                if (!tab.IsLoaded)
                {
                    await tab.LoadAsync();
                }

                var owner = Window.GetWindow(this);
                var currentLeaf = (tab.UDFLeaf as Ellevo.Data.TorriRix.UserDefinedFormulaLeaf);
                var savedLeaf = SaveFormulaDialog.CreateFormula(currentLeaf, owner, Facet)?.Formula;

                if (savedLeaf is not null)
                {
                    tab.UDFLeaf = savedLeaf;
                    tab.Editor.ResetChangeIndicators();
                }
            }
            finally
            {
                _savingFormula = false;
            }
        }

        /// <summary>
        /// Uses the tab controller's SelectedTabOverride rather than SelectedTab.
        /// </summary>
        private void OnSaveFormulaAsCommandExecuted()
        {
            SaveFormulaAs(_tabController.SelectedTabOverride);
        }

        /// <summary>
        /// Acts only on a FormulaTabData passed as the command parameter that holds a saved formula
        /// and is not showing templates. Cancellation is ignored and synchronization errors are
        /// traced; other exceptions are not caught here.
        /// </summary>
        private static async void OnFindTabSourceCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (sender is TabbedFormulaEditor editor &&
                e.Parameter is FormulaTabData tabData &&
                !tabData.Editor.ShowTemplates &&
                !tabData.Editor.IsNew)
            {
                if (!tabData.IsLoaded)
                {
                    await tabData.LoadAsync();
                }

                var currentLeaf = tabData.UDFLeaf;

                try
                {
                    await editor.SelectFormulaBrowserItem(currentLeaf);
                }
                catch (OperationCanceledException)
                {
                }
                catch (SynchronizationStatusErrorException ex)
                {
                    TraceExt.TraceError(nameof(TabbedFormulaEditor) + "(FindTabSourceCommand)", ex.Message, ex.ToString);
                }
            }
        }

        /// <summary>
        /// Swaps a leaf for the facet's entry with the same symbol and visibility, since the facet
        /// can return several entries for one symbol; when any step gives null, the original item
        /// is searched for. Returns false when there is no browser.
        /// </summary>
        public async Task<bool> SelectFormulaBrowserItem(object item)
        {
            if (_browser is not null)
            {
                if (item is UserDefinedFormulaSymbolTreeLeaf leaf &&
                    UdfFacetHelpers.GetUdfFacet(this) is { } facet &&
                    await facet.GetFormula(leaf.Symbol) is { } infos &&
                    infos.FirstOrDefault(x => x.Visibility == leaf.Visibility) is { } latest)
                {
                    // Trouvons la bonne visibilité.
                    item = latest;
                }

                return await _browser.TrySelectTreeViewItemAsync(item);
            }

            return false;
        }
    }
}
