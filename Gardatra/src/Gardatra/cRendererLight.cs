/*
 * Holds the parameters of one light: a type, of which only DIRECTIONAL exists, plus diffuse,
 * ambient and specular colours, a direction and a position.
 */
using Microsoft.Xna.Framework;

namespace Gardatra
{
    class cRendererLight
    {
        private enum eType
		{
			DIRECTIONAL,
		};

        eType type;
        Color diffuse;
        Color ambient;
        Color specular;
        cVec3f direction;
        cVec3f position;

        /// <summary>
        /// Defaults are black ambient, white diffuse and specular, and a direction pointing down
        /// the negative Y axis.
        /// </summary>
        private cRendererLight()
        {

            ambient = Color.Black;
            diffuse = Color.White;
            specular = Color.White;
            direction = new cVec3f(0, -1, 0);
            type = eType.DIRECTIONAL;
        }

        ~cRendererLight()
        {

        }
    }
}
