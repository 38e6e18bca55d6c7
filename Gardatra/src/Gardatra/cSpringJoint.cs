/*
 * Holds the data for a spring between two Box2D bodies: strength, damping, length, whether it may
 * squash, and two points. The bodies can only be read through getters, while every other setting
 * is a public field.
 */
using Box2D.XNA;

namespace Gardatra
{
	class cSpringJoint
	{
		private Body bodyA;
		private Body bodyB;
		
		public float springPower;
		public float springDamping;
		public float springLength;
		public bool bCanSquash;
		
		public Microsoft.Xna.Framework.Vector2 pointA;
		public Microsoft.Xna.Framework.Vector2 pointB;
		
		public cSpringJoint( Body bA, Body bB, float power, float damping, float length, bool bSquash, Microsoft.Xna.Framework.Vector2 pA, Microsoft.Xna.Framework.Vector2 pB )
		{
			bodyA = bA;
			bodyB = bB;
			
			springPower = power;
			springDamping= damping;
			springLength = length;
			bCanSquash = bSquash;
			
			pointA = pA;
			pointB = pB;
		}
		
		~cSpringJoint()
		{
			bodyA = null;
			bodyB = null;
		}
				
		public Body getBodyA() { return bodyA; }
		public Body getBodyB() { return bodyB; }
	}
}
