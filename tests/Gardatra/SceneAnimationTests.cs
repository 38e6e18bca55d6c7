using Gardatra;
using Xunit;

namespace Storm.Tests.Gardatra
{
    public class SceneAnimationTests
    {
        private static cGlaControllerScene Scene(int frames, float fps)
        {
            cGlaScene src = new cGlaScene();
            src.numFrames = frames;
            src.fps = fps;
            return new cGlaControllerScene(null, src);
        }

        [Fact]
        public void APlayThatDoesNotLoopStopsOnTheLastFrame()
        {
            cGlaControllerScene scene = Scene(3, 30);
            scene.playAnimation(false);
            for (int i = 0; i < 5; i++)
                scene.updateAnimation();

            Assert.False(scene.isAnimating());
            Assert.Equal(2, scene.getFrame());
        }

        [Fact]
        public void ASlowSceneReplaysAfterItsFirstPlay()
        {
            cGlaControllerScene scene = Scene(2, 15);  // half speed: the fractional counter
            scene.playAnimation(false);
            for (int i = 0; i < 10; i++)
                scene.updateAnimation();
            Assert.False(scene.isAnimating());

            scene.resetAnimation();
            scene.playAnimation(false);
            scene.updateAnimation();
            Assert.True(scene.isAnimating());
            Assert.Equal(0, scene.getFrame());
        }

        [Fact]
        public void ARectangleGrownToAPointAboveLeftKeepsItsFarEdges()
        {
            cRect2i r = new cRect2i(10, 10, 5, 5);
            r.addPoint(0, 0);

            Assert.Equal(0, r.x);
            Assert.Equal(0, r.y);
            Assert.Equal(15, r.width);
            Assert.Equal(15, r.height);
        }
    }
}
