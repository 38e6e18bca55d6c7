/*
 * Exposes Get and its MethodInfo, captured once through a delegate rather than by looking the
 * method up by name.
 */
using System;
using System.Reflection;

namespace Ellevo.Connectivity.IpcClient
{
	public sealed class PriceFormatCode
	{
		public static PriceBaseCode? Get(double? price) => null;

		internal static MethodInfo GetMethod { get; } =
			((Func<double?, PriceBaseCode?>)Get).Method;
	}
}
