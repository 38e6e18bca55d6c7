namespace Gardatra
{
	// <summary>
	// cCollisionInfo - A container that holds all the information about a collison
	// </summary>
	class cCollisionInfo
	{
		public cVec2f hitPosWorld;
		public cVec2f hitPosLocalA;
		public cVec2f hitPosLocalB;
		public cVec2f normal;
		
		public cCollisionInfo()
		{
		}
	}
}
