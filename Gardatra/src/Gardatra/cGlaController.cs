/*
 * A node in a chain of 2D controllers, each holding a position, scale, pivot, rotation and depth
 * relative to an optional parent. Messages bubble up the parent chain, and toLocal and toWorld
 * convert points by recursing through the parents, so the root's space is the world space.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gardatra
{
    class cGlaController : cGardatraObj
    {
        protected cGlaController pParent;
        protected cVec2f position;
        protected cVec2f scale;
        protected cVec2f pivot;
        protected float rotation;
        protected int depth;

        public cGlaController(cGlaController ipParent)
        {
            pParent = ipParent;
            position = new cVec2f();
            scale = new cVec2f(1, 1);
            pivot = new cVec2f();
            rotation = 0f;
        }

        ~cGlaController()
        {
            pParent = null;
        }

        public cGlaController getParent() { return pParent; }
        /// <summary>
        /// The base version stores nothing and only forwards upward, so with no parent the message
        /// is dropped.
        /// </summary>
        public virtual void sendMsg(cGardatraMsg msg)
        {
            if (pParent != null)
            {
                pParent.sendMsg(msg);
            }
        }

        public cVec2f getPosition() { return position; }
        public float getRotation() { return rotation; }
        public cVec2f getScale() { return scale; }

        public void setPosition(cVec2f pos) { position = pos; }
        public void setRotation(float rot) { rotation = rot; }
        public void setScale(cVec2f sc) { scale = sc; }

        /// <summary>
        /// The parent's result replaces the first subtraction, so inv first enters the parent's
        /// space before this node's position, rotation and scale are removed. A zero scale
        /// component divides by zero.
        /// </summary>
        cVec2f toLocal(cVec2f inv)
        {
            cVec2f v = inv - position;

            if (pParent != null)
            {
                v = pParent.toLocal(inv) - position;
            }

            if (rotation != 0f)
            {
                v.rotate(-rotation);
            }

            v.x /= scale.x;
            v.y /= scale.y;

            return v;
        }

        /// <summary>
        /// Rotates, then scales, then offsets by position, and hands the result to the parent until
        /// the root returns it.
        /// </summary>
        cVec2f toWorld(cVec2f inv)
        {
            cVec2f v = inv;

            v.rotate(rotation);

            v.x *= scale.x;
            v.y *= scale.y;

            v += position;

            if (pParent == null)
            {
                return v;
            }

            return pParent.toWorld(v);
        }

        /// <summary>
        /// Uses touch 0 as the pointer and converts it into this controller's space.
        /// </summary>
        public cVec2f getMousePosLocal()
        {
            cVec2f mpos = GardatraSystem.GetTouchCoord(0);
            return toLocal(new cVec2f(mpos.x, mpos.y));
        }

        public virtual void resetGUI() { }
    }

}
