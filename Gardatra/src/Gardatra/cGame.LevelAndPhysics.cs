/*
 * Builds, runs and tears down a level, and handles physics callbacks for the game. initPlay calls
 * initLevel, which resets per-level state, builds a Box2D world and the player, then loads zones,
 * game objects and joints from the map scene and its sub-scenes before running a number of start
 * frames. restartLevel clears every level container through destroyLevel and then runs initPlay
 * again. The contact handlers share the contacts dictionary, keyed by Box2D contact: beginContact
 * adds entries, preSolve fills and dispatches them, and endContact removes them. rotateGravity
 * turns world gravity and wakes the moving bodies, and all screen changes go through the states
 * manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardatra {
    internal partial class cGame {
        #region STATIC METHODS
        /// <summary>
        /// The first character of each element name picks the control kind: "t" for a text box, "b"
        /// for a button, "s" for a toggle button. The rest of the name is the scene element to look
        /// up, so "bplay" sets up the button "play". elements, text and scale are read at the same
        /// index, so text and scale need at least as many entries as elements. Names with any other
        /// first character, or whose element is not in the scene, are skipped. The element found
        /// must be of the kind its prefix selects.
        /// </summary>
        static public void setupTextBoxes(cGlaControllerScene scene, List<string> elements, List<string> text, cFont font, List<float> scale, Microsoft.Xna.Framework.Color[] pColour) {
            for (int i = 0; i < elements.Count; i++) {
                if (elements[i].StartsWith("t")) {
                    if (scene.getElement(elements[i].Substring(1)) != null) {
                        (scene.getElement(elements[i].Substring(1)).getSrc() as cGlaElementTextBox).setFont(font);
                        (scene.getElement(elements[i].Substring(1)) as cGlaControllerTextBox).setTextScale(new cVec2f(scale[i], scale[i]));
                        (scene.getElement(elements[i].Substring(1)) as cGlaControllerTextBox).setText(text[i]);
                        (scene.getElement(elements[i].Substring(1)) as cGlaControllerTextBox).setGradient(pColour);
                    }
                } else if (elements[i].StartsWith("b")) {
                    // For buttons, all four settings go to the button's child text box called
                    // "name" rather than to the button itself.
                    if (scene.getElement(elements[i].Substring(1)) != null) {
                        (scene.getElement(elements[i].Substring(1)) as cGlaControllerButton).setTextBoxText("name", text[i]);
                        (scene.getElement(elements[i].Substring(1)) as cGlaControllerButton).setTextBoxScale("name", new cVec2f(scale[i], scale[i]));
                        (scene.getElement(elements[i].Substring(1)) as cGlaControllerButton).setTextBoxFont("name", font);
                        (scene.getElement(elements[i].Substring(1)) as cGlaControllerButton).setTextBoxGradient("name", pColour);
                    }
                } else if (elements[i].StartsWith("s")) {
                    // Toggle buttons are handled like buttons, through their "name" text box.
                    if (scene.getElement(elements[i].Substring(1)) != null) {
                        (scene.getElement(elements[i].Substring(1)) as cGlaControllerToggleButton).setTextBoxText("name", text[i]);
                        (scene.getElement(elements[i].Substring(1)) as cGlaControllerToggleButton).setTextBoxScale("name", new cVec2f(scale[i], scale[i]));
                        (scene.getElement(elements[i].Substring(1)) as cGlaControllerToggleButton).setTextBoxFont("name", font);
                        (scene.getElement(elements[i].Substring(1)) as cGlaControllerToggleButton).setTextBoxGradient("name", pColour);
                    }
                }
            }
        }
        #endregion

        #region GAME RELATED METHODS

        public void unload() {
            unloadAllResources();
            // Tells the garbage collector not to run this object's finalizer, because its
            // resources have already been released by the call above.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// initLevel does the whole level build, including the start frames and the music. After
        /// that, the storm sound's current and target volume and pitch are given the same values,
        /// and a random boost sound is played on channel 0 at that volume.
        /// </summary>
        public void initPlay() {
            initLevel();

            stormVolume = WORLD_GRAVITY;
            stormVolumeAim = WORLD_GRAVITY;
            stormPitch = 1.9f;
            stormPitchAim = 1.9f;
            GardatraAudio.PlaySfxOnChannel(0, soundPlayerBoost.rand_element(), stormVolume, 1.0f, 1);
        }

        public void update() {
            // Each frame's logic and drawing are done by whichever state function the state
            // manager currently holds.
            states.update();
        }

        public void draw() {
            states.draw();        
        }

        public void backBtnPressed() {
            // A new delegate built from the same method compares equal to the stored one, because
            // delegate equality checks the method and the target. Retry leads to RetryOff, and
            // both LevelComplete and Exit lead to ExitOff, with 2 passed only for LevelComplete.
            // Any other state toggles pause.
            if (states.getCurState() == new cStateManager<cGame>.StateFunc(StateRetry)) {
                states.gotoState(new cStateManager<cGame>.StateFunc(StateRetryOff), 0);
            } else if (states.getCurState() == new cStateManager<cGame>.StateFunc(StateLevelComplete)) {
                states.gotoState(new cStateManager<cGame>.StateFunc(StateExitOff), 2);
            } else if (states.getCurState() == new cStateManager<cGame>.StateFunc(StateExit)) {
                states.gotoState(new cStateManager<cGame>.StateFunc(StateExitOff), 0);
            } else {
                togglePause();
            }
        }


        /// <summary>
        /// Sets the pause flag directly instead of flipping it. Unpausing here jumps straight to
        /// StatePlayingLevel, while togglePause goes through StatePausedOff.
        /// </summary>
        void pauseGame(bool pause) {
            bPaused = pause;
            if (pause) {
                states.gotoState(new cStateManager<cGame>.StateFunc(StatePausedOn));
            } else {
                states.gotoState(new cStateManager<cGame>.StateFunc(StatePlayingLevel));
            }
        }

        public void togglePause() {
            // Flips bPaused and moves to the paused-on or paused-off state that matches the new
            // value.
            bPaused = !bPaused;
            if (bPaused) {
                states.gotoState(new cStateManager<cGame>.StateFunc(StatePausedOn));
            } else {
                states.gotoState(new cStateManager<cGame>.StateFunc(StatePausedOff));
            }
        }

        public void suspend() {
            // Suspending during the level-complete screen leaves that screen in place instead of
            // switching to the pause state.
            if (!bLevelComplete) {
                pauseGame(true);
            }
        }

        /// <summary>
        /// Leaves the state unchanged, so a game paused by suspend stays paused.
        /// </summary>
        public void resume() {
        }

        public bool getIsLevelComplete() {
            return bLevelComplete;
        }

        /// <summary>
        /// Resets all per-level fields, then builds the level in a fixed order: bounds, grid, HUD
        /// touch zones, physics world, player, map content, joints, controller setup and start
        /// frames. The map scene must contain "boundary" and "player" elements, and the HUD scene
        /// must contain the four zones looked up below.
        /// </summary>
        public void initLevel() {
            pausedScreenButton = 0;

            // rotateGravity cycles channelExplode through 8 to 11, so it starts at the low end of
            // that range.
            channelExplode = 8;
            channelLevelEffect = 3;

            // Every ambient loop flag is cleared and its real volume is set to zero, so no loop
            // state carries over from the previous level.
            bSoundLavaAmb = false;
            bSoundUpAmb = false;
            bSoundSawAmb = false;
            soundSawRealVol = 0.0f;
            bSoundRainAmb = false;
            bSoundEngineAmb = false;
            soundEngineRealVol = 0.0f;
            bSoundWindAmb = false;
            soundWindRealVol = 0.0f;
            bSoundWindUpAmb = false;
            soundWindUpRealVol = 0.0f;
            bSoundWindDynamicAmb = false;
            soundWindDynamicRealVol = 0.0f;
            bSoundFanAmb = false;
            soundFanRealVol = 0.0f;
            bSoundLargeEngineAmb = false;
            soundLargeEngineRealVol = 0.0f;
            bSoundDrillAmb = false;
            soundDrillRealVol = 0.0f;
            bSoundFireCloudAmb = false;
            soundFireCloudRealVol = 0.0f;
            bSoundBarrelAmb = false;
            soundBarrelRealVol = 0.0f;
            bSoundPlatformAmb = false;
            soundPlatformRealVol = 0.0f;
            bSoundWheelAmb = false;
            soundWheelRealVol = 0.0f;
            bSoundOilAmb = false;
            soundOilRealVol = 0.0f;
            bSoundRockMoveAmb = false;
            soundRockMoveRealVol = 0.0f;
            bSoundDynamiteAmb = false;
            soundDynamiteRealVol = 0.0f;

            sugarFrame = 0;
            sugarNote = 0;
            boingFrame = 0;
            soundHeavyWoodFrame = 0;
            survivalTimeCount = HEIGHT_PARTICLES_BACK;

            //reset all
            bPaused = false;

            // Both achievement flags start true and the per-level counters are zeroed, so each
            // level is scored from scratch.
            bAchievementNoJump = true;
            bAchievementNoBack = true;
            levelDataDeaths = 0;
            levelDataScore = 0;
            levelDataTimeBonus = 5400;
            levelDataTime = 0;
            bLevelDataGotSticker = false;
            bSurvivalUnlocked = false;
            bBonusUnlocked = false;

            states.gotoState(new cStateManager<cGame>.StateFunc(StateLevelFadeIn));
            bLevelComplete = false;
            bDrawPh = false;

            playerKeys = 0;
            playerKeysSaved = 0;

            levelBounds = pMapScene.getElement("boundary").getBounds();
            // Corners are taken from the box's centre plus or minus its half-size. For example, a
            // centre of (1000, 500) with a half-size of (800, 400) gives a min of (200, 100) and a
            // max of (1800, 900).
            levelBoundsMin = new cVec2f(levelBounds.pos.x - levelBounds.hsize.x, levelBounds.pos.y - levelBounds.hsize.y);
            levelBoundsMax = new cVec2f(levelBounds.pos.x + levelBounds.hsize.x, levelBounds.pos.y + levelBounds.hsize.y);

            // The world grid covers the same box as the level boundary.
            worldGrid = new cWorldGrid(new cAABox2f(levelBounds), 512);

            bKillPlayer = false;
            bDeath = false;
            deathFrames = 0;
            bRestartLevel = false;

            totalSuger = 0;
            currentSuger = 0;
            savedSuger = 0;
            savedRot = 0;
            viewShake = 0;
            // The view starts at the origin; it is moved to the player's start point further down,
            // once that is known.
            viewPos = new cVec2f(0, 0);
            viewDelta = viewPos;
            viewPosTarget = viewPos;
            viewType = (int)eViewType.VIEW_TRACKING;
            lastViewPos = viewPos;
            viewMoveFrames = 0;
            bDefaultViewSet = true;
            // The zoom starts at one half. The current, target and default scales all begin equal,
            // so nothing is animating when the level opens.
            viewScale = 1.0f / 2.0f;
            viewScaleTarget = viewScale;
            viewScaleDefault = viewScale;


            // Each HUD touch zone becomes a convex polygon made from the zone's points, offset by
            // the zone's position at scale 1, so it stays in HUD coordinates rather than world
            // units.
            cGlaElementZone zoneSteeringLeft = pHudScene.getSrcScene().findZoneElement("steering_left_zone");
            steerLeftZone = new cConvexPoly2f(zoneSteeringLeft.getPoints(), zoneSteeringLeft.getPos(0), 1.0f);
            cGlaElementZone zonePause = pHudScene.getSrcScene().findZoneElement("pause_zone");
            pauseZone = new cConvexPoly2f(zonePause.getPoints(), zonePause.getPos(0), 1.0f);
            cGlaElementZone zoneSteeringRight = pHudScene.getSrcScene().findZoneElement("steering_right_zone");
            steerRightZone = new cConvexPoly2f(zoneSteeringRight.getPoints(), zoneSteeringRight.getPos(0), 1.0f);
            cGlaElementZone zoneBrake = pHudScene.getSrcScene().findZoneElement("brake_zone");
            brakeZone = new cConvexPoly2f(zoneBrake.getPoints(), zoneBrake.getPos(0), 1.0f);

            // The physics world advances by a fixed 1/30 of a second per step, and getPhTimeStep
            // returns this value.
            phTimeStep = 1.0f / 30.0f;

            // The listener and filter are built with this game and attached to the new world, so
            // Box2D calls them while it steps.
            phContactListener = new cContactListener(this);
            phContactFilter = new cContactFilter(this);
            // The world is created with zero gravity and sleeping allowed; the real gravity is set
            // a few lines down. Continuous physics makes Box2D sweep fast bodies so they do not
            // pass through thin shapes between steps.
            phWorld = new Box2D.XNA.World(new Microsoft.Xna.Framework.Vector2(0, 0), true);
            phWorld.ContactListener = phContactListener;
            phWorld.ContactFilter = phContactFilter;
            phWorld.ContinuousPhysics = true;

            // Gravity starts as (0, 20), and both gravRot and rotToDraw start at zero, so
            // rotateGravity measures every turn from this direction.
            gravity = new cVec2f(0, 20);
            gravRot = 0;
            rotToDraw = 0.0f;
            phWorld.Gravity = Globals.vec2(gravity);
            // A default BodyDef is static in Box2D, so this gives a fixed body at the origin,
            // which getPhGroundBody returns.
            Box2D.XNA.BodyDef bdDef = new Box2D.XNA.BodyDef();
            bdDef.position = new Microsoft.Xna.Framework.Vector2(0, 0);
            phGroundBody = phWorld.CreateBody(bdDef);

            // The player is a dynamic body with a single circle, 20 graphics units in radius
            // converted to world units. It is allowed to rotate and has light linear and angular
            // damping.
            playerObj = new cGameObj(this);
            playerObj.setLogicController(new cStorm());

            cRigidBodyController playerRigidBodyController = new cRigidBodyController();
            playerObj.setRigidBodyController(playerRigidBodyController);
            playerRigidBodyController.setupAsDynamicBody();
            playerRigidBodyController.setFixedRotation(false);
            playerRigidBodyController.addCollisionSphere(new cVec2f(0, 0), Globals.gfx2World * 20.0f, 0, 0.1f, Globals.PLAYER_COLLISION_BITS, Globals.OBJECT_WORLD_PLAYER_COLLISION_MASK);
            playerRigidBodyController.setLinearDamping(0.1f);
            playerRigidBodyController.setAngularDamping(0.1f);

            // The start point is the "player" marker moved 10 graphics units along y, then
            // converted to world units. A marker at (100, 200) becomes (100, 210) before scaling.
            // The player, the view and the respawn point all start there.
            cVec2f playerPos = pMapScene.getElement("player").getPosition() + new cVec2f(0, 10);
            playerObj.setPosition(playerPos * Globals.gfx2World);
            viewPos = playerPos * Globals.gfx2World;
            spawnPoint = playerPos * Globals.gfx2World;
            playerController = (cStorm)playerObj.getLogicController();

            // The player is added to lAll before any map objects.
            lAll.push_back(playerObj);

            // When there is no source map scene, the level contains only the player and no zones,
            // objects or joints.
            if (pMapSceneSrc != null) {
                List<cGlaElementZone> levelZones = pMapSceneSrc.findZones();
                foreach (cGlaElementZone zone in levelZones) {
                    // Hole zones read their type from the "Type" enum property. Only trigger holes
                    // also store the name of the element referenced by "TriggerBody".
                    if (zone.getTemplateName() == "Hole") {
                        List<cVec2f> pPoints = zone.getPoints();
                        eHoleType type = (eHoleType)zone.getPropEnum("Type");
                        cHole hole = new cHole(pPoints, zone.getPos(0), Globals.gfx2World, type);
                        if (type == eHoleType.HOLE_TRIGGER) {
                            string pElementName = zone.getPropRefElement("TriggerBody").getName();
                            hole.setTriggerBody(pElementName);
                        }
                        holes.Add(hole);
                    } else if (zone.getTemplateName() == "CameraZone") {
                        List<cVec2f> pPoints = zone.getPoints();
                        eViewType type = (eViewType)zone.getPropEnum("Type");
                        cGlaElementMarker centerPoint = (cGlaElementMarker)zone.getPropRefElement("CenterPoint");
                        cVec2f cp = new cVec2f(0, 0);
                        if (centerPoint != null) {
                            cp = centerPoint.getPos(0);
                        }
                        float zoom = zone.getPropFloat("Zoom");
                        cCameraZone cameraZone = new cCameraZone(pPoints, zone.getPos(0), Globals.gfx2World, zoom, cp, type);
                        cameras.Add(cameraZone);
                    }
                }

                // Top-level map objects are placed with no offset and no rotation. They are read
                // kind by kind in a fixed order: background, pickup, respawn, scene bit, mover,
                // then dynamic object.
                List<cGlaElementGameObj> pObjs;
                pObjs = pMapSceneSrc.findGameObjsOfType("Background");
                foreach (cGlaElementGameObj pObj in pObjs) {
                    addBackground(pObj);
                }

                pObjs = pMapSceneSrc.findGameObjsOfType("Pickup");
                foreach (cGlaElementGameObj pObj in pObjs) {
                    addPickup(pObj, new cVec2f(0, 0), 0.0f);
                }

                pObjs = pMapSceneSrc.findGameObjsOfType("Respawn");
                foreach (cGlaElementGameObj pObj in pObjs) {
                    addRespawn(pObj, new cVec2f(0, 0), 0.0f);
                }

                pObjs = pMapSceneSrc.findGameObjsOfType("SceneBit");
                foreach (cGlaElementGameObj pObj in pObjs) {
                    addSceneBit(pObj, new cVec2f(0, 0), 0.0f);
                }

                pObjs = pMapSceneSrc.findGameObjsOfType("Mover");
                foreach (cGlaElementGameObj pObj in pObjs) {
                    addMover(pObj, new cVec2f(0, 0), 0.0f);
                }

                pObjs = pMapSceneSrc.findGameObjsOfType("DynamicObject");
                foreach (cGlaElementGameObj pObj in pObjs) {
                    addDynamicObject(pObj, new cVec2f(0, 0), 0.0f);
                }

                // Each SceneObject refers to a sub-scene whose pickups, scene bits, movers and
                // dynamic objects are placed using the SceneObject's position and rotation;
                // dynamic objects also receive its name. Backgrounds and respawns inside
                // sub-scenes are not read.
                List<cGlaElementGameObj> pSceneObjects = pMapSceneSrc.findGameObjsOfType("SceneObject");
                foreach (cGlaElementGameObj pObj in pSceneObjects) {
                    cGlaScene pScene = pObj.getPropRefScene("scene");
                    cVec2f pos = pObj.getPos(0);
                    float rotation = pObj.getRotation(0);
                    string objName = pObj.getName();

                    List<cGlaElementGameObj> pSceneObjects_pickup = pScene.findGameObjsOfType("Pickup");
                    foreach (cGlaElementGameObj pSceneObj_pickup in pSceneObjects_pickup) {
                        addPickup(pSceneObj_pickup, pos, rotation);
                    }

                    List<cGlaElementGameObj> pSceneObjects_scenebit = pScene.findGameObjsOfType("SceneBit");
                    foreach (cGlaElementGameObj pSceneObj_scenebit in pSceneObjects_scenebit) {
                        addSceneBit(pSceneObj_scenebit, pos, rotation);
                    }

                    List<cGlaElementGameObj> pSceneObjects_mover = pScene.findGameObjsOfType("Mover");
                    foreach (cGlaElementGameObj pSceneObj_mover in pSceneObjects_mover) {
                        addMover(pSceneObj_mover, pos, rotation);
                    }

                    List<cGlaElementGameObj> pSceneObjects_dynamic = pScene.findGameObjsOfType("DynamicObject");
                    foreach (cGlaElementGameObj pSceneObj_dynamic in pSceneObjects_dynamic) {
                        addDynamicObject(pSceneObj_dynamic, pos, rotation, objName);
                    }
                }//end scene loop

                lAll.update_all(); // need to do this so all the new objects are made
                lAll.objects.AddRange(lAllToAdd.objects); //add the new setups to the all list
                lAllToAdd.delete_all_now();

                // Joints are read only after the merge above, so every object from the map and its
                // sub-scenes is already in lAll. Top-level markers use no offset.
                List<cGlaElementMarker> pMarkers = pMapSceneSrc.findMarkers();
                foreach (cGlaElementMarker pMarker in pMarkers) {
                    addJoint(pMarker, new cVec2f(0, 0), 0.0f);
                }

                // A second pass over the same SceneObject list adds each sub-scene's markers as
                // joints, using the SceneObject's position, rotation and name.
                foreach (cGlaElementGameObj pObj in pSceneObjects) {
                    cGlaScene pScene = pObj.getPropRefScene("scene");
                    cVec2f pos = pObj.getPos(0);
                    float rotation = pObj.getRotation(0);
                    string objName = pObj.getName();

                    List<cGlaElementMarker> pSceneMarkers = pScene.findMarkers();
                    foreach (cGlaElementMarker pMarker in pSceneMarkers) {
                        addJoint(pMarker, pos, rotation, objName);
                    }
                }//end scene loop
            }//end valid MapScene

            // Controllers are initialised only once every object and joint exists, and objects
            // without a logic controller are skipped. The player is included, since it is in lAll.
            foreach(cGameObj obj in lAll.objects) {
                cLogicController controller = obj.getLogicController();
                if(controller != null) {
                    controller.initPlay();
                }
            }

            // Flushes the pending changes in the respawn, pickup and background lists, which were
            // filled by the add calls above.
            respawnObjects.update_all();
            pickupObjects.update_all();
            backgroundObjects.update_all();

            gameParticles.setClipping(2);

            // bDynamicUpdraft ends up true if at least one hole has the HOLE_UP_DYNAMIC type.
            bDynamicUpdraft = false;
            for (int i = 0; i < holes.Count; ++i) {
                if (holes[i].getType() == eHoleType.HOLE_UP_DYNAMIC) {
                    bDynamicUpdraft = true;
                }
            }

            // The player is held still while updateStartLevel runs startFrames times, so the level
            // can settle before the player is released. If startFrames is zero or less, no start
            // frames run.
            playerController.stopPlayer();
            for (int i = 0; i < startFrames; ++i) {
                updateStartLevel();
            }
            playerController.startPlayer();

            // The music is the first track of the current level's entry in aLevels.
            cMainGame.get().playMusic(aLevels[currentLevel].trackNumber1);
        }

        /// <summary>
        /// Every container is null-checked, so this can be called before a level has ever been
        /// built. The physics world is not touched here, because initLevel replaces phWorld with a
        /// new one.
        /// </summary>
        public void destroyLevel() {
            if (gameParticles != null)
                gameParticles.clear();
            if (hudParticles != null)
                hudParticles.clear();
            if (lAll != null)
                lAll.delete_all_now();
            if (lAllToAdd != null)
                lAllToAdd.delete_all_now();
            if (respawnObjects != null)
                respawnObjects.delete_all_now();
            if (pickupObjects != null)
                pickupObjects.delete_all_now();
            if (allWorldObjects != null)
                allWorldObjects.delete_all_now();
            if (backgroundObjects != null)
                backgroundObjects.delete_all_now();
            if (holes != null) {
                // Each slot is set to null before Clear, and the same pattern is used for cameras,
                // joints and sjoints.
                for (int i = 0; i < holes.Count(); ++i) {
                    holes[i] = null;
                }
                holes.Clear();
            }
            if (cameras != null) {
                for (int i = 0; i < cameras.Count(); ++i) {
                    cameras[i] = null;
                }
                cameras.Clear();
            }
            if (joints != null) {
                for (int i = 0; i < joints.Count(); ++i) {
                    joints[i] = null;
                }
                joints.Clear();
            }
            if (sjoints != null) {
                for (int i = 0; i < sjoints.Count(); ++i) {
                    sjoints[i] = null;
                }
                sjoints.Clear();
            }
            if (contacts != null) {
                for (int i = 0; i < contacts.Count(); ++i) {
                    // Each contact's info is nulled through its key before the dictionary is
                    // cleared.
                    contacts[contacts.ElementAt(i).Key] = null;
                }
                contacts.Clear();
            }
        }

        public void restartLevel() {
            // Tears down the current level's objects and then rebuilds everything through
            // initPlay, which calls initLevel.
            destroyLevel();
            initPlay();
        }

        public void setRestart(bool r) {
            bRestartLevel = r;
        }

        #endregion
        #region GETTERS

        public float getViewScale() {
            return viewScale;
        }

        public cOBox2f getLevelBoundary() {
            return levelBounds;
        }

        #endregion

        #region GRAVITY
        /// <summary>
        /// With bDirect, amount is an absolute angle in degrees, and gravity turns by the
        /// normalised difference from the current angle. For example, with gravRot at 0 and amount
        /// at 90, the turn is π/2 and gravRot becomes π/2. Otherwise amount is a relative turn in
        /// degrees that is added on. In both modes the player controller is told the turn in
        /// degrees.
        /// </summary>
        public void rotateGravity(float amount, bool bDirect) {
            float old = gravRot;
            if (bDirect) {
                float radAmount = GardatraMath.RadRelative(Microsoft.Xna.Framework.MathHelper.ToRadians(amount));
                float diffAmount = GardatraMath.RadRelative(radAmount - gravRot);
                gravity.rotate(diffAmount);
                phWorld.Gravity = Globals.vec2(gravity);
                playerController.gravityRotate(Microsoft.Xna.Framework.MathHelper.ToDegrees(diffAmount));
                gravRot = Microsoft.Xna.Framework.MathHelper.ToRadians(amount);
            } else {
                gravity.rotate(Microsoft.Xna.Framework.MathHelper.ToRadians(amount));
                phWorld.Gravity = Globals.vec2(gravity);
                playerController.gravityRotate(amount);
                gravRot += Microsoft.Xna.Framework.MathHelper.ToRadians(amount);
            }
            // After normalising, gravRot is moved by 2π so it lies within π of rotToDraw, which
            // makes the drawn rotation take the short way. For example, gravRot -3.0 against
            // rotToDraw 3.0 gives a difference of -6.0, below -π, so gravRot becomes about 3.28.
            gravRot = GardatraMath.RadRelative(gravRot);
            if (gravRot - rotToDraw > Math.PI) {
                gravRot -= Microsoft.Xna.Framework.MathHelper.TwoPi;
            } else if (gravRot - rotToDraw < -Math.PI) {
                gravRot += Microsoft.Xna.Framework.MathHelper.TwoPi;
            }
            // A rotate sound plays only if the angle actually changed. The channel then advances
            // and wraps from 11 back to 8, so up to four rotate sounds can overlap.
            if (gravRot != old) {
                GardatraAudio.PlaySfxOnChannel(channelExplode, soundRotate, 1.0f, 1.0f, 0);
                ++channelExplode;
                if (channelExplode > 11) {
                    channelExplode = (byte)8;
                }
            }
            // Sleeping Box2D bodies are not simulated, so every dynamic or spawned object's body
            // is woken up to make it feel the new gravity.
            foreach (cGameObj pObj in lAll.objects) {
                if (pObj.getLogicController() is cDynamicObject) {
                    cDynamicObject pDynObj = pObj.getLogicController() as cDynamicObject;
                    pDynObj.getRigidBodyController().getB2Body().SetAwake(true);
                    continue;
                } else if (pObj.getLogicController() is cSpawnedObject) {
                    cSpawnedObject pSpawnedObj = pObj.getLogicController() as cSpawnedObject;
                    pSpawnedObj.getRigidBodyController().getB2Body().SetAwake(true);
                    continue;
                }
            }
        }

        #endregion

        #region RIGIDBODIES

        public void addRigidBodyController(cRigidBodyController gc) {
        }

        public void removeRigidBodyController(cRigidBodyController gc) {
        }

        #endregion

        #region PHYSICS METHODS

        public Box2D.XNA.World getPhWorld() {
            return phWorld;
        }

        public Box2D.XNA.Body getPhGroundBody() {
            return phGroundBody;
        }

        public float getPhTimeStep() {
            return phTimeStep;
        }

        #endregion

        #region CONTACT LISTENER HANDLERS

        /// <summary>
        /// A new or reused entry starts as not touching with a life of zero; preSolve sets these
        /// once the contact has manifold points.
        /// </summary>
        public void beginContact(Box2D.XNA.Contact contact) {
            if (!contacts.ContainsKey(contact)) {
                contacts[contact] = new cContactInfo();
            }
            cContactInfo pContactInfo = contacts[contact];
            pContactInfo.contact = contact;
            pContactInfo.bTouching = false;
            pContactInfo.life = 0;
        }

        public void endContact(Box2D.XNA.Contact contact) {
            Box2D.XNA.Manifold pManifold;
            contact.GetManifold(out pManifold);
            // Contacts with no manifold points, or any contact once the level is destroyed, return
            // early, and in that case the entry is kept in contacts. Otherwise the contact must
            // already have an entry from beginContact.
            if (pManifold._pointCount == 0 || bLevelDestroyed) {
                return;
            }
            cContactInfo pContactInfo = contacts[contact];
            pContactInfo.objA = (cRigidBodyController)contact.GetFixtureA().GetBody().GetUserData();
            pContactInfo.objB = (cRigidBodyController)contact.GetFixtureB().GetBody().GetUserData();
            contacts.Remove(contact);
        }

        /// <summary>
        /// Runs on each step while a contact has manifold points, and relies on beginContact having
        /// created the entry. Contacts with no points are ignored. life counts these calls, and
        /// bTouching marks that the shapes are actually in contact.
        /// </summary>
        public void preSolve(Box2D.XNA.Contact contact, Box2D.XNA.Manifold oldManifold) {
            Box2D.XNA.Manifold pManifold;
            contact.GetManifold(out pManifold);
            if (pManifold._pointCount == 0) {
                return;
            }
            cContactInfo pContactInfo = contacts[contact];
            pContactInfo.bTouching = true;
            ++pContactInfo.life;
            Box2D.XNA.Fixture pFixtureA = contact.GetFixtureA();
            Box2D.XNA.Fixture pFixtureB = contact.GetFixtureB();
            Box2D.XNA.FixedArray2<Box2D.XNA.PointState> state1, state2;
            Box2D.XNA.Collision.GetPointStates(out state1, out state2, ref oldManifold, ref pManifold);
            Box2D.XNA.WorldManifold worldManifold;
            contact.GetWorldManifold(out worldManifold);
            // The relative velocity is B's minus A's, both measured at the first contact point.
            // magnitude is the closing speed along the normal. For example, a velocity of (3, -4)
            // against a normal of (0, 1) gives 4.
            Microsoft.Xna.Framework.Vector2 pVelA = pFixtureA.GetBody().GetLinearVelocityFromWorldPoint(worldManifold._points[0]);
            Microsoft.Xna.Framework.Vector2 pVelB = pFixtureB.GetBody().GetLinearVelocityFromWorldPoint(worldManifold._points[0]);
            pContactInfo.objA = (cRigidBodyController)contact.GetFixtureA().GetBody().GetUserData();
            pContactInfo.objB = (cRigidBodyController)contact.GetFixtureB().GetBody().GetUserData();
            pContactInfo.position = new cVec2f(worldManifold._points[0]);
            pContactInfo.normal = new cVec2f(worldManifold._normal);
            pContactInfo.velocity = new cVec2f(pVelB - pVelA);
            float magnitude = Math.Abs(cVec2f.Dot(pContactInfo.velocity, pContactInfo.normal));
            // A boing plays only when one of the fixtures is very bouncy (restitution above 0.8)
            // and the impact speed is above 2.
            if (pFixtureA.GetRestitution() > 0.8f || pFixtureB.GetRestitution() > 0.8f) {
                if (magnitude > 2.0f) {
                    sfxBoing(pContactInfo.position);
                }
            }
            // The player-hit sound plays once per call, whichever side of the contact the player
            // is on.
            if (pContactInfo.objA != null && pContactInfo.objA.getGameObj().getLogicController() is cStorm) {
                sfxPlayerHit(magnitude);
            } else if (pContactInfo.objB != null && pContactInfo.objB.getGameObj().getLogicController() is cStorm) {
                sfxPlayerHit(magnitude);
            }

            //process contact
            if (pContactInfo.objA != null && pContactInfo.objA.getGameObj().getLogicController() is cStorm) {
                if (pContactInfo.objB != null) {
                    playerController.hitObject(pFixtureB.GetRestitution(), pFixtureB.GetFriction(), pContactInfo.objB.getGameObj().getRotation());
                } else {
                    playerController.hitObject(pFixtureB.GetRestitution(), pFixtureB.GetFriction(), 0);
                }
                if (pContactInfo.objB != null && pContactInfo.objB.getGameObj().getLogicController() is cMoverObject) {
                    cMoverObject pMover = (cMoverObject)pContactInfo.objB.getGameObj().getLogicController();
                    if (pMover.needsKey() && (pMover.getCode() & getKeys()) != 0) {
                        GardatraAudio.PlaySfxOnChannel(12, soundKeyUnlock.rand_element(), 1.0f, 1.0f, 0);
                        pMover.startMover();
                    }
                } else if (pContactInfo.objB != null && pContactInfo.objB.getGameObj().getLogicController() is cDynamicObject) {
                    cDynamicObject pDynamicObject = (cDynamicObject)pContactInfo.objB.getGameObj().getLogicController();
                    if (pDynamicObject.isKiller()) {
                        bKillPlayer = true;
                    }
                } else if (pContactInfo.objB != null && pContactInfo.objB.getGameObj().getLogicController() is cSpawnedObject) {
                    cSpawnedObject pSpawnedObject = (cSpawnedObject)pContactInfo.objB.getGameObj().getLogicController();
                    if (pSpawnedObject.isKiller()) {
                        bKillPlayer = true;
                    }
                }
            } else if (pContactInfo.objA != null && pContactInfo.objA.getGameObj().getLogicController() is cSpawnedObject) {
                cSpawnedObject pObj = (cSpawnedObject)pContactInfo.objA.getGameObj().getLogicController();
                pObj.contactMade(pContactInfo.position, magnitude);
                if (pContactInfo.objB != null && pContactInfo.objB.getGameObj().getLogicController() is cDynamicObject) {
                    cDynamicObject pDynamicObject = (cDynamicObject)pContactInfo.objB.getGameObj().getLogicController();
                    if (pDynamicObject.isKiller()) {
                        pObj.killObject();
                    }
                } else if (pContactInfo.objB != null && pContactInfo.objB.getGameObj().getLogicController() is cSpawnedObject) {
                    cSpawnedObject pSpawnedObject = (cSpawnedObject)pContactInfo.objB.getGameObj().getLogicController();
                    if (pSpawnedObject.isKiller()) {
                        pObj.killObject();
                    }
                }
            } else if (pContactInfo.objA != null && pContactInfo.objA.getGameObj().getLogicController() is cDynamicObject) {
                cDynamicObject pObj = (cDynamicObject)pContactInfo.objA.getGameObj().getLogicController();
                if (pContactInfo.objB != null && pContactInfo.objB.getGameObj().getLogicController() is cDynamicObject) {
                    cDynamicObject pDynamicObject = (cDynamicObject)pContactInfo.objB.getGameObj().getLogicController();
                    pObj.contactMade(pContactInfo.position, magnitude, false, pDynamicObject.isKiller());
                    pDynamicObject.contactMade(pContactInfo.position, magnitude, false, pObj.isKiller());
                    return;
                } else if (pContactInfo.objB != null && pContactInfo.objB.getGameObj().getLogicController() is cSpawnedObject) {
                    pObj.contactMade(pContactInfo.position, magnitude, false, false);
                } else if (pContactInfo.objB != null && pContactInfo.objB.getGameObj().getLogicController() is cStorm) {
                    pObj.contactMade(pContactInfo.position, magnitude, true, false);
                }
            }
            // This block mirrors the one above, with A and B swapped, and runs after it. The
            // A-side player cases do not return, so a spawned or dynamic object on side B still
            // reacts to the player here.
            if (pContactInfo.objB != null && pContactInfo.objB.getGameObj().getLogicController() is cStorm) {
                if (pContactInfo.objA != null) {
                    playerController.hitObject(pFixtureA.GetRestitution(), pFixtureA.GetFriction(), pContactInfo.objA.getGameObj().getRotation());
                } else {
                    playerController.hitObject(pFixtureA.GetRestitution(), pFixtureA.GetFriction(), 0);
                }
                if (pContactInfo.objA != null && pContactInfo.objA.getGameObj().getLogicController() is cMoverObject) {
                    cMoverObject pMover = (cMoverObject)pContactInfo.objA.getGameObj().getLogicController();
                    if (pMover.needsKey() && (pMover.getCode() & getKeys()) != 0) {
                        GardatraAudio.PlaySfxOnChannel(12, soundKeyUnlock.rand_element(), 1.0f, 1.0f, 0);
                        pMover.startMover();
                        return;
                    }
                } else if (pContactInfo.objA != null && pContactInfo.objA.getGameObj().getLogicController() is cDynamicObject) {
                    cDynamicObject pDynamicObject = (cDynamicObject)pContactInfo.objA.getGameObj().getLogicController();
                    if (pDynamicObject.isKiller()) {
                        bKillPlayer = true;
                        return;
                    }
                } else if (pContactInfo.objA != null && pContactInfo.objA.getGameObj().getLogicController() is cSpawnedObject) {
                    cSpawnedObject pSpawnedObject = (cSpawnedObject)pContactInfo.objA.getGameObj().getLogicController();
                    if (pSpawnedObject.isKiller()) {
                        bKillPlayer = true;
                        return;
                    }
                }
            } else if (pContactInfo.objB != null && pContactInfo.objB.getGameObj().getLogicController() is cSpawnedObject) {
                cSpawnedObject pObj = (cSpawnedObject)pContactInfo.objB.getGameObj().getLogicController();
                pObj.contactMade(pContactInfo.position, magnitude);
                if (pContactInfo.objA != null && pContactInfo.objA.getGameObj().getLogicController() is cDynamicObject) {
                    cDynamicObject pDynamicObject = (cDynamicObject)pContactInfo.objA.getGameObj().getLogicController();
                    if (pDynamicObject.isKiller()) {
                        pObj.killObject();
                        return;
                    }
                } else if (pContactInfo.objA != null && pContactInfo.objA.getGameObj().getLogicController() is cSpawnedObject) {
                    cSpawnedObject pSpawnedObject = (cSpawnedObject)pContactInfo.objA.getGameObj().getLogicController();
                    if (pSpawnedObject.isKiller()) {
                        pObj.killObject();
                        return;
                    }
                }
            } else if (pContactInfo.objB != null && pContactInfo.objB.getGameObj().getLogicController() is cDynamicObject) {
                cDynamicObject pObj = (cDynamicObject)pContactInfo.objB.getGameObj().getLogicController();
                if (pContactInfo.objA != null && pContactInfo.objA.getGameObj().getLogicController() is cDynamicObject) {
                    cDynamicObject pDynamicObject = (cDynamicObject)pContactInfo.objA.getGameObj().getLogicController();
                    pObj.contactMade(pContactInfo.position, magnitude, false, pDynamicObject.isKiller());
                    pDynamicObject.contactMade(pContactInfo.position, magnitude, false, pObj.isKiller());
                    return;
                } else if (pContactInfo.objA != null && pContactInfo.objA.getGameObj().getLogicController() is cSpawnedObject) {
                    pObj.contactMade(pContactInfo.position, magnitude, false, false);
                    return;
                } else if (pContactInfo.objA != null && pContactInfo.objA.getGameObj().getLogicController() is cStorm) {
                    pObj.contactMade(pContactInfo.position, magnitude, true, false);
                }
            }
        }

        /// <summary>
        /// Two fixtures in the same nonzero group always collide if the group is positive and never
        /// collide if it is negative. Otherwise each fixture's mask must accept the other's
        /// category. For example, category 0x2 with mask 0x4, against category 0x4 with mask 0x2,
        /// collides.
        /// </summary>
        public bool shouldCollide(Box2D.XNA.Fixture fixtureA, Box2D.XNA.Fixture fixtureB) {
            Box2D.XNA.Filter pFilterA;
            fixtureA.GetFilterData(out pFilterA);
            Box2D.XNA.Filter pFilterB;
            fixtureB.GetFilterData(out pFilterB);
            if (pFilterA.groupIndex == pFilterB.groupIndex && pFilterA.groupIndex != 0) {
                return (pFilterA.groupIndex > 0);
            }
            bool bCollide = (pFilterA.maskBits & pFilterB.categoryBits) != 0 && (pFilterA.categoryBits & pFilterB.maskBits) != 0;
            return bCollide;
        }

        #endregion

        #region JOINT METHODS

        /// <summary>
        /// Applies a damped spring along the line between the two bodies' world centres: force =
        /// (-k·(length − desiredDist) − friction·(relative speed along that line)) · direction. B
        /// receives the force and A the opposite. For example, with k = 10, length 3, rest length 2
        /// and no relative motion, B is pulled 10 units toward A. The local points are used only in
        /// the velocity term, because the forces act at the centres.
        /// </summary>
        public void AddSpringForce(Box2D.XNA.Body bA, Microsoft.Xna.Framework.Vector2 localA, Box2D.XNA.Body bB, Microsoft.Xna.Framework.Vector2 localB, float k, float friction, float desiredDist, bool bCanSquash) {
            Microsoft.Xna.Framework.Vector2 pA = bA.GetWorldCenter();
            Microsoft.Xna.Framework.Vector2 pB = bB.GetWorldCenter();
            Microsoft.Xna.Framework.Vector2 dist = pB - pA;
            Microsoft.Xna.Framework.Vector2 velA = bA.GetLinearVelocity() - Globals.vec2(cVec2f.Cross(new cVec2f(bA.GetWorldVector(localA)), bA.GetAngularVelocity()));
            Microsoft.Xna.Framework.Vector2 velB = bB.GetLinearVelocity() - Globals.vec2(cVec2f.Cross(new cVec2f(bB.GetWorldVector(localB)), bB.GetAngularVelocity()));
            Microsoft.Xna.Framework.Vector2 vel = velB - velA;
            float magnitude = dist.Length();
            dist.Normalize();
            float dotVel = vel.X * dist.X + vel.Y * dist.Y;
            Microsoft.Xna.Framework.Vector2 force = (-k * (magnitude - desiredDist) - friction * dotVel) * dist;
            // When squashing is allowed, a compressed spring pushes nothing, so it only pulls the
            // bodies together.
            if (bCanSquash && magnitude < desiredDist) {
                force = new Microsoft.Xna.Framework.Vector2(0, 0);
            }
            bB.ApplyForce(force, pB);
            force *= -1.0f;
            bA.ApplyForce(force, pA);
        }

        #endregion

        #region BACKGROUND OBJECTS

        public void addBackground(cGlaElementGameObj go) {
            // Backgrounds flagged HideOnLower are not created at all.
            if (go.getPropBool("HideOnLower")) {
                return;
            }
            cGlaScene pScene = go.getPropRefScene("scene");
            // The background object sits at the origin with no rotation, and its cBackgroundObject
            // is built from the map element. It goes into backgroundObjects, which initLevel
            // flushes with update_all once everything is loaded.
            cGameObj pObj = new cGameObj(this);
            cVec2f pos = new cVec2f(0, 0);
            float rotation = 0;
            String name = go.getName();
            pObj.setName(name);
            pObj.setPosition(pos);
            pObj.setRotation(rotation);
            pObj.setLogicController(new cBackgroundObject(go));

            backgroundObjects.push_back(pObj);
        }

        #endregion
    }
}
