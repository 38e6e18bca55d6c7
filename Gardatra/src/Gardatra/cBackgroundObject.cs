/*
 * Draws a horizontally repeating, scrolling background layer whose settings come from game-object
 * properties. It plays a scene and wraps a progress value within the width of that scene's "bound"
 * rectangle. update advances progress by a constant speed plus the camera's x movement times
 * parallax. draw centres on screen, applies the view scale and Z depth, and draws the scene up to
 * three times, at -progress and one width to either side, so the layer has no gaps.
 */
namespace Gardatra
{
    class cBackgroundObject : cLogicController
    {
          cGlaControllerScene      scene;
        int			drawHeight;
        float		parallax;
        float		scrollSpeed;
        float		yOffset;
        float		progress;
        float		backgroundWidth;

	    public cBackgroundObject(cGlaElementGameObj pData) 
        {
            drawHeight = pData.getPropInt("Depth");
            parallax = pData.getPropFloat("Parallax");
            scrollSpeed = pData.getPropFloat("Speed");
            yOffset = pData.getPropFloat("YOffset");

            progress = 0.0f;

            scene = new cGlaControllerScene(null, pData.getPropRefScene("scene"));
            scene.playAnimation(true);

            // The tile width is the x scale of the scene's "bound" rectangle. Progress wraps by
            // this value, and the neighbouring copies are drawn this far away.
            backgroundWidth = scene.getRectangle("bound").getScale().x;
        }

	   ~cBackgroundObject() { scene = null; }

	    public override void update(float dt) 
        {
            float parallaxOffset = getGame().getViewPosDelta().x * Globals.world2Gfx;

            progress += scrollSpeed;
            progress += parallaxOffset * parallax;

            // Keeps progress within 0..backgroundWidth. With a width of 1024, 1030 becomes 6 and
            // -10 becomes 1014.
            while(progress < 0.0f)
                progress += backgroundWidth;
            while(progress > backgroundWidth)
                progress -= backgroundWidth;            
        }

	    public override void draw(cGfx2D gfx)
        {
            gfx.pushMatrix();

            gfx.translate(GardatraSystem.GetScreenWidth() * 0.5f, GardatraSystem.GetScreenHeight() * 0.5f);

            cVec2f pos = getGame().getViewPos() * Globals.world2Gfx;
            // The vertical offset is applied to the view y before it is multiplied by parallax
            // below.
            pos.y -= yOffset;
            gfx.scale(getGame().getViewScale(), getGame().getViewScale());
            // This is half the screen width in unscaled scene units, used to test whether each
            // copy overlaps the view.
            float halfWidth = GardatraSystem.GetScreenWidth() * 0.5f / getGame().getViewScale();

            float xPos = -progress;

            gfx.pushZ();
            {
                gfx.translateZ(drawHeight);

                int drawCount = 0;
                // Each copy is drawn only when it can overlap the view. With width 1024, halfWidth
                // 240 and progress 100, xPos is -100. The main copy and the left copy (at -1124)
                // are drawn, and the right copy is skipped because -100 is not below -784.
                if (xPos > -backgroundWidth - halfWidth && xPos < halfWidth * 2.0f)
                {
                    drawCount++;

                    gfx.pushMatrix();
                    gfx.translate(xPos, -pos.y * parallax);
                    scene.draw(gfx);
                    gfx.popMatrix();
                }

                if (xPos > -halfWidth)
                {
                    drawCount++;

                    gfx.pushMatrix();
                    gfx.translate(xPos - backgroundWidth, -pos.y * parallax);
                    scene.draw(gfx);
                    gfx.popMatrix();
                }

                if (xPos < -(backgroundWidth - halfWidth))
                {
                    drawCount++;

                    gfx.pushMatrix();
                    gfx.translate(xPos + backgroundWidth, -pos.y * parallax);
                    scene.draw(gfx);
                    gfx.popMatrix();
                }
            }
            gfx.popZ();

            gfx.popMatrix();
        }

        public cGlaControllerScene getScene() { return scene; }
    }
}
