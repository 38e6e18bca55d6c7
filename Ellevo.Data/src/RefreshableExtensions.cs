/*
 * Both methods refresh a non-null target and return true, or return false and do nothing for null.
 */
using QuadeRex;

namespace Ellevo.Data
{
	public static class RefreshableExtensions
	{
		public static bool RefreshSafe(this IRefreshable refreshable)
		{
			if (refreshable != null)
			{
				refreshable.Refresh();
				return true;
			}
			return false;
		}

		public static bool ExplicitRefreshSafe(this WithExplicitRefresh refreshable)
		{
			if (refreshable != null)
			{
				refreshable.ExplicitRefresh();
				return true;
			}
			return false;
		}
	}
}
