/*
 * Releases the per-level state held by the game object so that a finished level's sprites,
 * physics, particles, sounds and screens can be reclaimed. The work is one fixed pass. The two
 * named resource sets are removed first. After that, each field is either set to null directly or,
 * for containers, emptied first and then set to null. Containers are guarded by null checks, so
 * the method tolerates fields that were never created or were already cleared. GC.Collect runs
 * between groups, and the method ends with a final collection plus WaitForPendingFinalizers, so
 * finalizers queued by that collection have run before control returns.
 */
using System;


using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

using Box2D.XNA;

namespace Gardatra
{
    partial class cGame
    {
        // ****** ALL THE SPRITES/element number/GameObjs MUST BE DELETED FROM MEMORY WHEN LEVEL ENDS (goes to next fades) ***********

        private void unloadAllResources()
        {
            // The "Game" and "Hud" sets are identified only by these string names, and they are
            // removed before any field that may point into them is cleared.
            cResourceSet.RemoveResourceSet("Game");
            cResourceSet.RemoveResourceSet("Hud");

            // A forced collection reclaims only objects that nothing else still references.
            // Objects reachable through fields cleared further down survive this call. The
            // repeated calls after each group let that group be reclaimed as soon as its last
            // references here are dropped.
            GC.Collect();

            // Setting a field to null only drops this object's reference. After this method
            // returns, any code that reads one of these fields must assign it again first, or it
            // will dereference null.
            pHudColour = null;
            states = null;
            pResHud = null;
            pRes = null;
            gfx2d = null;

            GC.Collect();

            // The null guard skips lists that were never created. Count() is the LINQ extension,
            // and writing null into a slot leaves the count unchanged, so the loop visits every
            // index from 0 to Count()-1. For a list of 5 entries, i runs 0 to 4, and all five
            // slots are nulled before Clear.
            if (onOffElements != null)
            {
                for (int i = 0; i < onOffElements.Count(); i++)
                {
                    onOffElements[i] = null;
                }
                // Clear sets the count to zero, so anything else still holding this same list sees
                // it empty rather than full of nulls.
                onOffElements.Clear();
                onOffElements = null;
            }

            if (onOffText != null)
            {
                for (int i = 0; i < onOffText.Count(); i++)
                {
                    onOffText[i] = null;
                }
                onOffText.Clear();
                onOffText = null;
            }

            GC.Collect();

            // The set, sticker and screen fields in these groups are plain references with no
            // container to empty, so each is simply dropped.
            pGlaSet = null;
            pGlaSetHair = null;
            pGlaHudSet = null;
            pGlaPauseSet = null;
            hudSticker = null;

            pHudSceneSrc = null;
            pHudScene = null;
            pLevelTransScreen = null;
            pLevelCompleteScreen = null;
            pLevelCompleteScreenButtons = null;

            GC.Collect();

            // The HUD toggle scenes, the pause, exit and retry screens, and the map scene together
            // with its source field are all dropped in one group before the next collection.
            pHudJumpToFire = null;
            pHudFireToJump = null;
            pPauseSceneSrc = null;
            pPauseScreen = null;
            pExitScreen = null;
            pRetryScreen = null;
            pMapSceneSrc = null;
            pMapScene = null;

            // The four touch zones are dropped here, so any input code that tests them must not
            // run again until they are recreated.
            brakeZone = null;
            steerLeftZone = null;
            steerRightZone = null;
            pauseZone = null;

            GC.Collect();
            // unload box2d
            phWorld = null;
            // The physics world, ground body, contact listener and contact filter are released
            // together. Objects stored in the contacts, joints and sjoints collections below stay
            // reachable through those collections until they are cleared as well.
            phGroundBody = null;
            phContactListener = null;
            phContactFilter = null;

            GC.Collect();

            // contacts is addressed by key rather than by position. ElementAt(i) finds the i-th
            // entry, and that entry's Key is used to overwrite its value with null. The key
            // already exists, so the count stays the same throughout the loop. The enumeration
            // inside ElementAt finishes before each assignment, so changing a value never
            // interrupts a running enumerator. If the collection has no indexed access, each
            // ElementAt call walks from the start, and 100 entries then cost roughly 5,000 steps.
            if (contacts != null)
            {
                for (int i = 0; i < contacts.Count(); i++)
                {
                    contacts[contacts.ElementAt(i).Key] = null;
                }
                // Once every value is null, Clear removes the keys and the field is dropped.
                contacts.Clear();
                contacts = null;
            }

            GC.Collect();

            // Cameras, holes, joints and sjoints each follow the same sequence as the on-off lists
            // above: null every slot, Clear, then drop the field.
            if (cameras != null)
            {
                for (int i = 0; i < cameras.Count(); i++)
                {
                    cameras[i] = null;
                }
                cameras.Clear();
                cameras = null;
            }

            GC.Collect();

            if (holes != null)
            {
                for (int i = 0; i < holes.Count(); i++)
                {
                    holes[i] = null;
                }
                holes.Clear();
                holes = null;
            }

            GC.Collect();

            if (joints != null)
            {
                for (int i = 0; i < joints.Count(); i++)
                {
                    joints[i] = null;
                }
                joints.Clear();
                joints = null;
            }

            GC.Collect();

            if (sjoints != null)
            {
                for (int i = 0; i < sjoints.Count(); i++)
                {
                    sjoints[i] = null;
                }
                sjoints.Clear();
                sjoints = null;
            }

            GC.Collect();

            // Here the slots are nulled and the field is dropped with no Clear call, so the
            // collection object keeps its original count until it is itself collected.
            if (numbers != null)
            {
                for (int i = 0; i < numbers.Count(); i++)
                {
                    numbers[i] = null;
                }
                numbers = null;
            }

            GC.Collect();

            // The player object and controller, the bounds fields and the storm, sugar and sticker
            // fields are plain references, released in groups with a collection after each group.
            playerObj = null;
            playerController = null;

            GC.Collect();

            // Any code that reads the level or view bounds must not run before these four fields
            // are rebuilt.
            levelBounds = null;
            viewBoundsAA = null;
            viewBoundsEx = null;
            viewBounds = null;

            GC.Collect();

            stormSceneIdleRight = null;
            stormSceneIdleLeft = null;
            stormSceneStartFirst = null;
            stormSceneStartEnd = null;

            stormBase = null;
            stormBody = null;
            stormCup = null;
            stormHandle = null;

            sugerObject = null;
            stickerObject = null;

            GC.Collect();

            // keyObjects is handled like numbers: its slots are nulled and the field is dropped
            // without Clear.
            if (keyObjects != null)
            {
                for (int i = 0; i < keyObjects.Count(); i++)
                {
                    keyObjects[i] = null;
                }
                keyObjects = null;
            }
            // lAll and the containers that follow provide their own delete_all_now, which runs on
            // each container's contents before the field is dropped. The teardown of those
            // contents is therefore done by the container itself and not left only to the
            // collector.
            if (lAll != null)
            {
                lAll.delete_all_now();
                lAll = null;
            }

            GC.Collect();

            if (lAllToAdd != null)
            {
                lAllToAdd.delete_all_now();
                lAllToAdd = null;
            }

            GC.Collect();

            // The respawn, pickup and background containers repeat the same guarded
            // delete_all_now-then-null pattern, each followed by its own collection.
            if (respawnObjects != null)
            {
                respawnObjects.delete_all_now();
                respawnObjects = null;
            }

            GC.Collect();

            if (pickupObjects != null)
            {
                pickupObjects.delete_all_now();
                pickupObjects = null;
            }

            GC.Collect();

            if (backgroundObjects != null)
            {
                backgroundObjects.delete_all_now();
                backgroundObjects = null;
            }

            GC.Collect();

            // worldGrid is only dropped. allWorldObjects below is emptied through delete_all_now
            // first, so the grid reference is gone before that container's contents are torn down.
            worldGrid = null;
            
            GC.Collect();

            if (allWorldObjects != null)
            {
                allWorldObjects.delete_all_now();
                allWorldObjects = null;
            }

            GC.Collect();

            // The fonts and both particle system fields are plain references and are dropped
            // together.
            fontChalk = null;
            fontChalkLarge = null;
            fontTime = null;
            fontMain = null;

            gameParticles = null;
            hudParticles = null;

            GC.Collect();

            // Each particle index set is emptied with deleteAll and then dropped, one guarded
            // block per effect. gameParticles and hudParticles are already null at this point, so
            // these blocks act only on the index sets themselves. A new effect field needs its own
            // block here, or its set will stay referenced by this object after the level ends.
            if (particleIndiciesUpdraft != null)
            {
                particleIndiciesUpdraft.deleteAll();
                particleIndiciesUpdraft = null;
            }
            if (particleIndiciesTrail != null)
            {
                particleIndiciesTrail.deleteAll();
                particleIndiciesTrail = null;
            }
            if (particleIndiciesFire != null)
            {
                particleIndiciesFire.deleteAll();
                particleIndiciesFire = null;
            }
            if (particleIndiciesDeath != null)
            {
                particleIndiciesDeath.deleteAll();
                particleIndiciesDeath = null;
            }
            if (particleIndiciesRadar != null)
            {
                particleIndiciesRadar.deleteAll();
                particleIndiciesRadar = null;
            }
            if (particleIndiciesSuger != null)
            {
                particleIndiciesSuger.deleteAll();
                particleIndiciesSuger = null;
            }
            if (particleIndiciesConfetti != null)
            {
                particleIndiciesConfetti.deleteAll();
                particleIndiciesConfetti = null;
            }
            if (particleIndiciesDeathConfetti != null)
            {
                particleIndiciesDeathConfetti.deleteAll();
                particleIndiciesDeathConfetti = null;
            }
            if (particleIndiciesShootingStar != null)
            {
                particleIndiciesShootingStar.deleteAll();
                particleIndiciesShootingStar = null;
            }
            if (particleIndiciesRespawn != null)
            {
                particleIndiciesRespawn.deleteAll();
                particleIndiciesRespawn = null;
            }
            if (particleIndiciesLeafs != null)
            {
                particleIndiciesLeafs.deleteAll();
                particleIndiciesLeafs = null;
            }
            if (particleIndiciesBarrel != null)
            {
                particleIndiciesBarrel.deleteAll();
                particleIndiciesBarrel = null;
            }
            if (particleIndiciesRainDrop != null)
            {
                particleIndiciesRainDrop.deleteAll();
                particleIndiciesRainDrop = null;
            }
            if (particleIndiciesDust != null)
            {
                particleIndiciesDust.deleteAll();
                particleIndiciesDust = null;
            }
            if (particleIndiciesRope != null)
            {
                particleIndiciesRope.deleteAll();
                particleIndiciesRope = null;
            }
            if (particleIndiciesBeanBag != null)
            {
                particleIndiciesBeanBag.deleteAll();
                particleIndiciesBeanBag = null;
            }
            if (particleIndiciesSpark != null)
            {
                particleIndiciesSpark.deleteAll();
                particleIndiciesSpark = null;
            }
            // The field is used under the name particleInciciesLava, and every reference to it
            // must match that spelling exactly.
            if (particleInciciesLava != null)
            {
                particleInciciesLava.deleteAll();
                particleInciciesLava = null;
            }
            if (particleIndiciesSpace != null)
            {
                particleIndiciesSpace.deleteAll();
                particleIndiciesSpace = null;
            }
            if (particleIndiciesRain != null)
            {
                particleIndiciesRain.deleteAll();
                particleIndiciesRain = null;
            }
            if (particleIndiciesWaterCloud != null)
            {
                particleIndiciesWaterCloud.deleteAll();
                particleIndiciesWaterCloud = null;
            }
            if (particleIndiciesFlash != null)
            {
                particleIndiciesFlash.deleteAll();
                particleIndiciesFlash = null;
            }
            if (particleIndiciesHeart != null)
            {
                particleIndiciesHeart.deleteAll();
                particleIndiciesHeart = null;
            }
            if (particleIndiciesSticker != null)
            {
                particleIndiciesSticker.deleteAll();
                particleIndiciesSticker = null;
            }
            if (particleIndiciesRock != null)
            {
                particleIndiciesRock.deleteAll();
                particleIndiciesRock = null;
            }
            if (particleIndiciesMetal != null)
            {
                particleIndiciesMetal.deleteAll();
                particleIndiciesMetal = null;
            }
            if (particleIndiciesDynamiteSpark != null)
            {
                particleIndiciesDynamiteSpark.deleteAll();
                particleIndiciesDynamiteSpark = null;
            }

            GC.Collect();

            // The fields ending in Loop, and soundRotate, are only dropped, with no call made on
            // them here. Any stopping of playback is left to whatever else still holds them.
            soundLavaLoop = null;
            soundSawLoop = null;
            soundRainLoop = null;
            soundEngineLoop = null;
            soundWindLoop = null;
            soundFanLoop = null;
            soundLargeEngineLoop = null;
            soundDrillLoop = null;
            soundWindUpLoop = null;
            soundWindDynamicLoop = null;
            soundFireCloudLoop = null;
            soundBarrelLoop = null;
            soundPlatformLoop = null;
            soundWheelLoop = null;
            soundOilLoop = null;
            soundRockMoveLoop = null;
            soundRotate = null;

            GC.Collect();

            // The sound fields from here to the end, by contrast, each get deleteAll before being
            // dropped. Each sits behind its own null check, so a sound that was never loaded for
            // this level is skipped.
            if (soundRopeLong != null)
            {
                soundRopeLong.deleteAll();
                soundRopeLong = null;
            }
            if (soundRope != null)
            {
                soundRope.deleteAll();
                soundRope = null;
            }
            if (soundRainSpit != null)
            {
                soundRainSpit.deleteAll();
                soundRainSpit = null;
            }
            if (soundLavaExplode != null)
            {
                soundLavaExplode.deleteAll();
                soundLavaExplode = null;
            }
            if (soundLavaShoot != null)
            {
                soundLavaShoot.deleteAll();
                soundLavaShoot = null;
            }
            if (soundLavaShootAir != null)
            {
                soundLavaShootAir.deleteAll();
                soundLavaShootAir = null;
            }
            if (soundWoodExplode != null)
            {
                soundWoodExplode.deleteAll();
                soundWoodExplode = null;
            }
            if (soundBounce != null)
            {
                soundBounce.deleteAll();
                soundBounce = null;
            }
            if (soundLevelComplete != null)
            {
                soundLevelComplete.deleteAll();
                soundLevelComplete = null;
            }
            if (soundSticker != null)
            {
                soundSticker.deleteAll();
                soundSticker = null;
            }
            if (soundPlayerBoost != null)
            {
                soundPlayerBoost.deleteAll();
                soundPlayerBoost = null;
            }
            if (soundSugar != null)
            {
                soundSugar.deleteAll();
                soundSugar = null;
            }
            if (soundCheckpoint != null)
            {
                soundCheckpoint.deleteAll();
                soundCheckpoint = null;
            }
            if (soundKeyUnlock != null)
            {
                soundKeyUnlock.deleteAll();
                soundKeyUnlock = null;
            }
            if (soundKeyPickup != null)
            {
                soundKeyPickup.deleteAll();
                soundKeyPickup = null;
            }
            if (soundBeanbagHit_rope != null)
            {
                soundBeanbagHit_rope.deleteAll();
                soundBeanbagHit_rope = null;
            }
            if (soundBeanbagHit_wood != null)
            {
                soundBeanbagHit_wood.deleteAll();
                soundBeanbagHit_wood = null;
            }
            if (soundAirCannon != null)
            {
                soundAirCannon.deleteAll();
                soundAirCannon = null;
            }
            if (soundPlayerDeath != null)
            {
                soundPlayerDeath.deleteAll();
                soundPlayerDeath = null;
            }
            if (soundPlayerHit != null)
            {
                soundPlayerHit.deleteAll();
                soundPlayerHit = null;
            }
            if (soundRockExplode != null)
            {
                soundRockExplode.deleteAll();
                soundRockExplode = null;
            }
            if (soundWaterCloudExplode != null)
            {
                soundWaterCloudExplode.deleteAll();
                soundWaterCloudExplode = null;
            }
            if (soundPlayerStart != null)
            {
                soundPlayerStart.deleteAll();
                soundPlayerStart = null;
            }
            if (soundMetalSpin != null)
            {
                soundMetalSpin.deleteAll();
                soundMetalSpin = null;
            }
            if (soundMetalGrind != null)
            {
                soundMetalGrind.deleteAll();
                soundMetalGrind = null;
            }
            if (soundWoodWood != null)
            {
                soundWoodWood.deleteAll();
                soundWoodWood = null;
            }
            if (soundWoodMetal != null)
            {
                soundWoodMetal.deleteAll();
                soundWoodMetal = null;
            }
            if (soundWoodCard != null)
            {
                soundWoodCard.deleteAll();
                soundWoodCard = null;
            }
            if (soundDinoOpen != null)
            {
                soundDinoOpen.deleteAll();
                soundDinoOpen = null;
            }
            if (soundDinoClose != null)
            {
                soundDinoClose.deleteAll();
                soundDinoClose = null;
            }
            if (soundKeyArcade != null)
            {
                soundKeyArcade.deleteAll();
                soundKeyArcade = null;
            }
            if (soundKeySpace != null)
            {
                soundKeySpace.deleteAll();
                soundKeySpace = null;
            }
            if (soundSpaceDie != null)
            {
                soundSpaceDie.deleteAll();
                soundSpaceDie = null;
            }
            if (soundLargeRainDrop != null)
            {
                soundLargeRainDrop.deleteAll();
                soundLargeRainDrop = null;
            }
            if (soundWaterCloud != null)
            {
                soundWaterCloud.deleteAll();
                soundWaterCloud = null;
            }
            if (soundWaterCloud != null)
            {
                soundWaterCloud.deleteAll();
                soundWaterCloud = null;
            }
            if (soundSharkBite != null)
            {
                soundSharkBite.deleteAll();
                soundSharkBite = null;
            }
            if (soundDynamite != null)
            {
                soundDynamite.deleteAll();
                soundDynamite = null;
            }
            // soundStickerHud is the last guarded block, and the final collection runs after it.
            if(soundStickerHud != null)
            {
                soundStickerHud.deleteAll();
                soundStickerHud = null;
            }
            // This last collection gathers everything dropped since the previous one. Objects with
            // finalizers are queued rather than freed at once.
            GC.Collect();
            // Blocks the calling thread until the queued finalizers have run, so the method can
            // take noticeably longer when many finalizable objects were released.
            GC.WaitForPendingFinalizers();
        }
    }
}
