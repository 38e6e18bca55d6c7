/*
 * Moves a game object along an editor path on each update and draws an attached animated scene at
 * the object's position. The constructor reads element properties, maps key codes onto direction
 * keys and derives a per-update path step. setScene must run before update or draw, since both use
 * the scene it creates. Key-triggered movers stay still until startMover sets the moving flag.
 * updateFromPath then advances pathTime and, at each end, wraps, reverses, restarts or drops the
 * path.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gardatra
{
    class cMoverObject : cLogicController
    {
        cGlaControllerScene scene;
        float speed;
        int moverType;
        int pause;
        cGlaElementPath pPath;
        bool bOnLoopingPath;
        float pathTime;
        float pathSpeed;
        bool bMoving;
        bool bMoveOnce;
        int code;
        int height;
        cVec2f lastMovedPos;
        bool bDynamic;

        public cMoverObject(cGlaElementGameObj pData)
        {
            speed = pData.getPropFloat("Speed");
            pPath = pData.getPropRefElementPath("Path");
            moverType = pData.getPropEnum("Type");
            code = pData.getPropEnum("KeyCode");
            // Enum values 1 to 4 become direction key constants; any other value is kept
            // unchanged.
            if (code == 1)
            {
                code = (int)cGlobalPersist.KEY_DOWN;
            }
            else if (code == 2)
            {
                code = (int)cGlobalPersist.KEY_UP;
            }
            else if (code == 3)
            {
                code = (int)cGlobalPersist.KEY_LEFT;
            }
            else if (code == 4)
            {
                code = (int)cGlobalPersist.KEY_RIGHT;
            }
            
            if (pPath != null)
            {
                // The step is the fraction of the path covered per update, halved: speed 10 on a
                // path of length 100 gives 0.05.
                pathSpeed = speed / pPath.getLength() * 0.5f;
                bOnLoopingPath = pPath.isLooping();
            }
            pathTime = pData.getPropFloat("PathPosition");

            bDynamic = pData.getPropBool("Dynamic");

            // Key-triggered movers wait for startMover, while all other types move from their
            // first update.
            if (moverType == (int)eGlaMoverType.TYPE_MAIN_KEYS)
            {
                bMoving = false;
            }
            else
            {
                bMoving = true;
            }

            bMoveOnce = false;
        }

        ~cMoverObject()
        {
            scene = null;
            pPath = null;
        }

        public override void initPlay()
        {
            
        }

        public override void update(float dt)
        {
            // On the first update, an object with a path is placed at its starting path position
            // even if it is not yet moving.
            if(!bMoveOnce)
            {
                if (pPath != null)
                    updateFromPath();
                bMoveOnce = true;
            }

            scene.updateAnimation();

            if (pPath != null && bMoving)
            {
                // Once a key mover starts, it becomes normal, so needsKey returns false from then
                // on.
                if (moverType == (int)eGlaMoverType.TYPE_MAIN_KEYS)
                {
                    moverType = (int)eGlaMoverType.TYPE_NORMAL;
                   
                }
                updateFromPath();
            }
            else if (pPath != null && bDynamic)
            {
                // A dynamic mover that is not moving is held at the path's start point.
                getGameObj().setPosition(pPath.getPoint(0) * Globals.gfx2World);
            }

            else if(bMoving)
            {
                // After the path is dropped at its end, the object stays at the last position the
                // path gave it.
                getGameObj().setPosition(lastMovedPos);
            }
        }

        public void updateFromPath()
        {
            getGameObj().setPosition(pPath.getPoint(pathTime) * Globals.gfx2World);
            lastMovedPos = getGameObj().getPosition();
            // The step is applied after positioning, so each update shows the position from before
            // the step.
            pathTime += pathSpeed;

            //if mover is normal, when it gets to the end of it's path, it just removes itself and stays at the end
            if (pathSpeed > 0 && pathTime >= 1)
            {
                //if mover is looping, subtract 1 from the time so it starts from the top of the path again
                if (pPath.isLooping()){
                    // Looping paths wrap: pathTime 1.02 becomes 0.02.
                    pathTime--;
                }

                //if the object is bouncing between points it needs to turn around
                else if (moverType == (int)eGlaMoverType.TYPE_BOUNCING)
                {
                    // A bouncing mover reverses, so later steps decrease pathTime until the
                    // lower-end branch turns it around again.
                    pathSpeed = -pathSpeed;
                }

                else if (moverType == (int)eGlaMoverType.TYPE_LOOP)
                {
                    // A loop mover restarts at the path start; any other type drops the path here.
                    pathTime = 0;
                }

                else pPath = null;
            }
            //bouncing objects can only be triggered as moving in one direction, so they need to go backwards when they come back down
            else if (pathSpeed < 0 && pathTime <= 0)
            {
                //if mover is looping, add 1 to the time so it starts from the bottom of the path
                if (pPath.isLooping())
                {
                    // Wraps the other way: pathTime -0.03 becomes 0.97.
                    pathTime++;
                }

                //if the object is bouncing between points it needs to turn around
                else if (moverType == (int)eGlaMoverType.TYPE_BOUNCING)
                {
                    pathSpeed = -pathSpeed;
                }

                else if (moverType == (int)eGlaMoverType.TYPE_LOOP)
                {
                    // With a negative step, this keeps the object at the path start, since each
                    // step lands at or below 0 and is reset again.
                    pathTime = 0;
                }

                else pPath = null;
            }
        }

        public override void draw(cGfx2D gfx)
        {
            float rotation = this.getGameObj().getRotation();
            if (rotation != 0)
            {
                // For a rotated object, the view box is moved into the object's local frame
                // (offset by position, rotated by the negative rotation). It is then made
                // axis-aligned to compare with the scene bounds.
                cAABox2f drawBounds_s = scene.getBounds();
                cOBox2f drawBounds = new cOBox2f(getGame().getViewBounds());
                cVec2f drawPos = drawBounds.pos - (this.getGameObj().getPosition() * Globals.world2Gfx);
                drawPos.rotate( -this.getGameObj().getRotation());
                drawBounds.rotate(-this.getGameObj().getRotation());
                drawBounds.pos = drawPos;
                cAABox2f drawBounds_b = new cAABox2f(drawBounds);

                if (!drawBounds_s.overlaps(drawBounds_b))
                    return;
            }
            else
            {
                // Without rotation, the view box is shifted by the negative object position in
                // graphics units, so both boxes are in scene-local coordinates.
                cAABox2f drawBounds_s = scene.getBounds();
                cAABox2f drawBounds_b = getGame().getAAViewBounds();
                cVec2f drawPos = new cVec2f( this.getGameObj().getPosition() * -Globals.world2Gfx);
                drawBounds_b.translate(drawPos);

                if (!drawBounds_s.overlaps(drawBounds_b))
                    return;
            }


            gfx.pushMatrix();
            
            gfx.translate(getGameObj().getPosition() * Globals.world2Gfx);
            gfx.rotate(getGameObj().getRotation());

            // The scene's Depth offsets z only while the scene draws, and popZ restores it.
            gfx.pushZ();
            gfx.translateZ(height);
            scene.draw(gfx);
            gfx.popZ();

            gfx.popMatrix();
        }

        public Boolean needsKey()
        {
            return moverType == (int)eGlaMoverType.TYPE_MAIN_KEYS;
        }

        public int getCode()
        {
            return code;
        }

        public void startMover()
        {
            // For a key mover, path following begins on the next update.
            bMoving = true;
        }

        public void setScene(cGlaScene s)
        {
            // update and draw use this controller without a null check, so this call must come
            // first.
            scene = new cGlaControllerScene((cGlaController)null, s);
            height = s.getPropInt("Depth");
            scene.playAnimation(true);
        }
    }
}
