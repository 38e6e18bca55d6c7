// Stand-in for Box2D.XNA's contacts (Contact, Manifold, WorldManifold, Collision.GetPointStates, PointState, FixedArray2, the listener and filter interfaces), over Aether.Physics2D contacts.
using Microsoft.Xna.Framework;
using A = nkast.Aether.Physics2D;

namespace Box2D.XNA
{
    public interface IContactListener
    {
        void BeginContact(Contact contact);
        void EndContact(Contact contact);
        void PreSolve(Contact contact, Manifold oldManifold);
    }

    public interface IContactFilter
    {
        bool ShouldCollide(Fixture fixtureA, Fixture fixtureB);
    }

    public enum PointState { Null, Add, Persist, Remove }

    public struct FixedArray2<T>
    {
        private T value0, value1;

        public T this[int index]
        {
            get { return index == 0 ? value0 : value1; }
            set { if (index == 0) value0 = value; else value1 = value; }
        }
    }

    public struct Manifold
    {
        internal A.Collision.Manifold manifold;

        internal Manifold(A.Collision.Manifold m) { manifold = m; }

        public int _pointCount { get { return manifold.PointCount; } }
    }

    public struct WorldManifold
    {
        public Vector2 _normal;
        public FixedArray2<Vector2> _points;
    }

    public static class Collision
    {
        public static void GetPointStates(out FixedArray2<PointState> state1, out FixedArray2<PointState> state2, ref Manifold manifold1, ref Manifold manifold2)
        {
            A.Common.FixedArray2<A.Collision.PointState> s1, s2;
            A.Collision.Collision.GetPointStates(out s1, out s2, ref manifold1.manifold, ref manifold2.manifold);
            state1 = new FixedArray2<PointState>();
            state2 = new FixedArray2<PointState>();
            for (int i = 0; i < 2; i++)
            {
                state1[i] = (PointState)s1[i];
                state2[i] = (PointState)s2[i];
            }
        }
    }

    public class Contact
    {
        internal readonly A.Dynamics.Contacts.Contact contact;

        internal Contact(A.Dynamics.Contacts.Contact c) { contact = c; }

        public Fixture GetFixtureA() { return (Fixture)contact.FixtureA.Tag; }
        public Fixture GetFixtureB() { return (Fixture)contact.FixtureB.Tag; }

        public void GetManifold(out Manifold manifold)
        {
            manifold = new Manifold(contact.Manifold);
        }

        public void GetWorldManifold(out WorldManifold worldManifold)
        {
            Vector2 normal;
            A.Common.FixedArray2<Vector2> points;
            contact.GetWorldManifold(out normal, out points);
            worldManifold._normal = normal;
            worldManifold._points = new FixedArray2<Vector2>();
            worldManifold._points[0] = points[0];
            worldManifold._points[1] = points[1];
        }
    }
}
