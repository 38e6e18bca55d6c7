using System.Collections.Generic;
using System.Linq;

namespace Gardatra
{
	// <summary>
	// cParicleSprites Class, a simple class that holds the sprites a particle effect picks from.
	// </summary>
	public class cParicleSprites : List<cSprite>
	{
		public void deleteAll()
		{
			for( int i=0; i<Count; i++ )
			{
				this[i] = null;
			}
			Clear();
		}

		public cSprite rand_element()
		{ return this.ElementAt( GardatraMath.Rand(Count) ); }
	};
}
