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
    internal class DataProvidersBag : IDataProvidersBagObservable, IBagReady
    {
        private HashSet<IDataProviderItem> _selectedSet = new HashSet<IDataProviderItem>();
        private List<IDataProviderItem> _selectedDataProvidersSorted = new List<IDataProviderItem>();
        private List<string> _selectedDataProviderNamesSorted = new List<string>();

        private Action<HashSet<string>> _dataProvidersSelected;

        private IDataProvidersIndexer _dataProvidersIndexer;

        public event Action<IEnumerable<IDataProviderItem>> OnMarketsChanged;
        public event Action OnItemsSelectionChanged;
        public event Action<bool, object> OnReady;

        bool _showUnpermissioned = false;

        int _selectedItemsInCurrentSelectionCount = 0;
        int _currentSelectionCount = 0;
        IEnumerable<IDataProviderItem> _currentSelection = null;

        // This array is where the original market list is stored
        // No matter which element is selected each item of it needs to be available
        DataProviderItem[] _allDataProviders = null;


        internal DataProvidersBag(MarketConnection connection)
        {
            if(connection is null)
                return;

            _showUnpermissioned = false;

            var dp = connection.AsFacet<DataProvidersFacet>();

            _dataProvidersIndexer = dp.GetDataProvidersIndexer();
            _dataProvidersIndexer.OnReady += _ => FillAllDataProviders();

            if(_dataProvidersIndexer.Ready)
                FillAllDataProviders();

        }

        void FillAllDataProviders()
        {
            _allDataProviders = (_showUnpermissioned ? _dataProvidersIndexer.AllDataProviders : _dataProvidersIndexer.PermissionedDataProviders)
                .Select(dataProvider => new DataProviderItem(dataProvider, this)).ToArray();

            CurrentSelection = _allDataProviders; // Callback is invoked in the setter

            OnReady?.Invoke(CurrentSelection != null, this);
        }

        /// <summary>
        /// Returns the count od items inlcuded in the collection
        /// </summary>
        public int DataProvidersCount => _allDataProviders?.Length ?? 0; 

        public IEnumerable<IDataProviderItem> CurrentSelection
        {
            get => _currentSelection; 
            private set { _currentSelection = value; UpdateCounters(value); OnMarketsChanged?.Invoke(value); }
        }

        /// <summary>
        /// Includes in a collection selection
        /// </summary>
        public bool ShowUpermissioned
        {
            get => _showUnpermissioned;
            set { _showUnpermissioned = value; FillAllDataProviders(); }
        }


        ////////////////////////////////////
        internal void InvokeDataProvidersSelected()
        {
            HashSet<string> exchanges = new HashSet<string>();

            foreach(var dps in _selectedSet)
            {
                exchanges.UnionWith(dps.Exchanges);
            }

            _dataProvidersSelected?.Invoke(exchanges);
        }


        /// <summary>
        /// This method counts the following:
        /// _currentSelectionCount - the total count of items the the current selection
        /// _selectedItemsInCurrentSelectionCount - the count of items currently selected (visible after search phrase or not)
        /// </summary>
        /// <param name="items"></param>
        void UpdateCounters(IEnumerable<IDataProviderItem> items)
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

        // This is the callback, called from the underlying DataProviderItem when the selection is changed
        void ItemStateChanged(IDataProviderItem element, bool isSelected)
        {
            if(isSelected == true)
            {
                _selectedSet.Add(element);

                int ix = _selectedDataProvidersSorted.BinarySearch(element);

                int insertIx = ix >= 0 ? ix : ~ix;

                _selectedDataProvidersSorted.Insert(insertIx, element);
                _selectedDataProviderNamesSorted.Insert(insertIx, element.Name);


                _selectedItemsInCurrentSelectionCount++;
            }
            else
            {
                _selectedSet.Remove(element);
                _selectedDataProvidersSorted.Remove(element);
                _selectedDataProviderNamesSorted.Remove(element.Name);


                _selectedItemsInCurrentSelectionCount--;
            }

            OnItemsSelectionChanged?.Invoke();
        }


        ////////////////////////////////////
        // Search
        ////////////////////////////////////

        /// <summary>
        /// Search the dataProviders by one or multiple words. 
        /// Set the CurrentSelection to be the IEnumerable consisted of the items that satisfy all the words in the phrase.
        /// Also IsSelected value of each individual item of the CurrentSelection is set to be true or false - depending on whether this DP is present in _allSelectedDataProviders.
        /// If search phrase is null or empty - CurrentSelection is set to _allDataProviders
        /// </summary>
        internal void SearchTextChanged(string newText)
        {
            if(string.IsNullOrEmpty(newText))
            {
                CurrentSelection = _allDataProviders;
                return;
            }

            var fullTextSearchRequest = newText.Trim();

            var words = IndexerHelper.SplitString(fullTextSearchRequest);

            var preresult = _dataProvidersIndexer.GetDataProvidersForWords(words, _showUnpermissioned)
                .Select(dataProvider => new DataProviderItem(dataProvider, this)).ToArray();

            CurrentSelection = preresult; 
        }

        /// <summary>
        /// This method supplies ToggleButton.Checked in DataProviderSelector xaml, which must select all visible items in the list
        /// </summary>
        internal void CheckAll()
        {
            // Trying take advantage of securing a reference to the array that might be set to from a different thread
            IEnumerable<IDataProviderItem> container = _currentSelection is null ? _allDataProviders : _currentSelection;

            int selected = 0;
            if(container != null)
            {
                SelectDataProvidersInternal(container, out selected);
            }

            _selectedItemsInCurrentSelectionCount = selected;

            OnItemsSelectionChanged?.Invoke();
        }


        /// <summary>
        /// This method supplies ToggleButton.Unchecked in DataProviderSelector xaml, which must deselect all visible items in the list
        /// </summary>
        internal void UncheckAll()
        {
            // Trying take advantage of securing a reference to the array that might be set to from a different thread
            IEnumerable<IDataProviderItem> container = _currentSelection is null ? _allDataProviders : _currentSelection;

            if(container != null)
            {
                foreach(var item in container)
                {
                    _selectedSet.Remove(item);
                    _selectedDataProvidersSorted.Remove(item);
                    _selectedDataProviderNamesSorted.Remove(item.Name);

                    (item as DataProviderItem).Reset();
                }
            }

            if(_selectedSet.IsNonEmpty())
            {
                _selectedSet.Clear();
                _selectedDataProviderNamesSorted.Clear();
                _selectedDataProvidersSorted.Clear();
            }

            _selectedItemsInCurrentSelectionCount = 0;

            OnItemsSelectionChanged?.Invoke();
        }

        /// <summary>
        /// Clears the internal collection of the selected items and adds tha new items to it given the 'list' parammeter is not null.
        /// </summary>
        /// <param name="list"></param>
        internal void SelectDataProviders(IEnumerable<IDataProviderItem> list)
        {
            IEnumerable<IDataProviderItem> container = (_currentSelection is null ? _allDataProviders : _currentSelection);

            if(container != null)
            {
                UncheckAll();

                SelectDataProvidersInternal(list, out _);

                UpdateCounters(container);
            }
        }

        ////////////////////////////////////
        // public interface
        ////////////////////////////////////
        /// <summary>
        /// Returns the collection of the DataProvider names sorted case-sensitive
        /// </summary>
        public List<IDataProviderItem> SelectedDataProviders => _selectedDataProvidersSorted;


        // Used for searching in the service
        public List<string> SelectedDataProviderNames => _selectedDataProviderNamesSorted;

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
        /// This action is being called only when the user decides to click "Apply" button 
        /// and fires the propagation of the subscription for 'OnDataProvidersSelected4All' event from the Exchanges container
        /// </summary>
        public event Action<HashSet<string>> DataProvidersSelected { add { _dataProvidersSelected += value; } remove { _dataProvidersSelected -= value; } }

        internal bool AllDataProvidersCurrentlySelected => _allDataProviders is null ? false : ReferenceEquals(CurrentSelection, _allDataProviders);

        void SelectDataProvidersInternal(IEnumerable<IDataProviderItem> list, out int selected)
        {
            _selectedSet.Clear();
            _selectedDataProvidersSorted.Clear();
            _selectedDataProviderNamesSorted.Clear();
            selected = 0;

            if(list is null) return;

            foreach(IDataProviderItem item in list)
            {
                _selectedSet.Add(item);

                int ix = _selectedDataProvidersSorted.BinarySearch(item);

                int insertIx = ix >= 0 ? ix : ~ix;

                _selectedDataProvidersSorted.Insert(insertIx, item);
                _selectedDataProviderNamesSorted.Insert(insertIx, item.Name);

                selected++;
            }

            foreach(DataProviderItem item in CurrentSelection) item.Reset();
        }


        /// <summary>
        /// Helper class that acts as a wrapper around the IDataProviderBag.CurrentSelection (Data provider) supplying callbacks to update selected values 
        /// container, wich is IDataProviderBag._selectedSet and sorted list IDataProviderBag._selectedDataProvidersSorted.
        /// Information is used by the upper level consumer when the user deicides to apply the selection
        /// </summary>
        class DataProviderItem : IDataProviderItem, IComparable<IDataProviderItem>, IEquatable<IDataProviderItem>, INotifyPropertyChanged
        {
            DataProvidersBag _parent;

            public DataProviderItem(DataProvider dataProvider, DataProvidersBag parent)
            {
                Name = dataProvider.Name;
                Exchanges = dataProvider.Exchanges;

                _parent = parent;
            }

            public string Name { get; private set; }

            public HashSet<string> Exchanges { get; private set; }

            // This is where callback from the XAML takes place
            // Parent state is updated according to the item value
            public bool Selected
            {
                get => _parent._selectedDataProviderNamesSorted.BinaryContains(Name);

                set { _parent.ItemStateChanged(this, value); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); }
            }

            // This method is called from the parent when it affects somehow the item state
            public void Reset() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));

            public event PropertyChangedEventHandler PropertyChanged;


            public override int GetHashCode() => Name.GetHashCode();

            // Comparable<> interface

            public int CompareTo(IDataProviderItem other) => Name.CompareTo(other.Name);

            // IEquatable<> interface brings Contains and IndexOf methods
            public bool Equals(IDataProviderItem other) => Name.Equals(other.Name);

            public override string ToString() => Name;



        }


    }
}
