/*
 * Queues 2D sprites, whole images, rectangles, line segments and bitmap-font text as quads,
 * transforms their corners on the CPU, and draws them in batches through one XNA BasicEffect with
 * a shared vertex buffer and a fixed index buffer. Each shape fills one or more slots of a pool of
 * 768 preallocated cSpriteProxy quads. A slot holds corner positions, colours from the current
 * material, texture coordinates, a depth taken from the current Z layer, and the image to bind.
 * The pool is drawn and emptied by implFlush when it fills, and before state changes that must not
 * reach already queued quads: render mode, blend mode, texture, shader, clip and material. The
 * current transform, material colour and Z layer are shared by every draw call. Matching push and
 * pop calls save and restore them, and the positioned drawing overloads use them to leave that
 * state as they found it.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Text;using Microsoft.Xna.Framework;using Microsoft.Xna.Framework.Graphics;using Microsoft.Xna.Framework.Content;using Microsoft.Xna.Framework.GamerServices;using Microsoft.Xna.Framework.Input;using Microsoft.Xna.Framework.Input.Touch;
namespace Gardatra{
    internal class cGfx2D
    {
        #region Member_Data
        /// <summary>
        /// Current model transform in XNA's row-vector layout: the Right and Up rows hold the 2D
        /// axes and M41 to M44 the translation row. Each quad's corners are multiplied by it at the
        /// moment the draw call queues the quad, so later changes do not move quads that are
        /// already queued.
        /// </summary>
        Matrix transform = Matrix.Identity;

        /// <summary>
        /// Number of quads the pool holds before a flush is forced. It also matches the fixed array
        /// sizes: indices holds 768 × 6 = 4608 entries (512 * 9) and pVerts holds 768 × 4 = 3072
        /// vertices (512 * 6), so changing it means changing those sizes too.
        /// </summary>
        private const int MAX_SPRITES_PER_BATCH = 768;

        /// <summary>
        /// Anchor bits read by the drawing methods. Bit 1 puts the draw point on the quad's left
        /// edge and bit 16 on its top edge, bits 2 and 32 select the right and bottom edges, and an
        /// anchor of 0 centres the quad on the point.
        /// </summary>
        public const int HORZ_LEFT = 1;
        public const int VERT_TOP = 16;
        /// <summary>
        /// Blend mode values expressed through ceBlendMode, in the form implSetBlendMode compares
        /// against the material's current mode.
        /// </summary>
        public const uint BLEND_MODE_NONE = (uint)ceBlendMode.CE_COLOR;
        public const uint BLEND_MODE_ALPHA = (uint)ceBlendMode.CE_ALPHA;
        public const uint BLEND_MODE_ADD = (uint)ceBlendMode.CE_ALPHA_ADD;

        private SpriteBatch spriteBatch;
        cMesh renderMesh;
        /// <summary>
        /// Vertex and index limits passed to renderMesh at construction. The quad batch is sized by
        /// MAX_SPRITES_PER_BATCH, not by these.
        /// </summary>
        UInt32 maxVerts;
        UInt32 numUsedVerts;
        UInt32 maxIndices;
        UInt32 numUsedIndices;
        UInt32 drawStringWrapLastLineCount;
        UInt32 drawStringWrapCurrentLineWidth;

        /// <summary>
        /// Save stacks for the transform, material colour, render mode, material and Z layer. Each
        /// starts with room for 16 entries and grows beyond that, and a pop without a matching push
        /// throws InvalidOperationException.
        /// </summary>
        Stack<Matrix> transStack;
        Stack<Color> colorStack;
        Stack<UInt32> rmStack;
        Stack<cMaterial> materialStack;

        Stack<UInt32> zStack;

        /// <summary>
        /// Current depth layer. translateZ keeps it below 65535, and each queued quad stores it
        /// shifted left by 9 bits as its depth, e.g. layer 3 becomes 1536.
        /// </summary>
        UInt32 curZ;
        /// <summary>
        /// Index of the next free pool slot, which is also the number of quads queued since the
        /// last flush. Reaching MAX_SPRITES_PER_BATCH triggers a flush that sets it back to 0.
        /// </summary>
        UInt32 sprInd;
        cFont pFont;
        UInt32 renderMode;
        cMaterial material;
        IndexBuffer pIndicies;
        /// <summary>
        /// Fixed index pattern for quad i: 4i, 4i+1, 4i+2 and then 4i+2, 4i+1, 4i+3, which are two
        /// triangles sharing the edge between corners 1 and 2. Every batch draw passes a base
        /// vertex, so the same pattern starting at index 0 serves any run of quads.
        /// </summary>
        ushort[] indices = new ushort[512 * 9];
        /// <summary>
        /// Staging array that implFlush fills with the corners of each active proxy, in sorted pool
        /// order, before uploading it to vertexBuffer.
        /// </summary>
        VertexPositionColorTexture[] pVerts = new VertexPositionColorTexture[512 * 6];
        VertexBuffer vertexBuffer;
        /// <summary>
        /// Pool of quads reused from frame to frame instead of allocating per draw. A slot is in
        /// use while bActive is set, and implFlush clears bActive and image on each quad it draws.
        /// </summary>
        List<cSpriteProxy> proxys = new List<cSpriteProxy>(MAX_SPRITES_PER_BATCH);

        cCamera oldCamera;
        /// <summary>
        /// Kept as the base type and cast to cRenderer_XNA wherever the graphics device is needed.
        /// </summary>
        cRenderer pRenderer;
        eDrawMode drawMode = eDrawMode.MODE_TRIANGLES;
        /// <summary>
        /// Held for callers through setViewBounds and getViewBounds.
        /// </summary>
        cOBox2f viewBounds;

        #region temporary variables to speed things up with less GC effort
        Matrix translateResult = new Matrix();
        #endregion

        /// <summary>
        /// Non-premultiplied alpha blending: result = source × source alpha + destination × (1 −
        /// source alpha), for both colour and alpha. The constructor sets it on the device.
        /// </summary>
        BlendState bs;
        /// <summary>
        /// The single effect used for every batch draw. implFlush changes its texture per run and
        /// turns texturing off for runs whose image is null.
        /// </summary>
        BasicEffect be;
        #endregion
        #region Intialization
        /// <summary>
        /// Default limits are 1024 vertices and 1536 indices for renderMesh. The quad batch has the
        /// same fixed size whichever constructor is used.
        /// </summary>
        public cGfx2D(cRenderer p3d)
        {            
            construct(p3d, 1024, 1536);
        }
        public cGfx2D(cRenderer p3d, UInt32 _maxVerts)
        {            
            construct(p3d, _maxVerts, 1536);
        }
        public cGfx2D(cRenderer p3d, UInt32 _maxVerts, UInt32 _maxIndices)
        {
            construct(p3d, _maxVerts, _maxIndices);
        }

        /// <summary>
        /// Sets up the viewport, blend and sampler states, camera and projection, the static index
        /// buffer and the proxy pool. The index array has to be filled before it is copied into
        /// pIndicies, and the origin shift is applied to the transform before any drawing so that
        /// coordinates start at the top-left corner of the view.
        /// </summary>
        private void construct(cRenderer p3d, UInt32 _maxVerts, UInt32 _maxIndices)
        {
            // Display size with the long side taken as width. On single-touch systems it is
            // replaced by 800 × 480, and a portrait size such as 480 × 800 is swapped to 800 ×
            // 480.
            int screenWidth = ((cRenderer_XNA)p3d).graphics.GraphicsDevice.DisplayMode.Width;
            int screenHeight = ((cRenderer_XNA)p3d).graphics.GraphicsDevice.DisplayMode.Height;
            if (GardatraSystem.MAX_SUPPORTED_TOUCHES == 1)
            {
                screenWidth = 800;
                screenHeight = 480;
            }
            if (screenHeight > screenWidth)
            {
                int i = screenHeight;
                screenHeight = screenWidth;
                screenWidth = i;
            }

            int screenX = 0;
            int screenY = 0;
            // The viewport is 1.6 times the size GardatraSystem reports, placed at the top-left
            // corner; e.g. 500 × 300 becomes 800 × 480. setScreenSize later replaces it with a
            // centred viewport that keeps the aspect ratio.
            int screenW = (int)(GardatraSystem.GetScreenWidth() * 1.6f);
            int screenH = (int)(GardatraSystem.GetScreenHeight() * 1.6f);


            bs = new BlendState();
            bs.ColorSourceBlend = Blend.SourceAlpha;
            bs.ColorDestinationBlend = Blend.InverseSourceAlpha;
            bs.AlphaSourceBlend = Blend.SourceAlpha;
            bs.AlphaDestinationBlend = Blend.InverseSourceAlpha;
            bs.ColorBlendFunction = BlendFunction.Add;
            bs.AlphaBlendFunction = BlendFunction.Add;
            ((cRenderer_XNA)p3d).graphics.GraphicsDevice.Viewport =
                new Viewport(screenX, screenY,
                screenW, screenH);
            spriteBatch = new SpriteBatch(((cRenderer_XNA)p3d).graphics.GraphicsDevice);

            viewBounds = new cOBox2f();

            pRenderer = p3d;
            maxVerts = _maxVerts;
            numUsedVerts = 0;
            maxIndices = _maxIndices;
            numUsedIndices = 0;
            renderMesh = new cMesh(0, maxVerts, maxIndices);
            const uint maxStackSize = 16;
            transStack = new Stack<Matrix>((int)maxStackSize);
            colorStack = new Stack<Color>((int)maxStackSize);
            rmStack = new Stack<UInt32>((int)maxStackSize);
            materialStack = new Stack<cMaterial>((int)maxStackSize);
            zStack = new Stack<uint>((int)maxStackSize);

            curZ = 0;

            pFont = null;
            drawMode = eDrawMode.MODE_TRIANGLES;
            material = new cMaterial();
            material.setBlendMode(1);
            material.setRenderState(1);

            int at = 0;

            // Writes the pattern for all 768 quads. The largest index written is 767 × 4 + 3 =
            // 3071, which fits the 16-bit index format.
            for (int i = 0; i < MAX_SPRITES_PER_BATCH; i++)
            {
                indices[at++] = (ushort)(i * 4);
                indices[at++] = (ushort)(i * 4 + 1);
                indices[at++] = (ushort)(i * 4 + 2);
                indices[at++] = (ushort)(i * 4 + 2);
                indices[at++] = (ushort)(i * 4 + 1);
                indices[at++] = (ushort)(i * 4 + 3);

            }

            // Both buffers are created on the game's device. The vertex buffer holds 3072
            // vertices, four per pool slot, and implFlush overwrites its start on each flush.
            pIndicies = new IndexBuffer(cMainGame.get().GraphicsDevice, IndexElementSize.SixteenBits, 512 * 9 * 2, BufferUsage.None);
            vertexBuffer = new VertexBuffer(cMainGame.get().GraphicsDevice, VertexPositionColorTexture.VertexDeclaration, 512 * 6, BufferUsage.None);
            pIndicies.SetData(indices);

            // Shifts the origin by half of the 500 × 300 orthographic view. With the y-down camera
            // set up below, point (0, 0) then maps to the top-left corner of the view and (500,
            // 300) to the bottom-right.
            translate(-500.0f / 2, -300.0f / 2);
            be = new BasicEffect(cMainGame.get().GraphicsDevice);
            be.World = Matrix.Identity;
            // Camera at the origin looking along +Z with up set to −Y. The resulting view keeps
            // world x and negates world y, so larger y values appear lower on screen.
            be.View = Matrix.CreateLookAt(Vector3.Zero, new Vector3(0, 0, 10000.0f), new Vector3(0, -1, 0));
            // Orthographic volume 500 wide and 300 high, centred on the view axis, clipping depth
            // from 0 to 10000.
            be.Projection = Matrix.CreateOrthographic(500.0f, 300.0f, 0.0f, 10000.0f);
            be.TextureEnabled = true;
            be.VertexColorEnabled = true;
            //ColorSourceBlend = Source Alpha
            //ColorDestinationBlend = Inverse Source Alpha
            //AlphaSourceBlend = Source Alpha
            //AlphaDestinationBlend = InverseSourceAlpha

            cMainGame.get().GraphicsDevice.DepthStencilState = DepthStencilState.None;
            // Depth testing and culling are both off. Overlap depends only on draw order, and a
            // quad shows whichever way its corners wind after rotation or a mirroring scale.
            cMainGame.get().GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            cMainGame.get().GraphicsDevice.BlendState = bs;
            // Bilinear filtering with wrapped texture coordinates on sampler 0, the sampler
            // BasicEffect reads.
            cMainGame.get().GraphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
            proxys.Clear();

            // Fills the pool once. Draw calls reuse these objects, so nothing is allocated per
            // quad.
            for (int i = 0; i < MAX_SPRITES_PER_BATCH; i++)
            {
                proxys.Add(new cSpriteProxy());
            }
        }
        /// <summary>
        /// Fits a logical i_x × i_y area into the display with one uniform scale and centres it,
        /// leaving bars on the side that has room to spare. The display size is normalised the same
        /// way as in the constructor. Only the viewport and the projection change; the current
        /// transform, including the origin shift made at construction, is left as it is.
        /// </summary>
        public void setScreenSize(Int32 i_x, Int32 i_y)
        {
            int screenWidth = ((cRenderer_XNA)pRenderer).graphics.GraphicsDevice.DisplayMode.Width;
            int screenHeight = ((cRenderer_XNA)pRenderer).graphics.GraphicsDevice.DisplayMode.Height;
            if (GardatraSystem.MAX_SUPPORTED_TOUCHES == 1)
            {
                screenWidth = 800;
                screenHeight = 480;
            }
            if (screenHeight > screenWidth)
            {
                int i = screenHeight;
                screenHeight = screenWidth;
                screenWidth = i;
            }
            // Example: a display of 854 × 480 with a logical size of 500 × 300 gives scaler =
            // min(1.708, 1.6) = 1.6, a viewport of 800 × 480, x = (854 − 800) / 2 = 27 and y = 0.
            float scaler = System.Math.Min(((float)screenWidth / (float)i_x), ((float)screenHeight / (float)i_y));

            int screenX = (int)((screenWidth - i_x * scaler) * 0.5f);
            int screenY = (int)((screenHeight - i_y * scaler) * 0.5f);
            int screenW = (int)(i_x * scaler);
            int screenH = (int)(i_y * scaler);
            ((cRenderer_XNA)pRenderer).graphics.GraphicsDevice.Viewport = new Viewport(screenX, screenY, screenW, screenH);

            // The projection now spans the logical size, so one unit is one logical pixel whatever
            // the viewport's pixel size.
            be.Projection = Matrix.CreateOrthographic((float)i_x, (float)i_y, 0.0f, 10000.0f);
        }
        /// <summary>
        /// Finalizer that drops the references held by the object, emptying the stacks and the
        /// proxy pool first.
        /// </summary>
        ~cGfx2D()
        {
            spriteBatch = null;
            renderMesh = null;
            transStack.Clear();
            transStack = null;
            colorStack.Clear();
            colorStack = null;
            materialStack.Clear();
            materialStack = null;
            rmStack.Clear();
            rmStack = null;
            zStack.Clear();
            zStack = null;
            pFont = null;
            material = null;
            pIndicies = null;
            indices = null;
            pVerts = null;
            vertexBuffer = null;
            for (int i = 0; i < proxys.Count(); i++)
                proxys[i] = null;
            proxys.Clear();
            proxys = null;
            oldCamera = null;
            pRenderer = null;
            viewBounds = null;
        }
        #endregion
        #region Render_Cycle
        /// <summary>
        /// Restarts filling at pool slot 0 without drawing anything.
        /// </summary>
        public void begin(bool bSort)
        {
            sprInd = 0;
        }
        public void end()
        {

        }
        #endregion
        #region Modifying_Camera
        void setCamera2D()
        {

        }
        #endregion
        #region Matrix_Transforms

        void multTransform(cMatrix4f trans)
        {
        }
        /// <summary>
        /// Moves the current layer by z. Negative values work through unsigned wrap-around: with
        /// curZ = 5 and z = −3, the cast gives 4294967293 and the sum wraps to 2. Reaching 65535
        /// throws, and so does going below 0, e.g. curZ = 0 with z = −1 wraps to 4294967295.
        /// </summary>
        public void translateZ(Int32 z)
        {
            curZ += (UInt32)z;
            if (curZ >= (1 << 16) - 1)
                throw new Exception();
        }
        public void translate(cVec2f t)
        {
            translate(t.x, t.y);
        }
        /// <summary>
        /// Moves the origin along the transform's current axes: the offset is rotated and scaled by
        /// the existing transform before it is added to the translation row. After scale(2),
        /// translate(10, 0) moves the origin 20 units along the x axis.
        /// </summary>
        public void translate(float x, float y)
        {
            transform.M41 += (transform.M11 * x) + (transform.M21 * y);
            transform.M42 += (transform.M12 * x) + (transform.M22 * y);
            transform.M43 += (transform.M13 * x) + (transform.M23 * y);
            transform.M44 += (transform.M14 * x) + (transform.M24 * y);
        }
        /// <summary>
        /// Turns the current axes by a radians about z in local space. The new Right is
        /// cos(a)·Right + sin(a)·Up and the new Up is −sin(a)·Right + cos(a)·Up, using only x and y
        /// and zeroing z. The translation row is untouched, so the turn is about the current
        /// origin. An angle of exactly 0 returns without changing anything.
        /// </summary>
        public void rotate(float a)
        {
            if (a != 0)
            {
                Matrix rotation = Matrix.CreateRotationZ(a);
                Matrix tr = transform;
                Vector3 xright = rotation.Right;
                Vector3 right = tr.Right;
                Vector3 xup = rotation.Up;
                Vector3 up = tr.Up;
                transform.Right = new Vector3((xright.X * right.X + xright.Y * up.X),
                    (xright.X * right.Y + xright.Y * up.Y),
                    0.0f);
                transform.Up = new Vector3((xup.X * right.X + xup.Y * up.X),
                    (xup.X * right.Y + xup.Y * up.Y),
                    0.0f);
            }
        }
        /// <summary>
        /// Multiplies both axes by s in local space. The z parts of Right and Up are set to 0 and
        /// the translation row is untouched, so scaling is about the current origin. Unlike the
        /// two-component overloads, s = 1 is not skipped.
        /// </summary>
        public void scale(float s)
        {
            Matrix scale = Matrix.CreateScale(s);
            Matrix tr = transform;
            transform.Right = new Vector3((scale.Right.X * tr.Right.X),
                    (scale.Right.X * tr.Right.Y),
                    0.0f);
            transform.Up = new Vector3((scale.Up.Y * tr.Up.X),
                (scale.Up.Y * tr.Up.Y),
                0.0f);
        }
        /// <summary>
        /// Scales the x axis by t.x and the y axis by t.y; a negative component mirrors along that
        /// axis. (1, 1) returns without changing anything.
        /// </summary>
        public void scale(cVec2f t)
        {
            if (t.x != 1.0f || t.y != 1.0f)
            {
                Matrix scale = Matrix.CreateScale(t.x, t.y, 1.0f);
                Matrix tr = transform;
                transform.Right = new Vector3((scale.Right.X * tr.Right.X),
                    (scale.Right.X * tr.Right.Y),
                    0.0f);
                transform.Up = new Vector3((scale.Up.Y * tr.Up.X),
                    (scale.Up.Y * tr.Up.Y),
                    0.0f);
            }
        }
        /// <summary>
        /// Same as the cVec2f overload, with the components passed separately.
        /// </summary>
        public void scale(float x, float y)
        {
            if (x != 1.0f || y != 1.0f)
            {
                Matrix scale = Matrix.CreateScale(x, y, 1.0f);
                Matrix tr = transform;
                transform.Right = new Vector3((scale.Right.X * tr.Right.X),
                    (scale.Right.X * tr.Right.Y),
                    0.0f);
                transform.Up = new Vector3((scale.Up.Y * tr.Up.X),
                    (scale.Up.Y * tr.Up.Y),
                    0.0f);
            }
        }
        /// <summary>
        /// Resets the whole transform, including the origin shift made at construction.
        /// </summary>
        void setIdentity()
        {
            transform = Matrix.Identity;
        }
        #endregion
        #region Matrix_Stack

        /// <summary>
        /// Matrix is a value type, so the stack keeps a copy that later translate, rotate or scale
        /// calls cannot change.
        /// </summary>
        public void pushMatrix()
        {
            transStack.Push(transform);
        }
        public void popMatrix()
        {
            transform = transStack.Pop();
        }
        #endregion
        #region ZStack
        /// <summary>
        /// Saves the current Z layer. popZ writes the saved value back without the range check that
        /// translateZ applies.
        /// </summary>
        public void pushZ()
        {
            zStack.Push(curZ);

        }
        public void popZ()
        {
            curZ = zStack.Pop();
        }
        #endregion
        #region Matrix_Stack
        /// <summary>
        /// Saves only the material's colour, not the material itself. popColor writes the saved
        /// value into whichever material is current at that time.
        /// </summary>
        public void pushColor()
        {
            colorStack.Push(material.color);
        }
        public void popColor()
        {
            material.color = colorStack.Pop();
        }

        #endregion

        void pushMaterial()
        {
            materialStack.Push(material);
        }
        /// <summary>
        /// Flushes queued quads before switching, so they are drawn under the material they were
        /// queued with. If the popped material is the current one, nothing is flushed.
        /// </summary>
        void popMaterial()
        {
            cMaterial temp = materialStack.Pop();
            if (temp != material)
            {
                flush();
                material = temp;
            }
        }

        /// <summary>
        /// Saves the transform, colour and Z layer. Each has its own stack, so popAll may restore
        /// them in any order, but every pushAll needs exactly one popAll.
        /// </summary>
        public void pushAll()
        {
            pushMatrix();
            pushColor();
            pushZ();
        }

        public void popAll()
        {
            popMatrix();
            popColor();
            popZ();
        }
        #region GetSet_Methods
        public cOBox2f getViewBounds()
        {
            return viewBounds;
        }

        public void setViewBounds(cOBox2f bounds)
        {
            viewBounds = bounds;
        }
        #endregion
        #region Drawing_Methods
        #region Sprite_Drawing

        /// <summary>
        /// Draws one sprite depth layers away from the current one and then moves back, so curZ
        /// ends where it started.
        /// </summary>
        public void drawSpriteDepth(cSprite p, int anchor, int depth)
        {
            translateZ(depth);
            implDrawSprite(p, anchor);
            translateZ(-depth);
        }

        public void drawGlaSprite(cGlaControllerSprite p)
        {
            drawGlaSpriteDepth(p, 0, 0);
        }

        /// <summary>
        /// Applies the controller's placement in the order translate, rotate, scale, so the sprite
        /// is scaled and turned about its own position, then tints it by the controller's colour.
        /// The matrix and colour are restored from the stacks, while Z is restored by undoing the
        /// offset.
        /// </summary>
        public void drawGlaSpriteDepth(cGlaControllerSprite p, int anchor, int depth)
        {
            pushMatrix();
            pushColor();
            translate(p.getPosition());
            rotate(p.getRotation());
            scale(p.getScale());
            multColor(p.getColor());
            translateZ(depth);
            implDrawSprite(p.getSprite(), anchor);
            translateZ(-depth);
            popMatrix();
            popColor();
        }

        /// <summary>
        /// Replaces the colour given to the corners of each following quad. Quads already queued
        /// keep the colour they were given.
        /// </summary>
        public void setColor(Microsoft.Xna.Framework.Color col)
        {
            material.color = col;
        }
        /// <summary>
        /// The byte cast keeps only the low 8 bits, e.g. 300 becomes 44.
        /// </summary>
        public void setAlpha(Int32 a)
        {
            material.color.A = (byte)a;
        }
        /// <summary>
        /// Multiplies the material colour by col channel by channel, treating each channel as a
        /// fraction of 255 and truncating the result. For example, 128 × 128 gives 0.502 × 0.502 ×
        /// 255 ≈ 64.25, which is stored as 64. The test skips the work only when both colours are
        /// white.
        /// </summary>
        public void multColor(Microsoft.Xna.Framework.Color col)
        {
            if (material.color != col || col != Microsoft.Xna.Framework.Color.White || material.color != Microsoft.Xna.Framework.Color.White)
            {


                float Col = (1.0f / 255.0f);
                material.color.R = (byte)(((((float)material.color.R) * Col) * (((float)col.R) * Col)) * 255);
                material.color.G = (byte)(((((float)material.color.G) * Col) * (((float)col.G) * Col)) * 255);
                material.color.B = (byte)(((((float)material.color.B) * Col) * (((float)col.B) * Col)) * 255);
                material.color.A = (byte)(((((float)material.color.A) * Col) * (((float)col.A) * Col)) * 255);
            }
        }
        Microsoft.Xna.Framework.Color getColor()
        {
            return material.color;
        }
        #endregion

        /// <summary>
        /// Outlines the box through its four corners in the order getCorner returns them, with a
        /// closing edge from the last corner back to the first.
        /// </summary>
        void drawBox(cAABox2f box)
        {
            cVec2f[] verts = new cVec2f[4]{
	        box.getCorner(0),
	        box.getCorner(1),
	        box.getCorner(2),
	        box.getCorner(3)
	    };
            implDrawLines(verts, null, 4, true);
        }
        void drawBox(cOBox2f box)
        {
            cVec2f[] verts = new cVec2f[4]{
	        box.getCorner(0),
	        box.getCorner(1),
	        box.getCorner(2),
	        box.getCorner(3)
	    };
            implDrawLines(verts, null, 4, true);
        }
        /// <summary>
        /// A single segment becomes one quad through implDrawLines.
        /// </summary>
        public void drawLine(float sx, float sy, float ex, float ey)
        {
            cVec2f[] p = new cVec2f[2] { new cVec2f(sx, sy), new cVec2f(ex, ey) };
            implDrawLines(p, null, 2, false);
        }

        public void drawLines(cVec2f[] pVerts, Microsoft.Xna.Framework.Color[] pColors, UInt32 num)
        {
            drawLines(pVerts, pColors, num, false);
        }
        /// <summary>
        /// Draws num − 1 segments between consecutive points, plus one from the last point back to
        /// the first when bLooping is set.
        /// </summary>
        public void drawLines(cVec2f[] pVerts, Microsoft.Xna.Framework.Color[] pColors, UInt32 num, bool bLooping)
        {
            implDrawLines(pVerts, pColors, num, bLooping);
        }
        public void drawLine(Int32 sx, Int32 sy, Int32 ex, Int32 ey)
        {
            drawLine((float)sx, (float)sy, (float)ex, (float)ey);
        }
        public void drawLine(cVec2f a, cVec2f b)
        {
            drawLine(a.x, a.y, b.x, b.y);
        }
        /// <summary>
        /// Approximates the circle with 16 points spaced 22.5 degrees apart, at (−r·sin θ, r·cos
        /// θ). θ = 0 gives (0, r), which lies below the centre under an unrotated transform because
        /// y grows downward. The loop flag closes the last gap.
        /// </summary>
        void drawCircle(float radius)
        {
            UInt32 vertCount = 16;

            cVec2f[] verts = new cVec2f[16];

            for (int i = 0; i < 16; i++)
            {
                float angle = ((float)i / (float)16) * 2.0f * (float)System.Math.PI;

                // Determine position of vertex on the circle.
                float x = (float)System.Math.Cos((double)angle);
                float y = (float)System.Math.Sin((double)angle);

                verts[i].x = radius * -y;
                verts[i].y = radius * x;
            }
            implDrawLines(verts, null, vertCount, true);
        }
        /// <summary>
        /// Builds the same 16 points as drawCircle and passes them to the untextured implFillPoly
        /// overload.
        /// </summary>
        void fillCircle(float radius)
        {
            UInt32 vertCount = 16;

            cVec2f[] verts = new cVec2f[16];

            for (int i = 0; i < 16; i++)
            {
                float angle = ((float)i / (float)16) * 2.0f * (float)System.Math.PI;

                // Determine position of vertex on the circle.
                float x = (float)System.Math.Cos((double)angle);
                float y = (float)System.Math.Sin((double)angle);

                verts[i].x = radius * -y;
                verts[i].y = radius * x;
            }
            implFillPoly(verts, (Color[])null, (Int32)vertCount);
        }
        public void drawString(Int32 x, Int32 y, UInt32 anchor, char[] pstr)
        {
            drawString((float)x, (float)y, anchor, pstr);
        }
        public void fillRect(float w, float h)
        {
            fillRect(w, h, 0);
        }
        /// <summary>
        /// Untextured w × h rectangle around the current origin, placed by the anchor the same way
        /// as sprites.
        /// </summary>
        public void fillRect(float w, float h, Int32 anchor)
        {
            implFillRect(w, h, anchor);
        }
        public void fillRect(float x, float y, float w, float h)
        {
            fillRect(x, y, w, h, 0);
        }
        /// <summary>
        /// The positioned overloads wrap the call in pushMatrix and popMatrix, so the translation
        /// affects only this rectangle.
        /// </summary>
        public void fillRect(float x, float y, float w, float h, Int32 anchor)
        {
            pushMatrix();
            translate((float)x, (float)y);
            fillRect(w, h, anchor);
            popMatrix();
        }
        public void fillRect(Int32 x, Int32 y, Int32 w, Int32 h)
        {
            fillRect(x, y, w, h, 0);
        }
        public void fillRect(Int32 x, Int32 y, Int32 w, Int32 h, Int32 anchor)
        {
            fillRect((float)x, (float)y, (float)w, (float)h, anchor);
        }
        #region Shapes_Drawing
        public void fillPoly(cVec2f[] pVerts, Microsoft.Xna.Framework.Color[] pColors, Int32 num)
        {
            implFillPoly(pVerts, pColors, num);
        }
        /// <summary>
        /// Only four-point polygons are drawn; implFillPoly decides how corners, colours and
        /// texture coordinates are paired.
        /// </summary>
        public void fillPoly(cVec2f[] pVerts, Microsoft.Xna.Framework.Color[] pColors, cVec2f[] pUVs, Texture2D pImage, Int32 num)
        {
            implFillPoly(pVerts, pColors, pUVs, pImage, num);
        }
        #endregion
        #region Sprite_Drawing
        public void drawSprite(cSprite pspr)
        {
            drawSprite(pspr, 0);
        }
        public void drawSprite(cSprite pspr, Int32 anchor)
        {
            implDrawSprite(pspr, anchor);
        }
        /// <summary>
        /// pColour[0] colours the bottom edge and pColour[1] the top edge. The material colour is
        /// not applied to these quads.
        /// </summary>
        public void drawSpriteGradient(cSprite pspr, Int32 anchor, Microsoft.Xna.Framework.Color[] pColour)
        {
            implDrawSpriteWithGradient(pspr, anchor, pColour);
        }
        public void drawSprite(cSprite pspr, float x, float y)
        {
            drawSprite(pspr, x, y, 0);
        }
        public void drawSprite(cSprite pspr, float x, float y, Int32 anchor)
        {
            pushMatrix();
            translate(x, y);
            drawSprite(pspr, anchor);
            popMatrix();
        }
        public void drawSpriteGradient(cSprite pspr, float x, float y, Int32 anchor, Microsoft.Xna.Framework.Color[] pColour)
        {
            pushMatrix();
            translate(x, y);
            drawSpriteGradient(pspr, anchor, pColour);
            popMatrix();
        }
        /// <summary>
        /// The rotation is applied after the translation, so the sprite turns about (x, y) and not
        /// about the parent origin.
        /// </summary>
        public void drawSprite(cSprite pspr, float x, float y, float rotation, Int32 anchor)
        {
            pushMatrix();
            translate(x, y);
            rotate(rotation);
            drawSprite(pspr, anchor);
            popMatrix();
        }
        /// <summary>
        /// Scaling after the translation keeps (x, y) fixed and scales the sprite around it. Its
        /// anchor offset is scaled as well.
        /// </summary>
        public void drawSprite(cSprite pspr, float x, float y, float sx, float sy, Int32 anchor)
        {
            pushMatrix();
            translate(x, y);
            scale(sx, sy);
            drawSprite(pspr, anchor);
            popMatrix();
        }
        public void drawSpriteRegion(cSprite pspr, Int32 sx, Int32 sy, Int32 sw, Int32 sh)
        {
            drawSpriteRegion(pspr, sx, sy, sw, sh, 0);
        }
        /// <summary>
        /// sx, sy, sw and sh are in the sprite's pixel units, and the quad drawn is sw × sh.
        /// </summary>
        public void drawSpriteRegion(cSprite pspr, Int32 sx, Int32 sy, Int32 sw, Int32 sh, Int32 anchor)
        {
            implDrawSpriteRegion(pspr, sx, sy, sw, sh, anchor);
        }
        public void drawSpriteRegion(cSprite pspr, float x, float y, Int32 sx, Int32 sy, Int32 sw, Int32 sh)
        {
            drawSpriteRegion(pspr, x, y, sx, sy, sw, sh, 0);
        }
        public void drawSpriteRegion(cSprite pspr, float x, float y, Int32 sx, Int32 sy, Int32 sw, Int32 sh, Int32 anchor)
        {
            pushMatrix();
            translate(x, y);
            drawSpriteRegion(pspr, sx, sy, sw, sh, anchor);
            popMatrix();
        }
        #endregion
        #region Image_Drawing
        public void drawImage(Texture2D pImage)
        {
            drawImage(pImage, 0);
        }
        /// <summary>
        /// Draws the whole texture at its pixel size.
        /// </summary>
        public void drawImage(Texture2D pImage, Int32 anchor)
        {
            implDrawImage(pImage, anchor);
        }
        public void drawImage(Texture2D pImage, float x, float y)
        {
            drawImage(pImage, x, y, 0);
        }
        public void drawImage(Texture2D pImage, float x, float y, Int32 anchor)
        {
            pushMatrix();
            translate(x, y);
            drawImage(pImage, anchor);
            popMatrix();
        }
        void drawImage(Texture2D pImage, cAABox2f src, cAABox2f dest)
        {
            implDrawImage(pImage, src, dest);
        }
        void drawImageRegion(Texture2D pImage, Int32 sx, Int32 sy, Int32 sw, Int32 sh)
        {
            drawImageRegion(pImage, sx, sy, sw, sh, 0);
        }
        void drawImageRegion(Texture2D pImage, Int32 sx, Int32 sy, Int32 sw, Int32 sh, Int32 anchor)
        {
            implDrawImageRegion(pImage, sx, sy, sw, sh, anchor);
        }
        void drawImageRegion(Texture2D pImage, float x, float y, Int32 sx, Int32 sy, Int32 sw, Int32 sh)
        {
            drawImageRegion(pImage, x, y, sx, sy, sw, sh, 0);
        }
        void drawImageRegion(Texture2D pImage, float x, float y, Int32 sx, Int32 sy, Int32 sw, Int32 sh, Int32 anchor)
        {
            pushMatrix();
            translate(x, y);
            drawImageRegion(pImage, sx, sy, sw, sh, anchor);
            popMatrix();
        }
        #endregion

        #region Mesh_Drawing

        void drawMesh(cMesh pMesh, cMaterial pMaterial)
        {
            implDrawMesh(pMesh, pMaterial);
        }

        #endregion

        #region Text_Drawing
        /// <summary>
        /// Needs a font set through setFont. The text is laid out from the current origin.
        /// </summary>
        public void drawString(UInt32 anchor, char[] pstr)
        {
            implDrawString(anchor, pstr);
        }
        /// <summary>
        /// Same layout as drawString, with glyphs coloured by pColour as in drawSpriteGradient and
        /// a '?' glyph drawn in place of characters the font lacks.
        /// </summary>
        public void drawGradientString(UInt32 anchor, char[] pstr, Microsoft.Xna.Framework.Color[] pColour)
        {
            implDrawGradientString(anchor, pstr, pColour);
        }
        public void drawString(float x, float y, UInt32 anchor, char[] pstr)
        {
            pushMatrix();
            translate(x, y);
            drawString(anchor, pstr);
            popMatrix();
        }
        public void drawString(cVec2f pos, UInt32 anchor, char[] pstr)
        {
            pushMatrix();
            translate(pos);
            drawString(anchor, pstr);
            popMatrix();
        }
        /// <summary>
        /// Draws each line of ft with ft's own font at the y stored for that line. The current font
        /// is unchanged afterwards.
        /// </summary>
        public void drawStringFormatted(UInt32 anchor, cFormatedText ft)
        {
            implDrawStringFormatted(anchor, ft);
        }
        public void drawStringGradientFormatted(UInt32 anchor, cFormatedText ft, Microsoft.Xna.Framework.Color[] pColour)
        {
            implDrawStringGradientFormatted(anchor, ft, pColour);
        }
        public void drawStringFormatted(float x, float y, UInt32 anchor, cFormatedText ft)
        {
            pushMatrix();
            translate(x, y);
            drawStringFormatted(anchor, ft);
            popMatrix();
        }
        public void drawStringFormatted(cVec2f pos, UInt32 anchor, cFormatedText ft)
        {
            pushMatrix();
            translate(pos);
            drawStringFormatted(anchor, ft);
            popMatrix();
        }
        #endregion

        /// <summary>
        /// Draws one glyph sprite as a textured four-point polygon, so each corner can take its own
        /// colour from pGradient, which therefore needs four entries. The corners are offset by the
        /// anchor in the same way as in implDrawSprite.
        /// </summary>
        void drawChar(cSprite pspr, Int32 anchor, Microsoft.Xna.Framework.Color[] pGradient)
        {
            cVec2f a = new cVec2f(pspr.width * 0.5f, pspr.height * 0.5f);
            float offX = 0.0f;
            float offY = 0.0f;
            if (anchor != 0)
            {
                if ((anchor & 1) != 0)
                {
                    offX += a.x;
                }
                else if ((anchor & 2) != 0)
                {
                    offX -= a.x;
                }
                if ((anchor & 16) != 0)
                {
                    offY += a.y;
                }
                else if ((anchor & 32) != 0)
                {
                    offY -= a.y;
                }
            }


            cVec2f[] p = new cVec2f[4]
		    {
		        new cVec2f(offX-a.x, offY-a.y),
		        new cVec2f(offX+a.x, offY-a.y),
		        new cVec2f(offX+a.x, offY+a.y),
		        new cVec2f(offX-a.x, offY+a.y)
            };
            cVec2f[] uvs = new cVec2f[4]
            {
                new cVec2f(pspr.tx, pspr.ty),
                new cVec2f(pspr.tx2, pspr.ty),
                new cVec2f(pspr.tx2, pspr.ty2),
                new cVec2f(pspr.tx, pspr.ty2)
            };
            fillPoly(p, pGradient, uvs, pspr.getImage(), 4);
        }
        /**
         * Used to print a number of sprites with space in between. Useful if each number is a letter.
         * @param	spaceOffset The distance in pixel between two sprites.
         * @param	chars The number of chars to output (with blank spaces to align).
         */
        public float drawNumber(cSprite[] ppNumbers, UInt32 number, float x, float y, UInt32 flags, float spaceOffset, UInt32 chars = 0)
        {
            // Zero has no digits for the loops below, so it is forced to one drawn cell, and more
            // = true adds the zero glyph's width back into the alignment offsets.
            bool more = false;
            if (number == 0)
            {
                chars = 1;
                more = true;
            }
            Int32 digits = 0;
            // Counts decimal digits by multiplying i by 10 while it stays within number. For 42, i
            // takes the values 1 and 10, stops at 100, and the count is 2.
            for (int i = 1; i <= (int)number; i *= 10)
            {
                digits++;
            }

            digits = digits != 0 ? digits : 1;

            // Digits are stored right-aligned in ten cells, least significant at index 9, which is
            // enough for any UInt32 value. NUMBERSWIDTH adds up each digit glyph's width plus
            // spaceOffset.
            UInt32[] charNumbers = new UInt32[10];
            float NUMBERSWIDTH = 0;
            UInt32 uindex = 9;
            UInt32 start = 0;

            while (number != 0)
            {
                charNumbers[uindex] = number % 10;
                number /= 10;
                if (ppNumbers != null)
                {
                    NUMBERSWIDTH += ppNumbers[charNumbers[uindex]].width + spaceOffset;
                }


                uindex--;
            }
            // Add 0 in front.
            if (chars == 0)
            {
                // Without a fixed count, drawing starts at the first non-zero cell, so the empty
                // leading cells are skipped.
                for (start = 0; charNumbers[start] == 0 && start < 10; start++)
                {

                }
            }
            else
            {
                // With a fixed count, exactly chars cells are drawn from the right. A shorter
                // number gets leading zero glyphs, and the width grows by one zero glyph plus
                // spacing per pad. A longer number loses its leading digits, e.g. 12345 with chars
                // = 3 draws 345.
                start += 10 - chars;
                if (chars > digits)
                {
                    NUMBERSWIDTH += (chars - digits) * (ppNumbers[0].width + spaceOffset);
                }
            }

            float xStart = x;
            float yStart = y;

            // Horizontal flags: 0x02 makes the number end at x, 0x01 makes it start at x, and
            // neither centres it on x.
            if ((flags & 0x02) != 0)
            {
                xStart -= NUMBERSWIDTH;
                if (more)
                {
                    xStart -= ppNumbers[charNumbers[0]].width;
                }
            }
            else if ((flags & 0x01) == 0)
            {
                xStart -= NUMBERSWIDTH * 0.5f;
                if (more)
                {
                    xStart -= ppNumbers[charNumbers[0]].width * 0.5f;
                }
            }

            // Vertical flags: 0x10 moves the start down by a full glyph height, 0x20 leaves y as
            // given, and neither moves it up by half a height. The height comes from the glyph in
            // cell 0, which is the zero glyph unless the number has ten digits.
            if ((flags & 0x10) != 0)
            {
                yStart += ppNumbers[charNumbers[0]].height;
            }
            else if ((flags & 0x20) == 0)
            {
                yStart -= ppNumbers[charNumbers[0]].height * 0.5f;
            }

            // Each glyph is drawn with its top-left corner at the pen (anchor 0x11), then the pen
            // advances by the glyph width plus spaceOffset. For 42 with glyph widths of 10,
            // spaceOffset 2 and flags 0x01, the glyphs land at x and x + 12 and the method returns
            // x + 24, which includes the trailing spacing.
            while (start < 10)
            {
                drawSprite(ppNumbers[charNumbers[start]], xStart, yStart, 0x11);

                xStart += ppNumbers[charNumbers[start]].width + spaceOffset;
                start++;
            }
            return xStart;
        }


        void drawStretchedSprite(cSprite sp, cVec2f posa, cVec2f posb, float widtha)
        {
            throw new Exception();
        }
        Matrix getTransform()
        {
            return transform;
        }
        void setTransform(Matrix t)
        {
            transform = t;
        }
        #region Font

        public void setFont(cFont pf)
        {
            pFont = pf;
        }
        public cFont getFont()
        {
            return pFont;
        }
        #endregion
        #endregion

        #region Rendermode_Methods

        cRenderMode getRenderMode()
        {
            return material.getRenderMode();
        }

        #region changes_Material_Methods

        /// <summary>
        /// Flushes before changing the material's texture so quads queued so far are drawn first.
        /// Setting the texture that is already current does not flush.
        /// </summary>
        void setTexture(Int32 index, Texture2D im)
        {
            if (material.getTexture(index) != im)
            {
                flush();
                material.setTexture(index, im);
            }
        }
        #endregion

        public void flush()
        {
            implFlush();
        }
        public void setRenderMode(UInt32 mode)
        {
            implSetRenderMode(mode);
        }
        void setClip(Int32 x, Int32 y, Int32 width, Int32 height)
        {
            implSetClip(x, y, width, height);
        }
        void clearClip()
        {
            implClearClip();
        }
        /// <summary>
        /// Same flush-before-change rule as setTexture, applied to the shader.
        /// </summary>
        void setShader(cShader pShader)
        {
            if (material.getShader() != pShader)
            {
                implFlush();
                material.setShader(pShader);
            }
        }

        public cRenderer getRenderer()
        {
            return pRenderer;
        }

        #endregion
        #region Implementation

        /// <summary>
        /// Fills the next pool slot with the sprite's quad in local space, transforms it by the
        /// current matrix and advances sprInd. A null sprite queues nothing. Corners are 0
        /// top-left, 1 top-right, 2 bottom-left and 3 bottom-right, the order the index pattern
        /// expects.
        /// </summary>
        public virtual void implDrawSprite(cSprite pspr, Int32 anchor)
        {
            if (pspr != null)
            {
                ulong depth = ((ulong)curZ) << 9;
                float width = pspr.getWidth() * 0.5f;
                float height = pspr.getHeight() * 0.5f;
                float offX = 0.0f;
                float offY = 0.0f;
                // A 40 × 20 sprite with anchor 17 (left and top) gives offX = 20 and offY = 10, so
                // the corners span x 0..40 and y 0..20 from the origin. Anchor 0 gives −20..20 and
                // −10..10. Bit 1 takes precedence over bit 2, and bit 16 over bit 32, when both
                // are set.
                if (anchor != 0)
                {
                    if ((anchor & 1) != 0)
                    {
                        offX += width;
                    }
                    else if ((anchor & 2) != 0)
                    {
                        offX -= width;
                    }
                    if ((anchor & 16) != 0)
                    {
                        offY += height;
                    }
                    else if ((anchor & 32) != 0)
                    {
                        offY -= height;
                    }
                }

                int toret = (int)sprInd;
                cSpriteProxy pProxy = proxys[toret];
                pProxy.bActive = true;
                pProxy.pVerts[0].Position.X = offX - width; pProxy.pVerts[0].Position.Y = offY - height;
                pProxy.pVerts[1].Position.X = offX + width; pProxy.pVerts[1].Position.Y = offY - height;
                pProxy.pVerts[0].Color = material.color; pProxy.pVerts[1].Color = material.color;
                // The top edge samples at ty2 and the bottom edge at ty. implDrawSpriteRegion and
                // implDrawImage use the same top/bottom pairing.
                pProxy.pVerts[0].TextureCoordinate.X = pspr.tx; pProxy.pVerts[0].TextureCoordinate.Y = pspr.ty2;
                pProxy.pVerts[1].TextureCoordinate.X = pspr.tx2; pProxy.pVerts[1].TextureCoordinate.Y = pspr.ty2;

                pProxy.pVerts[2].Position.X = offX - width; pProxy.pVerts[2].Position.Y = offY + height;
                pProxy.pVerts[3].Position.X = offX + width; pProxy.pVerts[3].Position.Y = offY + height;
                pProxy.pVerts[2].Color = material.color; pProxy.pVerts[3].Color = material.color;
                pProxy.pVerts[2].TextureCoordinate.X = pspr.tx; pProxy.pVerts[2].TextureCoordinate.Y = pspr.ty;
                pProxy.pVerts[3].TextureCoordinate.X = pspr.tx2; pProxy.pVerts[3].TextureCoordinate.Y = pspr.ty;

                
                // Corners are transformed now, so the quad stays where it is when later calls
                // change the transform.
                pProxy.TransformVerts(transform);
                // Depth and slot index travel with the quad. implFlush sorts the pool with
                // cSpriteProxy's own comparison before drawing.
                pProxy.depth = depth;
                pProxy.index = (short)sprInd;
                pProxy.image = pspr.getImage();
                sprInd++;
                // The pool is full at 768 quads. Flushing here draws them and resets sprInd, so
                // the next call starts at slot 0 again.
                if(sprInd >= MAX_SPRITES_PER_BATCH)
                {
                    flush();
                }
            }
        }
        /// <summary>
        /// Same quad as implDrawSprite, but pColour[1] colours the top corners and pColour[0] the
        /// bottom ones, so pColour needs at least two entries.
        /// </summary>
        public virtual void implDrawSpriteWithGradient(cSprite pspr, Int32 anchor, Microsoft.Xna.Framework.Color[] pColour)
        {
            if (pspr != null)
            {
                ulong depth = ((ulong)curZ) << 9;
                float width = pspr.getWidth() * 0.5f;
                float height = pspr.getHeight() * 0.5f;
                float offX = 0.0f;
                float offY = 0.0f;
                if (anchor != 0)
                {
                    if ((anchor & 1) != 0)
                    {
                        offX += width;
                    }
                    else if ((anchor & 2) != 0)
                    {
                        offX -= width;
                    }
                    if ((anchor & 16) != 0)
                    {
                        offY += height;
                    }
                    else if ((anchor & 32) != 0)
                    {
                        offY -= height;
                    }
                }
                cSpriteProxy pProxy = proxys[(int)sprInd];
                pProxy.bActive = true;
                pProxy.pVerts[0].Position.X = offX - width; pProxy.pVerts[0].Position.Y = offY - height;
                pProxy.pVerts[1].Position.X = offX + width; pProxy.pVerts[1].Position.Y = offY - height;
                pProxy.pVerts[0].Color = pColour[1]; pProxy.pVerts[1].Color = pColour[1];
                pProxy.pVerts[0].TextureCoordinate.X = pspr.tx; pProxy.pVerts[0].TextureCoordinate.Y = pspr.ty2;
                pProxy.pVerts[1].TextureCoordinate.X = pspr.tx2; pProxy.pVerts[1].TextureCoordinate.Y = pspr.ty2;

                pProxy.pVerts[2].Position.X = offX - width; pProxy.pVerts[2].Position.Y = offY + height;
                pProxy.pVerts[3].Position.X = offX + width; pProxy.pVerts[3].Position.Y = offY + height;
                pProxy.pVerts[2].Color = pColour[0]; pProxy.pVerts[3].Color = pColour[0];
                pProxy.pVerts[2].TextureCoordinate.X = pspr.tx; pProxy.pVerts[2].TextureCoordinate.Y = pspr.ty;
                pProxy.pVerts[3].TextureCoordinate.X = pspr.tx2; pProxy.pVerts[3].TextureCoordinate.Y = pspr.ty;


                pProxy.TransformVerts(transform);
                pProxy.depth = depth;
                pProxy.index = (short)sprInd;
                pProxy.image = pspr.getImage();
                sprInd++;
                if (sprInd >= MAX_SPRITES_PER_BATCH)
                {
                    flush();
                }
            }
        }

        /// <summary>
        /// Applies only the 2D part of transform to pVerts entries startIndex through startIndex +
        /// count − 1: x' = x·Right.X + y·Up.X + Translation.X and y' = x·Right.Y + y·Up.Y +
        /// Translation.Y. The z coordinate is left unchanged.
        /// </summary>
        void TransformVerts(int startIndex, int count)
        {
            for (int i = startIndex; i < startIndex + count; i++)
            {
               
                float newX = (pVerts[i].Position.X * transform.Right.X)
                           + (pVerts[i].Position.Y * transform.Up.X)
                           + transform.Translation.X;

                float newY = (pVerts[i].Position.X * transform.Right.Y)
                           + (pVerts[i].Position.Y * transform.Up.Y)
                           + transform.Translation.Y;
                
                pVerts[i].Position.X = newX;
                pVerts[i].Position.Y = newY;
            }
        }

        /// <summary>
        /// Converts the pixel rectangle to texture coordinates with the sprite's texture units per
        /// pixel, tw / width and th / height. u grows from tx as sx grows, while v falls from ty as
        /// sy grows. Example: width 64, tw 0.25, tx 0.5, sx 16 and sw 32 give wScale 0.00390625, tx
        /// = 0.5625 and tx2 = 0.6875.
        /// </summary>
        public virtual void implDrawSpriteRegion(cSprite pspr, Int32 sx, Int32 sy, Int32 sw, Int32 sh, Int32 anchor)
        {
            if (pspr != null)
            {
                ulong depth = ((ulong)curZ) << 9;
                float width = sw * 0.5f;
                float height = sh * 0.5f;
                float offX = 0.0f;
                float offY = 0.0f;

                float wScale = (pspr.tw / (float)(pspr.width));
                float hScale = (pspr.th / (float)(pspr.height));
                float tx = pspr.tx + sx * wScale;
                float ty = pspr.ty - sy * hScale;
                float tx2 = pspr.tx + (sx + sw) * wScale;
                float ty2 = pspr.ty - (sy + sh) * hScale;

                if (anchor != 0)
                {
                    if ((anchor & 1) != 0)
                    {
                        offX += width;
                    }
                    else if ((anchor & 2) != 0)
                    {
                        offX -= width;
                    }
                    if ((anchor & 16) != 0)
                    {
                        offY += height;
                    }
                    else if ((anchor & 32) != 0)
                    {
                        offY -= height;
                    }
                }

                cSpriteProxy pProxy = proxys[(int)sprInd];
                pProxy.bActive = true;
                pProxy.pVerts[0].Position.X = offX - width; pProxy.pVerts[0].Position.Y = offY - height;
                pProxy.pVerts[1].Position.X = offX + width; pProxy.pVerts[1].Position.Y = offY - height;
                
                pProxy.pVerts[0].Color = material.color; pProxy.pVerts[1].Color = material.color;
                pProxy.pVerts[0].TextureCoordinate.X = tx; pProxy.pVerts[0].TextureCoordinate.Y = ty2;
                pProxy.pVerts[1].TextureCoordinate.X = tx2; pProxy.pVerts[1].TextureCoordinate.Y = ty2;

                pProxy.pVerts[2].Position.X = offX - width; pProxy.pVerts[2].Position.Y = offY + height;
                pProxy.pVerts[3].Position.X = offX + width; pProxy.pVerts[3].Position.Y = offY + height;
                pProxy.pVerts[2].Color = material.color; pProxy.pVerts[3].Color = material.color;
                pProxy.pVerts[2].TextureCoordinate.X = tx; pProxy.pVerts[2].TextureCoordinate.Y = ty;
                pProxy.pVerts[3].TextureCoordinate.X = tx2; pProxy.pVerts[3].TextureCoordinate.Y = ty;

                pProxy.TransformVerts(transform);
                pProxy.depth = depth;
                pProxy.index = (short)sprInd;
                pProxy.image = pspr.getImage();
                sprInd++;
                if (sprInd >= MAX_SPRITES_PER_BATCH)
                {
                    flush();
                }
            }
        }
        /// <summary>
        /// Whole-texture quad at the texture's pixel size, with v = 1 on the top edge and v = 0 on
        /// the bottom.
        /// </summary>
        public virtual void implDrawImage(Texture2D pImage, Int32 anchor)
        {
            if (pImage != null)
            {
                ulong depth = ((ulong)curZ) << 9;
                float width = pImage.Width * 0.5f;
                float height = pImage.Height * 0.5f;
                float offX = 0.0f;
                float offY = 0.0f;
                if (anchor != 0)
                {
                    if ((anchor & 1) != 0)
                    {
                        offX += width;
                    }
                    else if ((anchor & 2) != 0)
                    {
                        offX -= width;
                    }
                    if ((anchor & 16) != 0)
                    {
                        offY += height;
                    }
                    else if ((anchor & 32) != 0)
                    {
                        offY -= height;
                    }
                }

                cSpriteProxy pProxy = proxys[(int)sprInd];
                pProxy.bActive = true;
                pProxy.pVerts[0].Position.X = offX - width; pProxy.pVerts[0].Position.Y = offY - height;
                pProxy.pVerts[1].Position.X = offX + width; pProxy.pVerts[1].Position.Y = offY - height;
                pProxy.pVerts[0].Color = material.color; pProxy.pVerts[1].Color = material.color;
                pProxy.pVerts[0].TextureCoordinate.X = 0.0f; pProxy.pVerts[0].TextureCoordinate.Y = 1.0f;
                pProxy.pVerts[1].TextureCoordinate.X = 1.0f; pProxy.pVerts[1].TextureCoordinate.Y = 1.0f;

                pProxy.pVerts[2].Position.X = offX - width; pProxy.pVerts[2].Position.Y = offY + height;
                pProxy.pVerts[3].Position.X = offX + width; pProxy.pVerts[3].Position.Y = offY + height;
                pProxy.pVerts[2].Color = material.color; pProxy.pVerts[3].Color = material.color;
                pProxy.pVerts[2].TextureCoordinate.X = 0.0f; pProxy.pVerts[2].TextureCoordinate.Y = 0.0f;
                pProxy.pVerts[3].TextureCoordinate.X = 1.0f; pProxy.pVerts[3].TextureCoordinate.Y = 0.0f;

                pProxy.TransformVerts(transform);
                pProxy.depth = depth;
                pProxy.index = (short)sprInd;
                pProxy.image = pImage;
                sprInd++;
                if (sprInd >= MAX_SPRITES_PER_BATCH)
                {
                    flush();
                }
            }
        }
        public virtual void implDrawImage(Texture2D pImage, cAABox2f src, cAABox2f dest)
        {
            throw new Exception();
        }
        public virtual void implDrawImageRegion(Texture2D pImage, Int32 sx, Int32 sy, Int32 sw, Int32 sh, Int32 anchor)
        {
            throw new Exception();
        }

        /// <summary>
        /// Each segment becomes a quad that is built around the origin, rotated by the segment's
        /// angle, moved to the segment midpoint and then placed by the current transform. The
        /// half-extent along local x is fixed at 1, so the quad is 2 units across that axis. Its
        /// extent along local y is half of the difference vector after that vector is rotated by
        /// −angle. All four corners sample the texture at (0, 0.1).
        /// </summary>
        public virtual void implDrawLines(cVec2f[] pVerts, Microsoft.Xna.Framework.Color[] pColors, UInt32 num, bool bLooping)
        {
            // The bound is computed as long so that num = 0 gives −1 and draws nothing, instead of
            // num − 1 wrapping to 4294967295.
            for (int i = 0; i < (long)num - 1; i++)
            {
                ulong depth = ((ulong)curZ) << 9;
                cVec2f dif = pVerts[i] - pVerts[i + 1];
                float angle = dif.getAngle();
                Matrix positionMatrix = Matrix.Identity;
                // pVerts[i + 1] + dif / 2 is the segment midpoint; e.g. a segment from (0, 0) to
                // (10, 4) gives (5, 2).
                Matrix.CreateTranslation(pVerts[i + 1].x + dif.x * 0.5f, pVerts[i + 1].y + dif.y * 0.5f, 0.0f, out positionMatrix);
                dif.rotate(-angle);
                dif *= 0.5f;
                dif.x = 1.0f;
                float offX = 0.0f;
                float offY = 0.0f;
                Matrix rotationMatrix = Matrix.Identity;
                Matrix.CreateRotationZ(angle, out rotationMatrix);
                cSpriteProxy pSProxy = proxys[(int)sprInd];
                pSProxy.bActive = true;
                pSProxy.pVerts[0].Position.X = offX - dif.x; pSProxy.pVerts[0].Position.Y = offY - dif.y;
                pSProxy.pVerts[1].Position.X = offX + dif.x; pSProxy.pVerts[1].Position.Y = offY - dif.y;
                pSProxy.pVerts[0].Color = material.color; pSProxy.pVerts[1].Color = material.color;
                pSProxy.pVerts[0].TextureCoordinate.X = 0.0f; pSProxy.pVerts[0].TextureCoordinate.Y = 0.1f;
                pSProxy.pVerts[1].TextureCoordinate.X = 0.0f; pSProxy.pVerts[1].TextureCoordinate.Y = 0.1f;

                pSProxy.pVerts[2].Position.X = offX - dif.x; pSProxy.pVerts[2].Position.Y = offY + dif.y;
                pSProxy.pVerts[3].Position.X = offX + dif.x; pSProxy.pVerts[3].Position.Y = offY + dif.y;
                pSProxy.pVerts[2].Color = material.color; pSProxy.pVerts[3].Color = material.color;
                pSProxy.pVerts[2].TextureCoordinate.X = 0.0f; pSProxy.pVerts[2].TextureCoordinate.Y = 0.1f;
                pSProxy.pVerts[3].TextureCoordinate.X = 0.0f; pSProxy.pVerts[3].TextureCoordinate.Y = 0.1f;


                // Rotation comes first so the quad turns about its own centre. It is then moved to
                // the midpoint, and last the current transform places it.
                pSProxy.TransformVerts(rotationMatrix);
                pSProxy.TransformVerts(positionMatrix);
                pSProxy.TransformVerts(transform);
                // No image is assigned here, so the quad keeps whatever image its slot holds.
                // implFlush sets image to null on each quad it draws.
                pSProxy.depth = depth;
                pSProxy.index = (short)sprInd;
                sprInd++;
                if (sprInd >= MAX_SPRITES_PER_BATCH)
                {
                    flush();
                }
            }
            // Closing segment from the last point back to the first, built the same way around the
            // midpoint between them.
            if (bLooping)
            {
                ulong depth = ((ulong)curZ) << 9;
                cVec2f dif = pVerts[num - 1] - pVerts[0];
                float angle = dif.getAngle();
                Matrix positionMatrix = Matrix.Identity;
                Matrix.CreateTranslation(pVerts[0].x + dif.x * 0.5f, pVerts[0].y + dif.y * 0.5f, 0.0f, out positionMatrix);
                dif.rotate(-angle);
                dif *= 0.5f;
                dif.x = 1.0f;
                float offX = 0.0f;
                float offY = 0.0f;
                Matrix rotationMatrix = Matrix.Identity;
                Matrix.CreateRotationZ(angle, out rotationMatrix);
                cSpriteProxy pSProxy = proxys[(int)sprInd];
                pSProxy.bActive = true;
                pSProxy.pVerts[0].Position.X = offX - dif.x; pSProxy.pVerts[0].Position.Y = offY - dif.y;
                pSProxy.pVerts[1].Position.X = offX + dif.x; pSProxy.pVerts[1].Position.Y = offY - dif.y;
                pSProxy.pVerts[0].Color = material.color; pSProxy.pVerts[1].Color = material.color;
                pSProxy.pVerts[0].TextureCoordinate.X = 0.0f; pSProxy.pVerts[0].TextureCoordinate.Y = 0.1f;
                pSProxy.pVerts[1].TextureCoordinate.X = 0.0f; pSProxy.pVerts[1].TextureCoordinate.Y = 0.1f;

                pSProxy.pVerts[2].Position.X = offX - dif.x; pSProxy.pVerts[2].Position.Y = offY + dif.y;
                pSProxy.pVerts[3].Position.X = offX + dif.x; pSProxy.pVerts[3].Position.Y = offY + dif.y;
                pSProxy.pVerts[2].Color = material.color; pSProxy.pVerts[3].Color = material.color;
                pSProxy.pVerts[2].TextureCoordinate.X = 0.0f; pSProxy.pVerts[2].TextureCoordinate.Y = 0.1f;
                pSProxy.pVerts[3].TextureCoordinate.X = 0.0f; pSProxy.pVerts[3].TextureCoordinate.Y = 0.1f;


                pSProxy.TransformVerts(rotationMatrix);
                pSProxy.TransformVerts(positionMatrix);
                pSProxy.TransformVerts(transform);
                pSProxy.depth = depth;
                pSProxy.index = (short)sprInd;
                sprInd++;
                if (sprInd >= MAX_SPRITES_PER_BATCH)
                {
                    flush();
                }
            }
        }
        public virtual void implFillPoly(cVec2f[] pVerts, Microsoft.Xna.Framework.Color[] pColors, Int32 num)
        {
            throw new Exception();
        }
        /// <summary>
        /// Draws a four-point polygon as one textured quad; the length of pVerts is checked, not
        /// num. A null image queues nothing. Input corners 1, 0, 2, 3 go to slots 0 to 3 with
        /// texture coordinates 3, 2, 0, 1, while colours 0 to 3 go to slots 0 to 3 in order, so
        /// pColors and pUVs need four entries each.
        /// </summary>
        public virtual void implFillPoly(cVec2f[] pVerts, Microsoft.Xna.Framework.Color[] pColors, cVec2f[] pUVs, Texture2D pImage, Int32 num)
        {
            if (pVerts.Length != 4)
                return;
            if (pImage != null)
            {
                ulong depth = ((ulong)curZ) << 9;
                cSpriteProxy pProxy = proxys[(int)sprInd];
                pProxy.bActive = true;
                pProxy.pVerts[0].Position.X = pVerts[1].x; pProxy.pVerts[0].Position.Y = pVerts[1].y;
                pProxy.pVerts[1].Position.X = pVerts[0].x; pProxy.pVerts[1].Position.Y = pVerts[0].y;
                pProxy.pVerts[0].Color = pColors[0]; pProxy.pVerts[1].Color = pColors[1];
                pProxy.pVerts[0].TextureCoordinate.X = pUVs[3].x; pProxy.pVerts[0].TextureCoordinate.Y = pUVs[3].y;
                pProxy.pVerts[1].TextureCoordinate.X = pUVs[2].x; pProxy.pVerts[1].TextureCoordinate.Y = pUVs[2].y;

                pProxy.pVerts[2].Position.X = pVerts[2].x; pProxy.pVerts[2].Position.Y = pVerts[2].y;
                pProxy.pVerts[3].Position.X = pVerts[3].x; pProxy.pVerts[3].Position.Y = pVerts[3].y;
                pProxy.pVerts[2].Color = pColors[2]; pProxy.pVerts[3].Color = pColors[3];
                pProxy.pVerts[2].TextureCoordinate.X = pUVs[0].x; pProxy.pVerts[2].TextureCoordinate.Y = pUVs[0].y;
                pProxy.pVerts[3].TextureCoordinate.X = pUVs[1].x; pProxy.pVerts[3].TextureCoordinate.Y = pUVs[1].y;


                pProxy.TransformVerts(transform);
                pProxy.depth = depth;
                pProxy.index = (short)sprInd;
                pProxy.image = pImage;
                sprInd++;
                if (sprInd >= MAX_SPRITES_PER_BATCH)
                {
                    flush();
                }
            }
        }
        /// <summary>
        /// Untextured rectangle. Its image is null, so implFlush draws it with texturing off, and
        /// the texture coordinates left in the slot from earlier use are not sampled.
        /// </summary>
        public virtual void implFillRect(float w, float h, Int32 anchor)
        {
            ulong depth = ((ulong)curZ) << 9;
            float width = w * 0.5f;
            float height = h * 0.5f;
            float offX = 0.0f;
            float offY = 0.0f;
            if (anchor != 0)
            {
                if ((anchor & 1) != 0)
                {
                    offX += width;
                }
                else if ((anchor & 2) != 0)
                {
                    offX -= width;
                }
                if ((anchor & 16) != 0)
                {
                    offY += height;
                }
                else if ((anchor & 32) != 0)
                {
                    offY -= height;
                }
            }

            cSpriteProxy pProxy = proxys[(int)sprInd];
            pProxy.bActive = true;
            pProxy.pVerts[0].Position.X = offX - width; pProxy.pVerts[0].Position.Y = offY - height;
            pProxy.pVerts[1].Position.X = offX + width; pProxy.pVerts[1].Position.Y = offY - height;
            pProxy.pVerts[0].Color = material.color; pProxy.pVerts[1].Color = material.color;

            pProxy.pVerts[2].Position.X = offX - width; pProxy.pVerts[2].Position.Y = offY + height;
            pProxy.pVerts[3].Position.X = offX + width; pProxy.pVerts[3].Position.Y = offY + height;
            pProxy.pVerts[2].Color = material.color; pProxy.pVerts[3].Color = material.color;

            pProxy.TransformVerts(transform);
            pProxy.depth = depth;
            pProxy.index = (short)sprInd;
            pProxy.image = null;
            sprInd++;
            if (sprInd >= MAX_SPRITES_PER_BATCH)
            {
                flush();
            }
        }
        public virtual void implDrawMesh(cMesh p, cMaterial pMaterial)
        {

        }
        /// <summary>
        /// Aligns the whole string once, then walks it glyph by glyph, moving the pen by each
        /// glyph's advance and kerning; pFont must be set. Horizontally, bit 2 ends the text at the
        /// origin, bit 1 starts it there, and neither centres it, e.g. a width of 100 gives offX =
        /// −50. Vertically, bit 16 moves the text down by the ascent, bit 32 or 64 leaves y as it
        /// is, and otherwise it moves down by half the ascent.
        /// </summary>
        public virtual void implDrawString(UInt32 anchor, char[] pstr)
        {
            float offX = 0.0f;
            float offY = 0.0f;
            if ((anchor & 2) != 0)
            {

                offX -= pFont.GetStringWidth(pstr);
            }
            else if ((anchor & 1) == 0)
            {
                offX -= pFont.GetStringWidth(pstr) >> 1;
            }
            if ((anchor & 16) != 0)
            {
                offY += pFont.getAscent();
            }
            else if (((anchor & 64) == 0) && ((anchor & 32) == 0))
            {
                offY += pFont.getAscent() >> 1;
            }

            // The pen moves are undone by popMatrix, so the caller's transform is the same after
            // the string.
            pushMatrix();
            translate(offX, offY);

            // Each glyph is drawn anchored at its top-left corner (17), at its draw offset with y
            // negated. Characters below code 32 are drawn but do not advance the pen. Characters
            // the font lacks are skipped without moving it.
            for (int i = 0; i < pstr.Length; i++)
            {
                sCharData pData = pFont.FindCharData(pstr[i]);
                if (pData != null)
                {
                    drawSprite(pData.sprite, pData.drawOffset.x, -pData.drawOffset.y, 17);
                    if (pData.charCode >= 32)
                    {
                        translate(pData.advance, 0);
                    }
                    if (i + 1 < pstr.Length)
                    {
                        UInt32 kernIndex = pFont.FindCharIndex(pstr[i + 1]);
                        // Kerning against the next character is read from every second entry of
                        // the current glyph's kerning array, at twice the next character's index
                        // in the font.
                        translate(pData.kerning[kernIndex * 2], 0);
                    }
                }
            }
            popMatrix();
        }

        /// <summary>
        /// Like implDrawString, but glyphs use pGradient, and a missing character falls back to the
        /// font's '?' glyph, which advances and kerns as usual. If '?' is missing too, the
        /// character is skipped.
        /// </summary>
        public virtual void implDrawGradientString(UInt32 anchor, char[] pstr, Microsoft.Xna.Framework.Color[] pGradient)
        {
            float offX = 0.0f;
            float offY = 0.0f;
            if ((anchor & 2) != 0)
            {

                offX -= pFont.GetStringWidth(pstr);
            }
            else if ((anchor & 1) == 0)
            {
                offX -= pFont.GetStringWidth(pstr) >> 1;
            }
            if ((anchor & 16) != 0)
            {
                offY += pFont.getAscent();
            }
            else if (((anchor & 64) == 0) && ((anchor & 32) == 0))
            {
                offY += pFont.getAscent() >> 1;
            }

            pushMatrix();
            translate(offX, offY);
            for (int i = 0; i < pstr.Length; i++)
            {
                sCharData pData = pFont.FindCharData(pstr[i]);
                if (pData != null)
                {
                    drawSpriteGradient(pData.sprite, pData.drawOffset.x, -pData.drawOffset.y, 17, pGradient);
                    if (pData.charCode >= 32)
                    {
                        translate(pData.advance, 0);
                    }
                    if (i + 1 < pstr.Length)
                    {
                        UInt32 kernIndex = pFont.FindCharIndex(pstr[i + 1]);
                        translate(pData.kerning[kernIndex * 2], 0);
                    }
                }
                else
                {
                    //draw a question mark?!
                    pData = pFont.FindCharData((UInt32)'?');
                    if (pData != null)
                    {
                        drawSpriteGradient(pData.sprite, pData.drawOffset.x, -pData.drawOffset.y, 17, pGradient);
                        if (pData.charCode >= 32)
                        {
                            translate(pData.advance, 0);
                        }
                        if (i + 1 < pstr.Length)
                        {
                            UInt32 kernIndex = pFont.FindCharIndex(pstr[i + 1]);
                            translate(pData.kerning[kernIndex * 2], 0);
                        }
                    }
                }
            }
            popMatrix();
        }

        /// <summary>
        /// Swaps in the formatted text's font while drawing and restores the previous font at the
        /// end. Each line is aligned on its own width, starts at x = 0 and at the y stored in its
        /// position, and is drawn inside its own push and pop so one line's pen position does not
        /// carry into the next.
        /// </summary>
        public virtual void implDrawStringFormatted(UInt32 anchor, cFormatedText ft)
        {
            cFont oldFont = pFont;
            pFont = ft.getFont();

            int ss = ft.lines.Count;
            for (int j = 0; j < ss; j++)
            {
                float offX = 0.0f;
                float offY = 0.0f;
                // str() has to return a String; for any other type the as cast yields null and
                // ToCharArray throws.
                char[] pstr = ((ft.lines[j].str() as String)).ToCharArray();
                offY = ft.lines[j].getPosition().y;
                if ((anchor & 2) != 0)
                {

                    offX -= pFont.GetStringWidth(pstr);
                }
                else if ((anchor & 1) == 0)
                {
                    offX -= pFont.GetStringWidth(pstr) >> 1;
                }
                if ((anchor & 16) != 0)
                {
                    offY += pFont.getAscent();
                }
                else if (((anchor & 64) == 0) && ((anchor & 32) == 0))
                {
                    offY += pFont.getAscent() >> 1;
                }
                pushMatrix();
                translate(offX, offY);

                for (int i = 0; i < pstr.Length; i++)
                {


                    sCharData pData = pFont.FindCharData(pstr[i]);
                    if (pData != null)
                    {
                        drawSprite(pData.sprite, pData.drawOffset.x, -pData.drawOffset.y, 17);
                        if (pData.charCode >= 32)
                        {
                            translate(pData.advance, 0);
                        }
                        if (i + 1 < pstr.Length)
                        {
                            UInt32 kernIndex = pFont.FindCharIndex(pstr[i + 1]);
                            translate(pData.kerning[kernIndex * 2], 0);
                        }
                    }
                    else
                    {
                        //draw a question mark?!
                        pData = pFont.FindCharData((UInt32)'?');
                        if (pData != null)
                        {
                            drawSprite(pData.sprite, pData.drawOffset.x, -pData.drawOffset.y, 17);
                            if (pData.charCode >= 32)
                            {
                                translate(pData.advance, 0);
                            }
                            if (i + 1 < pstr.Length)
                            {
                                UInt32 kernIndex = pFont.FindCharIndex(pstr[i + 1]);
                                translate(pData.kerning[kernIndex * 2], 0);
                            }
                        }
                    }
                }
                popMatrix();
            }
            pFont = oldFont;
        }

        /// <summary>
        /// Gradient counterpart of implDrawStringFormatted. Characters missing from the font are
        /// skipped here, not replaced by '?'.
        /// </summary>
        public virtual void implDrawStringGradientFormatted(UInt32 anchor, cFormatedText ft, Microsoft.Xna.Framework.Color[] pGradient)
        {
            cFont oldFont = pFont;
            pFont = ft.getFont();

            int ss = ft.lines.Count;
            for (int j = 0; j < ss; j++)
            {
                float offX = 0.0f;
                float offY = 0.0f;
                char[] pstr = ((ft.lines[j].str() as String)).ToCharArray();
                offY = ft.lines[j].getPosition().y;
                if ((anchor & 2) != 0)
                {

                    offX -= pFont.GetStringWidth(pstr);
                }
                else if ((anchor & 1) == 0)
                {
                    offX -= pFont.GetStringWidth(pstr) >> 1;
                }
                if ((anchor & 16) != 0)
                {
                    offY += pFont.getAscent();
                }
                else if (((anchor & 64) == 0) && ((anchor & 32) == 0))
                {
                    offY += pFont.getAscent() >> 1;
                }


                pushMatrix();
                translate(offX, offY);
                for (int i = 0; i < pstr.Length; i++)
                {

                    sCharData pData = pFont.FindCharData(pstr[i]);
                    if (pData != null)
                    {
                        drawSpriteGradient(pData.sprite, pData.drawOffset.x, -pData.drawOffset.y, 17, pGradient);
                        if (pData.charCode >= 32)
                        {
                            translate(pData.advance, 0);
                        }

                        if (i + 1 < pstr.Length)
                        {
                            UInt32 kernIndex = pFont.FindCharIndex(pstr[i + 1]);
                            translate(pData.kerning[kernIndex * 2], 0);
                        }
                    }
                }
                popMatrix();
            }
            pFont = oldFont;
        }

        /// <summary>
        /// Draws each queued quad and empties the pool. The pool is first sorted with
        /// cSpriteProxy's default comparison. Pass one copies the corners of each active quad into
        /// pVerts. Pass two walks the pool in the same order, so the n-th active quad there is the
        /// n-th quad in the vertex buffer, and issues one draw call for each run of consecutive
        /// quads that share an image.
        /// </summary>
        public virtual void implFlush()
        {
            //Draw zsorted objects
            proxys.Sort();
            Texture2D currentTexture = null;
            int batchSize = 0;
            int checkBack = 0;

            int at;
            foreach (cSpriteProxy pSp in proxys)
            {
                if (pSp.bActive)
                {
                    for (at = 0; at < 4; at++)
                        pVerts[batchSize * 4 + at] = pSp.pVerts[at];
                    batchSize++;
                    checkBack++;
                }

            }
            if (batchSize > 0)
            {
                // The buffer is unbound before SetData because XNA does not allow writing to a
                // vertex buffer that is set on the device.
                cMainGame.get().GraphicsDevice.SetVertexBuffer(null);
                vertexBuffer.SetData(pVerts, 0, batchSize * 4 );
                cMainGame.get().GraphicsDevice.Indices = pIndicies;
                cMainGame.get().GraphicsDevice.SetVertexBuffer(vertexBuffer);

                

                batchSize = 0;
                checkBack = 0;
                int startPrim = 0;
                foreach (cSpriteProxy pSp in proxys)
                {
                    if (pSp.bActive)
                    {
                        if (batchSize == 0)
                        {
                            currentTexture = pSp.image;
                        }
                        else
                        {
                            if (currentTexture != pSp.image)
                            {
                                // A null image marks an untextured run. Texturing is turned off
                                // for that draw and back on after it, since the effect keeps its
                                // last setting.
                                if (currentTexture == null)
                                {
                                    be.TextureEnabled = false;
                                }
                                be.Texture = currentTexture;

                                be.CurrentTechnique.Passes[0].Apply();

                                // Draws the pending run with a base vertex of 4 × startPrim, so
                                // the index pattern that starts at 0 addresses this run's
                                // vertices. Example: 3 quads with image A followed by 2 with image
                                // B give one draw of 12 vertices and 6 triangles from base 0, then
                                // one of 8 vertices and 4 triangles from base 12.
                                cMainGame.get().GraphicsDevice.DrawIndexedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 4 * startPrim, 0, 4 * batchSize, 0, 2 * batchSize);
                                startPrim += batchSize;
                                batchSize = 0;
                                if (currentTexture == null)
                                {
                                    be.TextureEnabled = true;
                                }
                                currentTexture = pSp.image;

                            }
                        }
                        pSp.bActive = false;
                        pSp.image = null;


                        batchSize++;
                        checkBack++;
                        // Stops once sprInd quads have been handled.
                        if (checkBack >= sprInd)
                        {
                            break;
                        }
                    }
                }
                // The last run is still pending when the loop ends and is drawn here with the same
                // texture handling.
                if (batchSize > 0)
                {
                    if (currentTexture == null)
                    {
                        be.TextureEnabled = false;
                    }
                    be.Texture = currentTexture;

                    be.CurrentTechnique.Passes[0].Apply();

                    cMainGame.get().GraphicsDevice.DrawIndexedPrimitives(Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, 4 * startPrim, 0, 4 * batchSize, 0, 2 * batchSize);

                    if (currentTexture == null)
                    {
                        be.TextureEnabled = true;
                    }
                    
                    batchSize = 0;
                    

                }
                // The pool is empty again, so filling restarts at slot 0.
                sprInd = 0;
            }
        }
        /// <summary>
        /// Flushes only when the mode actually changes, so quads queued under the old mode are
        /// drawn before the switch.
        /// </summary>
        public virtual void implSetRenderMode(UInt32 mode)
        {
            if (mode != renderMode)
            {
                implFlush();
                renderMode = mode;
            }
        }
        /// <summary>
        /// Same flush-before-change rule, applied to the material's blend mode.
        /// </summary>
        public virtual void implSetBlendMode(UInt32 mode)
        {
            if (mode != material.getBlendMode())
            {
                implFlush();
                material.setBlendMode(mode);
            }
        }
        /// <summary>
        /// A clip change here only flushes the quads queued so far.
        /// </summary>
        public virtual void implSetClip(int x, int y, int width, int height)
        {
            flush();
        }
        public virtual void implClearClip()
        {
            flush();
        }

        enum eDrawMode
        {
            MODE_TRIANGLES,
            MODE_LINES
        }
        #endregion

    }

}
