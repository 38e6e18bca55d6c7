using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{
  /// <summary>
  /// Manages a <see cref="SymbolSearchResult"/> with optional filtering on instruments via <see cref="Filter"/>.
  /// </summary>
  public class FilteredSymbolSearchResult : SymbolSearchResult
  {
    private readonly SymbolSearchResult _result;
    private Func<MarketSymbol, bool> _filterFunc;

    /// <param name="result"> <see cref="SymbolSearchResult"/> to manage.</param>
    /// <param name="filterFunc">Callback for filtering the original search instruments.</param>
    public FilteredSymbolSearchResult(SymbolSearchResult result, Func<MarketSymbol, bool> filterFunc)
    {
      _result = result;
      _filterFunc = filterFunc;
    }

    ~FilteredSymbolSearchResult()
    {
      Dispose(false);
    }

    /// <summary>Original search string provided.</summary>
    public string SearchString => _result.SearchString;
    
    /// <summary>Gets filtered instruments.</summary>
    public IEnumerable<MarketSymbol> Results => 
      ((Status == SynchronizationStatus.Stable) ? (_filterFunc == null ? _result.Results : _result.Results?.Where(_filterFunc)) : null) ?? EmptyEnumerable<MarketSymbol>.Instance;
   
    /// <summary>Gets the <see cref="SynchronizationStatus"/> of the underlying <see cref="SymbolSearchResult"/> instance.</summary>
    public SynchronizationStatus Status => _result.Status;
    
    /// <summary>>Gets the <see cref="SynchronizationStatus.Error"/> message of the underlying <see cref="SymbolSearchResult"/> instance.</summary>
    public string ErrorMessage => _result.ErrorMessage;
    
    /// <summary>
    /// Gets or sets a callback for filtering the original search results.
    /// </summary>
    /// <remarks>
    /// Raises <see cref="NotifyPropertyChangedHelpers.AllPropertiesChangedArgs"/> event if value has been altered and <see cref="Status"/> is <see cref="SynchronizationStatus.Stable"/>.
    /// </remarks>
    public Func<MarketSymbol, bool> Filter
    {
      get { return _filterFunc; }
      set
      {
        if (value != _filterFunc)
        {
          _filterFunc = value;
          if (Status == SynchronizationStatus.Stable)
            RaisePropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }
      }
    }

    private event PropertyChangedEventHandler _propertyChanged;
    public event PropertyChangedEventHandler PropertyChanged
    {
      add
      {
        if (_propertyChanged == null)
          _result.PropertyChanged += OnRealResultPropertyChanged;

        _propertyChanged += value;
      }
      remove
      {
        _propertyChanged -= value;
        if (_propertyChanged == null)
          _result.PropertyChanged -= OnRealResultPropertyChanged;
      }
    }

    protected bool RaisePropertyChanged(PropertyChangedEventArgs e)
    {
      var propChanged = _propertyChanged;
      if (propChanged == null)
        return false;

      propChanged(this, e);
      return true;
    }

    private void OnRealResultPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      var res = RaisePropertyChanged(e);
      if (!res)
        ((INotifyPropertyChanged) sender).PropertyChanged -= OnRealResultPropertyChanged;
    }

    /// <see cref="Dispose()"/>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposing)
        return;

      _result.Dispose();
      _filterFunc = null;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
