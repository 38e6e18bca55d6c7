/*
 * Looks up resources on framework elements and freezes or seals them so they can be shared, and
 * walks whole resource dictionaries to do the same for every entry. Every freezing path goes
 * through FreezeHelper.FreezeOrSeal, and its three-way result is read the same way throughout.
 * True is treated as sealed. False is treated as a failed attempt that a frozen copy may still
 * cover. Null is treated as an object that cannot be frozen or sealed at all. The Try methods turn
 * failure into null, the Get methods turn it into exceptions, and the dictionary walk wraps any
 * failure in ResourceHelperException or ResourceFreezeFailedException.
 */
using System.Windows;
using System.Collections;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System;

namespace Ellevo.Presentation
{
	public static class ResourceHelpers
	{
		/// <summary>
		/// The one-argument TryFindResource call below binds to the framework's instance method,
		/// because instance methods win over extension methods, so it does not recurse. With
		/// tryFreeze set, a resource that can be neither frozen nor copied frozen is still returned
		/// as found, through the ?? fallback.
		/// </summary>
		public static object TryFindResource(this FrameworkElement element, object resourceKey, bool tryFreeze = false)
		{
			if (element == null)
				return null;

			var result = element.TryFindResource(resourceKey);
			return tryFreeze && result != null ? TryGetFrozenOrSealedInternal(result) ?? result : result;
		}

		/// <summary>
		/// Returns defaultValue for a null element and for a resource that is missing or is not a
		/// T. With tryFreeze, the frozen form is returned only when it is still a T; otherwise the
		/// found instance is returned unfrozen.
		/// </summary>
		public static T TryFindResource<T>(this FrameworkElement element, object resourceKey, bool tryFreeze = false, T defaultValue = default)
		{
			if (element == null)
				return defaultValue;

			var obj = element.TryFindResource(resourceKey);
			if (obj is T)
			{
				var result = (T)obj;

				if (tryFreeze)
				{
					object frozen;
					if ((frozen = TryGetFrozenOrSealedInternal(obj)) is T)
						return (T)frozen;
				}

				return result;
			}

			return defaultValue;
		}

