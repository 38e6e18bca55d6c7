using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace QuadeRex.Functional
{
    /// <summary>
    /// A word index of items. The tokenizer gives an item's words for a level (0 is the main one); the key tells items apart,
    /// so adding an item with a key already there replaces it.
    /// </summary>
    public class Indexer<T> : IIndexedSet<T>
    {
        private readonly Func<T, int, IEnumerable<string>> _tokenizer;
        private readonly Func<T, string> _keySelector;
        private readonly Dictionary<string, T> _items = new Dictionary<string, T>();

        public Indexer(Func<T, int, IEnumerable<string>> tokenizer, Func<T, string> keySelector)
        {
            _tokenizer = tokenizer ?? throw new ArgumentNullException(nameof(tokenizer));
            _keySelector = keySelector ?? throw new ArgumentNullException(nameof(keySelector));
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
                _items[_keySelector(item) ?? string.Empty] = item;
        }

        /// <summary>
        /// The items that have every word among their words of the level: the same word, ignoring case, or with
        /// <paramref name="prefixMatch"/> a word that starts with it.
        /// </summary>
        public IEnumerable<T> GetItemsForWords(IEnumerable<string> words, int level, bool prefixMatch)
        {
            var sought = words.ToArray();

            bool Matches(string token, string word) => prefixMatch
                ? token.StartsWith(word, StringComparison.OrdinalIgnoreCase)
                : string.Equals(token, word, StringComparison.OrdinalIgnoreCase);

            return _items.Values
                .Where(item =>
                {
                    var tokens = _tokenizer(item, level).ToArray();
                    return sought.All(word => tokens.Any(token => Matches(token, word)));
                })
                .ToArray();
        }

        public IEnumerator<T> GetEnumerator() => _items.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
