using Box2D.XNA;

namespace Gardatra
{
	// <summary>
	// cContactFilter - lets the game decide which fixtures collide.
	// </summary>
	class cContactFilter : IContactFilter
	{
		private cGame game;

		public cContactFilter( cGame g ) { game = g; }

		public bool ShouldCollide( Fixture fixtureA, Fixture fixtureB ) { return game.shouldCollide( fixtureA, fixtureB ); }
	}
}
