/*
 * Hands out news article views built from a list of sources, counting each view handed out as a
 * subscriber and invoking the owner's callback when the last one is disposed. With one source,
 * that source's view is returned directly with the disposal hook attached. With several, the
 * subclass combines them through MakeMultipleSourceView, which receives the same hook. Dispose
 * disposes the sources and drops the list, after which GetNewsArticles returns null. Every path
 * locks on the instance.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Ellevo.Data.TorriRix
{
    internal abstract class BaseNewsHeaderCollection: INewsHeaderSource, IDisposable
    {
        private readonly Action _onEmpty;
        private int _numOfSubscribers;

        /// <summary>Override this method to create a NewsArticles view composed of multiple sources</summary>
        protected abstract NewsArticles MakeMultipleSourceView(IEnumerable<NewsArticlesEx> sources, Action onViewDisposed);

        protected List<INewsArticleSource> Sources { get { return _sources; } }
        private List<INewsArticleSource> _sources = new List<INewsArticleSource>();

        protected BaseNewsHeaderCollection(Action onEmptyAction)
        {
            _onEmpty = onEmptyAction;
        }

        /// <summary>Create a new NewsHeader view (which may aggregate multiple sources)</summary>
        public NewsArticles GetNewsArticles()
        {
            lock (this)
            {
                if (_sources == null || _sources.Count == 0)
                    return null;
                // One subscriber is counted per call, even when several source views are combined,
                // so one disposal callback balances it.
                _numOfSubscribers++; 
                if (_sources.Count == 1)
                {
                    var view = Sources[0].GetNewsArticles();
                    view.SetOnDisposedAction(OnViewDisposed);
                    return view;
                }
                // Select is lazy, so each source's view is created only when the subclass
                // enumerates the sequence.
                return MakeMultipleSourceView(_sources.Select(x => x.GetNewsArticles()), OnViewDisposed);
            }
        }

        /// <summary>Releases the resource.</summary>
        public void Dispose()
        {
            lock (this)
            {
                if (_sources != null)
                {
                    foreach (var source in Sources)
                        source.Dispose();
                    _sources = null;
                }
            }
        }

        /// <summary>View disposed. Decrement the number of subscribers. If no subscribers, notify the owner fo the pool</summary>
        private void OnViewDisposed()
        {
            lock(this)
            {
                _numOfSubscribers--;
                // The count is clamped at zero so that extra disposals cannot drive it negative,
                // but each such extra disposal invokes the callback again.
                if (_numOfSubscribers <= 0)
                {
                    _numOfSubscribers = 0;
                    _onEmpty?.Invoke();
                }
            }
        }
    }
}
