/*
 * Wraps a Box2D body for one cGameObj. setOwner registers the controller with the game on gaining
 * an owner, and unregisters it and destroys the body on losing one. Each update copies the body's
 * velocity, facing direction and transform into the owner. Body and fixtures come from
 * setupAsDynamicBody or setupAsStaticBody followed by the addCollision methods, and most members
 * use phBody without a null check, so a setup call must come first. Local/world conversions use
 * the owner's position and rotation.
 */
namespace Gardatra
{

    using Box2D.XNA;
    using Microsoft.Xna.Framework;

    class cRigidBodyController : cController
    {
        protected float lastAccel;
        /// <summary>
        /// Linear velocity cached at the last update or transform call, not read live.
        /// </summary>
        protected cVec2f velocity;
        protected Body phBody;
        /// <summary>
        /// Second column of the body's rotation matrix, refreshed whenever the angle may have
        /// changed.
        /// </summary>
        protected cVec2f directionVector;
        protected cOBox2f worldBounds;

        public cRigidBodyController()
        {
            velocity = new cVec2f();
            phBody = null;
        }

        ~cRigidBodyController()
        {
            phBody = null;
            worldBounds = null;
        }

        /// <summary>
        /// Reactivates the body and stops its motion, undoing the deactivation done by
        /// cGameObj.deleteThis.
        /// </summary>
        public virtual void reset()
        {
            if (phBody != null)
            {
                phBody.SetActive(true);
                phBody.SetLinearVelocity(Vector2.Zero);
                phBody.SetAngularVelocity(0.0f);
            }
        }

        /// <summary>
        /// Needs both a body and an owner; writes the body's position and angle into the owner
        /// through setTransformFromPhysic.
        /// </summary>
        public override void update(float dt)
        {
            velocity = new cVec2f(phBody.GetLinearVelocity());
            Transform xf;
            phBody.GetTransform(out xf);
            directionVector = new cVec2f(xf.R.col2);
            pGameObj.setTransformFromPhysic(new cVec2f(phBody.GetPosition()), phBody.GetAngle());
        }

        public override void draw(cGfx2D gfx)
        {

        }
        /// <summary>
        /// Compares the old and new owner so registration happens only on the null-to-owner change
        /// and removal only on the owner-to-null change. Swapping directly between two owners does
        /// neither.
        /// </summary>
        public override void setOwner(cGameObj obj)
        {
            cGameObj old = pGameObj;
            base.setOwner(obj);
            if (pGameObj != null && old == null)
                pGameObj.getGame().addRigidBodyController(this);
            else if (pGameObj == null && old != null)
            {
                old.getGame().removeRigidBodyController(this);
                if (phBody != null)
                {
                    // The body is destroyed in the old owner's physics world, so after losing its
                    // owner the controller cannot be used again without a new setup call.
                    old.getGame().getPhWorld().DestroyBody(phBody);
                    phBody = null;
                }
            }
        }

        /// <summary>
        /// Uses the owner's stored transform, which matches the body as of the last update.
        /// </summary>
        public cVec2f posToWorld(cVec2f localPos)
        {
            cVec2f temp = new cVec2f(localPos);
            temp.rotate(pGameObj.getRotation());
            temp += pGameObj.getPosition();
            return temp;
        }

        public cVec2f posToLocal(cVec2f worldPos)
        {
            cVec2f temp = new cVec2f(worldPos);
            temp -= pGameObj.getPosition();
            temp.rotate(-pGameObj.getRotation());
            return temp;
        }

        public cVec2f vecToWorld(cVec2f localVec)
        {
            cVec2f temp = new cVec2f(localVec);
            temp.rotate(pGameObj.getRotation());
            return temp;
        }

        public cVec2f vecToLocal(cVec2f worldVec)
        {
            cVec2f temp = new cVec2f(worldVec);
            temp.rotate(-pGameObj.getRotation());
            return temp;
        }

        public void addForceWorld(cVec2f worldPos, cVec2f worldForce)
        {
            phBody.ApplyForce(worldForce.vec2(), worldPos.vec2());
        }

        public void addImpulseWorld(cVec2f worldPos, cVec2f worldForce)
        {
            phBody.ApplyLinearImpulse(worldForce.vec2(), worldPos.vec2());
        }

        public void addForceLocal(cVec2f localPos, cVec2f localForce)
        {
            phBody.ApplyForce(vecToWorld(localForce).vec2(), posToWorld(localPos).vec2());
        }

        public cVec2f getVelocityFromWorldPos(cVec2f worldPos)
        {
            return new cVec2f(phBody.GetLinearVelocityFromWorldPoint(worldPos.vec2()));
        }

        public cVec2f getDirectionVector()
        {
            return directionVector;
        }

        /// <summary>
        /// In Box2D, putting a body to sleep clears its velocities and forces, so the sleep and
        /// wake pair stops any motion and keeps the body simulated at its new transform.
        /// </summary>
        public void setTransform(cVec2f pos, float r)
        {
            phBody.SetTransform(pos.vec2(), r);
            phBody.SetAwake(false);
            phBody.SetAwake(true);
            Transform xf;
            phBody.GetTransform(out xf);
            directionVector = new cVec2f(xf.R.col2);
        }

        public void setRotation(float r)
        {
            phBody.SetTransform(phBody.GetPosition(), r);
            Transform xf;
            phBody.GetTransform(out xf);
            directionVector = new cVec2f(xf.R.col2);
        }

