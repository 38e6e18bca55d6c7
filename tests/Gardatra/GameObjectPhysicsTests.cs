using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Box2D.XNA;
using Gardatra;
using Xunit;

namespace Storm.Tests.Gardatra
{
    public class GameObjectPhysicsTests
    {
        private static void Set(object o, string field, object value)
        {
            o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, value);
        }

        private static object Get(object o, string field)
        {
            return o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        // A level without its scenes or a window: the physics world as cGame.initLevel sets it up, with the game's own
        // contact listener and filter.
        private static cGame NewLevel()
        {
            cGame game = (cGame)RuntimeHelpers.GetUninitializedObject(typeof(cGame));
            Set(game, "contacts", new Dictionary<Contact, cContactInfo>());
            World world = new World(new Microsoft.Xna.Framework.Vector2(0, 0), true);
            world.ContactListener = new cContactListener(game);
            world.ContactFilter = new cContactFilter(game);
            world.Gravity = new Microsoft.Xna.Framework.Vector2(0, 20);
            Set(game, "phWorld", world);
            game.frameCount = 1;
            return game;
        }

        private static cDynamicObject AddObject(cGame game, cVec2f pos, bool dynamic, ushort bits, ushort mask)
        {
            cGameObj obj = new cGameObj(game);
            cDynamicObject logic = new cDynamicObject(new cGlaElementGameObj());
            obj.setLogicController(logic);
            cRigidBodyController body = new cRigidBodyController();
            obj.setRigidBodyController(body);
            if (dynamic) body.setupAsDynamicBody(); else body.setupAsStaticBody();
            body.addCollisionSphere(new cVec2f(0, 0), 0.5f, 1.0f, 0.1f, bits, mask);
            obj.setPosition(pos);
            return logic;
        }

        private static void Run(cGame game, params cDynamicObject[] objects)
        {
            for (int i = 0; i < 90; i++)
            {
                game.getPhWorld().Step(1.0f / 30.0f, 8, 3);
                foreach (cDynamicObject o in objects)
                    o.getGameObj().getRigidBodyController().update(1.0f / 30.0f);
            }
        }

        [Fact]
        public void AFallingObjectLandsOnAnotherAndBothFeelTheHit()
        {
            cGame game = NewLevel();
            cDynamicObject crate = AddObject(game, new cVec2f(0, 5), false, Globals.OBJECT_COLLISION_BITS, Globals.OBJECT_WORLD_PLAYER_COLLISION_MASK);
            cDynamicObject barrel = AddObject(game, new cVec2f(0, 0), true, Globals.OBJECT_COLLISION_BITS, Globals.OBJECT_WORLD_PLAYER_COLLISION_MASK);
            crate.setupDestroyable(0, 99, 3, false, 0, 0, false);
            barrel.setupDestroyable(0, 99, 3, false, 0, 0, false);

            Run(game, crate, barrel);

            // it came to rest on top: one radius above the other's, not through it
            Assert.InRange(barrel.getGameObj().getPosition().y, 3.9f, 4.1f);
            Assert.InRange(barrel.getGameObj().getRigidBodyController().getLinearVelocity().getLength(), 0, 0.1f);
            // the game's contact handling told both objects of the impact (a destroyable loses a life a hit)
            Assert.Equal(2, (int)Get(crate, "destroyableFrames"));
            Assert.Equal(2, (int)Get(barrel, "destroyableFrames"));
        }

        private static Body Ball(World world, float x, float y)
        {
            BodyDef bd = new BodyDef();
            bd.type = BodyType.Dynamic;
            bd.position = new Microsoft.Xna.Framework.Vector2(x, y);
            Body body = world.CreateBody(bd);
            CircleShape shape = new CircleShape();
            shape._radius = 0.1f;
            FixtureDef fd = new FixtureDef();
            fd.shape = shape;
            fd.density = 1.0f;
            body.CreateFixture(fd);
            return body;
        }

        [Fact]
        public void ASpringPullsTwoBodiesTogetherOnlyWhenStretchedAndWithoutSpinningThem()
        {
            cGame game = NewLevel();
            World world = game.getPhWorld();
            world.Gravity = new Microsoft.Xna.Framework.Vector2(0, 0);
            Body a = Ball(world, 1, 0);
            Body b = Ball(world, 3, 1);
            // as cGame.addJoint sets a spring up: its ends the bodies' centres, its length shorter than their distance
            Microsoft.Xna.Framework.Vector2 endA = a.GetWorldCenter();
            Microsoft.Xna.Framework.Vector2 endB = b.GetWorldCenter();

            for (int i = 0; i < 3; i++)
            {
                game.AddSpringForce(a, endA, b, endB, 0.05f, 0, 1.0f, false);
                world.Step(1.0f / 30.0f, 8, 3);
            }

            Assert.InRange(a.GetAngularVelocity(), -0.001f, 0.001f);
            Assert.InRange(b.GetAngularVelocity(), -0.001f, 0.001f);
            Assert.True((b.GetWorldCenter() - a.GetWorldCenter()).Length() < (endB - endA).Length());

            // one at its length leaves them be
            Body c = Ball(world, 0, 5);
            Body d = Ball(world, 2, 5);
            game.AddSpringForce(c, c.GetWorldCenter(), d, d.GetWorldCenter(), 0.05f, 0, 2.0f, false);
            world.Step(1.0f / 30.0f, 8, 3);
            Assert.InRange(d.GetLinearVelocity().Length(), 0, 0.001f);
        }

        [Fact]
        public void ObjectsWhoseMasksExcludeEachOtherPassThrough()
        {
            cGame game = NewLevel();
            cDynamicObject floor = AddObject(game, new cVec2f(0, 5), false, Globals.WORLD_COLLISION_BITS, Globals.PLAYER_COLLISION_BITS);
            cDynamicObject spark = AddObject(game, new cVec2f(0, 0), true, Globals.OBJECT_NOT_PLAYER_COLLISION_BITS, Globals.OBJECT_COLLISION_BITS);

            Run(game, floor, spark);

            Assert.True(spark.getGameObj().getPosition().y > 10);
        }
    }
}
