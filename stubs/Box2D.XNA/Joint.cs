// Stand-in for Box2D.XNA's joints (Joint, JointEdge, JointType, the joint definitions and the revolute, line, pulley, distance, weld and mouse joints), over Aether.Physics2D joints.
using Microsoft.Xna.Framework;
using A = nkast.Aether.Physics2D;
using AJ = nkast.Aether.Physics2D.Dynamics.Joints;

namespace Box2D.XNA
{
    public enum JointType { Unknown, Revolute, Prismatic, Distance, Pulley, Mouse, Gear, Line, Weld, Friction }

    public class JointEdge
    {
        private readonly AJ.JointEdge edge;

        private JointEdge(AJ.JointEdge e) { edge = e; }

        internal static JointEdge Of(AJ.JointEdge e) { return e == null ? null : new JointEdge(e); }

        public Joint Joint { get { return (Joint)edge.Joint.Tag; } }
        public JointEdge Next { get { return Of(edge.Next); } }
    }

    public abstract class Joint
    {
        internal readonly AJ.Joint joint;

        internal Joint(AJ.Joint j)
        {
            joint = j;
            joint.Tag = this;
        }

        public abstract JointType JointType { get; }
        public Body GetBodyA() { return (Body)joint.BodyA.Tag; }
        public Body GetBodyB() { return (Body)joint.BodyB.Tag; }
        public Vector2 GetAnchorA() { return joint.WorldAnchorA; }
        public Vector2 GetAnchorB() { return joint.WorldAnchorB; }
        public bool IsActive() { return joint.Enabled && joint.BodyA.Enabled && (joint.BodyB == null || joint.BodyB.Enabled); }
    }

    public abstract class JointDef
    {
        public Body bodyA;
        public Body bodyB;
        public bool collideConnected;

        internal abstract Joint Create();
    }

    public class RevoluteJoint : Joint
    {
        private readonly AJ.RevoluteJoint revolute;

        internal RevoluteJoint(AJ.RevoluteJoint j) : base(j) { revolute = j; }

        public override JointType JointType { get { return JointType.Revolute; } }
        public float GetJointAngle() { return revolute.JointAngle; }
        public float GetMotorSpeed() { return revolute.MotorSpeed; }
        public void SetMotorSpeed(float speed) { revolute.MotorSpeed = speed; }
    }

    public class RevoluteJointDef : JointDef
    {
        private Vector2 anchor;
        public bool enableMotor;
        public float maxMotorTorque;
        public float motorSpeed;
        public bool enableLimit;
        public float lowerAngle;
        public float upperAngle;

        public void Initialize(Body bA, Body bB, Vector2 worldAnchor)
        {
            bodyA = bA;
            bodyB = bB;
            anchor = worldAnchor;
        }

        internal override Joint Create()
        {
            AJ.RevoluteJoint j = new AJ.RevoluteJoint(bodyA.body, bodyB.body, anchor, true);
            j.MotorEnabled = enableMotor;
            j.MaxMotorTorque = maxMotorTorque;
            j.MotorSpeed = motorSpeed;
            j.SetLimits(lowerAngle, upperAngle);
            j.LimitEnabled = enableLimit;
            return new RevoluteJoint(j);
        }
    }

    // The line joint moves along its axis; Aether's prismatic joint does that, and also keeps the two bodies' angle.
    public class LineJoint : Joint
    {
        private readonly AJ.PrismaticJoint prismatic;

        internal LineJoint(AJ.PrismaticJoint j) : base(j) { prismatic = j; }

        public override JointType JointType { get { return JointType.Line; } }
        public float GetJointTranslation() { return prismatic.JointTranslation; }
        public void SetMotorSpeed(float speed) { prismatic.MotorSpeed = speed; }
    }

    public class LineJointDef : JointDef
    {
        private Vector2 anchor;
        private Vector2 axis;
        public bool enableMotor;
        public float maxMotorForce;
        public float motorSpeed;
        public bool enableLimit;
        public float lowerTranslation;
        public float upperTranslation;

        public void Initialize(Body bA, Body bB, Vector2 worldAnchor, Vector2 worldAxis)
        {
            bodyA = bA;
            bodyB = bB;
            anchor = worldAnchor;
            axis = worldAxis;
        }

