using Box2D.XNA;

namespace Gardatra
{
	// <summary>
	// cContactListener - hands the physics world's contact events to the game.
	// </summary>
	class cContactListener : IContactListener
	{
		private cGame game;

		public cContactListener( cGame g ) { game = g; }

		public void BeginContact( Contact contact ) { game.beginContact( contact ); }
		public void EndContact( Contact contact ) { game.endContact( contact ); }
		public void PreSolve( Contact contact, Manifold oldManifold ) { game.preSolve( contact, oldManifold ); }
	}
}
