/*
 * Holds renderer-independent drawing state and declares the backend interface. Model, view and
 * projection matrices sit in public fields with three dirty flags. Setters and model transforms
 * raise the matching flag, and a backend such as cRenderer_XNA rebuilds the derived products only
 * when a flag is set. Viewport, orientation and render-target changes funnel through the virtual
 * internalUpdateViewport. The remaining virtual methods do nothing or return null or 0 until a
 * backend overrides them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System.Linq;

namespace Gardatra
{
    /// <summary>
    /// One vertex attribute, described as its kind plus an offset.
    /// </summary>
    class cVertexAtribute
    {
        public const uint ATTRIB_MAX_TEXCOORDS = 8;

        public int offset;
        public eVertexAtribute type;

        public cVertexAtribute()
        {
            // The no-argument form starts with offset -1 and kind ATTRIB_VERTEX; the two-argument
            // form sets both directly.
            offset = -1;
            type = eVertexAtribute.ATTRIB_VERTEX;
        }

        public cVertexAtribute(eVertexAtribute t, int o)
        {
            offset = o;
            type = t;
        }
    };

    class cRenderer : cGardatraObj
    {
        /// <summary>
        /// Returned by getMaxTextureSize; nothing in this class changes it.
        /// </summary>
        private int maxTextureSize = 4000;
        private List<cRenderTarget> renderTargetStack;
        /// <summary>
        /// Null while drawing to the screen; screenOrientationChanged only applies a new
        /// orientation in that case.
        /// </summary>
        public cRenderTarget pActiveRenderTarget;
        private cCamera camera;
        /// <summary>
        /// View, model and projection are the inputs. Model-view, view-projection,
        /// model-view-projection and normals are derived from them by the backend when the dirty
        /// flags are set.
        /// </summary>
        public cMatrix4f matrixView = new cMatrix4f();
        public cMatrix4f matrixModel = new cMatrix4f();
        public cMatrix4f matrixModelView = new cMatrix4f();
        public cMatrix4f matrixProjection = new cMatrix4f();
        public cMatrix4f matrixViewProjection = new cMatrix4f();
        public cMatrix4f matrixModelViewProjection = new cMatrix4f();
        public cMatrix4f matrixNormals = new cMatrix4f();
        /// <summary>
        /// Projection as supplied by setCamera or setProjectioncMatrix4f, kept apart from
        /// matrixProjection, which is what the backend multiplies with.
        /// </summary>
        public cMatrix4f matrixProjectionNotRotated = new cMatrix4f();
        /// <summary>
        /// Saved model matrices for pushMatrix/popMatrix; pushes and pops must be balanced.
        /// </summary>
        private List<cMatrix4f> matrixStack = new List<cMatrix4f>();
        private cFrustum3f cullFrustum;
        public cRect2i viewport;
        protected cRect2i viewportRotated;
        private uint changeFlags;
        private int maxTextureUnits;
        /// <summary>
        /// Each flag is raised when its matrix changes and cleared by the backend after the derived
        /// matrices are rebuilt.
        /// </summary>
        public bool bModelMatrixDirty;
        public bool bProjMatrixDirty;
        public bool bViewMatrixDirty;
        /// <summary>
        /// screenOrientation tracks the latest reported orientation; orientation is the one in
        /// effect, copied only while no render target is active.
        /// </summary>
        private eScreenOrientation orientation;
        public eScreenOrientation screenOrientation;

        public cRenderer()
        {
        }

        /// <summary>
        /// Finalizer drops references to the stacks, active target, camera, frustum and viewports.
        /// </summary>
        ~cRenderer()
        {
            if (renderTargetStack != null)
            {
                for (int i = 0; i < renderTargetStack.Count(); i++)
                {
                    renderTargetStack[i] = null;
                }
                renderTargetStack.Clear();
                renderTargetStack = null;
            }
            if (matrixStack != null)
            {
                matrixStack.Clear();
                matrixStack = null;
            }
            pActiveRenderTarget = null;
            camera = null;
            cullFrustum = null;
            viewport = null;
            viewportRotated = null;
        }

        //-----------------------------------------------------------------------------
        private void pushRenderTarget()
        {
            
        }
        //-----------------------------------------------------------------------------
        private void popRenderTarget()
        {
            
        }
        //-----------------------------------------------------------------------------
        private void setRenderTarget(cRenderTarget p)
        {
            
        }
        //-----------------------------------------------------------------------------
        private cRenderTarget getRenderTarget()
        {
            return null;
        }
        //-----------------------------------------------------------------------------
        private cMatrix4f getcMatrix4f()
        {
            return matrixModel;
        }
        //-----------------------------------------------------------------------------
        private void setcMatrix4f(cMatrix4f m)
        {
 
        }

        //-----------------------------------------------------------------------------
        public void setIdentity()
        {
            // Model-matrix operations raise bModelMatrixDirty so the derived products are rebuilt
            // before the next backend draw.
            bModelMatrixDirty = true;
        }

        //-----------------------------------------------------------------------------
        public void multcMatrix4f(cMatrix4f m)
        {
            bModelMatrixDirty = true;
        }

        //-----------------------------------------------------------------------------
        public void translate(cMatrix4f v)
        {
            bModelMatrixDirty = true;
        }
        //-----------------------------------------------------------------------------
        public void scale(cMatrix4f v)
        {
            bModelMatrixDirty = true;
        }
        //-----------------------------------------------------------------------------
        public void rotateX(float angle)
        {
            bModelMatrixDirty = true;
        }
        //-----------------------------------------------------------------------------
        public void rotateY(float angle)
        {
            bModelMatrixDirty = true;
        }
        //-----------------------------------------------------------------------------
        public void rotateZ(float angle)
        {
            bModelMatrixDirty = true;
        }
        //-----------------------------------------------------------------------------
        public void pushMatrix()
        {
            // Saves the current model matrix; each push needs a matching popMatrix.
            matrixStack.Add(matrixModel);
        }
        //-----------------------------------------------------------------------------
        public void popMatrix()
        {
            // Restores the most recent push. Enumerable.Last throws InvalidOperationException on
            // an empty list, so a pop without a push fails. The model flag is raised because the
            // matrix changed.
            matrixModel = matrixStack.Last();
            matrixStack.RemoveAt(matrixStack.Count - 1);
            bModelMatrixDirty = true;
        }

        //-----------------------------------------------------------------------------
        private cMatrix4f getViewcMatrix4f()
        {
            return matrixView;
        }
        //-----------------------------------------------------------------------------
        private static void myProject(cVec3f worldPos, cMatrix4f modelcMatrix4f, cMatrix4f projcMatrix4f, cRect2i viewport, cVec3f win_pos)
        {
            
        }

        //-----------------------------------------------------------------------------
        public cCamera getCamera()
        {
            return camera;
        }

        //-----------------------------------------------------------------------------
        public void setCamera(cCamera cam)
        {
            // cam must be non-null: its view and projection are read at once and both flags are
            // raised.
            camera = cam;
            matrixView = camera.getViewcMatrix4f();
            matrixProjectionNotRotated = camera.getProjectioncMatrix4f();
            bProjMatrixDirty = true;
            bViewMatrixDirty = true;
        }
        //-----------------------------------------------------------------------------
        private void setProjectioncMatrix4f(cMatrix4f proj)
        {
            matrixProjectionNotRotated = proj;
            bProjMatrixDirty = true;
        }
        //-----------------------------------------------------------------------------
        private void setViewcMatrix4f(cMatrix4f viewm)
        {
            matrixView = viewm;
            bViewMatrixDirty = true;
        }
        //-----------------------------------------------------------------------------
        private void setCullFrustum(cFrustum3f frust)
        {
            cullFrustum = frust;
        }
        //-----------------------------------------------------------------------------
        private cFrustum3f getCullFrustum()
        {
            return cullFrustum;
        }

        //-----------------------------------------------------------------------------
        private cVec3f calcScreenPosition(cVec3f worldPosition)
        {
            cVec3f position = new cVec3f();
            myProject(worldPosition, matrixModel, matrixProjection, viewport, position);
            return position;
        }

        //-----------------------------------------------------------------------------
        public int getMaxTextureSize()
        {
            return maxTextureSize;
        }

        //-----------------------------------------------------------------------------
        private cVec3f projectScreenPoint(cVec2f screenPoint)
        {
            cVec3f worldPoint = new cVec3f();
            
            return worldPoint;
        }
        //-----------------------------------------------------------------------------
        private void setClip(cRect2i r)
        {
            // Forwards to the virtual int overload, so a backend only overrides that one method.
            setClip(r.x, r.y, r.width, r.height);
        }

        //-----------------------------------------------------------------------------
        private void screenOrientationChanged(eScreenOrientation ori)
        {
            screenOrientation = ori;
            if(pActiveRenderTarget==null)
            {
                // With a render target active, the new orientation is recorded in
                // screenOrientation but not applied.
                orientation = screenOrientation;
            }
            // The viewport is recomputed in both cases.
            internalUpdateViewport();
        }

        //-----------------------------------------------------------------------------
        public void setViewport(cRect2i rect)
        {
            // Stores the rect object itself, not a copy, so later changes to that object change
            // the viewport.
            viewport = rect;
            internalUpdateViewport();
        }
        //-----------------------------------------------------------------------------
        private cRect2i getViewport()
        {
            return viewport;
        }

        /// <summary>
        /// Backend hooks: these base versions do nothing or return null/0, so actual drawing,
        /// clearing and resource creation happen only through an override such as cRenderer_XNA.
        /// </summary>
        public virtual void internalSetRenderTarget(cRenderTarget p) { }
        public virtual void reset() { }
        public virtual void draw(cMesh pMesh, cMaterial pMat) { }
        public virtual void draw(cHardwareMesh pMeshIn, cMaterial pMaterial) { }
        public virtual void setClearColor(Color col) { }
        public virtual void clearBuffers(uint bits) { }
        public virtual cSurface getScreenShot() { return null; }
        public virtual void enable(ceRendrerState s, bool state) { }
        public virtual void setBlendMode(ceBlendMode bm) { }

        public virtual void setTexture(int tu, Texture2D pTexture) { }
        public virtual void setClip(int x, int y, int width, int height) { }
        public virtual void clearClip() { }
        public virtual cRect2i getClip() { return null; }

        /// <summary>
        /// Called after viewport, orientation or render-target changes; cRenderer_XNA uses it to
        /// raise every matrix dirty flag.
        /// </summary>
        public virtual void internalUpdateViewport() { }

        public virtual void setWriteMask(uint mask) { }

        public virtual uint createHardwareImage(cSurface pSurface, uint flags) { return 0;  }
        public virtual void destroyHardwareImage(uint hardwareID) { }

        public virtual cHardwareMesh createHardwareMesh(cMesh m) { return null; }

        // Lighting
        public virtual void setLight(cRendererLight v) { }
        public virtual void enableLight(bool b) { }

        //--Shaders
        public virtual cShader createShader(string name) { return null; }
        public virtual cRenderTarget createRenderTarget(int width, int height, uint flags) { return null; }

        // Shadow Mapping
        public virtual void enableShadowMapping(bool b) { }
        public virtual void setShadowMapLight(cMatrix4f lightView, cMatrix4f lightProj) { }
        public virtual void setShadowMapTexture(Texture2D pImage) { }
    }
}
