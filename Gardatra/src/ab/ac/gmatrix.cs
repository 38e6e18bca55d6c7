/*
 * Supplies shared static state for matrix code: a numerics instance for doubles wrapped in an
 * option, and a random generator. Both are set once by the static constructor.
 * compareSparseMatrices gives a total order over sparse matrices by comparing them field by field:
 * values array, then offsets array, then column count, then column index array. It returns the
 * first result that is not zero, so later fields only break ties.
 */
using Microsoft.FSharp.Core;
using System.Runtime.Remoting;
using Microsoft.FSharp.Math;
namespace ab.ac
{
  using U16 = System.UInt16;
  using U8 = System.Byte;
  using U32 = System.UInt32;
  using S32 = System.Int32;
  using I16 = System.Int16;
  using U64 = System.UInt64;
  using I64 = System.Int64;
  using S8 = System.SByte;

  internal class Gmatrix
   {
       internal static nint _init;

       internal static readonly Option<INumeric<double>> floatNumerics;

       internal static readonly System.Random random;

       ////////////////////////////////////////////////////////////////////
       // Plumbing material

       internal static int compareSparseMatrices<A>(SparseMatrix<A> left,  SparseMatrix<A> right)
       {
           int res = LanguagePrimitives.HashCompare.StructuralComparisonGeneric<A[]>(left.valsSM, right.valsSM);
           if (res < 0)
           {
               return res;
           }
           if (res > 0)
           {
               return res;
           }
           int res2 = LanguagePrimitives.HashCompare.StructuralComparisonGeneric<int[]>(left.offsetsSM, right.offsetsSM);
           if (res2 < 0)
           {
               return res2;
           }
           if (res2 > 0)
           {
               return res2;
           }
           // Column counts are compared by hand into -1, 0 or 1. For example, 3 against 5 gives
           // -1, and equal counts fall through to the column index arrays.
           int colsOrder;
           int leftCols = left.ncolsSM;
           int rightCols = right.ncolsSM;
           if (leftCols < rightCols)
           {
               colsOrder = -1;
           }
           else
           {
               colsOrder = (leftCols > rightCols)?1:0;
           }
           int res3 = colsOrder;
           if (res3 < 0)
           {
               return res3;
           }
           if (res3 > 0)
           {
               return res3;
           }

           return LanguagePrimitives.HashCompare.StructuralComparisonGeneric<int[]>(left.colsSM, right.colsSM);
       }

       static Gmatrix()
       {
           floatNumerics = new Option<INumeric<double>>(Instances.FloatNumerics);
           // The fixed seed 99 makes every run draw the same sequence of numbers.
           random = new System.Random(99);
       }
   }
}
