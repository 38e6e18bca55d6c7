/*
 * Places a shared cCollisionPoly2f in the world with a position and a rotation matrix, and
 * converts points between world space and the polygon's local frame. toLocal removes the position
 * first and then applies transformT; toWorld applies transform first and then adds the position,
 * so the steps run in mirrored order.
 */
using System;
namespace Gardatra
{
    class cOCollisionPoly2f
    {
        private cVec2f pos;
        private cMatrix2f rotation;
        public cCollisionPoly2f poly;

        private cOCollisionPoly2f()
        {
            poly = null;
        }
        private cOCollisionPoly2f(cCollisionPoly2f ipoly)
        {
            pos.clear(); rotation.setIdentity(); poly = ipoly;
        }
        private cOCollisionPoly2f(cVec2f ipos, Single angle, cCollisionPoly2f ipoly)
        {
            set(ipos, angle, ipoly);
        }
        ~cOCollisionPoly2f()
        {
            poly = null;
        }
        private void set(cVec2f ipos, Single angle, cCollisionPoly2f ipoly)
        {
            pos = ipos; rotation.setRotation(angle); poly = ipoly;
        }
        private void rotate(Single angle)
        {
            rotation.rotate(angle);
        }
        public cVec2f toLocal(cVec2f wpos)
        {
            return rotation.transformT(wpos - pos);
        }
        private cVec2f toWorld(cVec2f lpos)
        {
            return (rotation.transform(lpos) + pos);
        }
    }
}
