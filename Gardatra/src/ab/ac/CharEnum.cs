/*
 * Static holders of fixed uint and byte values, plus IntPtr fields left unassigned here.
 */
using System;
namespace ab.ac
{
	internal class Uint32 {

		 internal static IntPtr _init;

		 internal static readonly uint Zero = 0u;
		 internal static readonly uint One = 1u;
		 /// <summary>
		 /// Same value as uint.MaxValue, 2^32 − 1.
		 /// </summary>
		 internal static readonly uint MaxValue = 4294967295u;

		 internal static readonly uint Default = 0u;
	}
	internal class Byte {
		 internal static IntPtr _init;
		 internal static readonly byte Zero = 0;
		 internal static readonly byte One = 1;
	}

}
