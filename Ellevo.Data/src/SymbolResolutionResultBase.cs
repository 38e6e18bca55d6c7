using System;
using System.ComponentModel;
using System.Threading;
using QuadeRex;

namespace Ellevo.Data
{
  abstract class SymbolResolutionResultBase<TSymbolInfo> : SymbolResolutionResult, MarketSymbol, ForCurveBuilder, WithSynchronizationStatus, INotifyPropertyChanged, IDisposable
    where TSymbolInfo: class, MarketSymbol
  {
    private TSymbolInfo _symbolInfo; // expected to be null until symbol has resolved
    private int _disposeStatus;

    #region Implementers interface

    /// <summary>
    /// Provider must return If <paramref name="leaf"/> represents a valid, resolved symbol or not.
    /// </summary>
    /// <param name="leaf"></param>
    /// <returns></returns>
    protected abstract bool IsSymbolValid(TSymbolInfo leaf);
    
    /// <summary>
    /// Provider must return <see cref="MarketSymbol"> Leaf</see> node initialized from <paramref name="results"/>.
    /// </summary>
    /// <param name="results"></param>
    /// <returns></returns>
    protected abstract TSymbolInfo InitializeFromResult(MarketSymbol results);
    
    /// <summary>
    /// Provider must return <see cref="MarketSymbol"> Leaf</see> node initialized from <paramref name="errorMessage"/>.
    /// </summary>
    /// <param name="errorMessage"></param>
    /// <returns></returns>
    protected abstract TSymbolInfo InitializeFromError(string errorMessage);

    /// <summary>
    /// Provider's base class must call this constructor to supply the search string and result.
    /// </summary>
    /// <param name="searchString"></param>
    /// <param name="searchResult"></param>
    protected SymbolResolutionResultBase(string searchString, SynchronizedResult<MarketSymbol> searchResult)
    {
      SearchString = searchString ?? throw new ArgumentNullException(nameof(searchString));
      SearchResult = searchResult ?? throw new ArgumentNullException(nameof(searchResult));

      var status = SearchResult.Status;
      Status = status;
      ErrorMessage = SearchResult.ErrorMessage;

      SearchResult.PropertyChanged += OnResultPropertyChanged; 
      if (SearchResult.IsStableOrError())
      {
        SearchResult.PropertyChanged -= OnResultPropertyChanged;
        InitializeFromResult();
      }
    }
    #endregion

    ~SymbolResolutionResultBase()
    {
      Dispose(false);
    }

    public bool CurveBuilderViable => MarketSymbolExtensions.TryGetIsCurveBuilderViable(_symbolInfo);

    public string SearchString { get; }
    protected SynchronizedResult<MarketSymbol> SearchResult { get; }

    public bool? IsValidSymbol
    {
      get
      {
        switch (Status)
        {
          case SynchronizationStatus.Stable:
            return IsSymbolValid(_symbolInfo);
          case SynchronizationStatus.Error:
            return false;
          default:
            return null;
        }
      }
    }

    public virtual SynchronizationStatus Status { get; private set; }

    public virtual string ErrorMessage { get; private set; }

    protected TSymbolInfo Leaf => _symbolInfo;

    #region MarketSymbol implementation
    public string Symbol => _symbolInfo?.Symbol ?? SearchString; // Return _symbolInfo.Symbol if not null else underlying search string

    public virtual string Description
    {
      get
      {
        var status = Status; // Get the value of the status property just once

        // Return "Error: <error message>" if the search result is in error
        if (status == SynchronizationStatus.Error)
          return "Error: " + (ErrorMessage ?? "unknown error");

        // Return "Searching..." while no symbol info is available or the status is undefined
        if (_symbolInfo == null || status == default(SynchronizationStatus))
          return "Searching...";

        return _symbolInfo.Description ?? "Not found.";
      }
    }
    #endregion

    #region INotifyPropertyChanged implementation

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnResultPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (SearchResult.IsStableOrError())
      {
        SearchResult.PropertyChanged -= OnResultPropertyChanged;
        InitializeFromResult();
      }

      FireAllPropertiesChanged();
    }

    protected void FireAllPropertiesChanged()
    {
      PropertyChanged?.RaiseAllPropertiesChanged(this);
    }

    #endregion

    #region Stubs calling sub class methods

    private TSymbolInfo InitializeFromResultStub(MarketSymbol result)
    {
      Status = SynchronizationStatus.Stable;
      ErrorMessage = null;
      return InitializeFromResult(result);
    }

    private TSymbolInfo InitializeFromErrorStub(string errorMessage)
    {
      Status = SynchronizationStatus.Error;
      ErrorMessage = errorMessage;
      return InitializeFromError(errorMessage);
    }
    #endregion
    private void InitializeFromResult()
    {
      var status = SearchResult.Status;
      if (status == SynchronizationStatus.Stable)
      {
        _symbolInfo = InitializeFromResultStub(SearchResult.Result);
      }
      else if (status == SynchronizationStatus.Error)
      {
        _symbolInfo = InitializeFromErrorStub(SearchResult.ErrorMessage);
      }
    }
    
    protected virtual void Dispose(bool disposing)
    {
      if (!disposing) 
        return;
      SearchResult.Dispose();
    }

    public void Dispose()
    {
      if (Interlocked.CompareExchange(ref _disposeStatus, 1, 0) != 0) 
        return;
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