        internal override Joint Create()
        {
            AJ.PrismaticJoint j = new AJ.PrismaticJoint(bodyA.body, bodyB.body, anchor, axis, true);
            j.MotorEnabled = enableMotor;
            j.MaxMotorForce = maxMotorForce;
            j.MotorSpeed = motorSpeed;
            j.SetLimits(lowerTranslation, upperTranslation);
            j.LimitEnabled = enableLimit;
            return new LineJoint(j);
        }
    }

    public class PulleyJoint : Joint
    {
        private readonly AJ.PulleyJoint pulley;

        internal PulleyJoint(AJ.PulleyJoint j) : base(j) { pulley = j; }

        public override JointType JointType { get { return JointType.Pulley; } }
        public float GetLength1() { return pulley.CurrentLengthA; }
        public float GetLength2() { return pulley.CurrentLengthB; }
    }

    // Aether's pulley has no maximum lengths: maxLengthA/B are kept and not enforced.
    public class PulleyJointDef : JointDef
    {
        private Vector2 groundA, groundB, anchorA, anchorB;
        private float ratio;
        public float maxLengthA;
        public float maxLengthB;

        public void Initialize(Body bA, Body bB, Vector2 groundAnchorA, Vector2 groundAnchorB, Vector2 worldAnchorA, Vector2 worldAnchorB, float r)
        {
            bodyA = bA;
            bodyB = bB;
            groundA = groundAnchorA;
            groundB = groundAnchorB;
            anchorA = worldAnchorA;
            anchorB = worldAnchorB;
            ratio = r;
        }

        internal override Joint Create()
        {
            return new PulleyJoint(new AJ.PulleyJoint(bodyA.body, bodyB.body, anchorA, anchorB, groundA, groundB, ratio, true));
        }
    }

    public class DistanceJoint : Joint
    {
        internal DistanceJoint(AJ.DistanceJoint j) : base(j) { }

        public override JointType JointType { get { return JointType.Distance; } }
    }

    public class DistanceJointDef : JointDef
    {
        private Vector2 anchorA, anchorB;
        public float frequencyHz;
        public float dampingRatio;

        public void Initialize(Body bA, Body bB, Vector2 worldAnchorA, Vector2 worldAnchorB)
        {
            bodyA = bA;
            bodyB = bB;
            anchorA = worldAnchorA;
            anchorB = worldAnchorB;
        }

        internal override Joint Create()
        {
            AJ.DistanceJoint j = new AJ.DistanceJoint(bodyA.body, bodyB.body, anchorA, anchorB, true);
            j.Frequency = frequencyHz;
            j.DampingRatio = dampingRatio;
            return new DistanceJoint(j);
        }
    }

    public class WeldJoint : Joint
    {
        internal WeldJoint(AJ.WeldJoint j) : base(j) { }

        public override JointType JointType { get { return JointType.Weld; } }
    }

    public class WeldJointDef : JointDef
    {
        private Vector2 anchor;

        public void Initialize(Body bA, Body bB, Vector2 worldAnchor)
        {
            bodyA = bA;
            bodyB = bB;
            anchor = worldAnchor;
        }

        internal override Joint Create()
        {
            return new WeldJoint(new AJ.WeldJoint(bodyA.body, bodyB.body, anchor, anchor, true));
        }
    }

    public class MouseJoint : Joint
    {
        private readonly AJ.FixedMouseJoint mouse;

        internal MouseJoint(AJ.FixedMouseJoint j) : base(j) { mouse = j; }

        public override JointType JointType { get { return JointType.Mouse; } }
        public void SetTarget(Vector2 target) { mouse.WorldAnchorB = target; }
    }

    public class MouseJointDef : JointDef
    {
        public Vector2 target;
        public float maxForce;
        public float frequencyHz = 5.0f;
        public float dampingRatio = 0.7f;

        internal override Joint Create()
        {
            AJ.FixedMouseJoint j = new AJ.FixedMouseJoint(bodyB.body, target);
            j.MaxForce = maxForce;
            j.Frequency = frequencyHz;
            j.DampingRatio = dampingRatio;
            return new MouseJoint(j);
        }
    }
}
