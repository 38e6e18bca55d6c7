using System;
using System.Collections.Generic;
using System.Reflection;
using Gardatra;
using Xunit;

namespace Storm.Tests.Gardatra
{
    public class EngineRulesTests
    {
        private static void Near(float expected, float actual) { Assert.Equal(expected, actual, 3); }

        [Fact]
        public void VectorAndMatrixRotationsAgree()
        {
            cVec2f v = new cVec2f(1, 0).rotate((float)Math.PI / 2);
            Near(0, v.x);
            Near(1, v.y);

            cMatrix2f m = new cMatrix2f().setRotation(0.3f) * new cMatrix2f().setRotation(0.4f);
            cVec2f p = new cVec2f(2, 1);
            m.transformVec(ref p);
            cVec2f q = new cVec2f(2, 1).rotate(0.7f);
            Near(q.x, p.x);
            Near(q.y, p.y);
            Near((float)Math.Sqrt(5), p.getLength());

            cMatrix2f t = new cMatrix2f();
            m.transposeTo(ref t);
            Near(m.xa.y, t.ya.x);
        }

        // The 3x3 and 4x4 matrices keep their helpers to themselves: called here as their own code calls them.
        private static object[] Call(object target, string name, params object[] args)
        {
            MethodInfo method = Array.Find(target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                m => m.Name == name && m.GetParameters().Length == args.Length);
            method.Invoke(target, args);
            return args;
        }

