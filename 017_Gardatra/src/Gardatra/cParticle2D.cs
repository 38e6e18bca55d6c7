namespace Gardatra
{
	// <summary>
	// cParticle2D - one particle of a cParticleManager2D.
	// </summary>
	public class cParticle2D
	{
	}
}
