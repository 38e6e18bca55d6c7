/*
 * Hosts a list of formula editor tabs plus one preview tab, and routes tab commands, keyboard
 * shortcuts, middle clicks and window closing through this control. Class command bindings
 * registered in the static constructor find the controller from each routed event and call virtual
 * instance handlers. Those handlers use AddTab, RemoveTab, CloneTab and SwitchTab to change the
 * private tab list, which is exposed read-only as Tabs. The preview slot (PreviewTabData with
 * PreviewOpen) shows a symbol without adding it to the list, and adding that same item promotes
 * it. Selecting a tab loads it on demand and focuses its editor, and renaming runs through a
 * template popup opened over the chosen tab container.
 */
using Ellevo.Presentation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Parts are looked up by name in OnApplyTemplate, and the tab container and rename popup are
    /// then used directly by the rename and tab-switching code, so templates need to supply them
    /// for those features to work.
    /// </summary>
    [TemplatePart(Name = "PART_TabsContainer", Type = typeof(TabBarSelector))]
    [TemplatePart(Name = "PART_RenameTabPopup", Type = typeof(KeyboardAwarePopup))]
    [TemplatePart(Name = "PART_RenameTabBox", Type = typeof(HintTextBox))]
    [TemplatePart(Name = "PART_OKRenameButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_CancelRenameButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_ResetRenameButton", Type = typeof(Button))]
    public class MultiFormulaTabController : Control
    {
        private const string KEEP_TAB_OPEN_TAG = "KEEP_OPEN";
        public static readonly DependencyProperty SelectedTabProperty;
        public static readonly DependencyProperty PreviewTabProperty;
        public static readonly DependencyProperty PreviewOpenProperty;
        private static readonly DependencyPropertyKey TabsPropertyKey;
        public static readonly DependencyProperty TabsProperty;
        private HintTextBox _renameTextBox;
        private KeyboardAwarePopup _tabRenamePopup;
        private TabBarSelector _tabsContainer;
        private UserDefinedSymbolsFacet Facet { get { return UdfFacetHelpers.GetUdfFacet(this); } }

        /// <summary>
        /// Tab shown in the preview slot; it is not in Tabs until AddTab is called with it, which
        /// clears this property.
        /// </summary>
        public FormulaTabData PreviewTabData
        {
            get { return (FormulaTabData)GetValue(PreviewTabProperty); }
            set { SetValue(PreviewTabProperty, value); }
        }

        /// <summary>
        /// AddTab and RemoveTab reset this flag together with PreviewTabData, while a match found
        /// in PreviewTab resets only this flag and keeps the data.
        /// </summary>
        public bool PreviewOpen
        {
            get { return (bool)GetValue(PreviewOpenProperty); }
            set { SetValue(PreviewOpenProperty, value); }
        }

        public FormulaTabData SelectedTab
        {
            get { return (FormulaTabData)GetValue(SelectedTabProperty); }
            set { SetValue(SelectedTabProperty, value); }
        }

        /// <summary>
        /// Tab actually in front: the preview when it is open and set, otherwise SelectedTab.
        /// Example: PreviewOpen true with PreviewTabData null falls back to SelectedTab.
        /// </summary>
        public FormulaTabData SelectedTabOverride => PreviewOpen && PreviewTabData != null ? PreviewTabData : SelectedTab;

        /// <summary>
        /// Wraps the same collection as _tabs, so every change made through AddTab or RemoveTab
        /// reaches bindings without the property being set again.
        /// </summary>
        internal ReadOnlyObservableCollection<FormulaTabData> Tabs
        {
            get { return (ReadOnlyObservableCollection<FormulaTabData>)GetValue(TabsProperty); }
            private set { SetValue(TabsPropertyKey, value); }
        }

        static MultiFormulaTabController()
        {
            // Registered read-only, so only this class can assign Tabs, through the private key.
            TabsPropertyKey = DependencyProperty.RegisterReadOnly(
                nameof(Tabs),
                typeof(ReadOnlyObservableCollection<FormulaTabData>),
                typeof(MultiFormulaTabController),
                new UIPropertyMetadata(null));

            TabsProperty = TabsPropertyKey.DependencyProperty;

            // Register dependency properties
            new PropertyHelper<MultiFormulaTabController>()
                .Register<FormulaTabData>(ref PreviewTabProperty, nameof(PreviewTabData), (FormulaTabData)null)
                .Register<bool>(ref PreviewOpenProperty, nameof(PreviewOpen), false)
                .Register<FormulaTabData>(ref SelectedTabProperty, nameof(SelectedTab), new PropertyMetadata(OnSelectedTabChanged));

            // Points default style lookup at this type so the theme template that supplies the
            // PART_ elements is applied.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MultiFormulaTabController), new FrameworkPropertyMetadata(typeof(MultiFormulaTabController)));

            // Register command bindings
            CommandBinding commandBinding = new(TabCommands.CloseTabCommand);
            // Bindings are registered once per class, so each instance handles these commands when
            // they are routed to it; the static handlers below find the target instance from the
            // event.
            commandBinding.Executed += OnCloseTabCommandExecuted;
            CommandBinding allClosecommandBinding = new(TabCommands.CloseAllTabCommand);
            allClosecommandBinding.Executed += OnCloseAllTabCommandExecuted;
            CommandBinding newCommandBinding = new(TabCommands.AddNewTabCommand);
            newCommandBinding.Executed += OnAddNewTabCommandExecuted;
            CommandBinding cloneCommandBinding = new(TabCommands.CloneTabCommand);
            cloneCommandBinding.Executed += OnCloneTabCommandExecuted;
            CommandBinding renameCommandBinding = new(TabCommands.RenameTabCommand);
            renameCommandBinding.Executed += OnRenameTabCommandExecuted;
            CommandManager.RegisterClassCommandBinding(typeof(MultiFormulaTabController), commandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(MultiFormulaTabController), allClosecommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(MultiFormulaTabController), newCommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(MultiFormulaTabController), cloneCommandBinding);
            CommandManager.RegisterClassCommandBinding(typeof(MultiFormulaTabController), renameCommandBinding);
        }

        /// <summary>
        /// Owned, mutable tab list; only this class adds or removes items.
        /// </summary>
        private ObservableCollection<FormulaTabData> _tabs = new ObservableCollection<FormulaTabData>();

        public MultiFormulaTabController()
        {
            // The wrapper is created once per instance, so Tabs is never null after construction.
            Tabs = new ReadOnlyObservableCollection<FormulaTabData>(_tabs);
            // Middle clicks over a tab close it; see OnTabBarItemMiddleMouseButtonDown.
            AddHandler(MouseDownEvent, new MouseButtonEventHandler(OnTabBarItemMiddleMouseButtonDown));
        }

        private void OnTabBarItemMiddleMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Acts only when the middle button is the one that changed and is now down, so it
            // fires on press, not on release.
            if (e.ChangedButton == MouseButton.Middle && e.MiddleButton == MouseButtonState.Pressed)
            {
                // Looks up the tab item for the click; when none is found, or its data is not a
                // formula tab, the click is ignored.
                TabBarItem item = VisualTreeUtils.OriginalSourceOrVisualParent<TabBarItem>(e, this);
                if (item != null)
                {
                    if (item.DataContext is FormulaTabData tab)
                    {
                        // Closes with the unsaved-changes prompt; choosing CANCEL leaves the tab
                        // in place.
                        RemoveTab(tab, true);
                    }
                }
            }
        }

        /// <summary>
        /// Virtual hook for the add-new command when no tab is passed; overriders return whether
        /// the command counts as handled.
        /// </summary>
        protected virtual bool OnAddNewTabCommandExecuted()
        {
            AddNewTab(true);
            return true;
        }

        private static void OnAddNewTabCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Resolves the controller the command came from; if none is found, Handled stays false
            // and the command can be handled elsewhere.
            MultiFormulaTabController candidate = VisualTreeUtils.OriginalSourceOrVisualParent<MultiFormulaTabController>(e);
            if (candidate != null)
            {
                // A FormulaTabData parameter is added as it is and selected; any other parameter
                // creates a blank tab.
                if (e.Parameter is FormulaTabData tab)
                {
                    candidate.AddTab(tab, true);
                    e.Handled = true;
                }
                else
                {
                    e.Handled = candidate.OnAddNewTabCommandExecuted();
                }
            }
        }

        /// <summary>
        /// Returns false for a null tab, so the routed command is left unhandled.
        /// </summary>
        protected virtual async Task<bool> OnCloneTabCommandExecuted(FormulaTabData tabData)
        {
            if (tabData != null)
            {
                await CloneTab(tabData, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Command handlers must return void, so this one is async void and awaits the clone after
        /// reporting Handled.
        /// </summary>
        private static async void OnCloneTabCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MultiFormulaTabController candidate = VisualTreeUtils.OriginalSourceOrVisualParent<MultiFormulaTabController>(e);
            if (candidate != null)
            {
                Task<bool> cloneTask = candidate.OnCloneTabCommandExecuted(e.Parameter as FormulaTabData);
                // Handled must be set before the first await, while the event is still being
                // routed. A task still running is taken as success, while a task already finished
                // supplies its real result, as with a null parameter, which returns false at once.
                e.Handled = !cloneTask.IsCompleted || cloneTask.Result;
                await cloneTask;
            }
        }

        /// <summary>
        /// Starts caption editing for the given tab. The preview tab has its own container on the
        /// tab bar, so it is found through PreviewTab rather than the item generator. Returns true
        /// once a container is found, even though the popup only opens later.
        /// </summary>
        protected virtual bool OnRenameTabCommandExecuted(FormulaTabData tabData)
        {
            if (tabData != null)
            {
                if (tabData.Equals(PreviewTabData))
                {
                    PreviewTabItem tabItem = _tabsContainer.PreviewTab;
                    if (null != tabItem)
                    {
                        // HACK:
                        // Make sure the container is created and added to the visual tree before
                        // "initiating" the edit mode.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            CaptionEditingItem = tabItem;
                        }), DispatcherPriority.Background);
                        return true;
                    }
                }
                else
                {
                    // ContainerFromItem gives null when no container exists for the item, and the
                    // method then returns false.
                    DependencyObject container = _tabsContainer.ItemContainerGenerator.ContainerFromItem(tabData);
                    if (container is TabBarItem tabItem)
                    {
                        // HACK:
                        // Make sure the container is created and added to the visual tree before
                        // "initiating" the edit mode.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            CaptionEditingItem = tabItem;
                        }), DispatcherPriority.Background);
                        return true;
                    }
                }
            }
            return false;
        }

        private static void OnRenameTabCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MultiFormulaTabController candidate = VisualTreeUtils.OriginalSourceOrVisualParent<MultiFormulaTabController>(e);
            if (candidate != null)
            {
                e.Handled = candidate.OnRenameTabCommandExecuted(e.Parameter as FormulaTabData);
            }
        }

        /// <summary>
        /// Closing goes through RemoveTab with the save prompt, so CANCEL yields false and the
        /// command stays unhandled.
        /// </summary>
        protected virtual bool OnCloseTabCommandExecuted(FormulaTabData tabData)
        {
            return tabData != null && RemoveTab(tabData, true);
        }

        private static void OnCloseTabCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MultiFormulaTabController candidate = VisualTreeUtils.OriginalSourceOrVisualParent<MultiFormulaTabController>(e);
            if (candidate != null)
            {
                e.Handled = candidate.OnCloseTabCommandExecuted(e.Parameter as FormulaTabData);
            }
        }

        /// <summary>
        /// Iterates a copy because RemoveTab changes _tabs. The first CANCEL stops the loop,
        /// leaving that tab and all later ones open. SelectedTab is cleared only when every removal
        /// went through, and the command is reported handled either way.
        /// </summary>
        protected virtual bool OnCloseAllTabsCommandExecuted()
        {
            foreach (FormulaTabData tab in _tabs.ToList())
            {
                if (!RemoveTab(tab, true))
                {
                    return true;
                }
            }
            SelectedTab = null;
            return true;
        }

        private static void OnCloseAllTabCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MultiFormulaTabController candidate = VisualTreeUtils.OriginalSourceOrVisualParent<MultiFormulaTabController>(e);
            if (candidate != null)
            {
                e.Handled = candidate.OnCloseAllTabsCommandExecuted();
            }
        }

        public override void OnApplyTemplate()
        {
            // Each part is an optional lookup: the as and is casts give null when a part is
            // absent, and handlers are attached only to parts that exist.
            _tabsContainer = GetTemplateChild("PART_TabsContainer") as TabBarSelector;

            _tabRenamePopup = GetTemplateChild("PART_RenameTabPopup") as KeyboardAwarePopup;
            if (_tabRenamePopup != null)
            {
                // Opened focuses the text box, Closed ends editing, and PreviewKeyDown maps Escape
                // and Enter to cancel and apply.
                _tabRenamePopup.Opened += OnTabRenamePopupOpened;
                _tabRenamePopup.Closed += OnTabRenamePopupClosed;
                _tabRenamePopup.PreviewKeyDown += OnTabRenamePopupPreviewKeyDown;
            }

            _renameTextBox = GetTemplateChild("PART_RenameTabBox") as HintTextBox;

            if (GetTemplateChild("PART_OKRenameButton") is Button okRenameButton)
            {
                okRenameButton.Click += OnTabRenamePopupApplyButtonClick;
            }

            if (GetTemplateChild("PART_CancelRenameButton") is Button cancelRenameButton)
            {
                cancelRenameButton.Click += OnTabRenamePopupCancelButtonClick;
            }

            if (GetTemplateChild("PART_ResetRenameButton") is Button resetRenameButton)
            {
                resetRenameButton.Click += OnResetCustomCaptionButtonClick;
            }
        }

        /// <summary>
        /// Tunnelling key events reach this control before its descendants, so the shortcuts work
        /// while an editor inside a tab has focus; keys already handled are left alone.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (!e.Handled)
            {
                e.Handled = HandleGlobalKeyCombo(Keyboard.Modifiers, e.Key);
            }
        }

        /// <summary>
        /// Returns true only for the combinations it consumed, so every other key keeps routing.
        /// </summary>
        private bool HandleGlobalKeyCombo(ModifierKeys modifierKeys, Key key)
        {
            if (modifierKeys.Has(ModifierKeys.Control))
            {
                if (key == Key.S)
                {
                    FormulaTabData tab = SelectedTab;
                    // Ctrl+S is not consumed when no tab is selected or the editor is showing
                    // templates, so it falls through to other handlers.
                    if (tab != null && !tab.Editor.ShowTemplates)
                    {
                        EditorCommands.SaveCommand.Execute(tab, tab.Editor);
                        return true;
                    }
                }

                if (key == Key.W || key == Key.F4)
                {
                    // Raised as the routed close command rather than calling RemoveTab directly,
                    // so it passes through the class binding and any override of
                    // OnCloseTabCommandExecuted; a null SelectedTab makes that handler return
                    // false.
                    TabCommands.CloseTabCommand.Execute(SelectedTab, this);
                    return true;
                }

                // Ctrl+Tab cycles forward and Ctrl+Shift+Tab backward in on-screen order; the key
                // is consumed even when SwitchTab cannot move.
                if (key == Key.Tab)
                {
                    if (modifierKeys.Has(ModifierKeys.Shift))
                    {
                        SwitchTab(LogicalDirection.Backward);
                    }
                    else
                    {
                        SwitchTab(LogicalDirection.Forward);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Handler for the window's Closing event. A tab is dirty when it is edited or never saved.
        /// Cancel has to be decided before the first await, because the window reads it as soon as
        /// the handler returns.
        /// </summary>
        internal async void OnWindowClosing(object sender, CancelEventArgs e)
        {
            IEnumerable<FormulaTabData> dirtyTabs = _tabs.Where(x => x.Editor.IsEdited || x.Editor.IsNew).ToList();
            if (dirtyTabs.Any())
            {
                // When any dirty tab is lazy and not already loading, closing is cancelled, the
                // unloaded dirty tabs are loaded, and Close is queued again, so this handler runs
                // a second time.
                if (dirtyTabs.Any(x => x.IsLazy && !x.IsLoading))
                {
                    e.Cancel = true;
                    foreach (FormulaTabData formula in dirtyTabs)
                    {
                        if (!formula.IsLoaded)
                        {
                            await formula.LoadAsync();
                        }
                    }
                    Dispatcher.BeginInvoke(new Action(() => Window.GetWindow(this)?.Close()));
                    return;
                }

                string text = "You have unsaved changes which will be discarded. Are you sure you want to exit?";
                List<string> buttons = new() { "YES", "NO" };
                // Button index 0 is YES; any other result keeps the window open.
                int result = MessageDialog.Show(Window.GetWindow(this), "MarketScript Studio", text, buttons);
                e.Cancel = result != 0;
            }
        }

        #region add new tab button

        /// <summary>
        /// Creates and selects a blank tab.
        /// </summary>
        private void OnNewTabButtonClick(object sender, RoutedEventArgs e)
        {
            AddNewTab(select: true);
        }

        #endregion add new tab button

        #region Tabs

        /// <summary>
        /// Shows a symbol in the single preview slot instead of adding a permanent tab. An edited
        /// preview prompts first: YES saves, NO drops the edits once the slot is replaced, and
        /// CANCEL returns null and leaves the preview as it is.
        /// </summary>
        public FormulaTabData PreviewTab(UserDefinedFormulaSymbolTreeLeaf symbol)
        {
            if (symbol == null)
            {
                return null;
            }

            // Should we be concerned that the preview tab has unsaved changes?
            if (PreviewOpen && (PreviewTabData?.Editor?.IsEdited).GetValueOrDefault())
            {
                string text = $"Do you want to save changes you made to {PreviewTabData.Header}?";
                List<string> buttons = new() { "YES", "NO", "CANCEL" };
                int result = MessageDialog.Show(Window.GetWindow(this), "MarketScript Studio", text, buttons);
                if (result == 0)
                {
                    EditorCommands.SaveCommand.Execute(PreviewTabData, PreviewTabData.Editor);
                }
                else if (result == 2)
                {
                    return null;
                }
            }

            // A symbol already open in a matching tab is brought to the front instead; the preview
            // slot is hidden but keeps its data.
            if (TryFindMatchingTab(symbol, out FormulaTabData tab))
            {
                PreviewOpen = false;
                SelectedTab = tab;
                return tab;
            }

            // Each call builds a fresh FormulaTabData, which replaces whatever preview was there.
            FormulaTabData item = new(symbol);
            PreviewTabData = item;
            PreviewOpen = true;
            return item;
        }

        public FormulaTabData AddNewTab(bool select = true)
        {
            FormulaTabData item = new();
            AddTab(item, select);
            return item;
        }

        /// <summary>
        /// Opens a symbol in a permanent tab and reuses a matching tab when one exists; a null
        /// symbol yields a blank tab.
        /// </summary>
        public FormulaTabData AddTab(UserDefinedFormulaSymbolTreeLeaf symbol, bool select = true)
        {
            if (symbol == null)
            {
                return AddNewTab(select);
            }

            if (TryFindMatchingTab(symbol, out FormulaTabData tab))
            {
                if (select)
                {
                    SelectedTab = tab;
                }
                return tab;
            }

            FormulaTabData item = new(symbol);
            AddTab(item, select);
            return item;
        }

        /// <summary>
        /// A tab matches when its visibility and header equal the symbol's. Only saved tabs not
        /// showing templates, or lazy tabs, are candidates. Example: a tab whose editor IsNew, with
        /// a header equal to the symbol, is skipped unless it is lazy.
        /// </summary>
        private bool TryFindMatchingTab(UserDefinedFormulaSymbolTreeLeaf symbol, out FormulaTabData value)
        {
            bool Matching(FormulaTabData x)
            {
                return x.Visibility == symbol.Visibility && x.Header == symbol.Symbol;
            }

            FormulaTabData tab = Tabs.Where(x => (!x.Editor.IsNew && !x.Editor.ShowTemplates) || x.IsLazy).FirstOrDefault(Matching);

            if (tab != null)
            {
                value = tab;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Appends at the end. Adding the item that is currently in the preview slot promotes it
        /// and empties the slot. Callers that want reuse go through TryFindMatchingTab first, as
        /// AddTab(symbol) does.
        /// </summary>
        public void AddTab(FormulaTabData tab, bool select = true)
        {
            _tabs.Add(tab);
            if (select)
            {
                SelectedTab = tab;
            }

            if (tab.Equals(PreviewTabData))
            {
                PreviewTabData = null;
                PreviewOpen = false;
            }
        }

        /// <summary>
        /// Only tabs in the list can be selected this way, so the preview tab returns false.
        /// </summary>
        public bool TrySelectTab(FormulaTabData tab)
        {
            if (_tabs.Contains(tab))
            {
                SelectedTab = tab;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads a lazy tab first so the clone copies its content, then adds the clone as a new tab
        /// at the end.
        /// </summary>
        public async Task<FormulaTabData> CloneTab(FormulaTabData tab, bool select = true)
        {
            if (!tab.IsLoaded)
            {
                await tab.LoadAsync();
            }

            FormulaTabData clonedTab = tab.Clone() as FormulaTabData;
            AddTab(clonedTab, select);
            return clonedTab;
        }

        /// <summary>
        /// Removes the tab holding the specified script.
        /// </summary>
        /// <param name="tab"></param>
        /// <returns>
        /// A value indicating whether the tab was removed.
        /// </returns>
        public bool RemoveTab(FormulaTabData tab, bool checkForChanges = false)
        {
            // Prompts only when asked to, and only for loaded tabs with edits. Result 0 saves
            // before closing, 2 keeps the tab and returns false, and any other result closes
            // without saving.
            if (checkForChanges && tab.Editor.IsEdited && tab.IsLoaded)
            {
                string text = $"Do you want to save changes you made to {tab.Header}?";
                List<string> buttons = new() { "YES", "NO", "CANCEL" };
                int result = MessageDialog.Show(Window.GetWindow(this), "MarketScript Studio", text, buttons);
                if (result == 0)
                {
                    EditorCommands.SaveCommand.Execute(tab, tab.Editor);
                }
                else if (result == 2 /*"CANCEL"*/)
                {
                    return false;
                }
            }

            // The preview tab is not in _tabs, so removing it only empties the slot and, if it was
            // showing, selects the first tab; this path always returns true.
            if (tab.Equals(PreviewTabData))
            {
                PreviewTabData = null;
                if (PreviewOpen)
                {
                    PreviewOpen = false;
                    ReadOnlyObservableCollection<FormulaTabData> tabs = Tabs;
                    if (tabs.Count > 0)
                    {
                        SelectedTab = tabs[0];
                    }
                }
                return true;
            }

            // Moves the selection to a neighbour before removal, preferring the next tab. Example:
            // with tabs A, B, C and C selected, i = 2 and i + 1 = 3 is not below Count 3, so B is
            // selected; with A selected, B is selected. When it is the only tab, SelectedTab is
            // left unchanged.
            if (tab == SelectedTab && _tabs.Count > 1)
            {
                int i = _tabs.IndexOf(tab);
                SelectedTab = _tabs[i + 1 < _tabs.Count ? i + 1 : i - 1];
            }

            return _tabs.Remove(tab);
        }

        /// <summary>
        /// Moves the selection by one in the on-screen order given by the tab arranger, wrapping at
        /// both ends. Returns false when there are fewer than two tabs or exactly one arranged
        /// entry.
        /// </summary>
        public bool SwitchTab(LogicalDirection direction)
        {
            ReadOnlyObservableCollection<FormulaTabData> tabs = Tabs;
            if (tabs == null || tabs.Count <= 1)
            {
                return false;
            }

            List<int> arrangeOrder = _tabsContainer.TabArranger.ArrangeOrder().ToList();
            if (arrangeOrder.Count == 1)
            {
                return false;
            }

            FormulaTabData selectedTab = SelectedTab;
            int index = selectedTab != null ? tabs.IndexOf(selectedTab) : -1;
            if (index >= 0)
            {
                // arrangeOrder lists tab indices in display order, so the selected index is mapped
                // to its display position, moved, and mapped back. Example: with order 2, 0, 1 and
                // tab 0 selected, pos is 1; forward gives pos 2 and selects tab 1, backward gives
                // pos 0 and selects tab 2.
                int pos = arrangeOrder.IndexOf(index);
                if (direction == LogicalDirection.Forward)
                {
                    pos = (pos + 1) % arrangeOrder.Count;
                }
                else
                {
                    // Adding Count keeps the value non-negative, so pos 0 moving backward wraps to
                    // Count - 1.
                    pos = (arrangeOrder.Count + pos - 1) % arrangeOrder.Count;
                }
                index = arrangeOrder[pos];
            }
            else if (direction == LogicalDirection.Backward)
            {
                // With nothing selected, backward starts from the last displayed tab and forward
                // from the first.
                index = arrangeOrder.Last();
            }
            else
            {
                index = arrangeOrder.First();
            }

            // Skips any arranger index that falls outside the current list.
            if (tabs.IsValidIndex(index))
            {
                SelectedTab = tabs[index];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Syncs an open tab with a changed formula, found by the old formula's visibility and
        /// symbol. A null NewFormula marks the tab new and edited, so it counts as unsaved when the
        /// window closes; otherwise the tab is pointed at the new leaf.
        /// </summary>
        public void UpdateTabData(FormulaChangedEventArgs args)
        {
            bool Matching(FormulaTabData x)
            {
                return x.Visibility == args.OldFormula.Visibility && x.Header == args.OldFormula.Symbol;
            }

            FormulaTabData tab = Tabs.FirstOrDefault(Matching);

            if (tab != null)
            {
                if (args.NewFormula == null)
                {
                    tab.Editor.IsNew = true;
                    tab.Editor.IsEdited = true;
                }
                else
                {
                    tab.UDFLeaf = args.NewFormula;
                }
            }
        }

        #endregion Tabs

        #region Tab Selection

        /// <summary>
        /// Loads the newly selected tab on demand, skipping tabs already loaded or loading, and
        /// focuses its editor after loading; a null selection does nothing.
        /// </summary>
        private static async void OnSelectedTabChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            object value = e.NewValue;
            if (value is FormulaTabData tab)
            {
                if (!tab.IsLoaded && !tab.IsLoading)
                {
                    await tab.LoadAsync();
                }
                tab.Editor.Focus();
            }
        }

        #endregion Tab Selection

        #region Context Menu

        /// <summary>
        /// Tab whose caption is being edited; it is set only through CaptionEditingItem.
        /// </summary>
        private TabBarItem _captionEditingItem;

        /// <summary>
        /// Relabels the pin entry of a tab's context menu just before it opens, so the entry
        /// matches that tab's current pin state.
        /// </summary>
        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            base.OnContextMenuOpening(e);
            TabBarItem item = VisualTreeUtils.OriginalSourceOrVisualParent<TabBarItem>(e, this);
            if (item != null)
            {
                ContextMenu contextMenu = item.ContextMenu;

                // The entry is found by its Tag value PIN; a menu without such an entry is left
                // untouched.
                if (contextMenu.Items.OfType<MenuItem>().FirstOrDefault(x => x.Tag.ToString() == "PIN") is MenuItem pinMenuItem)
                {
                    pinMenuItem.Header = item.IsPinned ? "Unpin tab" : "Pin tab";
                }
            }
        }

        #endregion Context Menu

        #region Tab rename

        /// <summary>
        /// Single entry point for rename state. Assigning a new item closes any open popup, then
        /// selects the item and opens the popup on it only if selection succeeded; assigning null
        /// only closes it. The popup's Closed event routes back here, so every way of closing
        /// resets the field.
        /// </summary>
        private TabBarItem CaptionEditingItem
        {
            get { return _captionEditingItem; }
            set
            {
                if (value != _captionEditingItem)
                {
                    if (_captionEditingItem != null)
                    {
                        CloseCaptionEditingPopup();
                    }

                    _captionEditingItem = value;

                    if (_captionEditingItem != null && EnsureTabItemSelected(_captionEditingItem))
                    {
                        TryStartCaptionEditing(_captionEditingItem);
                    }
                }
            }
        }

        /// <summary>
        /// Detaches the popup from the item and its data, so its content no longer points at the
        /// old tab.
        /// </summary>
        private void CloseCaptionEditingPopup()
        {
            _tabRenamePopup.IsOpen = false;
            _tabRenamePopup.DataContext = null;
            _tabRenamePopup.PlacementTarget = null;
        }

        /// <summary>
        /// Brings the item to the front before editing. An open preview counts as selected without
        /// touching the tab bar; a normal tab is selected by index and succeeds only if the tab bar
        /// accepted that index.
        /// </summary>
        private bool EnsureTabItemSelected(TabBarItem item)
        {
            if (item != null)
            {
                // Check whether the preview tab should be selected.
                if (item is PreviewTabItem && PreviewOpen && PreviewTabData != null)
                {
                    return true;
                }

                // Try to find a normal tab to select.
                int itemIndex = _tabsContainer.ItemContainerGenerator.IndexFromContainer(item);
                if (itemIndex >= 0)
                {
                    _tabsContainer.SelectedIndex = itemIndex;
                    return (_tabsContainer.SelectedIndex == itemIndex);
                }
            }
            return false;
        }

        private bool TryStartCaptionEditing(TabBarItem item)
        {
            if (item != null)
            {
                _tabRenamePopup.PlacementTarget = item;
                _tabRenamePopup.DataContext = item.DataContext;
                // The popup is at least 120 wide and never narrower than its tab: an 80-wide tab
                // gives 120, and a 200-wide tab gives 200.
                _tabRenamePopup.MinWidth = Math.Max(120, item.RenderSize.Width);
                _tabRenamePopup.IsOpen = true;
                return true;
            }
            return false;
        }

        private void OnTabRenamePopupOpened(object sender, EventArgs e)
        {
            // Selecting all lets typing replace the current caption straight away.
            _renameTextBox.Focus();
            _renameTextBox.SelectAll();
        }

        private void CloseCaptionEditing()
        {
            CaptionEditingItem = null;
        }

        private void OnTabRenamePopupClosed(object sender, EventArgs e)
        {
            CloseCaptionEditing();
        }

        /// <summary>
        /// Escape cancels and Enter applies; both keys are marked handled so they do not reach the
        /// controls underneath.
        /// </summary>
        private void OnTabRenamePopupPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseCaptionEditing();
            }
            else if (e.Key == Key.Return)
            {
                e.Handled = true;
                ApplyTabRename();
            }
        }

        private void OnTabRenamePopupCancelButtonClick(object sender, RoutedEventArgs e)
        {
            CaptionEditingItem = null;
            e.Handled = true;
        }

        /// <summary>
        /// Pushes the text box value into the tab only when it differs from the header, then marks
        /// the editor new, which makes window closing treat the tab as unsaved and keeps
        /// TryFindMatchingTab from reusing it. The finally block ends editing even if the update
        /// throws.
        /// </summary>
        private void ApplyTabRename()
        {
            try
            {
                if (CaptionEditingItem != null)
                {
                    BindingExpression textBinding = _renameTextBox.GetBindingExpression(TextBox.TextProperty);
                    if (textBinding != null)
                    {
                        // The tab is taken from the text binding's source item.
                        FormulaTabData tab = textBinding.DataItem as FormulaTabData;
                        if (tab.Header != _renameTextBox.Text)
                        {
                            textBinding.UpdateSource();
                            tab.Editor.IsNew = true;
                        }
                    }
                }
            }
            finally
            {
                CaptionEditingItem = null;
            }
        }

        private void OnTabRenamePopupApplyButtonClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            ApplyTabRename();
        }

        /// <summary>
        /// Reloads the text box from the bound source, discarding the typed text while the popup
        /// stays open.
        /// </summary>
        private void OnResetCustomCaptionButtonClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (CaptionEditingItem != null)
            {
                BindingExpression textBinding = _renameTextBox.GetBindingExpression(TextBox.TextProperty);
                if (textBinding != null)
                {
                    textBinding.UpdateTarget();
                }
            }
        }
    }

    #endregion Tab rename
}
