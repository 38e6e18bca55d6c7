/*
 * Implements the renderer with XNA. The constructor creates the GraphicsDeviceManager on the main
 * game, fills a shader table keyed by feature bitmasks, and calls reset. reset seeds cached render
 * states, clears texture and attribute caches, and sets a full-screen viewport. Drawing a plain
 * mesh sets up a BasicEffect from the current matrices and submits all vertices as one indexed
 * triangle list. Drawing a hardware mesh rebuilds dirty matrices, picks a shader from the
 * material's features and binds textures, while setters like enable, setBlendMode, setTexture and
 * setWriteMask only record changed values in cache fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Gardatra
{
    class cRenderer_XNA : cRenderer
    {
        /// <summary>
        /// Created against the main game in the constructor; its GraphicsDevice is used for
        /// clearing and drawing.
        /// </summary>
        public GraphicsDeviceManager graphics;
        /// <summary>
        /// Created lazily on the first plain-mesh draw.
        /// </summary>
        BasicEffect effect;

        private int originalRenderTarget;
        private uint deviceRating;
        private uint writeMask;
        private cRendererLight globalLight;

        private bool bLighting;
        private string shaderBaseDir;
        private string shaderAltDir;

        /// <summary>
        /// Cached on/off value per ceRendrerState, indexed by the enum's int value.
        /// </summary>
        bool[] activeRenderStates = new bool[(int)ceRendrerState.CE_MAX];
        /// <summary>
        /// Cached texture per unit 0..7; setTexture skips a call whose texture matches the cached
        /// one.
        /// </summary>
        Texture2D[] activeTextures = new Texture2D[8];

        ceBlendMode activeBlendMode;
        cShader pActiveShader;

        int maxTextureUnits;

        // Vertex Shaders - Skinned Mesh Support
        int[] activeVertexAttribs = new int[(int)eVertexAtribute.ATTRIB_MAX];
        int[] usedVertexAttribs = new int[(int)eVertexAtribute.ATTRIB_MAX];
        private const uint MAX_MATRIX_PALETE_SIZE = 9;
        int bonesPerVertex;
        int bonesToUse;

        // Shaders
        cShader[] aShaders = new cShader[0x80];
        cMatrix4f[] aBonesWorld = new cMatrix4f[MAX_MATRIX_PALETE_SIZE];
        cMatrix4f[] aBonesWorldIT = new cMatrix4f[MAX_MATRIX_PALETE_SIZE];

        int maxVertexAtribs;
        int maxVertexUniformVectors;
        int maxVaryingVectors;

        //Shadow Mapping
        cMatrix4f lightProjection;
        cMatrix4f lightView;
        bool bShadowMapping;
        Texture2D pShadowMapTexutre;

        /// <summary>
        /// Current scissor rectangle; clearClip resets it to the full screen.
        /// </summary>
        cRect2i clip = new cRect2i();
        Color clearColour = Color.Black;
        int currentActiveTexture = 0;

        /// <summary>
        /// Bit flags ORed together to index aShaders. COLOR is 0, so it adds nothing to a mask, and
        /// MAX (128) equals the table size.
        /// </summary>
        enum eShaderState
        {
            SHADER_STATE_COLOR = 0,
            SHADER_STATE_TEXTURE1 = 1,
            SHADER_STATE_TEXTURE2 = 2,
            SHADER_STATE_REFLECTION = 4,
            SHADER_STATE_SHADOW_MAP = 8,
            SHADER_STATE_SKINNED = 16,
            SHADER_STATE_LIT = 32,
            SHADER_STATE_LIGHTMAP = 64,
            SHADER_STATE_MAX = 128
        };

        //-----------------------------------------------------------------------------
        private cShader setupMaterial(cMaterial pMat)
        {
            return null;
        }

        //-----------------------------------------------------------------------------
        private cShader selectShaderToUse(cMaterial pMat)
        {
            // Same as passing no base flags.
            return selectShaderToUse(pMat,0);
        }
        //-----------------------------------------------------------------------------
        private cShader selectShaderToUse(cMaterial pMat,uint baseShaderFlags)
        {
            //-- Use given shader
            if (pMat.getShader() != null)
            {
                // A shader set on the material wins over the table lookup.
                return pMat.getShader();
            }

            //-- Set state shader flags
            uint shaderFlags = baseShaderFlags;
            // Each material feature adds its bit. Example: texture 0 set, CE_LIGHTING in the
            // render mode and enableLight(true) give 1 | 32 = 33, the TextureLit slot. Textures 0
            // and 1 plus a light map give 1 | 2 | 64 = 67, a slot the constructor leaves null.
            if (pMat.apTextures[0] != null)
            {
                shaderFlags |= (uint)eShaderState.SHADER_STATE_TEXTURE1;
            }
            if (pMat.apTextures[1] != null)
            {
                shaderFlags |= (uint)eShaderState.SHADER_STATE_TEXTURE2;
            }
            if (pMat.pLightMapTexture != null)
            {
                shaderFlags |= (uint)eShaderState.SHADER_STATE_LIGHTMAP;
            }

            // The lit bit needs both the material's CE_LIGHTING flag and the renderer's
            // enableLight state.
            if ((pMat.getRenderMode().state & (uint)ceRenderModeState.CE_LIGHTING) != 0)
            {
                if (bLighting)
                {
                    shaderFlags |= (uint)eShaderState.SHADER_STATE_LIT;
                }
            }

            if (bShadowMapping)
            {
                shaderFlags |= (uint)eShaderState.SHADER_STATE_SHADOW_MAP;
            }

            // May be null; draw(cHardwareMesh) then returns without drawing.
            return aShaders[shaderFlags];
        }

        //-----------------------------------------------------------------------------
        public override void internalUpdateViewport()
        {
            // A viewport change invalidates all three matrices, so updateMatricies rebuilds every
            // product before the next draw.
            base.internalUpdateViewport();
            bProjMatrixDirty = true;
            bViewMatrixDirty = true;
            bModelMatrixDirty = true;
        }

        //-----------------------------------------------------------------------------
        private void setupGlobalOpenglStates(cMaterial pMat)
        {
        }

        //-----------------------------------------------------------------------------
        private void setupTextures(cShader pShader, cMaterial pMat)
        {
            // max counts the material textures present, and the light map goes on the next unit
            // after them. Example: only texture 0 set puts the light map on unit 1; both set put
            // it on unit 2.
            uint max = 0;
            for (uint t = 0; t < 2; t++)
            {
                if (pMat.apTextures[t] != null)
                {
                    setTexture((int)t, pMat.apTextures[t]);
                    max++;
                }
            }

            if (pMat.pLightMapTexture != null)
            {
                setTexture((int)max, pMat.pLightMapTexture);
            }

            // With shadow mapping on, the shadow map is bound to unit 1 after the other textures.
            if (bShadowMapping)
            {
                setTexture(1, pShadowMapTexutre);
            }
        }

        //-----------------------------------------------------------------------------
        public override void internalSetRenderTarget(cRenderTarget p)
        {
            // Switching targets marks the matrices dirty and resets the clip to the full screen;
            // setting the same target again does nothing.
            if (pActiveRenderTarget != p)
            {
                pActiveRenderTarget = p;

                internalUpdateViewport();
                clearClip();
            }
        }

        //-----------------------------------------------------------------------------
        private void updateMatricies()
        {
            // View-projection depends only on view and projection. When either changes, the
            // model-dependent products must also be rebuilt, so bModelMatrixDirty is forced on.
            if (bProjMatrixDirty || bViewMatrixDirty)
            {
                matrixViewProjection = matrixProjection * matrixView;
                bProjMatrixDirty = false;
                bViewMatrixDirty = false;
                bModelMatrixDirty = true;
            }

            if (bModelMatrixDirty)
            {
                // Product order is P * V * M: model-view first, normals copied from it unchanged,
                // then projection applied on top.
                matrixModelView = matrixView * matrixModel;
                matrixNormals = matrixModelView;
                matrixModelViewProjection = matrixProjection * matrixModelView;
                bModelMatrixDirty = false;
            }
        }

        //-----------------------------------------------------------------------------
        private static Matrix toMatrix(cMatrix4f m)
        {
            // xa, ya, za and wa fill the XNA matrix rows M11-M14, M21-M24, M31-M34 and M41-M44 in
            // turn.
            return new Matrix(m.xa.x, m.xa.y, m.xa.z, m.xa.w, m.ya.x, m.ya.y, m.ya.z, m.ya.w,
                              m.za.x, m.za.y, m.za.z, m.za.w, m.wa.x, m.wa.y, m.wa.z, m.wa.w);
        }

        //-----------------------------------------------------------------------------
        private void activeTexture(int tex)
        {
        }

        //-----------------------------------------------------------------------------
        public cRenderer_XNA()
        {
            graphics = new GraphicsDeviceManager(cMainGame.get());

            // Full screen is requested only when more than one simultaneous touch is supported.
            if (GardatraSystem.MAX_SUPPORTED_TOUCHES > 1)
            {
                graphics.IsFullScreen = true;
            }

            // Caps texture units at 8, the size of activeTextures.
            maxTextureUnits = Math.Min(8, maxTextureUnits);

            // Slots are the OR of the flags selectShaderToUse builds, e.g. TEXTURE1|LIT = 33 holds
            // TextureLit and COLOR|LIGHTMAP = 64 holds ColorLM.
            aShaders[(uint)eShaderState.SHADER_STATE_COLOR] = createShader("Color");
            aShaders[(uint)eShaderState.SHADER_STATE_TEXTURE1] = createShader("Texture");
            aShaders[(uint)eShaderState.SHADER_STATE_TEXTURE1 | (uint)eShaderState.SHADER_STATE_TEXTURE2] = (createShader("Texture2"));
            aShaders[(uint)eShaderState.SHADER_STATE_TEXTURE1 | (uint)eShaderState.SHADER_STATE_TEXTURE2 | (uint)eShaderState.SHADER_STATE_REFLECTION] = createShader("TextureReflection");
            aShaders[(uint)eShaderState.SHADER_STATE_TEXTURE1 | (uint)eShaderState.SHADER_STATE_REFLECTION] = createShader("Reflection");
            aShaders[(uint)eShaderState.SHADER_STATE_TEXTURE1 | (uint)eShaderState.SHADER_STATE_SHADOW_MAP] = createShader("ShadowMap_Texture");

            aShaders[(uint)eShaderState.SHADER_STATE_COLOR | (uint)eShaderState.SHADER_STATE_LIT] = createShader("ColorLit");
            aShaders[(uint)eShaderState.SHADER_STATE_TEXTURE1 | (uint)eShaderState.SHADER_STATE_LIT] = createShader("TextureLit");

            aShaders[(uint)eShaderState.SHADER_STATE_SKINNED] = createShader("Skinned");
            aShaders[(uint)eShaderState.SHADER_STATE_SKINNED | (uint)eShaderState.SHADER_STATE_LIT] = createShader("SkinnedLit");
            aShaders[(uint)eShaderState.SHADER_STATE_SKINNED | (uint)eShaderState.SHADER_STATE_TEXTURE1] = createShader("SkinnedTex");
            aShaders[(uint)eShaderState.SHADER_STATE_SKINNED | (uint)eShaderState.SHADER_STATE_TEXTURE1 | (uint)eShaderState.SHADER_STATE_LIT] = createShader("SkinnedTexLit");

            aShaders[(uint)eShaderState.SHADER_STATE_COLOR | (uint)eShaderState.SHADER_STATE_LIGHTMAP] = createShader("ColorLM");
            aShaders[(uint)eShaderState.SHADER_STATE_COLOR | (uint)eShaderState.SHADER_STATE_TEXTURE1 | (uint)eShaderState.SHADER_STATE_LIGHTMAP] = createShader("TextureLM");

            // reset runs last so cached states and the viewport start from known values.
            reset();
        }

        //-----------------------------------------------------------------------------
        ~cRenderer_XNA()
        {
            graphics = null;
            effect = null;
            globalLight = null;

            shaderBaseDir = null;
            shaderAltDir = null;

            for (int a = 0; a < activeTextures.Count(); a++)
            {
                activeTextures[a] = null;
            }
            activeTextures = null;

            for (int a = 0; a < aShaders.Count(); a++)
            {
                aShaders[a] = null;
            }
            aShaders = null;

            aBonesWorld = null;
            aBonesWorldIT = null;
            activeRenderStates = null;
            activeVertexAttribs = null;
            usedVertexAttribs = null;

            pActiveShader = null;
            pShadowMapTexutre = null;
            clip = null;

        }
        //-----------------------------------------------------------------------------
        public override void reset()
        {
            // Starting cache: depth test and scissor off; blending, face culling and depth writes
            // on.
            activeRenderStates[(int)ceRendrerState.CE_DEPTH_TEST] = false;
            activeRenderStates[(int)ceRendrerState.CE_BLEND] = true;
            activeRenderStates[(int)ceRendrerState.CE_CULL_FACE] = true;
            activeRenderStates[(int)ceRendrerState.CE_WRITE_DEPTH] = true;
            activeRenderStates[(int)ceRendrerState.CE_SCISSOR_TEST] = false;

            // Emptying the texture cache means the next setTexture on any unit is recorded rather
            // than skipped.
            for (uint i = 0; i < activeTextures.Length; i++)
            {
                activeTextures[i] = null;
            }

            for (uint i = 0; i < activeVertexAttribs.Length; i++)
            {
                usedVertexAttribs[i] = 0;
                activeVertexAttribs[i] = 0;
            }

            currentActiveTexture = 0;

            bLighting = false;
            activeBlendMode = ceBlendMode.CE_ALPHA;
            pActiveShader = null;
            bShadowMapping = false;
            pShadowMapTexutre = null;
            // writeMask restarts at 0xF; setWriteMask only records a value that differs from it.
            writeMask = 0xF;

            // Full-screen viewport; setViewport also raises all matrix flags through
            // internalUpdateViewport.
            setViewport(new cRect2i(0, 0, GardatraSystem.GetScreenWidth(), GardatraSystem.GetScreenHeight()));
            // The clip returns to the full screen with the scissor flag off.
            clearClip();
        }

        //-----------------------------------------------------------------------------
        public override void draw(cMesh pMesh, cMaterial pMaterial)
        {
            // BasicEffect needs the device, so it is made on first use; vertex colours stay
            // enabled for every draw.
            if (effect == null)
            {
                effect = new BasicEffect(cMainGame.get().GraphicsDevice);
                effect.VertexColorEnabled = true;
            }
            effect.World = toMatrix(matrixModel);
            effect.View = toMatrix(matrixView);
            effect.Projection = toMatrix(matrixProjection);
            // Texturing follows the material's first texture; with none set, the effect draws
            // vertex colour only.
            effect.TextureEnabled = pMaterial.apTextures[0] != null;
            effect.Texture = pMaterial.apTextures[0];
            // Applies the first pass so the device uses these matrices and this texture for the
            // draw call below.
            effect.Techniques[0].Passes[0].Apply();

            updateMatricies();
            setupGlobalOpenglStates(pMaterial);

            // Line materials are not drawn by this path.
            if(pMaterial.isLines())
            {
                return;
            }

            // Vertex sub-lists are concatenated in order, so the mesh's indices must number
            // vertices across the whole combined list.
            List<VertexPositionColorTexture> allVert = new List<VertexPositionColorTexture>();
            foreach (List<VertexPositionColorTexture> list in pMesh.getVerticesPtr())
                allVert.AddRange(list);

            // The index count divided by 3 gives the triangle count; e.g. 6 indices draw 2
            // triangles.
            graphics.GraphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, allVert.ToArray(),
            0, allVert.Count, pMesh.getIndicesPtr().ToArray(), 0, pMesh.getIndicesPtr().Count / 3);
        }

        //-----------------------------------------------------------------------------
        public override void draw(cHardwareMesh pMesh, cMaterial pMaterial)
        {
            // Matrices are made current first; if no shader matches the material, nothing further
            // is set up.
            updateMatricies();
            cShader pShader = selectShaderToUse(pMaterial);
            if (pShader == null)
            {
                return;
            }

            // Setup Shaders
            setupGlobalOpenglStates(pMaterial);
            setupTextures(pShader, pMaterial);
        }

        //-----------------------------------------------------------------------------
        public override cRenderTarget createRenderTarget(int width, int height, uint flags)
        {
            return new cRenderTarget(width, height, flags);
        }

        //-----------------------------------------------------------------------------
        public override cShader createShader(string name)
        {
            return null;
        }

        //-----------------------------------------------------------------------------
        public override void setShadowMapLight(cMatrix4f lView, cMatrix4f lProj)
        {
            lightView = lView;
            lightProjection = lProj;
        }

        //-----------------------------------------------------------------------------
        public override void enableShadowMapping(bool b)
        {
            bShadowMapping = b;
        }

        //-----------------------------------------------------------------------------
        public override void setShadowMapTexture(Texture2D pImage)
        {
            pShadowMapTexutre = pImage;
        }

        //-----------------------------------------------------------------------------
        public override void setTexture(int tu, Texture2D pTexture)
        {
            // tu must be 0..7 to index activeTextures; a texture already cached on that unit is
            // skipped.
            if (activeTextures[tu] != pTexture)
            {
                activeTextures[tu] = pTexture;
                activeTexture(tu);

                // Resumt to texture unit zero
                activeTexture(0);
            }
        }

        //-----------------------------------------------------------------------------
        public override void setClearColor(Color col)
        {
            clearColour = col;
        }
        //-----------------------------------------------------------------------------
        public override void clearBuffers(uint bits)
        {
            GraphicsDevice device = graphics.GraphicsDevice;
            ClearOptions options = 0;
            // Engine clear bits map to XNA ClearOptions. Depth clears to 1.0, stencil to 0, and
            // colour to the value from setClearColor (black by default).
            if ((bits & (uint)eClear.CE_CLEAR_COLOR_BUFFER) != 0)
            {
                options |= ClearOptions.Target;
            }
            if ((bits & (uint)eClear.CE_CLEAR_DEPTH_BUFFER) != 0)
            {
                options |= ClearOptions.DepthBuffer;
            }
            device.Clear(options, clearColour, 1.0f, 0);
        }

        //-----------------------------------------------------------------------------
        public override void setClip(int x, int y, int width, int height)
        {
            //-- Don't apply invalid clip areas...
            if (x == viewport.x && y == viewport.y && width == viewport.width && height == viewport.height)
            {
                // A clip equal to the viewport means no clip, so scissoring is switched off
                // instead. Example: with viewport 0,0,1024,768, setClip(0,0,1024,768) ends in
                // clearClip.
                clearClip();
                return;
            }

            clip.x = x;
            clip.y = y;
            clip.width = width;
            clip.height = height;

            // Only the cached scissor flag changes here.
            enable(ceRendrerState.CE_SCISSOR_TEST, true);
        }

        //-----------------------------------------------------------------------------
        public override void clearClip()
        {
            enable(ceRendrerState.CE_SCISSOR_TEST, false);
            clip.x = 0;
            clip.y = 0;
            // Resets to the screen size, not to the viewport.
            clip.width = GardatraSystem.GetScreenWidth();
            clip.height = GardatraSystem.GetScreenHeight();
        }

        //-----------------------------------------------------------------------------
        public override cRect2i getClip()
        {
            return clip;
        }

        //-----------------------------------------------------------------------------
        public override uint createHardwareImage(cSurface pSurface, uint flags)
        {
            // Drops all cached texture bindings so the next setTexture on any unit is not skipped
            // by the cache check.
            for (uint i = 0; i < activeTextures.Length; i++)
            {
                activeTextures[i] = null;
            }
            activeTexture(0);

            return 0;
        }

        //-----------------------------------------------------------------------------
        public override void destroyHardwareImage(uint hardwareID)
        {
        }

        //-----------------------------------------------------------------------------
        public override cHardwareMesh createHardwareMesh(cMesh m)
        {
            return new cHardwareMesh(m);
        }

        //-----------------------------------------------------------------------------
        public override void setWriteMask(uint mask)
        {
            if (mask != writeMask)
            {
                writeMask = mask;
            }
        }

        //-----------------------------------------------------------------------------
        // Lighting functions.
        //-----------------------------------------------------------------------------
        public override void setLight(cRendererLight v)
        {
            globalLight = v;
        }

        //-----------------------------------------------------------------------------
        public override void enableLight(bool b)
        {
            bLighting = b;
        }

        //-----------------------------------------------------------------------------
        public override void enable(ceRendrerState s, bool state)
        {
            // s indexes activeRenderStates, so it must be below CE_MAX; only a changed value is
            // written.
            if (activeRenderStates[(int)s] != state)
            {
                activeRenderStates[(int)s] = state;
            }
        }

        //-----------------------------------------------------------------------------
        public override void setBlendMode(ceBlendMode bm)
        {
            if (bm != activeBlendMode)
            {
                activeBlendMode = bm;
            }
        }
    }
}
