/*
 * Stores the on-screen order of four grid columns (name, symbol, code, description) as 1-based
 * positions and converts it to and from a compact string. The constructor accepts only a
 * permutation of 1 to 4. ToString and Serialize place each column's letter at its position and
 * join the letters with underscores. TryDeserialize reverses that, and it reports false rather
 * than throwing on any malformed text.
 */
using System;
using System.Linq;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Storm.Ui
{
  // Enum won't be practical when it comes to permutations
  internal readonly struct GridColumnsOrder
  {
    public const char NameChar = 'n';
    public const char SymbolChar = 's';
    public const char CodeChar = 'c';
    public const char DescriptionChar = 'd';

    /// <summary>
    /// Both the number of slots and the highest valid 1-based position.
    /// </summary>
    const int __columnsCount = 4;
    const char __separator = '_';

    public readonly int NameIndex;
    public readonly int SymbolIndex;
    public readonly int CodeIndex;
    public readonly int DescriptionIndex;

    public GridColumnsOrder(int nameIndex, int symbolIndex, int codeIndex, int descriptionIndex)
    {
      __check_indexes(nameIndex, symbolIndex, codeIndex, descriptionIndex);
      NameIndex = nameIndex;
      SymbolIndex = symbolIndex;
      CodeIndex = codeIndex;
      DescriptionIndex = descriptionIndex;
      return;

      void __check_indexes(int ni, int si, int ci, int di)
      {
        // Counting the distinct values that lie in 1..4 reaches 4 only for a true permutation. For
        // example, 1,1,3,4 counts 3 and 0,2,3,4 counts 3.
        var indexes = new[] { ni, si, ci, di };
        var distinctIndexes = indexes
          .Distinct()
          .Where(static i => i is >= 1 and <= __columnsCount);
        if (distinctIndexes.Count() != __columnsCount)
          ExceptionHelpers.Throw("Invalid columns indexes " + string.Join(", ", indexes));
      }
    }

    public string Serialize()
    {
      return ToString();
    }

    public override string ToString()
    {
      // Positions are 1-based, so each index is shifted down by one. Name 2, symbol 1, code 3 and
      // description 4 give "s_n_c_d".
      var chars = new char[__columnsCount];
      chars[NameIndex - 1] = NameChar;
      chars[SymbolIndex - 1] = SymbolChar;
      chars[CodeIndex - 1] = CodeChar;
      chars[DescriptionIndex - 1] = DescriptionChar;
      return string.Join(__separator.ToString(), chars);
    }

    public static bool TryDeserialize(string? serialized, out GridColumnsOrder order)
    {
      order = default;
      if (serialized is null)
        return false;

      var parts = serialized.Split(__separator);
      if (parts.Length != __columnsCount)
        return false;

      // A -1 marks a column whose letter never appeared. A repeated letter leaves some slot at -1,
      // and the constructor then rejects it.
      var indexes = Enumerable.Repeat(-1, __columnsCount).ToArray();
      for (var i = 0; i < parts.Length; i++)
      {
        if (!parts[i].TakeIfSingle(out var @char))
          return false;

        var j = @char switch
        {
          NameChar => 0,
          SymbolChar => 1,
          CodeChar => 2,
          DescriptionChar => 3,
          _ => -1
        };
        if (j < 0)
          return false;

        // "s_n_c_d" fills this array as [2, 1, 3, 4]: name, symbol, code, description.
        indexes[j] = i + 1;
      }

      try
      {
        order = new(indexes[0], indexes[1], indexes[2], indexes[3]);
        return true;
      }
      catch
      {
        return false;
      }
    }
  }
}
