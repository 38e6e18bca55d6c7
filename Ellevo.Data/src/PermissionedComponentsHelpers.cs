/*
 * Returns the connection's permissioned component map only once it is stable, an empty map until
 * then, and null when the connection or facet is missing.
 */
namespace Ellevo.Data
{
	public static class PermissionedComponentsHelpers
	{
		public static LiveMap<string, string> TryGetEnabledComponents(this MarketConnection connection)
		{
			var permissionsFacet = connection?.AsFacet<PermissionedComponentsFacet>();
			if (permissionsFacet == null) return null;
			var map = permissionsFacet.PermissionedComponents;
			return map.IsStable()
				? map
				: LiveListUtilities.EmptyLiveMap<string, string>.Value;
		}
	}
}
