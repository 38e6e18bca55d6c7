/*
 * Wraps one product id through AsEnumerable and hands it to SetProductIds; a null id passes null
 * through.
 */
using System.Linq;
using QuadeRex.Collections;

namespace Ellevo.Data
{
	public static class ProductIdFacetHelpers
	{
		public static void SetProductId(this ProductIdFacet productIdFacet, string productId)
		{
			productIdFacet.SetProductIds(productId?.AsEnumerable());
		}
	}
}