		/// <summary>
		/// Returns false when no Style is found under the key, including for a null element, since
		/// the lookup then yields null. Adding to a style that is already sealed throws, because a
		/// sealed style's setters cannot change.
		/// </summary>
		public static bool TryAddStyleSetter(this FrameworkElement element, object styleResourceKey, DependencyProperty setterProperty, object value)
		{
			var style = element.TryFindResource<Style>(styleResourceKey);

			if (style != null)
			{
				style.Setters.Add(new Setter(setterProperty, value));
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns the <paramref name="obj"/> if it is sealed or freezable and successfully frozen. Otherwise it returns <see langword="null"/>.
		/// </summary>
		public static object TryGetFrozenOrSealed(object obj, bool allowFrozenCopy = true) =>
			TryGetFrozenOrSealedInternal(obj, allowFrozenCopy);

		/// <summary>
		/// Returns <paramref name="obj"/> if it is sealed or freezable and successfully frozen. Otherwise it returns <see langword="null"/>.
		/// </summary>
		public static T TryGetFrozenOrSealed<T>(T obj, bool allowFrozenCopy = true) where T : class =>
			TryGetFrozenOrSealedInternal(obj, allowFrozenCopy) as T;

		/// <summary>
		/// If <paramref name="obj"/> is already sealed, returns it.
		/// If not, attempts to freeze it and returns it if successful.
		/// Otherwise falls back to returning a frozen copy if <paramref name="allowFrozenCopy"/> is <see langword="true"/> and <paramref name="obj"/> is freezable.
		/// Otherwise throws an <see cref="InvalidOperationException"/>.
		/// For consumers: This method guarantees a non-null sealed object is returned or an exception thrown.
		/// </summary>
		/// <param name="obj">An object to be frozen or sealed. Cannot be a <see langword="null"/> reference.</param>
		/// <param name="allowFrozenCopy">Indicates if a creation and return of a frozen copy is allowed.</param>
		/// <exception cref="ArgumentNullException"><paramref name="obj"/> is a <see langword="null"/> reference.</exception>
		/// <exception cref="InvalidOperationException">Freezing or sealing failed.</exception>
		public static object GetFrozenOrSealed(object obj, bool allowFrozenCopy = true) =>
			GetFrozenOrSealedInternal(obj, allowFrozenCopy);

		/// <summary>
		/// If <paramref name="obj"/> is already sealed, returns it.
		/// If not, attempts to freeze it and returns it if successful.
		/// Otherwise falls back to returning a frozen copy if <paramref name="allowFrozenCopy"/> is <see langword="true"/> and <paramref name="obj"/> is freezable.
		/// Otherwise throws an <see cref="InvalidOperationException"/>.
		/// For consumers: This method guarantees a non-null sealed object is returned or an exception thrown.
		/// </summary>
		/// <param name="obj">An object to be frozen or sealed. Cannot be a <see langword="null"/> reference.</param>
		/// <param name="allowFrozenCopy">Indicates if a creation and return of a frozen copy is allowed.</param>
		/// <exception cref="ArgumentNullException"><paramref name="obj"/> is a <see langword="null"/> reference.</exception>
		/// <exception cref="InvalidOperationException">Freezing or sealing failed.</exception>
		public static T GetFrozenOrSealed<T>(T obj, bool allowFrozenCopy = true) where T : class =>
			GetFrozenOrSealedInternal(obj, allowFrozenCopy) switch
			{
				// GetFrozenOrSealedInternal never returns null, so the second arm is reached only
				// when the returned object is not a T.
				T result => result,
				var actual => throw new InvalidOperationException($"Frozen instance type mismatch: expected object {FormatObjDescription(obj)} but got object {FormatObjDescription(actual)}.")
			};

		/// <remarks>
		/// When an error occurs during a seal, a <see cref="ResourceHelperException"/> exception is thrown to simplify catching and
		/// allow reporting a dictionary resources in progress when failure occurred.
		/// </remarks>
		/// <exception cref="ArgumentNullException"><paramref name="resourceDictionary"/> is a <see langword="null"/> reference.</exception>
		public static void FreezeOrSealResourceDictionaryEntries(ResourceDictionary resourceDictionary)
		{
			if (resourceDictionary == null)
				throw new ArgumentNullException(nameof(resourceDictionary));

			// Holds the entry most recently passed to FreezeOrSealResource so a failure can be
			// reported with its key. It stays null when enumeration fails before the first entry,
			// which selects the message built from the dictionary's URI.
			DictionaryEntry? entry = null;
			try
			{
				for (var entryEnumerator = resourceDictionary.GetEnumerator(); entryEnumerator.MoveNext();)
				{
					var e = entryEnumerator.Entry;
					entry = e;
					FreezeOrSealResource(e.Value);
				}
			}
			catch (Exception ex)
			{
				if (entry.HasValue)
					throw new ResourceFreezeFailedException(entry.Value.Key, entry.Value.Value, ex);
				else
					throw new ResourceHelperException($"Failed to seal resource dictionary with URI: {resourceDictionary.Source?.AbsolutePath ?? "null"}", ex);
			}
		}

		/// <summary>
		/// Merged dictionaries are frozen depth first, before the dictionary's own entries. ToArray
		/// takes a snapshot, so the loop does not enumerate the live MergedDictionaries collection
		/// while the recursion runs.
		/// </summary>
		public static void FreezeOrSealResourceDictionary(ResourceDictionary resourceDictionary)
		{
			if (resourceDictionary == null)
				throw new ArgumentNullException(nameof(resourceDictionary));

			foreach (var mergedDictionary in resourceDictionary.MergedDictionaries.ToArray())
				FreezeOrSealResourceDictionary(mergedDictionary);

			FreezeOrSealResourceDictionaryEntries(resourceDictionary);
		}

		/// <summary>
		/// Returns the object itself when the result is true. On false, it returns a frozen copy if
		/// copies are allowed and the object is a Freezable, leaving the original unfrozen. Every
		/// other case returns null.
		/// </summary>
		private static object TryGetFrozenOrSealedInternal(object obj, bool allowFrozenCopy = true)
		{
			var sealed_ = FreezeHelper.FreezeOrSeal(obj);
			if (sealed_ != null)
			{
				if (sealed_.Value)
					return obj;

				if (allowFrozenCopy && obj is Freezable freezable)
					return freezable.GetAsFrozen();
			}

			return null;
		}

		/// <summary>
		/// Makes the same decision as the Try version, but throws instead of returning null. Null
		/// input throws ArgumentNullException before anything is frozen, a false result without a
		/// usable copy gives the "Failed" message, and a null result gives the "Unable" message.
		/// </summary>
		private static object GetFrozenOrSealedInternal(object obj, bool allowFrozenCopy = true)
		{
			var sealed_ = FreezeHelper.FreezeOrSeal(obj ?? throw new ArgumentNullException(nameof(obj)));
			if (sealed_ != null)
			{
				if (sealed_.Value)
					return obj;

				if (allowFrozenCopy && obj is Freezable freezable)
					return freezable.GetAsFrozen();

				throw new InvalidOperationException($"Failed to Freeze or Seal object {FormatObjDescription(obj)}.");
			}

			throw new InvalidOperationException($"Unable to Freeze or Seal object {FormatObjDescription(obj)}.");
		}

		/// <summary>
		/// A false result throws, which aborts the dictionary walk; the caller then wraps the error
		/// with the entry's key. A null result is not an error: a nested ResourceDictionary is
		/// frozen recursively, and any other such value is left as it is.
		/// </summary>
		private static void FreezeOrSealResource(object resource)
		{
			var sealed_ = FreezeHelper.FreezeOrSeal(resource);
			switch (sealed_)
			{
				case true:
					return;
				case false:
					throw new InvalidOperationException($"Failed to Freeze or Seal resource {FormatObjDescription(resource)}.");
			}

			switch (resource)
			{
				case ResourceDictionary embeddedResourceDictionary:
					FreezeOrSealResourceDictionary(embeddedResourceDictionary);
					break;
			}
		}

		/// <summary>
		/// Example: an object whose ToString returns an empty string is described only as "of type"
		/// plus its full type name; any other text is quoted before the type.
		/// </summary>
		private static string FormatObjDescription(object obj)
		{
			if (obj == null)
				return $"<null>";

			var str = obj.ToString();
			return string.IsNullOrEmpty(str)
					? $"of type {obj.GetType()?.FullName ?? "n/a"}"
					: $"\"{str}\" of type {obj.GetType()?.FullName ?? "n/a"}";
		}
	}

	/// <summary>
	/// Common base for both dictionary-walk failures, so one catch handles either.
	/// </summary>
	public class ResourceHelperException : ApplicationException
	{
		public ResourceHelperException(string message) : base(message) { }
		public ResourceHelperException(string message, Exception innerException) : base(message, innerException) { }
	}

	/// <summary>
	/// Carries the key and value of the entry that could not be frozen, so callers can report which
	/// resource failed.
	/// </summary>
	public class ResourceFreezeFailedException : ResourceHelperException
	{
		public object Key { get; }
		public object Value { get; }

		public ResourceFreezeFailedException(object key, object value) : base(MakeDefaultMessage(key, value)) { Key = key; Value = value; }
		public ResourceFreezeFailedException(object key, object value, string message) : base(message) { Key = key; Value = value; }
		public ResourceFreezeFailedException(object key, object value, Exception innerException) : base(MakeDefaultMessage(key, value), innerException) { Key = key; Value = value; }
		public ResourceFreezeFailedException(object key, object value, string message, Exception innerException) : base(message, innerException) { Key = key; Value = value; }

		/// <summary>
		/// A null value gets its own message, since it has no type to show.
		/// </summary>
		private static string MakeDefaultMessage(object key, object value) =>
			value == null
			? $"Unable to Freeze or Seal a null object being added with key {key?.ToString() ?? "<null>"}."
			: $"Failed to Freeze or Seal object {value.ToString() ?? "<null>"} of type {value.GetType()?.FullName ?? "n/a"} being added with key {key?.ToString() ?? "<null>"}.";
	}
}
