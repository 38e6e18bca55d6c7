/*
 * Keeps the exchange list shown in a list view, the part of it narrowed by search words or by the
 * data providers picked in a linked bag, and the set of exchange codes the user has ticked.
 * Exchanges come from an indexer reached through the connection and are wrapped in EItem objects,
 * which read and write their ticked state through this bag. Assigning CurrentSelection recounts
 * visible and ticked items and then raises OnMarketsChanged. Ticked codes are held both in a hash
 * set for lookups and in a sorted list, and every path changes the two together.
 */
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using Ellevo.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// This class interacts with the standard ListView object providing the specific functions related to it (applicable ) 
    /// </summary>
    internal class ExchangesBag : IBagReady
    {
        /// <summary>
        /// Null unless the two-argument constructor is used.
        /// </summary>
        private readonly IDataProvidersBagObservable _dataProvidersBag;

        private ExchangesIndexer _indexer;

        private EItem[] _allExchanges;

        bool _showUnpermissioned = false;

        IEnumerable<IExchangeItem> _currentSelection = null;

        /// <summary>
        /// Exchanges that belong to the last non-empty data-provider choice. While set, an empty
        /// search shows these instead of _allExchanges, and word searches are filtered to them.
        /// </summary>
        IExchangeItem[] _exchangesApplicableToDataProviders = null;

        /// <summary>
        /// AllSelected and AllUnselected compare these two counters, so each change to the visible
        /// list or to the ticks must keep them current.
        /// </summary>
        int _selectedItemsInCurrentSelectionCount = 0;
        int _currentSelectionCount = 0;

        public event Action<IEnumerable<IExchangeItem>> OnMarketsChanged;
        public event Action OnItemsSelectionChanged;

        public event Action<bool, object> OnReady;

        public List<string> SelectedExchangeCodes => _selectedExchangesSorted;

        /// <summary>
        /// The setter stores the list, recounts it, and only then notifies, so handlers already see
        /// the new counters.
        /// </summary>
        public IEnumerable<IExchangeItem> CurrentSelection { get => _currentSelection; private set { _currentSelection = value; UpdateCounters(value); OnMarketsChanged?.Invoke(value); } }

        public bool ShowUnpermissioned
        {
            get => _showUnpermissioned;
            set { _showUnpermissioned = value; FillAllExchanges(); }
        }

        /// <summary>
        /// For example, five visible items with two of them ticked give a current count of 5 and a
        /// selected count of 2.
        /// </summary>
        void UpdateCounters(IEnumerable<IExchangeItem> items)
        {
            int count = 0; int selectedCount = 0;

            foreach(var item in items.Safe())
            {
                if(item.Selected)
                    selectedCount++;

                count++;
            }

            _currentSelectionCount = count;
            _selectedItemsInCurrentSelectionCount = selectedCount;
        }

        /// <summary>
        /// The set answers EItem.Selected; the sorted list is what SelectedExchangeCodes hands out.
        /// </summary>
        HashSet<string> _selectedSet = new HashSet<string>(); List<string> _selectedExchangesSorted = new List<string>();

        internal ExchangesBag(MarketConnection connection)
        {
            // With no connection the constructor returns early and leaves the indexer and the
            // lists null.
            if(connection is null)
                return;

            _showUnpermissioned = false;

            var dp = (ExchangesFacet)connection.AsFacet<PermissionedComponentsFacet>();
            _indexer = dp.GetIndexer();
            // The handler is attached first, so the list is filled either right away when the
            // indexer is already ready or later when it raises OnReady.
            _indexer.OnReady += _ => FillAllExchanges();

            if(_indexer.Ready)
                FillAllExchanges();
        }

        void FillAllExchanges()
        {
            var exchanges = _showUnpermissioned ? _indexer.AllExchanges : _indexer.PermissionedExchanges;
            // A null source leaves _allExchanges null. Each fill builds new EItem objects, but
            // ticks survive because they are stored by code.
            _allExchanges = exchanges?.Select(x => new EItem(x, this)).ToArray();
            CurrentSelection = _allExchanges; // callback is invoked in the setter

            // The first argument is true only when a list was built.
            OnReady?.Invoke(CurrentSelection != null, this);
        }

        internal ExchangesBag(MarketConnection connection, IDataProvidersBagObservable dataProvidersBag) : this(connection)
        {
            // Chains to the connection constructor first, then throws if no data-provider bag is
            // given.
            _dataProvidersBag = dataProvidersBag ?? throw new ArgumentNullException("dataProvidersBag");

            _dataProvidersBag.DataProvidersSelected += OnDataProvidersSelected;
        }

        /// <summary>
        /// Search the Exchanges by one or multiple words. 
        /// Set the CurrentSelection to be the IEnumerable consisted of the items that satisfy all the words in the phrase.
        /// Also IsSelected value of each individual item of the CurrentSelection is set to be true or false - depending on whether this code is found in _allSelectedExchanges.
        /// If search phrase is null or empty - CurrentSelection is set to _allExchanges
        /// </summary>
        internal void SearchTextChanged(string newText)
        {
            // The null-safe trim makes null or whitespace-only text count as an empty search.
            var searchPhrase = newText?.Trim();

            if(string.IsNullOrEmpty(searchPhrase))
            {
                var toSet = _exchangesApplicableToDataProviders is null ? _allExchanges : _exchangesApplicableToDataProviders;
                CurrentSelection = toSet;
                return;
            }

            var words = IndexerHelper.SplitString(searchPhrase);

            var dataToPopulate = _indexer.GetExchangesForWords(words, _showUnpermissioned);

            if(_exchangesApplicableToDataProviders != null)
                dataToPopulate = dataToPopulate.Where(ex => _exchangesApplicableToDataProviders.Any(exi => exi.Code == ex.Code));

            // Materialised once, so the filter is not rerun and each later enumeration sees the
            // same EItem objects.
            var toPopulateList = dataToPopulate.Select(x => new EItem(x, this)).ToList();

            CurrentSelection = toPopulateList;
        }

        /// <summary>
        /// True only when the visible list is the very same array as _allExchanges, so after any
        /// search or data-provider filter it is false even when the items match.
        /// </summary>
        internal bool AllExchangesCurrentlySelected => ReferenceEquals(CurrentSelection, _allExchanges);

        ////////////////////////////////////
        internal void UnsubscribeFromDataProvidersBag()
        {
            _dataProvidersBag.DataProvidersSelected -= OnDataProvidersSelected;
        }

        /// <summary>
        /// This method supplies ToggleButton.Checked in the Exchanges xaml, which must select all visible items in the list
        /// </summary>
        internal void CheckAll()
        { 
            var container = _currentSelection is null ? _allExchanges : _currentSelection;
            // Without a visible list, the full array length is used as the count.
            int count = _currentSelection is null ? _allExchanges.Length : _currentSelectionCount;

            // This replaces the whole selection with the visible codes, so codes that were ticked
            // earlier outside the current view are dropped.
            SelectExchangesInternal(container.Select(ex => ex.Code));

            _selectedItemsInCurrentSelectionCount = count;

            OnItemsSelectionChanged?.Invoke();
        }


        /// <summary>
        /// This method supplies ToggleButton.Unchecked in the Exchanges xaml, which must deselect all visible items in the list
        /// </summary>
        internal void UncheckAll()
        {
            var container = _currentSelection is null ? _allExchanges : _currentSelection;
            int count = _currentSelection is null ? _allExchanges.Length : _currentSelectionCount;
            if(container != null)
            {
                // Only visible codes are removed here, but the block below then clears whatever is
                // left, so hidden ticks go as well.
                foreach(var item in container)
                {
                    _selectedSet.Remove(item.Code);
                    _selectedExchangesSorted.Remove(item.Code);
                    (item as EItem).Reset();
                }
            }

            if(_selectedSet.IsNonEmpty())
            {
                _selectedSet.Clear();

                _selectedExchangesSorted.Clear();
            }

            _selectedItemsInCurrentSelectionCount = 0;

            OnItemsSelectionChanged?.Invoke();
        }

        internal void SelectExchanges(IEnumerable<string> list)
        {
            // UncheckAll already raises OnItemsSelectionChanged, so listeners are notified twice
            // by this method.
            UncheckAll();

            SelectExchangesInternal(list);

            // callback
            OnItemsSelectionChanged?.Invoke();
        }

        void SelectExchangesInternal(IEnumerable<string> list)
        {
            _selectedSet.Clear();

            _selectedExchangesSorted.Clear();

            if(list == null)  return;

            // Each code is inserted at the index BinarySearch points to, so the list stays sorted.
            // For example, adding "LN" to [AX, NY] gives ~1, so it lands at index 1.
            foreach(var eg in list)
            {
                _selectedSet.Add(eg);

                int ix = _selectedExchangesSorted.BinarySearch(eg);

                int insertIx = ix >= 0 ? ix : ~ix;

                _selectedExchangesSorted.Insert(insertIx, eg);

            }

            // Reset makes each visible item raise PropertyChanged, so bound check boxes read
            // Selected again from the new set.
            foreach(EItem eg in CurrentSelection) eg.Reset();

            // The ticked count is recomputed from the visible items, not taken from the number of
            // codes given.
            _selectedItemsInCurrentSelectionCount = CurrentSelection.Count(ex => _selectedSet.Contains(ex.Code));
        }

        void OnDataProvidersSelected(HashSet<string> exchanges)
        {
            if(exchanges.Any())
            {
                // For example, ticked {A, B} and provider exchanges {B, C} leave B ticked and show
                // B and C.
                string[] selectedToAlter = this._selectedSet.Intersect(exchanges).ToArray();

                EItem[] toSet = _allExchanges.Where(ex => exchanges.Contains(ex.Code)).ToArray();

                // The selection is rebuilt before CurrentSelection changes, so Reset reaches the
                // items that were shown before, and the setter then recounts the new list.
                SelectExchangesInternal(selectedToAlter);

                _exchangesApplicableToDataProviders = toSet;
                CurrentSelection = toSet;

                return;
            }

            // The last item removed from DataProviders - means - no applicable exchanges for them
            if(_currentSelection.Count() != _allExchanges.Length)
            {
                CurrentSelection = _allExchanges;
                _exchangesApplicableToDataProviders = null;
            }
        }

        /// <summary>
        /// Called from the EItem setter. It changes both collections and moves the counter by one
        /// rather than recounting.
        /// </summary>
        void ItemStateChanged(string code, bool isSelected)
        {
            if(isSelected == true)
            {
                _selectedSet.Add(code);

                int ix = _selectedExchangesSorted.BinarySearch(code);

                int insertIx = ix >= 0 ? ix : ~ix;

                _selectedExchangesSorted.Insert(insertIx, code);

                _selectedItemsInCurrentSelectionCount++;

            }
            else
            {
                _selectedSet.Remove(code);
                _selectedExchangesSorted.Remove(code);

                _selectedItemsInCurrentSelectionCount--;
            }

            OnItemsSelectionChanged?.Invoke();
        }

        public int CurrentSelectionCount => _currentSelectionCount;

        /// <summary>
        /// The count of the selected items in the current selection
        /// </summary>
        public int ItemsSelectedInCurrentSelectionCount => _selectedItemsInCurrentSelectionCount;

        /// <summary>
        /// Is set when all visible items are selected regardless the total number of items
        /// </summary>
        public bool AllSelected => _selectedItemsInCurrentSelectionCount == _currentSelectionCount;

        /// <summary>
        /// Is set when all visible items are Unselected
        /// </summary>
        public bool AllUnselected => _selectedItemsInCurrentSelectionCount == 0;


        /// <summary>
        /// Helper class to work with the ListView
        /// </summary>
        class EItem : IExchangeItem, INotifyPropertyChanged
        {
            ExchangesBag _parent;

            public string Name { get; private set; }
            public string Code { get; private set; }

            public bool Selected
            {
                // Reading from the parent's set keeps the tick correct even after the EItem
                // objects are rebuilt.
                get => _parent._selectedSet.Contains(Code);
                // The parent is updated before PropertyChanged is raised, so the getter already
                // returns the new state when bindings read it.
                set { _parent.ItemStateChanged(Code, value); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void Reset() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));

            public EItem(Exchange exchange, ExchangesBag parent)
            { 
                _parent = parent;
                // The displayed name is taken from the exchange description.
                Name = exchange.Description;
                Code = exchange.Code;
            }

            public override string ToString() => Code + "," + Name;
        }

    }
}
