/*
 * Picks the English indefinite article from a noun's spelling alone. A first letter that
 * lowercases to a, e, i, o or u gets "an" and anything else gets "a", so "hour" gets "a" and
 * "user" gets "an".
 */
using System;

namespace QuadeRex.Text
{
    public static class EnglishLanguageUtilities
    {
        public const string EnglishWovels = "aeiou";

        /// <summary>
        /// Null means there is no letter to test, which lets callers return null or the noun
        /// unchanged.
        /// </summary>
        static bool? IsWovelFirst(string word)
        {
            if (word == null || word.Length == 0)
                return null;
            return EnglishWovels.IndexOf(char.ToLowerInvariant(word[0])) >= 0;
        }

        public static string GetSingularArticle(string noun, bool capitalize = false)
        {
            var isWovelFirst = IsWovelFirst(noun);
            if (isWovelFirst == true)
                return capitalize ? "An" : "an";
            if (isWovelFirst == false)
                return capitalize ? "A" : "a";
            return null;
        }

        public static string GetWithSingularArticle(string noun, bool capitalize = false)
        {
            var isWovelFirst = IsWovelFirst(noun);
            if (isWovelFirst == true)
                return capitalize ? "An " + noun : "an " + noun;
            if (isWovelFirst == false)
                return capitalize ? "A " + noun : "a " + noun;
            return noun;
        }
    }
}
