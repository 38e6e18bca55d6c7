/*
 * Holds named SByte constants as static readonly fields: zero, one, minus one and the type's
 * limits 127 and -128.
 */
using Microsoft.FSharp.Core;
using System.Runtime.Remoting;
namespace ab.ac
{
  ////////////////////////////////////////////////////////////////////////////////////
  // SByte constants

  internal class Sbyte
  {
      internal static nint _init;
      internal static readonly sbyte zero = 0;
      internal static readonly sbyte one = 1;
      internal static readonly sbyte minusOne = -1;
      internal static readonly byte maxValue = 127;
      internal static readonly sbyte minValue = -128;
  }
}
