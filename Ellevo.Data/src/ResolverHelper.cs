/*
 * Fluent entry points that wrap a symbol resolution or a synchronization status in a resolver
 * object. The resolver runs the callback once the object resolves. Each call returns that resolver
 * so the caller can keep it and dispose it to stop listening. The OnResolved forms reject null
 * arguments, while OnNullOrResolved treats a null status as already resolved: it invokes the
 * callback at once and returns null.
 */
using System;
using QuadeRex;

namespace Ellevo.Data
{
	public static class ResolverHelper
	{
		/// <summary>
		/// This method checks no arguments itself; SymbolResolver's constructor throws
		/// ArgumentNullException for a null result or callback.
		/// </summary>
		public static SymbolResolver OnResolved(this SymbolResolutionResult result, Action onResolved)
		{
			return new SymbolResolver(result, onResolved);
		}

		public static StatusResolver<T> OnResolved<T>(this T status, Action onResolved)
			where T : WithSynchronizationStatus
		{
			if (status == null) throw new ArgumentNullException(nameof(status));
			if (onResolved == null) throw new ArgumentNullException(nameof(onResolved));

			return new StatusResolver<T>(status, onResolved);
		}

		public static StatusResolver<T> OnNullOrResolved<T>(this T status, Action onResolved)
			where T : WithSynchronizationStatus
		{
			if (onResolved == null) throw new ArgumentNullException(nameof(onResolved));
			if (status == null)
			{
				onResolved();
				return null;
			}

			return new(status, onResolved);
		}

		public static StatusResolver<T> OnResolved<T>(this T status, Action<T> onResolved)
			where T : WithSynchronizationStatus
		{
			if (status == null) throw new ArgumentNullException(nameof(status));
			if (onResolved == null) throw new ArgumentNullException(nameof(onResolved));

			return new StatusResolver<T>(status, onResolved);
		}

		public static StatusResolver<T> OnNullOrResolved<T>(this T status, Action<T> onResolved)
			where T : WithSynchronizationStatus
		{
			if (onResolved == null) throw new ArgumentNullException(nameof(onResolved));
			if (status == null)
			{
				// The callback receives null here, so handlers passed to this overload must accept
				// a null argument.
				onResolved(status);
				return null;
			}

			return new StatusResolver<T>(status, onResolved);
		}

		public static StatusResolver<T> OnResolved<T>(this T status, Action<T> onResolved, Action<T> onError)
			where T : WithSynchronizationStatus
		{
			if (status == null) throw new ArgumentNullException(nameof(status));
			if (onResolved == null) throw new ArgumentNullException(nameof(onResolved));
			if (onError == null) throw new ArgumentNullException(nameof(onError));

			return new StatusResolver<T>(status, onResolved, onError);
		}
	}
}