        /// <summary>
        /// The angle is unchanged, so directionVector needs no refresh here.
        /// </summary>
        public void setPosition(cVec2f pos)
        {
            phBody.SetTransform(pos.vec2(), phBody.GetAngle());
        }

        public void setBullet(bool b)
        {
            phBody.SetBullet(b);
        }

        public void setLinearVelocity(cVec2f v)
        {
            phBody.SetLinearVelocity(v.vec2());
        }

        /// <summary>
        /// Returns a copy so callers cannot change the cached value.
        /// </summary>
        public cVec2f getLinearVelocity()
        {
            return new cVec2f(velocity);
        }

        public float getAngularVelocity()
        {
            return phBody.GetAngularVelocity();
        }

        public void setLinearDamping(float v)
        {
            phBody.SetLinearDamping(v);
        }

        public void setAngularDamping(float v)
        {
            phBody.SetAngularDamping(v);
        }

        public void setFixedRotation(bool b)
        {
            phBody.SetFixedRotation(b);
        }

        public cOBox2f getWorldBounds()
        {
            return worldBounds;
        }

        /// <summary>
        /// Creates the body at the origin in the game's physics world and stores this controller as
        /// its user data; a later setTransform or setPosition places it.
        /// </summary>
        public void setupAsDynamicBody()
        {
            BodyDef bd = new BodyDef();
            bd.type = BodyType.Dynamic;
            bd.position = Vector2.Zero;
            phBody = getGame().getPhWorld().CreateBody(bd);
            phBody.SetUserData(this);
        }

        public void setupAsStaticBody()
        {
            BodyDef bd = new BodyDef();
            bd.type = BodyType.Static;
            bd.position = Vector2.Zero;
            phBody = getGame().getPhWorld().CreateBody(bd);
            phBody.SetUserData(this);
        }

        public void addCollisionSphere(cVec2f localPos, float r)
        {
            addCollisionSphere(localPos, r, 1.0f, Globals.DEFAULT_RESTITUTION, Globals.WORLD_COLLISION_BITS, Globals.OBJECT_WORLD_PLAYER_COLLISION_MASK);
        }

        public void addCollisionSphere(cVec2f localPos, float r, float friction, float restitution)
        {
            addCollisionSphere(localPos, r, friction, restitution, Globals.WORLD_COLLISION_BITS, Globals.OBJECT_WORLD_PLAYER_COLLISION_MASK);
        }

        /// <summary>
        /// Unlike the polygon version, the centre and radius are used as given, with no gfx2World
        /// scaling. Density is always 1.
        /// </summary>
        public void addCollisionSphere(cVec2f localPos, float r, float friction, float restitution, ushort collisionBit, ushort collisionMask)
        {
            CircleShape shape = new CircleShape();
            shape._radius = r;
            shape._p = localPos.vec2();
            FixtureDef fd = new FixtureDef();
            fd.shape = shape;
            fd.density = 1.0f;
            fd.friction = friction;
            fd.restitution = restitution;
            fd.filter.categoryBits = collisionBit;
            fd.filter.maskBits = collisionMask;
            phBody.CreateFixture(fd);
        }

        public void addCollisionShape(cGlaElementZone zone)
        {
            addCollisionShape(zone, 1.0f, Globals.DEFAULT_RESTITUTION, Globals.WORLD_COLLISION_BITS, Globals.OBJECT_WORLD_PLAYER_COLLISION_MASK);
        }

        public void addCollisionShape(cGlaElementZone zone, float friction, float restitution)
        {
            addCollisionShape(zone, friction, restitution, Globals.WORLD_COLLISION_BITS, Globals.OBJECT_WORLD_PLAYER_COLLISION_MASK);
        }

        /// <summary>
        /// Each zone point is offset by the zone's first position and then scaled by
        /// Globals.gfx2World. Example: point (2, 0) with position (10, 5) gives (12, 5) before
        /// scaling.
        /// </summary>
        public void addCollisionShape(cGlaElementZone zone, float friction, float restitution, ushort collisionBit, ushort collisionMask)
        {
            Vector2 offset = zone.getPos(0).vec2();

            System.Collections.Generic.List<cVec2f> points = zone.getPoints();
            Vector2[] b2points = new Vector2[points.Count];

            for (int i = 0; i < points.Count; i++)
            {
                b2points[i] = points[i].vec2();
                b2points[i] += offset;
                b2points[i] *= Globals.gfx2World;
            }

            PolygonShape shape = new PolygonShape();
            shape.Set(b2points, b2points.Length);
            FixtureDef fd = new FixtureDef();
            fd.shape = shape;
            fd.density = 1.0f;
            fd.friction = friction;
            fd.restitution = restitution;
            fd.filter.categoryBits = collisionBit;
            fd.filter.maskBits = collisionMask;
            phBody.CreateFixture(fd);
        }

        /// <summary>
        /// Both enableCollision and enablePhysics toggle whole-body activity; an inactive body
        /// neither collides nor moves.
        /// </summary>
        public void enableCollision(bool b)
        {
            phBody.SetActive(b);
        }

        public void enablePhysics(bool b)
        {
            phBody.SetActive(b);
        }

        public Body getB2Body()
        {
            return phBody;
        }

        public override void hitObject(cGameObj other, cVec2f vel, cVec2f normal) { }

    }
}
