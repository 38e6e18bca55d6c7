// Stand-in for Box2D.XNA's Fixture, FixtureDef, Filter and shapes (PolygonShape, CircleShape), over Aether.Physics2D fixtures.
using Microsoft.Xna.Framework;
using A = nkast.Aether.Physics2D;

namespace Box2D.XNA
{
    public struct Filter
    {
        public ushort categoryBits;
        public ushort maskBits;
        public short groupIndex;
    }

    public class FixtureDef
    {
        public Shape shape;
        public float density;
        public float friction = 0.2f;
        public float restitution;
        public Filter filter = new Filter { categoryBits = 0x0001, maskBits = 0xFFFF };
    }

    public abstract class Shape
    {
        internal abstract A.Collision.Shapes.Shape Create(float density);
    }

    public class PolygonShape : Shape
    {
        private Vector2[] vertices;

        public void Set(Vector2[] points, int count)
        {
            vertices = new Vector2[count];
            System.Array.Copy(points, vertices, count);
        }

        internal override A.Collision.Shapes.Shape Create(float density)
        {
            return new A.Collision.Shapes.PolygonShape(new A.Common.Vertices(vertices), density);
        }
    }

    public class CircleShape : Shape
    {
        public float _radius;
        public Vector2 _p;

        internal override A.Collision.Shapes.Shape Create(float density)
        {
            return new A.Collision.Shapes.CircleShape(_radius, density) { Position = _p };
        }
    }

    public class Fixture
    {
        internal readonly A.Dynamics.Fixture fixture;

        internal Fixture(A.Dynamics.Fixture f)
        {
            fixture = f;
            fixture.Tag = this;
        }

        public Body GetBody() { return (Body)fixture.Body.Tag; }
        public float GetFriction() { return fixture.Friction; }
        public float GetRestitution() { return fixture.Restitution; }

        public void GetFilterData(out Filter filter)
        {
            filter.categoryBits = (ushort)fixture.CollisionCategories;
            filter.maskBits = (ushort)fixture.CollidesWith;
            filter.groupIndex = fixture.CollisionGroup;
        }
    }
}
