/*
 * Represents a plane by a private normal vector and distance, which constructors set directly or
 * through the calc helpers. The constructors carry no access modifier and are therefore private,
 * so only the class itself can create instances.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Gardatra
{	
	class cPlane3f
	{
		private cVec3f normal;
		private float distance;
		cPlane3f()
		{
			
		}
		
		/// <summary>
		/// Stores the given normal and distance as passed, without normalising.
		/// </summary>
		cPlane3f(cVec3f inormal, float d)
		{
			normal = inormal;
			distance = d;
		}
		
		cPlane3f(cVec3f point, cVec3f inormal)
		{
			calcFromPointNormal(point, inormal);
		}	
		
		~cPlane3f()
		{			
		}
		
		cPlane3f(cVec3f a, cVec3f b, cVec3f c)
		{			
			calcFrom3Points(a, b, c);
		}
		
		void calcFromPointNormal(cVec3f point, cVec3f inormal)
		{			
			normal = inormal;
		}
		
		public void calcFrom3Points( cVec3f a, cVec3f b, cVec3f c )
		{		

		}
		
		public	void calcFromNormalPoint(cVec3f n, cVec3f p)
		{	
			normal = n;
		}
		
		void normalise()
		{	
		}
		
		float distanceTo(cVec3f point)
		{
			return 0;
		}
		
		float distanceToN(cVec3f point)
		{
			return 0;
		}
	};
}
