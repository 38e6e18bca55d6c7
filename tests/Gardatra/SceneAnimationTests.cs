using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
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

        // The game reads its files through the title container, which takes paths under the program's folder.
        private static string WriteContent(string name, byte[] data)
        {
            File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, name), data);
            return name;
        }

        private static void WriteString8(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            foreach (char c in s) w.Write((byte)c);
        }

        [Fact]
        public void AClippedSpriteTurnsTheWayAPlainSpriteDoes()
        {
            MemoryStream data = new MemoryStream();
            BinaryWriter w = new BinaryWriter(data);
            w.Write((ushort)2); w.Write((ushort)0); w.Write(0u);  // version 2, no templates
            w.Write((ushort)0);
            w.Write((ushort)1); w.Write(0u); WriteString8(w, "scene");
            w.Write((ushort)0); WriteString8(w, ""); w.Write((short)1); w.Write((ushort)0);
            w.Write((short)2);
            foreach (byte type in new byte[] { 1, 9 })  // a sprite and a clipped sprite, each turned 30 degrees at frame 0
            {
                w.Write(type); WriteString8(w, "s" + type);
                w.Write((ushort)0); w.Write((ushort)0);
                w.Write((ushort)1); w.Write(0); w.Write(30f);
                for (int track = 0; track < (type == 9 ? 6 : 4); track++) w.Write((ushort)0);
            }
            string path = WriteContent("clipped-sprite.cgla", data.ToArray());
            try
            {
                cGlaScene scene = cGlaSet.load(path, 0).findScene("scene");
                float plain = ((cGlaElementSprite)scene.findElement("s1")).getRotation(0);
                Assert.Equal(-30f, plain);
                Assert.Equal(plain, ((cGlaElementSprite)scene.findElement("s9")).getRotation(0));
            }
            finally
            {
                File.Delete(Path.Combine(AppContext.BaseDirectory, path));
            }
        }

        [Fact]
        public void AMultiSpriteCentresEachSpriteInItsPlace()
        {
            // two sprites side by side, 10 and 20 wide, found already loaded in the current resource set
            cSpriteSet sprites = (cSpriteSet)RuntimeHelpers.GetUninitializedObject(typeof(cSpriteSet));
            cResourceSet set = (cResourceSet)RuntimeHelpers.GetUninitializedObject(typeof(cResourceSet));
            GC.SuppressFinalize(sprites);
            GC.SuppressFinalize(set);
            typeof(cSpriteSet).GetField("mapPathSprite", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(sprites,
                new Dictionary<string, cSprite> { { "a", new cSprite(null, 0, 0, 10, 10) }, { "b", new cSprite(null, 0, 0, 20, 10) } });
            typeof(cResourceSet).GetField("pSpriteSet", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(set, sprites);
            FieldInfo current = typeof(cResourceSet).GetField("pCurrentResSet", BindingFlags.Static | BindingFlags.NonPublic);
            object before = current.GetValue(null);
            current.SetValue(null, set);
            string path = WriteContent("multi-sprite.txt", System.Text.Encoding.ASCII.GetBytes("30\n10\n2\n1\na\nb\n"));
            try
            {
                object multi = typeof(cMultiSprite).GetMethod("load", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { path });
                List<cVec2f> offsets = (List<cVec2f>)typeof(cMultiSprite).GetField("offsets", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(multi);
                Assert.Equal(new[] { -10f, 0f, 5f, 0f }, new[] { offsets[0].x, offsets[0].y, offsets[1].x, offsets[1].y });
            }
            finally
            {
                current.SetValue(null, before);
                File.Delete(Path.Combine(AppContext.BaseDirectory, path));
            }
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
