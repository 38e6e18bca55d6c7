/*
 * Builds, once for each T, delegates that read a T out of a FieldValue. The static property
 * initializers run the generators, which ask FieldValueExtractor for a matching method and bind it
 * as a delegate. If no method is found, they fall back to Dummy readers that return default(T).
 */
using System;
using System.Reflection;
using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
	public static class FieldValueReadHandlerGenerator<T>
	{
		static FieldValueReadHandler<T> GenerateReader()
		{
			Type t = GetEffectiveType(typeof(T));
			if (FieldValueExtractor.TryGetDirectAccess(t, out MethodInfo mi))
				return (FieldValueReadHandler<T>)
					Delegate.CreateDelegate(typeof(FieldValueReadHandler<T>), mi);
			else
				return Dummy.Get;
		}

		static IndexedFieldValueReader<T> GenerateIndexedReader()
		{
			Type t = GetEffectiveType(typeof(T));
			if (FieldValueExtractor.TryGetIndexedAccess(t, out MethodInfo mi))
				return (IndexedFieldValueReader<T>)
					Delegate.CreateDelegate(typeof(IndexedFieldValueReader<T>), mi);
			else
				return Dummy.GetIndexed;
		}

		/// <summary>
		/// Any nullable enum except PriceBaseCode? is looked up as int?, so its reader is the int?
		/// reader; PriceBaseCode? keeps its own type.
		/// </summary>
		static Type GetEffectiveType(Type type) =>
			QueryUtilities.IsNullableEnum(type) && type != typeof(PriceBaseCode?)
				? typeof(int?)
				: type;

		/// <summary>
		/// Initialized once per closed T when the class is first used, so later reads do no
		/// reflection.
		/// </summary>
		public static FieldValueReadHandler<T> GeneratedReader { get; } = GenerateReader();
		public static IndexedFieldValueReader<T> GeneratedIndexedReader { get; } = GenerateIndexedReader();

		/// <summary>
		/// Fallback readers that return default(T); the indexed one leaves its ref flag untouched.
		/// </summary>
		struct Dummy
		{
			static T _Get(in FieldValue a) => default;
			static T _GetIndexed(in FieldValue a, int _1, ref bool _2) => default;

			public static FieldValueReadHandler<T> Get = new FieldValueReadHandler<T>(_Get);
			public static IndexedFieldValueReader<T> GetIndexed = new IndexedFieldValueReader<T>(_GetIndexed);
		}
	}
}
