// Stand-in for Box2D.XNA's World (with its ray-cast callback): steps an Aether.Physics2D world.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using A = nkast.Aether.Physics2D;

namespace Box2D.XNA
{
    public delegate float RayCastCallback(Fixture fixture, Vector2 point, Vector2 normal, float fraction);

    public class World
    {
        internal readonly A.Dynamics.World world;
        private readonly ConditionalWeakTable<A.Dynamics.Contacts.Contact, Contact> contacts = new ConditionalWeakTable<A.Dynamics.Contacts.Contact, Contact>();

        public IContactListener ContactListener;
        public IContactFilter ContactFilter;

        public World(Vector2 gravity, bool doSleep)
        {
            world = new A.Dynamics.World(gravity);
            A.Settings.AllowSleep = doSleep;
            world.ContactManager.BeginContact = c => { if (ContactListener != null) ContactListener.BeginContact(Wrap(c)); return true; };
            world.ContactManager.EndContact = c => { if (ContactListener != null) ContactListener.EndContact(Wrap(c)); };
            world.ContactManager.PreSolve = (A.Dynamics.Contacts.Contact c, ref A.Collision.Manifold old) =>
            {
                if (ContactListener != null) ContactListener.PreSolve(Wrap(c), new Manifold(old));
            };
            world.ContactManager.ContactFilter = (a, b) => ContactFilter == null || ContactFilter.ShouldCollide((Fixture)a.Tag, (Fixture)b.Tag);
        }

        private Contact Wrap(A.Dynamics.Contacts.Contact c)
        {
            return contacts.GetValue(c, x => new Contact(x));
        }

        public Vector2 Gravity
        {
            get { return world.Gravity; }
            set { world.Gravity = value; }
        }

        public bool ContinuousPhysics
        {
            get { return A.Settings.ContinuousPhysics; }
            set { A.Settings.ContinuousPhysics = value; }
        }

        public Body CreateBody(BodyDef def)
        {
            return new Body(world.CreateBody(def.position, def.angle, (A.Dynamics.BodyType)def.type));
        }

        public void DestroyBody(Body body)
        {
            world.Remove(body.body);
        }

        public Joint CreateJoint(JointDef def)
        {
            Joint joint = def.Create();
            joint.joint.CollideConnected = def.collideConnected;
            world.Add(joint.joint);
            return joint;
        }

        public void Step(float dt, int velocityIterations, int positionIterations)
        {
            A.Dynamics.SolverIterations iterations = new A.Dynamics.SolverIterations
            {
                VelocityIterations = velocityIterations,
                PositionIterations = positionIterations,
                TOIVelocityIterations = velocityIterations,
                TOIPositionIterations = A.Settings.TOIPositionIterations,
                AutoClearForces = true
            };
            world.Step(dt, ref iterations);
        }

        public void RayCast(RayCastCallback callback, Vector2 point1, Vector2 point2)
        {
            world.RayCast((f, p, n, fraction) => callback((Fixture)f.Tag, p, n, fraction), point1, point2);
        }
    }
}
