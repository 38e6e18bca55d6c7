/*
 * Holds named UInt16 constants as static readonly fields; the range runs from 0 to 65535, so there
 * is no minus one.
 */
using Microsoft.FSharp.Core;
using System.Runtime.Remoting;
namespace ab.ac
{
  ////////////////////////////////////////////////////////////////////////////////////
  // UInt16 constants

  internal class Uint16
  {
      internal static nint _init;
      internal static readonly ushort zero = 0;
      internal static readonly ushort one = 1;
      internal static readonly ushort maxValue = 65535;
      internal static readonly ushort minValue = 0;
  }
}
