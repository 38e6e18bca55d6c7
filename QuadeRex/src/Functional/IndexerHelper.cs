using System.Collections.Generic;
using System.Linq;

namespace QuadeRex.Functional
{
    public static class IndexerHelper
    {
        /// <summary>
        /// The words of the text: the runs of letters and digits.
        /// </summary>
        public static IEnumerable<string> SplitString(string text)
        {
            if (string.IsNullOrEmpty(text))
                return Enumerable.Empty<string>();

            var words = new List<string>();
            int start = -1;
            for (int i = 0; i <= text.Length; i++)
            {
                bool inWord = i < text.Length && char.IsLetterOrDigit(text[i]);
                if (inWord && start < 0)
                {
                    start = i;
                }
                else if (!inWord && start >= 0)
                {
                    words.Add(text.Substring(start, i - start));
                    start = -1;
                }
            }

            return words;
        }
    }
}
