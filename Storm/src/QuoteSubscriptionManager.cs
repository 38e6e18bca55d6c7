/*
 * Tracks quote subscriptions per request ID. Each request maps to a symbol and field, and all
 * requests for one symbol share a single IQuoteSubscription, which is created on first use and
 * disposed when it has no subscribers left. Dictionary changes run on the synchronization context
 * given to the constructor; calls from other threads are posted there. Quote changes are forwarded
 * through NewUpdate. For symbols starting with "@", request IDs are also grouped per symbol, so
 * that when the user-defined symbol changes, its quote can be rebuilt and the same requests
 * reattached.
 */
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Connectivity.IpcClient;
using Storm.DataSource;
using Storm.Rtd;
using Storm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Storm
{
  public sealed class QuoteSubscriptionManager : IDisposable, ICanBeProbed
  {
    /// <summary>
    /// Remembers which quote and field a request uses, so unsubscribing can find both from the
    /// request ID alone.
    /// </summary>
    private readonly struct SubscriptionDetails
    {
      public QuoteSymbolData QuoteSymbolData { get; init; }
      public string Field { get; init; }
    }

    private readonly Dictionary<RequestID, SubscriptionDetails> _subscriptions = new Dictionary<RequestID, SubscriptionDetails>();
    /// <summary>
    /// One shared quote per symbol; the entry is removed when the quote is disposed.
    /// </summary>
    private readonly Dictionary<QuoteSymbolData, IQuoteSubscription> _quotes = new Dictionary<QuoteSymbolData, IQuoteSubscription>();
    /// <summary>
    /// Request IDs per "@" symbol; these outlive a quote rebuild so that Subscribe(QuoteSymbolData)
    /// can reattach them.
    /// </summary>
    private readonly Dictionary<string, HashSet<RequestID>> _userSymbolSubscriptions = new Dictionary<string, HashSet<RequestID>>();

    //Not thread safe, all access must occur on same thread.
    private readonly SyncContextKey _syncContextKey;

    private readonly ConnectionSet _connections;
    private readonly ILogger _log;
    /// <summary>
    /// Created on the first "@" subscription, and only if the connection set offers
    /// UserDefinedSymbolsFacet; otherwise it stays null and user symbols are not watched.
    /// </summary>
    private LiveUserDefinedSymbolsList _userSymbols;

    /// <summary>
    /// Only the synchronization context is checked for null; a null log is tolerated by Log.
    /// Register runs last, so the manager answers "quotes" probes from construction on.
    /// </summary>
    public QuoteSubscriptionManager(ConnectionSet connections, ILogger log, SynchronizationContext synchronizationContext)
    {
      ExceptionHelpers.ThrowIfNull(synchronizationContext, nameof(synchronizationContext));

      _syncContextKey = SyncContextKey.Make(synchronizationContext);
      _connections = connections;
      _log = log;

      Register();
    }

    private void Log(string line)
    {
      _log?.Log(line);
    }

    #region "Managing quote subscriptions"
    /// <summary>
    /// On the owning context this returns the field's current value. Elsewhere it returns
    /// WaitingForData at once, and the real value arrives later through NewUpdate with the same
    /// topicID.
    /// </summary>
    public UpdateValue Subscribe(RequestID topicID, QuoteSymbolData symbolData, string fieldName)
    {
      if(_syncContextKey.IsCurrentContext())
      {
        return SubscribeInternal(topicID, symbolData, fieldName);
      }
      else
      {
        //if we're off thread, taking care of thread handoff stuff
        ((SynchronizationContext)_syncContextKey).Post(delegate (object state)
        {
          var val = SubscribeInternal(topicID, symbolData, fieldName);

          //publish the current value of the new subscription
          NewUpdate?.Invoke(topicID, val);
        }, null);

        return UpdateValues.WaitingForData;
      }
    }

    /// <summary>
    /// Must run on the owning context. Dictionary.Add at the end throws if topicID is already
    /// subscribed.
    /// </summary>
    private UpdateValue SubscribeInternal(RequestID topicID, QuoteSymbolData symbolData, string fieldName)
    {
      IQuoteSubscription quote;
      if (!_quotes.TryGetValue(symbolData, out quote))
      {
        Log(string.Format("New subscription for symbol {0}", symbolData));
        quote = MakeSubscription(symbolData);
        _quotes.Add(symbolData, quote);
        quote.Changed += OnNewUpdate;

        // The per-symbol set and the user-symbol watch are set up only once per "@" symbol, when
        // its quote is first created.
        if (symbolData.Symbol.StartsWith("@"))
        {
          if (!_userSymbolSubscriptions.ContainsKey(symbolData.Symbol))
          {
            if (_userSymbols == null)
            {
              var umvceService = _connections.AsFacet<UserDefinedSymbolsFacet>();

              if (umvceService != null)
                _userSymbols = new LiveUserDefinedSymbolsList(umvceService.UserDefinedSymbols);
            }

            if (_userSymbols != null)
            {
              // On a definition change, the old quote is disposed first so that
              // Subscribe(QuoteSymbolData) can add a fresh one without a duplicate key, then every
              // recorded request is reattached.
              _userSymbols.Subscribe(symbolData.Symbol, () =>
                { // Handler for user updates
                  Unsubscribe(symbolData);
                  Subscribe(symbolData);
                });
            }

            // Added even when _userSymbols is null, so request IDs are still tracked.
            _userSymbolSubscriptions.Add(symbolData.Symbol, new HashSet<RequestID>());
          }
        }
      }
      // Runs for new and existing quotes alike, so every request on an "@" symbol lands in its
      // set.
      if (symbolData.Symbol.StartsWith("@"))
        _userSymbolSubscriptions[symbolData.Symbol].Add(topicID);

      Log(string.Format("Subscription for symbol {0} field {1} id {2} added", symbolData, fieldName, topicID));

      #region "Changing requests"
      //-- Attach a request to the quote
      quote.AddSubscription(topicID, fieldName);

      _subscriptions.Add(topicID, new SubscriptionDetails() { Field = fieldName, QuoteSymbolData = symbolData });
      #endregion

      // Returns whatever the quote currently holds for the field; a new quote may not have data
      // yet.
      return quote.GetFieldValue(fieldName);
    }

    /// <summary>
    /// Fails through ThrowInvalidOperation when no symbol entity can be built, including when
    /// symbolData is null.
    /// </summary>
    private IQuoteSubscription MakeSubscription(QuoteSymbolData symbolData)
    {
      var entity = symbolData?.ToSymbolEntity();
      if (entity == null)
      {
        ExceptionHelpers.ThrowInvalidOperation("Failed to prepare symbol entity for Quote subscription.");
      }

      var quote = new DynamicQuote(entity, _connections.AsFacet<DynamicQuoteFacet>());
      return quote;
    }


    /// <summary>
    /// Off the owning context this returns true without checking whether topicId exists; on it,
    /// false means the ID was unknown.
    /// </summary>
    public bool Unsubscribe(RequestID topicId)
    {
      SubscriptionDetails sub;
      if (!_syncContextKey.IsCurrentContext())
      {
        ((SynchronizationContext)_syncContextKey).Post(_ => Unsubscribe(topicId), null);
        return true;
      }
      if(!_subscriptions.TryGetValue(topicId, out sub))
        return false;

      // The request is forgotten even if its quote turns out to be missing in RemoveQuote.
      _subscriptions.Remove(topicId);

      RemoveQuote(topicId, sub);

      return true;
    }

    /// <summary>
    /// The "@" branch indexes _userSymbolSubscriptions directly; the set exists because
    /// SubscribeInternal created it for the same symbol. Emptying the set also stops watching the
    /// user symbol.
    /// </summary>
    private void RemoveQuote(RequestID topicId, SubscriptionDetails sub)
    {
      IQuoteSubscription quote;
      if (_quotes.TryGetValue(sub.QuoteSymbolData, out quote))
      {
        quote.RemoveSubscription(topicId, sub.Field);

        Log(string.Format("Unsubscribed from field {0} for symbol {1}", sub.Field, sub.QuoteSymbolData));

        if (!quote.HasSubscribers)
        {
          Log(string.Format("Unsubscribed from symbol {0}", sub.QuoteSymbolData));

          quote.Dispose();
          _quotes.Remove(sub.QuoteSymbolData);
        }

        //handle user symbols
        if (sub.QuoteSymbolData.Symbol.StartsWith("@"))
        {
          _userSymbolSubscriptions[sub.QuoteSymbolData.Symbol].Remove(topicId);
          if (_userSymbolSubscriptions[sub.QuoteSymbolData.Symbol].Count == 0)
          {
            _userSymbolSubscriptions.Remove(sub.QuoteSymbolData.Symbol);
            _userSymbols?.Unsubscribe(sub.QuoteSymbolData.Symbol);
          }
        }
      }
      else
      {
        Log(string.Format("WARNING: Can't find subscription for topic {0}", topicId));
      }
    }

    /// <summary>
    /// Performs the same removal as Unsubscribe plus RemoveQuote in one method, with no thread
    /// check, so callers must already be on the owning context.
    /// </summary>
    private bool UnsubscribeInternal(RequestID topicID)
    {
      SubscriptionDetails val;
      if(_subscriptions.TryGetValue(topicID, out val))
      {
        IQuoteSubscription quote;
        if(_quotes.TryGetValue(val.QuoteSymbolData, out quote))
        {
          quote.RemoveSubscription(topicID, val.Field);

          Log(string.Format("Unsubscribed from field {0} for symbol {1}", val.Field, val.QuoteSymbolData));

          if(!quote.HasSubscribers)
          {
            Log(string.Format("Unsubscribed from symbol {0}", val.QuoteSymbolData));

            quote.Dispose();
            _quotes.Remove(val.QuoteSymbolData);
          }

          if (val.QuoteSymbolData.Symbol.StartsWith("@"))
          {
            _userSymbolSubscriptions[val.QuoteSymbolData.Symbol].Remove(topicID);
            if (_userSymbolSubscriptions[val.QuoteSymbolData.Symbol].Count == 0)
            {
              _userSymbolSubscriptions.Remove(val.QuoteSymbolData.Symbol);
              if (_userSymbols != null)
                _userSymbols.Unsubscribe(val.QuoteSymbolData.Symbol);
            }
          }
        }
        else
        {
          Log(string.Format("WARNING: Can't find subscription for topic {0}", topicID));
        }

        _subscriptions.Remove(topicID);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Rebuilds the quote for an "@" symbol only if requests are still recorded. Fields come from
    /// _subscriptions, so requests removed in the meantime are skipped.
    /// </summary>
    private void Subscribe(QuoteSymbolData symbolData)
    {
      var subscriptions = _userSymbolSubscriptions[symbolData.Symbol];
      if (subscriptions.Count > 0)
      {
        var quote = MakeSubscription(symbolData);
        _quotes.Add(symbolData, quote);
        quote.Changed += OnNewUpdate;

        foreach (var topicID in subscriptions)
        {
          SubscriptionDetails val;
          if (_subscriptions.TryGetValue(topicID, out val))
          {
            quote.AddSubscription(topicID, val.Field);
          }
        }
      }
    }
    /// <summary>
    /// Disposes only the quote; _subscriptions and the per-symbol set are left untouched for the
    /// following Subscribe call.
    /// </summary>
    private void Unsubscribe(QuoteSymbolData symbolData)
    {
      IQuoteSubscription quote;
      if (_quotes.TryGetValue(symbolData, out quote))
      {
        quote.Dispose();
        _quotes.Remove(symbolData);
      }
    }
    #endregion

    #region "IDisposable implementation"

    /// <summary>
    /// Detaches the Changed handler before disposing each quote, then stops watching every user
    /// symbol still tracked.
    /// </summary>
    public void Dispose()
    {
      if (_quotes != null)
      {
        foreach (var quote in _quotes.Values)
        {
          quote.Changed -= OnNewUpdate;
          quote.Dispose();
        }

        _quotes.Clear();
      }

      if (_userSymbols != null)
      {
        foreach (string symbol in _userSymbolSubscriptions.Keys)
        {
          _userSymbols.Unsubscribe(symbol);
        }

        _userSymbolSubscriptions.Clear();
      }
    }

    /// <summary>
    /// Raised for quote changes and for the first value of a subscription that was posted from
    /// another thread.
    /// </summary>
    public event RequestUpdateHandler NewUpdate;

    private void OnNewUpdate(RequestID rqId, in UpdateValue val)
    {
      NewUpdate?.Invoke(rqId, val);
    }

    
    #endregion

    #region ICanBeProbed implementation

    public void Register()
    {
      DebugProbe.Instance.Register(ProbeName, this);
    }

    /// <summary>
    /// DebugProbe passes the whole line, so paramblocks[1] is the subcommand: "all" dumps every
    /// quote, "subs" returns nothing, "list" returns symbols, and any other word is a symbol
    /// prefix. With "quotes all count" and two quotes, the six-entry List gets "Items: 6"; the
    /// "list" array gets no count.
    /// </summary>
    public IEnumerable<string> Probe(string param)
    {
      if (string.IsNullOrEmpty(param))
        return QuadeRex.Collections.EmptyArray<string>.Instance;

      var paramblocks = param.Split(" ".ToCharArray());

      if (paramblocks.Length >= 2)
      {
        switch (paramblocks[1])
        {
          case "all":
            return ProbeAllQuotes();
          case "subs":
            return QuadeRex.Collections.EmptyArray<string>.Instance;
          case "list":
            List<string> results = new List<string>();
            foreach(var sub in _quotes.Keys)
            {
              results.Add(sub.Symbol);
            }
            return results.ToArray();
          default:
            return ProbeSingleQuote(paramblocks[1]);
        }
      }

      return QuadeRex.Collections.EmptyArray<string>.Instance;
    }

    private IEnumerable<string> ProbeSingleQuote(string symbol)
    {
      List<string> results = new List<string>();
      // Prefix match, so "/GCL" matches every symbol beginning with it; each match adds three
      // entries.
      foreach (var sub in _quotes.Keys)
      {
        if (sub.Symbol.StartsWith(symbol))
        {
          var quote = _quotes[sub];
          results.Add("quote for: " + symbol + "\r\n");
          results.Add(DebuggingHelper.ToStructuralString(quote, "\r\n"));
          results.Add("------------\r\n");
        }
      }
      return results;
    }

    private IEnumerable<string> ProbeAllQuotes()
    {
      List<string> results = new List<string>();
      foreach(var sub in _quotes.Keys)
      {
        var quote = _quotes[sub];
        results.Add("Quote for: " + sub.Symbol);
        results.Add(DebuggingHelper.ToStructuralString(quote, "\r\n"));
        results.Add("-------------\r\n");
      }
      return results;
    }

    public string ProbeName => "quotes";
    #endregion
  }
}
