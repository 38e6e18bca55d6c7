/*
 * Holds named Int64 constants as static readonly fields that are set by their initializers.
 */
using Microsoft.FSharp.Core;
using System.Runtime.Remoting;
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
  
  ////////////////////////////////////////////////////////////////////////////////////
  // Int64 constants

  internal class Int64
  {
      internal static nint _init;
      internal static readonly long zero = 0L;
      internal static readonly long one = 1L;
      internal static readonly long minusOne = -1L;
      /// <summary>
      /// These limits equal long.MaxValue and long.MinValue; in unchecked code, maxValue plus one
      /// wraps to minValue.
      /// </summary>
      internal static readonly long maxValue = 9223372036854775807L;
      internal static readonly long minValue = -9223372036854775808L;
  }
}
