// Stand-in for Box2D.XNA's Body, BodyDef, BodyType, MassData, Transform and Mat22, over an Aether.Physics2D body.
using Microsoft.Xna.Framework;
using A = nkast.Aether.Physics2D;

namespace Box2D.XNA
{
    public enum BodyType { Static, Kinematic, Dynamic }

    public class BodyDef
    {
        public BodyType type = BodyType.Static;
        public Vector2 position;
        public float angle;
    }

    public struct MassData
    {
        public float mass;
        public Vector2 center;
        public float I;
    }

    public struct Mat22
    {
        public Vector2 col1;
        public Vector2 col2;
    }

    public struct Transform
    {
        public Vector2 Position;
        public Mat22 R;
    }

    public class Body
    {
        internal readonly A.Dynamics.Body body;
        private object userData;

        internal Body(A.Dynamics.Body b)
        {
            body = b;
            body.Tag = this;
        }

        public Fixture CreateFixture(FixtureDef def)
        {
            A.Dynamics.Fixture f = body.CreateFixture(def.shape.Create(def.density));
            f.Friction = def.friction;
            f.Restitution = def.restitution;
            f.CollisionCategories = (A.Dynamics.Category)def.filter.categoryBits;
            f.CollidesWith = (A.Dynamics.Category)def.filter.maskBits;
            f.CollisionGroup = def.filter.groupIndex;
            return new Fixture(f);
        }

        public new BodyType GetType() { return (BodyType)body.BodyType; }
        public void SetUserData(object data) { userData = data; }
        public object GetUserData() { return userData; }
        public void SetActive(bool flag) { body.Enabled = flag; }
        public void SetAwake(bool flag) { body.Awake = flag; }
        public void SetBullet(bool flag) { body.IsBullet = flag; }
        public void SetFixedRotation(bool flag) { body.FixedRotation = flag; }
        public void SetLinearDamping(float v) { body.LinearDamping = v; }
        public void SetAngularDamping(float v) { body.AngularDamping = v; }
        public Vector2 GetLinearVelocity() { return body.LinearVelocity; }
        public void SetLinearVelocity(Vector2 v) { body.LinearVelocity = v; }
        public float GetAngularVelocity() { return body.AngularVelocity; }
        public void SetAngularVelocity(float w) { body.AngularVelocity = w; }
        public Vector2 GetPosition() { return body.Position; }
        public float GetAngle() { return body.Rotation; }
        public Vector2 GetWorldCenter() { return body.WorldCenter; }
        public float GetMass() { return body.Mass; }
        public void SetTransform(Vector2 position, float angle) { body.SetTransform(position, angle); }
        public void ApplyForce(Vector2 force, Vector2 point) { body.ApplyForce(force, point); }
        public void ApplyLinearImpulse(Vector2 impulse, Vector2 point) { body.ApplyLinearImpulse(impulse, point); }
        public Vector2 GetWorldPoint(Vector2 localPoint) { return body.GetWorldPoint(localPoint); }
        public Vector2 GetWorldVector(Vector2 localVector) { return body.GetWorldVector(localVector); }
        public Vector2 GetLinearVelocityFromWorldPoint(Vector2 worldPoint) { return body.GetLinearVelocityFromWorldPoint(worldPoint); }

        public void GetTransform(out Transform xf)
        {
            float c = (float)System.Math.Cos(body.Rotation), s = (float)System.Math.Sin(body.Rotation);
            xf.Position = body.Position;
            xf.R.col1 = new Vector2(c, s);
            xf.R.col2 = new Vector2(-s, c);
        }

        public void GetMassData(out MassData data)
        {
            data.mass = body.Mass;
            data.center = body.LocalCenter;
            data.I = body.Inertia;
        }

        public void SetMassData(ref MassData data)
        {
            body.Mass = data.mass;
            body.LocalCenter = data.center;
            body.Inertia = data.I;
        }

        public JointEdge GetJointList()
        {
            return JointEdge.Of(body.JointList);
        }
    }
}