        [Fact]
        public void MatrixHelpersWriteTheirResultIntoTheCallersValue()
        {
            object r = new cMatrix3f();
            Call(r, "setRotateZ", 0.5f);
            object t3 = Call(r, "transposeTo", new cMatrix3f())[0];
            Near((float)Math.Sin(0.5), ((cVec3f)typeof(cMatrix3f).GetField("ya", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(t3)).x);

            // scales by 2, 3 and 4, and moves by 5, 6 and 7
            cMatrix4f m = new cMatrix4f(new cVec4f(2, 0, 0, 0), new cVec4f(0, 3, 0, 0), new cVec4f(0, 0, 4, 0), new cVec4f(5, 6, 7, 1));
            cMatrix4f t = (cMatrix4f)Call(m, "transposeTo", new cMatrix4f())[0];
            Near(5, t.xa.w);
            cMatrix4f adj = (cMatrix4f)Call(m, "adjointTo", new cMatrix4f())[0];
            Near(12, adj.xa.x);
            Near(24, adj.wa.w);
            cVec3f v = (cVec3f)Call(m, "transformVector", new cVec3f(1, 1, 1))[0];
            Near(4, v.z);
            cVec4f p = (cVec4f)Call(m, "transform", new cVec4f(1, 1, 1, 1), new cVec4f())[1];
            Near(11, p.z);
        }

        [Fact]
        public void TriangulateCutsAConcavePolygonIntoItsArea()
        {
            // an L: 3x3 square less its upper right 2x2 corner, area 5
            List<cVec2f> l = new List<cVec2f> { new cVec2f(0, 0), new cVec2f(1, 0), new cVec2f(1, 2), new cVec2f(3, 2), new cVec2f(3, 3), new cVec2f(0, 3) };
            List<int> tris = new List<int>();

            Assert.True(Triangulate.triangulate(l, tris));
            Assert.Equal(3 * (l.Count - 2), tris.Count);
            float area = 0;
            for (int i = 0; i < tris.Count; i += 3)
                area += Math.Abs(cVec2f.Cross(l[tris[i + 1]] - l[tris[i]], l[tris[i + 2]] - l[tris[i]])) * 0.5f;
            Near(5, area);
            Assert.False(Triangulate.triangulate(new List<cVec2f> { new cVec2f(0, 0), new cVec2f(1, 0) }, new List<int>()));
        }

        [Fact]
        public void CollisionPolygonKnowsItsConcaveInside()
        {
            List<cVec2f> l = new List<cVec2f> { new cVec2f(0, 0), new cVec2f(1, 0), new cVec2f(1, 2), new cVec2f(3, 2), new cVec2f(3, 3), new cVec2f(0, 3) };
            cCollisionPoly2f poly = new cCollisionPoly2f(l, new cVec2f(10, 10), 1.0f);

            Assert.True(poly.isPointIn(new cVec2f(10.5f, 10.5f)));
            Assert.True(poly.isPointIn(new cVec2f(12.5f, 12.5f)));
            Assert.False(poly.isPointIn(new cVec2f(12.5f, 10.5f)));  // in the notch, inside the bounds
            Assert.False(poly.isPointIn(new cVec2f(20, 20)));
        }

        [Fact]
        public void ConvexZonesAndBoxesOverlapByTheirEdges()
        {
            cConvexPoly2f zone = new cConvexPoly2f(new List<cVec2f> { new cVec2f(0, 0), new cVec2f(2, 0), new cVec2f(2, 2), new cVec2f(0, 2) }, new cVec2f(0, 0));
            Assert.True(PrimitiveTests2f.IntersectPointConvexPoly(new cVec2f(1, 1), zone));
            Assert.False(PrimitiveTests2f.IntersectPointConvexPoly(new cVec2f(3, 1), zone));

            cOBox2f a = new cOBox2f(new cVec2f(0, 0), new cVec2f(1, 1), 0);
            cOBox2f turned = new cOBox2f(new cVec2f(2.2f, 0), new cVec2f(1, 1), (float)Math.PI / 4);
            cOBox2f far = new cOBox2f(new cVec2f(2.5f, 0), new cVec2f(1, 1), (float)Math.PI / 4);
            Assert.True(a.overlaps(turned));
            Assert.False(a.overlaps(far));
            Near(1.5f, PrimitiveTests2f.DistPointOBBox(a, new cVec2f(2.5f, 0)));
            Near(0, PrimitiveTests2f.DistPointOBBox(a, new cVec2f(0.5f, 0.5f)));
        }

        [Fact]
        public void FormattedTextWrapsALastWordThatEndsPastTheWidth()
        {
            cFont font = (cFont)Activator.CreateInstance(typeof(cFont), true);
            string chars = " abc";
            for (int i = 0; i < chars.Length; i++)
                font.m_pOrderedCharData[chars[i]] = new sCharData { index = (uint)i, charCode = chars[i], advance = 10, kerning = new sbyte[chars.Length * 2] };

            // "ab " is 30 wide, the last word "c" ends at 40
            List<string> lines = new cFormatedText(font, 35, "ab c").lines.ConvertAll(l => l.str());
            Assert.Equal(new[] { "ab ", "c" }, lines);
            Assert.Single(new cFormatedText(font, 45, "ab c").lines);
        }

        private class Owner
        {
            public readonly List<string> log = new List<string>();
            public int endResult;

            public cStateManager<Owner>.StateFunc State(string name)
            {
                return (action, param) =>
                {
                    log.Add(name + ":" + action + ":" + param);
                    return action == eStateAction.ACTION_END ? endResult : 0;
                };
            }
        }

        [Fact]
        public void StateManagerSwitchesOnTheNextUpdate()
        {
            Owner owner = new Owner();
            cStateManager<Owner> states = new cStateManager<Owner>(owner);
            var menu = owner.State("menu");
            states.gotoState(menu, 7);
            Assert.Empty(owner.log);

            states.update();
            Assert.Equal(new[] { "menu:ACTION_START:7", "menu:ACTION_UPDATE:7" }, owner.log);

            owner.log.Clear();
            states.gotoState(owner.State("options"));
            states.update();
            Assert.Equal(new[] { "menu:ACTION_END:0", "options:ACTION_START:0", "options:ACTION_UPDATE:0" }, owner.log);
        }

        [Fact]
        public void StateManagerKeepsAStateThatRefusesToEndAndPopsBack()
        {
            Owner owner = new Owner();
            cStateManager<Owner> states = new cStateManager<Owner>(owner);
            var menu = owner.State("menu");
            states.gotoState(menu);
            states.update();

            owner.endResult = 1;
            states.gotoState(owner.State("game"));
            states.update();
            Assert.Same(menu, states.getCurState());

            owner.endResult = 0;
            states.update();
            Assert.NotSame(menu, states.getCurState());

            states.pushState(menu, 3);
            owner.log.Clear();
            states.popState();
            Assert.Same(menu, states.getCurState());
            Assert.Equal(new[] { "game:ACTION_END:0", "menu:ACTION_START:3" }, owner.log);
        }
    }
}
