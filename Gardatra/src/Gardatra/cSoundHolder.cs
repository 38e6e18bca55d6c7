using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;

namespace Gardatra
{
	// <summary>
	// cSoundHolder Class, a simple class that holds and deletes sounds/.
	// </summary>	
	class cSoundHolder : List<cSound>
	{
		public void deleteAll()
		{	for( int i=0; i<Count; i++ )
			{
				this[i] = null;
			}
			Clear();
		}
		
		public cSound rand_element()
		{ return this.ElementAt( GardatraMath.Rand(Count) ); }
		
		public new void add( cSound p ) { Add(p); }
	};
	
}
