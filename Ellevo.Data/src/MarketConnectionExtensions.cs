using System;

namespace Ellevo.Data
{
	public static class MarketConnectionExtensions
	{
		/// <summary>
		/// Check to see whether the connection supports a facet.
		/// </summary>
		/// <typeparam name="T">The facet type/interface.</typeparam>
		/// <param name="connection">The market connection.</param>
		public static T AsFacetSafe<T>(this MarketConnection connection) where T : class, MarketConnection
		{
			if (connection == null) return null;
			return connection.AsFacet<T>();
		}

		/// <summary>
		/// Performs the specified action if and only if the connection supports the facet.
		/// </summary>
		/// <typeparam name="T">The facet type/interface.</typeparam>
		/// <param name="connection">The market connection.</param>
		/// <param name="action">The action to perform if the facet exists.</param>
		public static void AsIfFacet<T>(this MarketConnection connection, Action<T> action) where T : class, MarketConnection
		{
			T facet = connection.AsFacetSafe<T>();
			if (facet != null) action(facet);
		}

		/// <summary>
		/// Returns a value with the specified function applied, if and only if the connection supports the facet.
		/// </summary>
		/// <typeparam name="T">The facet type/interface.</typeparam>
		/// <param name="connection">The market connection.</param>
		/// <param name="func">The function used to compute the return value.</param>
		public static R AsIfFacet<T, R>(this MarketConnection connection, Func<T, R> func) where T : class, MarketConnection
		{
			var facet = connection.AsFacetSafe<T>();
			if (facet != null) return func(facet);
			return default(R);
		}

		/// <summary>
		/// Indicates whether a connection supports a specific faceted type.
		/// </summary>
		/// <typeparam name="T">The facet type/interface.</typeparam>
		/// <param name="connection">The market connection.</param>
		public static bool SupportsFacet<T>(this MarketConnection connection) where T : class, MarketConnection
		{
			return connection.AsFacetSafe<T>() != null;
		}

		/// <summary>
		/// Gets a new disposable wrapper if the connection supports this.
		/// </summary>
		/// <param name="connection">The market connection.</param>
		/// <param name="isHibernationAllowed">Indicates whether source query connections will be reconncected at the next occurance of a request.</param>
		public static MarketConnection TryGetDisposableWrapper(this MarketConnection connection, bool isHibernationAllowed = false)
		{
			var wrappable = connection as WrappableMarketConnection;
			return wrappable?.GetDisposableWrapper(isHibernationAllowed);
		}
	}
}
