// Stand-in for XNA's GamerServices GameUpdateRequiredException: thrown by nothing here, caught by the game.
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GameUpdateRequiredException : Exception
    {
    }
}
