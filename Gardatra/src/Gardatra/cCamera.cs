/*
 * Stores camera parameters behind plain getters and setters: position, rotation, clipping
 * distances, aspect, vertical field of view, an orthographic rectangle, and ocular and focus
 * distances. The projection mode follows the last setter used. setFOV turns orthographic mode off
 * and replaces the rectangle with a fresh empty box, while setOrhographic stores the given box and
 * turns orthographic mode on.
 */
using System.Linq;
using Microsoft.Xna.Framework;

namespace Gardatra
{
    class cCamera
    {
        cFrustum3f              frustum;
        cMatrix4f               rotation;
        cVec3f                  position;

        float                   aspect;
        float                   nearDist;
        float                   farDist;

        bool                    bOrtho;
        cAABox2f                orthoBox;

        float                   vFov;
        float                   ocularDistance;
        float                   focusDistance;

        cMatrix4f               viewMatrix;
        cMatrix4f               projectionMatrix;

        public cCamera()
        {
        }

        ~cCamera()
        {
            frustum = null;
            orthoBox = null;
        }

        public cVec3f getPosition() { return position; }
        public cAABox2f getOrthoRect() { return orthoBox; }
        public cMatrix4f getRotation() { return rotation; }
        public cFrustum3f getFrustum() { return frustum; }
        public float getFarDistance() { return farDist; }
        public float getNearDistance() { return nearDist; }
        public float getAspect() { return aspect; }
        public float getFOV() { return vFov; }
        public float getOcularDistance() { return ocularDistance; }
        public float getFocusDistance() { return focusDistance; }

        public void setPosition(cVec3f p) { position = p; }
        public void setRotation(cMatrix4f r) { rotation = r; }
        public void setFarDistance(float d) { farDist = d; }
        /// <summary>
        /// Setting the near distance also resets the focus distance to it, so call setFocusDistance
        /// afterwards if a different focus is wanted.
        /// </summary>
        public void setNearDistance(float d) { nearDist = d; focusDistance = d; }

        public void setAspect(float d) { aspect = d; }

        public void setFOV(float d) { vFov = d; orthoBox = new cAABox2f(); bOrtho = false; }

        public void setOrhographicSize(cVec2f size)
        {

        }

        /// <summary>
        /// The box is kept by reference, and vFov is left unchanged.
        /// </summary>
        public void setOrhographic(cAABox2f size) { orthoBox = size; bOrtho = true; }

        public void setOcularDistance(float v) { ocularDistance = v; }
        public void setFocusDistance(float v) { focusDistance = v; }

        public bool isOrthographic() { return bOrtho; }
        /// <summary>
        /// Checks only vFov, independent of bOrtho, so this is still true after setOrhographic if a
        /// non-zero field of view was set earlier.
        /// </summary>
        public bool isPerspective() { return vFov != 0; }

        public void setLookAt(cVec3f target, float yaw, float pitch, float distance)
        {
        }

        public void setLookAt(cVec3f from, cVec3f target, cVec3f up)
        {
            position = from;
        }

        public void updateMatricies()
        {
            
        }

        public cMatrix4f getViewcMatrix4f() { return viewMatrix; }
        public cMatrix4f getProjectioncMatrix4f() { return projectionMatrix; }
    }
}
