/*
 * Turns level-editor elements into live game objects: pickups, respawn points, static scenery,
 * dynamic objects and the physics joints that link them. Most add methods follow one path. They
 * build a cGameObj, attach a logic controller made from the element, read the element's "scene"
 * reference for "CollisionZone" and "Hole" zones and "CollisionZone" markers, and build a rigid
 * body from those shapes, with editor coordinates scaled into physics units by Globals.gfx2World.
 * addPickup records the sugar, key and sticker elements in shared fields, and addDynamicPickup
 * later reuses them as templates, so a template must have been seen at load before that type is
 * spawned. addJoint finds its bodies by name through getObject and appends the same suffix that
 * addDynamicObject added to object names, so linked objects must already be findable when the
 * joint is built.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Box2D.XNA;

namespace Gardatra
{
    internal partial class cGame
    {        
        /// <summary>
        /// Builds a pickup placed in the level. It records the element as a template for
        /// addDynamicPickup and, for type 1, counts it into totalSuger. It then builds a body from
        /// the referenced scene's shapes. Position and rotation are first set in editor units and
        /// replaced with physics-unit values at the end.
        /// </summary>
        public void addPickup(cGlaElementGameObj go, cVec2f posOffset, float rotOffset)
        {
            cGlaScene scene = go.getPropRefScene("scene");

            cGameObj obj = new cGameObj(this);

            //calculate new pos and rot
            cVec2f pos = go.getPos(0) + posOffset;
            // Editor rotation is in degrees and runs the other way from the physics rotation, so
            // the sum is negated after conversion. For example, 90 degrees plus a 0 offset gives
            // about -1.5708 radians.
            float rot = -MathHelper.ToRadians(go.getRotation(0) + rotOffset);

            string name = go.getName();
            obj.setName(name);
            obj.setPosition(pos);
            obj.setRotation(rot);

            //init logic
            obj.setLogicController(new cPickupObject(go));
            cPickupObject logic = (cPickupObject)obj.getLogicController();
            logic.setScene(scene);

            // Types choose which template slot the element fills. A type of 0 or below fills no
            // slot, but the pickup is still created and listed.
            if (logic.getType() == 1)
            {
                totalSuger++;
                this.sugerObject = go;
            }
            else if (logic.getType() >= 2 && logic.getType() <= 5)
            {
                // Key types 2 to 5 map onto keyObjects slots 0 to 3, so type 4 is stored at index
                // 2. A later key of the same type overwrites the slot.
                int keyIndex = logic.getType() - 2;
                this.keyObjects[keyIndex] = go;
            }
            else if (logic.getType() >= 6)
            {
                this.stickerObject = go;
            }

            // The pickup is listed before physics is built, so it is in pickupObjects even when
            // the scene reference is null.
            pickupObjects.push_back(obj);

            if (scene != null)
            {
                //init phys
                cRigidBodyController controller = new cRigidBodyController();
                obj.setRigidBodyController(controller);

                // A dynamic pickup's shapes sit in the object category and collide with world
                // geometry and with both object categories.
                ushort category = Globals.OBJECT_COLLISION_BITS;
                ushort mask = (ushort)(Globals.WORLD_COLLISION_BITS | Globals.OBJECT_COLLISION_BITS | Globals.OBJECT_NOT_PLAYER_COLLISION_BITS);

                if (go.getPropBool("DynamicObject") == true)
                {
                    controller.setupAsDynamicBody();
                    controller.setFixedRotation(false);
                    controller.setLinearDamping(0.1f);
                    controller.setAngularDamping(0.1f);
                }
                else
                {
                    // Static pickups get zero category and mask bits. Box2D only lets two fixtures
                    // collide when each one's category matches the other's mask, so these shapes
                    // take part in no contacts.
                    category = 0;
                    mask = 0;

                    controller.setupAsStaticBody();
                    controller.setFixedRotation(true);
                    controller.setLinearDamping(1.0f);
                }

                // Each "Hole" zone calls setHole with a hole built from the zone's own position,
                // without adding the pickup's position. Polygon "CollisionZone" zones become body
                // shapes with that zone's friction and restitution.
                List<cGlaElementZone> zones = scene.findZones();
                foreach (cGlaElementZone zone in zones)
                {
                    if (zone.getTemplateName() == "Hole")
                    {
                        List<cVec2f> points = zone.getPoints();
                        eHoleType type = (eHoleType)zone.getPropEnum("Type");

                        cHole hole = new cHole(points, zone.getPos(0), Globals.gfx2World, type);
                        logic.setHole(hole);
                    }
                    else if (zone.getTemplateName() == "CollisionZone")
                    {
                        controller.addCollisionShape(zone, zone.getPropFloat("Friction"), zone.getPropFloat("Restitution"), category, mask);     
                    }
                }
                List<cGlaElementMarker> markers = scene.findMarkers();
                foreach (cGlaElementMarker marker in markers)
                {
                    if (marker.getTemplateName() == "CollisionZone")
                    {
                        // Marker collision zones become circles. The centre is the marker position
                        // scaled to physics units, and the radius is the marker's x scale times
                        // gfx2World, so a scale of 2 gives a radius of 2 * gfx2World.
                        controller.addCollisionSphere(marker.getPos(0) * Globals.gfx2World, marker.getScale(0).x * Globals.gfx2World, marker.getPropFloat("Friction"), marker.getPropFloat("Restitution"), category, mask);
                    }
                }
            }

            //set mass
            MassData mass;
            // Cuts the mass Box2D worked out from fixture densities to one percent, so a computed
            // mass of 5 becomes 0.05, while inertia stays as computed. Box2D ignores SetMassData
            // on static bodies, so this only changes dynamic pickups.
            obj.getRigidBodyController().getB2Body().GetMassData(out mass);
            mass.mass = mass.mass * 0.01f;
            obj.getRigidBodyController().getB2Body().SetMassData(ref mass);

            //add scale and offset, convert
            cVec2f posNew = pos * Globals.gfx2World;
            // The body exists by now, so position is set again in physics units and the rotation
            // is applied once more.
            obj.setPosition(posNew);
            obj.setRotation(rot);
        }

        /// <summary>
        /// Spawns a pickup during play, cloned from the template that addPickup stored for this
        /// type: 1 is sugar, 2 to 5 are keys, and only 6 is the sticker. posOffset becomes the
        /// final position unchanged and is never scaled by gfx2World, unlike the load-time methods.
        /// </summary>
        public void addDynamicPickup(cVec2f posOffset, int type)
        {
            cGlaElementGameObj go = null;

            if (type == 1)
            {
                go = sugerObject;
            }
            else if (type >= 2 && type <= 5)
            {
                // On levels 9 and 18, spawning a key plays a random sound from the level's set.
                // The shared channelLevelEffect counter moves up after each sound and wraps from
                // 11 back to 8, so it cycles 8, 9, 10, 11, 8.
                if (currentLevel == 9)
                {
                    GardatraAudio.PlaySfxOnChannel(channelLevelEffect, soundKeyArcade.rand_element(), 1.0f, 1.0f, 0);
                    channelLevelEffect++;
                    if (channelLevelEffect > 11)
                    {
                        channelLevelEffect = 8;
                    }
                }
                if (currentLevel == 18)
                {
                    GardatraAudio.PlaySfxOnChannel(channelLevelEffect, soundKeySpace.rand_element(), 1.0f, 1.0f, 0);
                    channelLevelEffect++;
                    if (channelLevelEffect > 11)
                    {
                        channelLevelEffect = 8;
                    }
                }

                //use the current gameObj for the associated key
                go = keyObjects[type - 2];
            }
            else if (type == 6)
            {
                go = stickerObject;
            }

            cGlaScene scene = go.getPropRefScene("scene");

            cGameObj obj = new cGameObj(this);

            cVec2f pos = posOffset;
            // Spawned pickups always start unrotated.
            float rot = 0;

            //init logic
            obj.setLogicController(new cPickupObject(go));
            cPickupObject logic = (cPickupObject)obj.getLogicController();
            logic.setScene(scene);

            pickupObjects.push_back(obj);

            int life = 0;
            // Life is copied to the logic only when it is positive. Otherwise logic.life keeps
            // whatever value cPickupObject starts with.
            if (go.getPropInt("Life") > 0)
            {
                life = go.getPropInt("Life");
                logic.life = life;
            }

            if (scene != null)
            {
                //init phys
                cRigidBodyController controller = new cRigidBodyController();
                obj.setRigidBodyController(controller);

                // By default the pickup sits in the not-player object category and collides only
                // with world geometry. World fixtures include that category in their mask, so the
                // contact works both ways.
                ushort category = Globals.OBJECT_NOT_PLAYER_COLLISION_BITS;
                ushort mask = Globals.WORLD_COLLISION_BITS;

                // Pickups with a Life move into the ordinary object category and also collide with
                // other objects in that category.
                if (life > 0)
                {
                    category = Globals.OBJECT_COLLISION_BITS;
                    mask = (ushort)(Globals.WORLD_COLLISION_BITS | Globals.OBJECT_COLLISION_BITS);
                }

                // Spawned pickups are always dynamic with fixed rotation. Unlike addPickup, their
                // mass is left as Box2D computes it.
                controller.setupAsDynamicBody();
                controller.setFixedRotation(true);
                controller.setLinearDamping(0.1f);
                controller.setAngularDamping(0.1f);

                List<cGlaElementZone> zones = scene.findZones();
                foreach (cGlaElementZone zone in zones)
                {
                    if (zone.getTemplateName() == "Hole")
                    {
                        List<cVec2f> points = zone.getPoints();
                        eHoleType holeType = (eHoleType)zone.getPropEnum("Type");

                        cHole hole = new cHole(points, zone.getPos(0), Globals.gfx2World, holeType);
                        logic.setHole(hole);
                    }
                    else if (zone.getTemplateName() == "CollisionZone")
                    {
                        controller.addCollisionShape(zone, zone.getPropFloat("Friction"), zone.getPropFloat("Restitution"), category, mask);
                    }
                }
                List<cGlaElementMarker> markers = scene.findMarkers();
                foreach (cGlaElementMarker marker in markers)
                {
                    if (marker.getTemplateName() == "CollisionZone")
                    {
                        controller.addCollisionSphere(marker.getPos(0) * Globals.gfx2World, marker.getScale(0).x * Globals.gfx2World, marker.getPropFloat("Friction"), marker.getPropFloat("Restitution"), category, mask);
                    }
                }
            }

            // Position and rotation are set only once, after the body exists, since no unit
            // conversion is needed here.
            obj.setPosition(pos);
            obj.setRotation(rot);
        }


        /// <summary>
        /// Builds a respawn object from the element and lists it in respawnObjects. Its body shapes
        /// never collide with anything.
        /// </summary>
        public void addRespawn(cGlaElementGameObj go, cVec2f posOffset, float rotOffset)
        {
            cGlaScene scene = go.getPropRefScene("scene");

            cGameObj obj = new cGameObj(this);

            //calculate new pos and rot
            cVec2f pos = go.getPos(0) + posOffset;
            float rot = -MathHelper.ToRadians(go.getRotation(0) + rotOffset);

            string name = go.getName();
            obj.setName(name);
            obj.setPosition(pos);
            obj.setRotation(rot);

            //init logic
            obj.setLogicController(new cRespawnObject(go));
            cRespawnObject logic = (cRespawnObject)obj.getLogicController();
            logic.setScene(scene);

            respawnObjects.push_back(obj);

            if (scene != null)
            {
                //init phys
                cRigidBodyController controller = new cRigidBodyController();
                obj.setRigidBodyController(controller);

                // Category and mask stay zero for both dynamic and static respawns, so under Box2D
                // filtering none of their fixtures produce contacts.
                ushort category = (ushort)0;
                ushort mask = (ushort)0;

                // This reads the "Dynamic" property, not the "DynamicObject" property that pickups
                // use.
                if (go.getPropBool("Dynamic") == true)
                {
                    controller.setupAsDynamicBody();
                    controller.setFixedRotation(false);
                    controller.setLinearDamping(0.1f);
                    controller.setAngularDamping(0.1f);
                }
                else
                {
                    controller.setupAsStaticBody();
                    controller.setFixedRotation(true);
                    controller.setLinearDamping(1.0f);
                }

                List<cGlaElementZone> zones = scene.findZones();
                foreach (cGlaElementZone zone in zones)
                {
                    if (zone.getTemplateName() == "Hole")
                    {
                        List<cVec2f> points = zone.getPoints();
                        eHoleType type = (eHoleType)zone.getPropEnum("Type");

                        // Unlike pickups, the hole position here is the zone position plus the
                        // respawn's editor position. A zone at (10, 0) inside a respawn at (100,
                        // 50) passes (110, 50), and the gfx2World factor goes to cHole alongside
                        // it.
                        cHole hole = new cHole(points, zone.getPos(0) + pos, Globals.gfx2World, type);
                        logic.setHole(hole);
                    }
                    else if (zone.getTemplateName() == "CollisionZone")
                    {
                        controller.addCollisionShape(zone, zone.getPropFloat("Friction"), zone.getPropFloat("Restitution"), category, mask);
                    }
                }
                List<cGlaElementMarker> markers = scene.findMarkers();
                foreach (cGlaElementMarker marker in markers)
                {
                    if (marker.getTemplateName() == "CollisionZone")
                    {
                        controller.addCollisionSphere(marker.getPos(0) * Globals.gfx2World, marker.getScale(0).x * Globals.gfx2World, marker.getPropFloat("Friction"), marker.getPropFloat("Restitution"), category, mask);
                    }
                }
            }            

            //add scale and offset, convert
            cVec2f posNew = pos * Globals.gfx2World;
            obj.setPosition(posNew);
            obj.setRotation(rot);
        }

        /// <summary>
        /// Adds static scenery. Its collision zones are split into triangles on the shared ground
        /// body, and its holes go into the level-wide holes list. It gets no rigid body controller
        /// of its own.
        /// </summary>
        public void addSceneBit(cGlaElementGameObj go, cVec2f posOffset, float rotOffset)
        {
            // Elements flagged HideOnLower are skipped completely: no object, grid entry,
            // collision or hole is created.
            if (go.getPropBool("HideOnLower") == true)
            {
                return;
            }

            cGlaScene scene = go.getPropRefScene("scene");

            cGameObj obj = new cGameObj(this);

            //calculate new pos and rot
            cVec2f pos = go.getPos(0) + posOffset;
            float rot = -MathHelper.ToRadians(go.getRotation(0) + rotOffset);

            //init logic
            obj.setPosition(pos);
            obj.setRotation(rot);

            obj.setLogicController(new cWorldObject());
            cWorldObject logic = (cWorldObject)obj.getLogicController();
            logic.setScene(scene);

            // Draw height comes from the "Depth" property of the referenced scene itself, not from
            // the game object element.
            logic.setDrawHeight(go.getPropRefScene("scene").getPropInt("Depth"));

            // The logic is registered in the spatial worldGrid, and the object goes into
            // allWorldObjects for per-object handling.
            worldGrid.addObject(logic);

            allWorldObjects.push_back(obj);

            if (scene != null)
            {
                //init collision
                List<cGlaElementZone> zones = scene.findZones();

                foreach (cGlaElementZone zone in zones)
                {
                    //handle collision zones with triangulator
                    if (zone.getTemplateName() == "CollisionZone")
                    {
                        // Each zone point becomes a physics point in a fixed order: add the zone
                        // offset, rotate about the object origin, translate by the object
                        // position, then scale. With no rotation, a point at (1, 0) in a zone at
                        // (2, 0) on an object at (100, 50) becomes (103, 50) times gfx2World.
                        cVec2f offset = zone.getPos(0);
                        List<cVec2f> points = zone.getPoints();
                        List<cVec2f> pointsWorld = new List<cVec2f>(points.Count);
                        for (int i = 0; i < points.Count; i++)
                        {
                            cVec2f point = points[i] + offset;
                            point.rotate(rot);
                            point += pos;
                            point *= Globals.gfx2World;
                            pointsWorld.Add(point);
                        }

                        List<int> tris = new List<int>();

                        // The triangulator fills tris with vertex-index triples into pointsWorld.
                        // When it returns false, the zone adds no collision at all.
                        if (Triangulate.triangulate(pointsWorld, tris) == true)
                        {
                            // Each index triple becomes its own three-vertex polygon fixture, so a
                            // concave zone is covered by many convex triangles.
                            for (int i = 0; i < tris.Count; i += 3)
                            {
                                //create b2 tri
                                Vector2[] verts = new Vector2[3];

                                verts[0] = Globals.vec2(pointsWorld[tris[i + 0]]);
                                verts[1] = Globals.vec2(pointsWorld[tris[i + 1]]);
                                verts[2] = Globals.vec2(pointsWorld[tris[i + 2]]);

                                PolygonShape poly = new PolygonShape();
                                poly.Set(verts, verts.Count());

                                FixtureDef fd = new FixtureDef();
                                fd.shape = poly;
                                fd.density = 1.0f;
                                // Friction and restitution come from the game object element, not
                                // from the zone as in the other methods, so every zone of a scene
                                // bit shares the same values.
                                fd.friction = go.getPropFloat("Friction");
                                fd.restitution = go.getPropFloat("Restitution");
                                // Ground fixtures are in the world category and accept all four
                                // categories: world, object, not-player object and player.
                                fd.filter.categoryBits = Globals.WORLD_COLLISION_BITS;
                                fd.filter.maskBits = (ushort)(Globals.WORLD_COLLISION_BITS | Globals.OBJECT_COLLISION_BITS | Globals.OBJECT_NOT_PLAYER_COLLISION_BITS | Globals.PLAYER_COLLISION_BITS);

                                phGroundBody.CreateFixture(fd);
                            }
                        }                       
                    }
                    else if (zone.getTemplateName() == "Hole")
                    {
                        // Holes here go into the level-wide holes list, not onto an object's
                        // logic. The zone points are passed unrotated, with only the zone position
                        // plus the object position as their origin.
                        List<cVec2f> points = zone.getPoints();
                        eHoleType type = (eHoleType)zone.getPropEnum("Type");

                        cHole hole = new cHole(points, zone.getPos(0) + pos, Globals.gfx2World, type);
                        holes.Add(hole);
                    }
                }
            }
        }


        /// <summary>
        /// Adds a dynamic object with an empty name suffix, for objects that are not inside a
        /// parent scene.
        /// </summary>
        public void addDynamicObject(cGlaElementGameObj go, cVec2f posOffset, float rotOffset)
        {
            string parentScene = "";
            addDynamicObject(go, posOffset, rotOffset, parentScene);
        }
        

        /// <summary>
        /// Adds a joint with an empty name suffix, matching objects added through the overload
        /// without a parent scene.
        /// </summary>
        public void addJoint(cGlaElementMarker m, cVec2f posOffset, float rotOffset)
        {
            string parentScene = "";
            addJoint(m, posOffset, rotOffset, parentScene);
        }

        /// <summary>
        /// Builds a dynamic object from many editor properties: animation, spawner, destroyable,
        /// events, gravity rotation, player interaction, collision filter, body type, mover or
        /// path, and mass scaling. The parentScene suffix is appended to the object's name and to
        /// its event targets. addJoint appends the same suffix, so names stay distinct when a
        /// sub-scene is placed more than once.
        /// </summary>
        public void addDynamicObject(cGlaElementGameObj go, cVec2f posOffset, float rotOffset, string parentScene)
        {
            cGlaScene scene = go.getPropRefScene("scene");

            cGameObj obj = new cGameObj(this);

            //calculate new pos and rot
            cVec2f pos = go.getPos(0) + posOffset;
            float rot = -MathHelper.ToRadians(go.getRotation(0) + rotOffset);

            string name = go.getName();
            // For example, an element named "door" placed with suffix "A" is registered as
            // "doorA".
            name += parentScene;
            obj.setName(name);

            //init logic
            obj.setLogicController(new cDynamicObject(go));
            cDynamicObject logic = (cDynamicObject)obj.getLogicController();
            logic.setAnimateType(go.getPropEnum("Animate"), go.getPropFloat("AnimateForce"));
            logic.setScene(scene);

            if (go.getPropBool("Spawner") == true)
            {
                cGlaElement spawnObj = go.getPropRefElement("SpawnerObject");
                logic.setupSpawner(go.getPropInt("SpawnerGap"), (cGlaElementGameObj)spawnObj, go.getPropBool("SpawnerFrame"), go.getPropInt("SpawnerInitGap"), go.getPropBool("SpawnerPlayerBelow"), go.getPropBool("SpawnerOnce"), go.getPropBool("SpawnerActivate"));
            }

            // Destroyable objects that release type 1 items add their count to totalSuger, so the
            // level total includes sugar that only appears on destruction. A DestroyableSpawnCount
            // of 3 adds 3.
            if (go.getPropBool("Destroyable") == true)
            {
                int type = go.getPropEnum("DestroyableSpawnType");
                int count = go.getPropInt("DestroyableSpawnCount");

                if (type == 1)
                {
                    totalSuger += count;
                }

                logic.setupDestroyable(go.getPropFloat("DestroyableForce"), go.getPropEnum("DestroyableType"), go.getPropInt("DestroyableFrames"), go.getPropBool("DestroyablePlayer"), count, type, go.getPropBool("DestroyableKillerOnly"));
            }
            else
            {
                // Objects that are not destroyable still get DestroyableType as their object type.
                logic.setObjectType(go.getPropEnum("DestroyableType"));
            }

            // The name variable is reused for event target names. That is harmless because the
            // object's own name was already set above.
            if (go.getPropBool("EventOnDestroyed") == true)
            {
                name = "";
                name += go.getPropRefElement("EventObject").getName();
                name += parentScene;
                logic.setupEvent(name);
            }

            if (go.getPropBool("EventOnActivate") == true)
            {
                name = "";
                name += go.getPropRefElement("EventObjectActivate").getName();
                name += parentScene;
                logic.setupEventActivate(name);
            }

            if (go.getPropBool("RotateObject") == true)
            {
                logic.setupGravityRotate(go.getPropFloat("RotateAmount"), go.getPropBool("RotateSingle"), go.getPropBool("RotateDirect"));
            }

            logic.setSleepFrames(go.getPropInt("SleepFrames"));

            logic.setKiller(go.getPropBool("Killer"));

            logic.setPlayerMove(go.getPropBool("PlayerMoveTo"));
            logic.setPlayerForce(go.getPropBool("PlayerAddForce"));
            logic.setPlayerFollowZone(go.getPropBool("PlayerFollow"));
            logic.setPlayerMoveZone(go.getPropBool("PlayerMove"));

            // The object is queued on lAllToAdd rather than added to a live list here.
            lAllToAdd.push_back(obj);

            if (scene != null)
            {
                //init phys
                cRigidBodyController controller = new cRigidBodyController();
                obj.setRigidBodyController(controller);

                ushort category = (ushort)0;
                ushort mask = (ushort)0;

                // The Collide enum selects the filter. 0, or any value above 7, leaves category
                // and mask at zero, so the body collides with nothing. For example, 2 puts the
                // shapes in the not-player category and lets them touch only world geometry.
                int collide = go.getPropEnum("Collide");

                if (collide > 0)
                {
                    if (collide == 1)
                    {
                        category = Globals.OBJECT_COLLISION_BITS;
                        mask = Globals.PLAYER_COLLISION_BITS;
                    }
                    else if (collide == 2)
                    {
                        category = Globals.OBJECT_NOT_PLAYER_COLLISION_BITS;
                        mask = Globals.WORLD_COLLISION_BITS;
                    }
                    else if (collide == 3)
                    {
                        category = Globals.OBJECT_COLLISION_BITS;
                        mask = (ushort)(Globals.OBJECT_COLLISION_BITS | Globals.OBJECT_NOT_PLAYER_COLLISION_BITS);
                    }
                    else if (collide == 4)
                    {
                        category = Globals.OBJECT_COLLISION_BITS;
                        mask = (ushort)(Globals.PLAYER_COLLISION_BITS | Globals.WORLD_COLLISION_BITS);
                    }
                    else if (collide == 5)
                    {
                        category = Globals.OBJECT_COLLISION_BITS;
                        mask = Globals.OBJECT_WORLD_PLAYER_COLLISION_MASK;
                    }
                    else if (collide == 6)
                    {
                        category = Globals.OBJECT_COLLISION_BITS;
                        mask = (ushort)(Globals.WORLD_COLLISION_BITS | Globals.OBJECT_COLLISION_BITS | Globals.OBJECT_NOT_PLAYER_COLLISION_BITS);
                    }
                    else if (collide == 7)
                    {
                        // Value 7 puts the object's shapes in the player category, so other
                        // fixtures filter them as if they were the player.
                        category = Globals.PLAYER_COLLISION_BITS;
                        mask = Globals.OBJECT_WORLD_PLAYER_COLLISION_MASK;
                    }
                }

                // Static objects ignore FixedRotation and are always fixed. Dynamic ones take it
                // from the editor.
                if (go.getPropBool("StaticObject") == true)
                {
                    controller.setupAsStaticBody();
                    controller.setFixedRotation(true);
                    controller.setLinearDamping(1.0f);
                }
                else
                {
                    controller.setupAsDynamicBody();
                    controller.setFixedRotation(go.getPropBool("FixedRotation"));
                    controller.setLinearDamping(0.1f);
                    controller.setAngularDamping(0.1f);
                }

                // Unlike pickups and respawns, "Hole" zones are not read for dynamic objects. Only
                // collision zones and markers become shapes.
                List<cGlaElementZone> zones = scene.findZones();
                foreach (cGlaElementZone zone in zones)
                {
                    if (zone.getTemplateName() == "CollisionZone")
                    {
                        controller.addCollisionShape(zone, zone.getPropFloat("Friction"), zone.getPropFloat("Restitution"), category, mask);
                    }
                }
                List<cGlaElementMarker> markers = scene.findMarkers();
                foreach (cGlaElementMarker marker in markers)
                {
                    if (marker.getTemplateName() == "CollisionZone")
                    {
                        controller.addCollisionSphere(marker.getPos(0) * Globals.gfx2World, marker.getScale(0).x * Globals.gfx2World, marker.getPropFloat("Friction"), marker.getPropFloat("Restitution"), category, mask);
                    }
                }
            }

            // Mover takes precedence over PathObject. When both are set, only the mover is
            // configured.
            if (go.getPropBool("Mover") == true)
            {
                logic.setupMover(new cVec2f(go.getPropFloat("ForceX"), go.getPropFloat("ForceY")), go.getPropInt("ForceFrames"), go.getPropInt("ForcePause"), go.getPropInt("ForceInitPause"), go.getPropBool("MoverContact"));
            }
            else if (go.getPropBool("PathObject") == true)
            {
                logic.setupPathMover(go.getPropFloat("PathSpeed"), go.getPropRefElementPath("Path"), go.getPropEnum("PathType"), go.getPropFloat("PathPosition"), go.getPropFloat("PathSpeedInc"));
            }

            // Objects that wait for an event are fully configured first and then deactivated, so
            // an activation later finds them ready.
            if (go.getPropBool("ActivateOnEvent") == true)
            {
                logic.deactivate();
            }

            //set mass
            MassData mass;
            // Scales the computed mass by the editor "Mass" and the inertia by "MassRotation". A
            // computed mass of 2 with Mass 0.5 gives 1. Box2D replaces a non-positive mass on a
            // dynamic body with 1 and ignores the call for static bodies.
            obj.getRigidBodyController().getB2Body().GetMassData(out mass);
            mass.mass = mass.mass * go.getPropFloat("Mass");
            mass.I = mass.I * go.getPropFloat("MassRotation");
            obj.getRigidBodyController().getB2Body().SetMassData(ref mass);

            //add scale and offset, convert
            cVec2f posNew = pos * Globals.gfx2World;
            obj.setPosition(posNew);
            obj.setRotation(rot);

            // startPos is taken after conversion, so it is in physics units.
            logic.startPos = obj.getPosition();

            // The axis limit flags are only ever switched on here. A false property leaves
            // whatever default cDynamicObject has.
            if (go.getPropBool("LimitXAxis") == true)
            {
                logic.bLimitX = true;
            }

            if (go.getPropBool("LimitYAxis") == true)
            {
                logic.bLimitY = true;
            }
        }

        /// <summary>
        /// Creates a Box2D joint, or a cSpringJoint, from a marker by its template name. Bodies
        /// named in Body1 and Body2 are looked up with suffix s appended. A missing reference
        /// leaves that name empty. Revolute, prismatic and distance joints tie a single named body
        /// to phGroundBody, while pulley, weld and spring joints need both bodies.
        /// </summary>
        public void addJoint(cGlaElementMarker m, cVec2f posOffset, float rotOffset, string s)
        {
            cVec2f posO = m.getPos(0) + posOffset;
            float rotO = MathHelper.ToRadians(m.getRotation(0) + rotOffset);

            string name1 = "";
            string name2 = "";

            cGlaElement body1 = m.getPropRefElement("Body1");
            if (body1 != null)
            {
                name1 = body1.getName();
                name1 += s;
            }
            cGlaElement body2 = m.getPropRefElement("Body2");
            if (body2 != null)
            {
                name2 = body2.getName();
                name2 += s;
            }

            // With two bodies the joint links them. With one, that body becomes the first body and
            // the ground becomes the second, whether it was named in Body1 or Body2, and
            // bSinglePoint is set for cJoint.
            if (m.getTemplateName() == "RevoluteJoint")
            {
                //pos
                RevoluteJointDef jointDef = new RevoluteJointDef();

                Box2D.XNA.Body body1Phys = null;
                Box2D.XNA.Body body2Phys = null;
                bool bSinglePoint = false;

                if (body1 != null && body2 != null)
                {
                    body1Phys = getObject(name1).getRigidBodyController().getB2Body();
                    body2Phys = getObject(name2).getRigidBodyController().getB2Body();
                }
                else if (body1 != null)
                {
                    body1Phys = getObject(name1).getRigidBodyController().getB2Body();
                    body2Phys = this.phGroundBody;
                    bSinglePoint = true;
                }
                else if (body2 != null)
                {
                    body1Phys = getObject(name2).getRigidBodyController().getB2Body();
                    body2Phys = this.phGroundBody;
                    bSinglePoint = true;
                }

                // The anchor is the marker position converted to physics units.
                jointDef.Initialize(body1Phys, body2Phys, Globals.vec2(posO * Globals.gfx2World));

                if (m.getPropBool("Motor") == true)
                {
                    jointDef.enableMotor = true;
                    jointDef.maxMotorTorque = m.getPropFloat("MotorTorque");
                    jointDef.motorSpeed = m.getPropFloat("MotorSpeed");
                }

                bool bTrack = false;
                float fTargetAngle = 0;
                float fTargetGain = 0;

                bool bSine = false;
                float fSineSpeed = 0;
                float fSineLength = 0;

                // Track, SineWave and MotorOnContact are exclusive, in that priority. Track and
                // SineWave enable the motor themselves and reload torque and speed. MotorOnContact
                // only zeroes the starting speed and does not enable the motor.
                if (m.getPropBool("Track") == true)
                {
                    jointDef.enableMotor = true;
                    jointDef.maxMotorTorque = m.getPropFloat("MotorTorque");
                    jointDef.motorSpeed = m.getPropFloat("MotorSpeed");

                    bTrack = true;
                    fTargetAngle = m.getPropFloat("TargetAngle");
                    fTargetGain = m.getPropFloat("TargetGain");
                }
                else if (m.getPropBool("SineWave") == true)
                {
                    jointDef.enableMotor = true;
                    jointDef.maxMotorTorque = m.getPropFloat("MotorTorque");
                    jointDef.motorSpeed = m.getPropFloat("MotorSpeed");

                    bSine = true;
                    fSineSpeed = m.getPropFloat("SineSpeed");
                    fSineLength = m.getPropFloat("SineLength");
                }
                else if (m.getPropBool("MotorOnContact") == true)
                {
                    jointDef.motorSpeed = 0;
                }

                if (m.getPropBool("Limit") == true)
                {
                    // Limits are entered in degrees, so 45 becomes about 0.785 radians.
                    jointDef.lowerAngle = MathHelper.ToRadians(m.getPropFloat("LowerLimit"));
                    jointDef.upperAngle = MathHelper.ToRadians(m.getPropFloat("UpperLimit"));
                    jointDef.enableLimit = true;
                }

                cJoint jN = new cJoint(this.phWorld.CreateJoint(jointDef), bSinglePoint);

                // Runtime behaviour is chosen after the joint exists, in priority order: target
                // tracking, sine wave, rotate to player, then a nonzero speed increment. Only one
                // of these is applied.
                if (bTrack == true)
                {
                    jN.setTarget(fTargetAngle, fTargetGain);
                }
                else if (bSine == true)
                {
                    jN.setSine(fSineSpeed, fSineLength);
                }
                else if (m.getPropBool("RotateToPlayer") == true)
                {
                    jN.setRotateToPlayer(true);
                }
                else if (m.getPropFloat("MotorSpeedInc") != 0)
                {
                    jN.setMotorSpeedInc(m.getPropFloat("MotorSpeedInc"));
                }

                jN.setType(m.getPropEnum("Type"));

                // For MotorOnContact, each attached body's logic gets the joint, mode 1 and the
                // configured MotorSpeed, while the joint itself starts at speed 0. The cast means
                // every such body must have a cDynamicObject controller, as addDynamicObject gives
                // it.
                if (m.getPropBool("MotorOnContact") == true)
                {
                    if (body1 != null && body2 != null)
                    {
                        cDynamicObject behavior = (cDynamicObject)getObject(name1).getLogicController();
                        behavior.setupDynamicJoint(jN, 1, m.getPropFloat("MotorSpeed"));

                        cDynamicObject behavior2 = (cDynamicObject)getObject(name2).getLogicController();
                        behavior2.setupDynamicJoint(jN, 1, m.getPropFloat("MotorSpeed"));
                    }
                    else if (body1 != null)
                    {
                        cDynamicObject behavior = (cDynamicObject)getObject(name1).getLogicController();
                        behavior.setupDynamicJoint(jN, 1, m.getPropFloat("MotorSpeed"));
                    }
                    else if (body2 != null)
                    {
                        cDynamicObject behavior = (cDynamicObject)getObject(name2).getLogicController();
                        behavior.setupDynamicJoint(jN, 1, m.getPropFloat("MotorSpeed"));
                    }                    
                }

                joints.Add(jN);
            }
            // "PrismaticJoint" markers build a Box2D line joint along the editor axis. Its anchor
            // is the first body's world centre, not the marker position.
            if (m.getTemplateName() == "PrismaticJoint")
            {
                LineJointDef jointDef = new LineJointDef();

                Box2D.XNA.Body body1Phys = null;
                Box2D.XNA.Body body2Phys = null;
                bool bSinglePoint = false;

                if (body1 != null && body2 != null)
                {
                    body1Phys = getObject(name1).getRigidBodyController().getB2Body();
                    body2Phys = getObject(name2).getRigidBodyController().getB2Body();
                }
                else if (body1 != null)
                {
                    body1Phys = getObject(name1).getRigidBodyController().getB2Body();
                    body2Phys = this.phGroundBody;
                    bSinglePoint = true;
                }
                else if (body2 != null)
                {
                    body1Phys = getObject(name2).getRigidBodyController().getB2Body();
                    body2Phys = this.phGroundBody;
                    bSinglePoint = true;
                }

                cVec2f axis = new cVec2f(m.getPropFloat("AxisX"), m.getPropFloat("AxisY"));

                jointDef.Initialize(
                    body1Phys,
                    body2Phys,
                    body1Phys.GetWorldCenter(),
                    Globals.vec2(axis)
                    );

                // Unlike the revolute case, Track and SineWave do not enable the motor here. They
                // only take effect through the joint's motor when Motor is set.
                if (m.getPropBool("Motor") == true)
                {
                    jointDef.enableMotor = true;
                    jointDef.maxMotorForce = m.getPropFloat("MotorForce");
                    jointDef.motorSpeed = m.getPropFloat("MotorSpeed");
                }

                bool bTrack = false;
                float fTrackTrans = 0;
                float fTrackGain = 0;

                bool bSine = false;
                float fSineSpeed = 0;
                float fSineLength = 0;

                if (m.getPropBool("Track") == true)
                {
                    bTrack = true;
                    fTrackTrans = m.getPropFloat("TrackTranslation");
                    fTrackGain = m.getPropFloat("TrackGain");
                }
                else if (m.getPropBool("SineWave") == true)
                {
                    bSine = true;
                    fSineSpeed = m.getPropFloat("SineSpeed");
                    fSineLength = m.getPropFloat("SineLength");
                }

                if (m.getPropBool("Limit") == true)
                {
                    // Translation limits are used as entered, with no gfx2World scaling.
                    jointDef.lowerTranslation = m.getPropFloat("LowerLimit");
                    jointDef.upperTranslation = m.getPropFloat("UpperLimit");
                    jointDef.enableLimit = true;
                }

                cJoint jN = new cJoint(this.phWorld.CreateJoint(jointDef), bSinglePoint);

                if (bTrack == true)
                {
                    jN.setTarget(fTrackTrans, fTrackGain);
                }
                else if (bSine == true)
                {
                    jN.setSine(fSineSpeed, fSineLength);
                }

                joints.Add(jN);
            }

            // A pulley is built only when both bodies are present. Each body's centre is its own
            // anchor, and each ground anchor is that centre plus an editor offset applied in
            // physics units without scaling.
            if (m.getTemplateName() == "PulleyJoint")
            {
                PulleyJointDef jointDef = new PulleyJointDef();

                Box2D.XNA.Body body1Phys = null;
                Box2D.XNA.Body body2Phys = null;

                if (body1 != null && body2 != null)
                {
                    body1Phys = getObject(name1).getRigidBodyController().getB2Body();
                    body2Phys = getObject(name2).getRigidBodyController().getB2Body();

                    Vector2 pos1 = body1Phys.GetWorldCenter();
                    Vector2 pos2 = body2Phys.GetWorldCenter();

                    cVec2f offset1 = new cVec2f(m.getPropFloat("GroundOff1X"), m.getPropFloat("GroundOff1Y"));
                    cVec2f offset2 = new cVec2f(m.getPropFloat("GroundOff2X"), m.getPropFloat("GroundOff2Y"));

                    Vector2 groundOff1 = new Vector2(pos1.X + offset1.x, pos1.Y + offset1.y);
                    Vector2 groundOff2 = new Vector2(pos2.X + offset2.x, pos2.Y + offset2.y); 

                    float ratio = m.getPropFloat("Ratio");

                    jointDef.Initialize(
                        body1Phys,
                        body2Phys,
                        groundOff1,
                        groundOff2,
                        pos1,
                        pos2,
                        ratio
                        );

                    // MaxLength1 and MaxLength2 cap the length of each side of the pulley.
                    jointDef.maxLengthA = m.getPropFloat("MaxLength1");
                    jointDef.maxLengthB = m.getPropFloat("MaxLength2");

                    bool bSpring = false;
                    float springStrength = 0;

                    if (m.getPropBool("Spring") == true)
                    {
                        bSpring = true;
                        springStrength = m.getPropFloat("SpringStrength");
                    }

                    cJoint jN = new cJoint(this.phWorld.CreateJoint(jointDef), false);

                    if (bSpring == true)
                    {
                        // For a spring pulley, the strength goes to cJoint through setTarget with
                        // a gain of 0.
                        jN.setTarget(springStrength, 0);
                    }

                    joints.Add(jN);
                }
            }

            if (m.getTemplateName() == "DistanceJoint")
            {
                DistanceJointDef jointDef = new DistanceJointDef();

                Box2D.XNA.Body body1Phys = null;
                Box2D.XNA.Body body2Phys = null;

                // With two bodies, both anchors are the marker point, so Box2D sets the rest
                // length to zero. With one body, its centre is tied to the marker point on the
                // ground, and their distance becomes the rest length.
                if (body1 != null && body2 != null)
                {
                    body1Phys = getObject(name1).getRigidBodyController().getB2Body();
                    body2Phys = getObject(name2).getRigidBodyController().getB2Body();

                    jointDef.Initialize(body1Phys, body2Phys, Globals.vec2(posO * Globals.gfx2World), Globals.vec2(posO * Globals.gfx2World));
                }
                else if (body1 != null)
                {
                    body1Phys = getObject(name1).getRigidBodyController().getB2Body();
                    body2Phys = this.phGroundBody;

                    jointDef.Initialize(body1Phys, body2Phys, body1Phys.GetWorldCenter(), Globals.vec2(posO * Globals.gfx2World));
                }
                else if (body2 != null)
                {
                    body1Phys = getObject(name2).getRigidBodyController().getB2Body();
                    body2Phys = this.phGroundBody;

                    jointDef.Initialize(body1Phys, body2Phys, body1Phys.GetWorldCenter(), Globals.vec2(posO * Globals.gfx2World));
                }

                // Hz and Damping set how soft the link is.
                jointDef.frequencyHz = m.getPropFloat("Hz");
                jointDef.dampingRatio = m.getPropFloat("Damping");

                // Distance joints use the one-argument cJoint constructor even when tied to the
                // ground, so bSinglePoint is not passed.
                cJoint jN = new cJoint(this.phWorld.CreateJoint(jointDef));

                joints.Add(jN);
            }

            // A weld is initialised only when both bodies are present, with the marker position as
            // the anchor.
            if (m.getTemplateName() == "WeldJoint")
            {
                WeldJointDef jointDef = new WeldJointDef();

                Box2D.XNA.Body body1Phys = null;
                Box2D.XNA.Body body2Phys = null;

                if (body1 != null && body2 != null)
                {
                    body1Phys = getObject(name1).getRigidBodyController().getB2Body();
                    body2Phys = getObject(name2).getRigidBodyController().getB2Body();

                    // When a welded body is driven by a cMoverObject, its body's rotation is
                    // unlocked. Only the first body is checked when both qualify.
                    if (getObject(name1).getLogicController() is cMoverObject)
                    {
                        body1Phys.SetFixedRotation(false);
                    }
                    else if (getObject(name2).getLogicController() is cMoverObject)
                    {
                        body2Phys.SetFixedRotation(false);
                    }

                    jointDef.Initialize(body1Phys, body2Phys, Globals.vec2(posO * Globals.gfx2World));
                }

                cJoint jN = new cJoint(this.phWorld.CreateJoint(jointDef));

                joints.Add(jN);
            }

            // Springs use the game's own cSpringJoint, not a Box2D joint, and are stored in
            // sjoints. Both bodies must be present, or nothing is created.
            if (m.getTemplateName() == "SpringJoint")
            {
                // A ZeroLength spring has a rest length of 1.0 and both anchors at the marker
                // point, and it returns right after being added.
                if (body1 != null && body2 != null && m.getPropBool("ZeroLength") == true)
                {
                    Box2D.XNA.Body body1Phys = getObject(name1).getRigidBodyController().getB2Body();
                    Box2D.XNA.Body body2Phys = getObject(name2).getRigidBodyController().getB2Body();

                    float length = 1.0f;

                    cSpringJoint zN = new cSpringJoint(body1Phys, body2Phys, m.getPropFloat("Spring"), m.getPropFloat("Damping"), length, m.getPropBool("CanSquash"), Globals.vec2(posO * Globals.gfx2World), Globals.vec2(posO * Globals.gfx2World));

                    sjoints.Add(zN);

                    return;
                }
                else if(body1 != null && body2 != null)
                {
                    // Otherwise the rest length is the current distance between the body centres,
                    // and the anchors sit on those centres. Centres at (0, 0) and (3, 4) give a
                    // length of 5.
                    Box2D.XNA.Body body1Phys = getObject(name1).getRigidBodyController().getB2Body();
                    Box2D.XNA.Body body2Phys = getObject(name2).getRigidBodyController().getB2Body();

                    Vector2 pos1 = body1Phys.GetWorldCenter();
                    Vector2 pos2 = body2Phys.GetWorldCenter();

                    Vector2 difference = pos1-pos2;
                    float length = difference.Length();

                    difference.Normalize();

                    cSpringJoint zN = new cSpringJoint(body1Phys, body2Phys, m.getPropFloat("Spring"), m.getPropFloat("Damping"), length, m.getPropBool("CanSquash"), body1Phys.GetWorldCenter(), body2Phys.GetWorldCenter());

                    sjoints.Add(zN);
                }
            }
            
        }
    }
}
