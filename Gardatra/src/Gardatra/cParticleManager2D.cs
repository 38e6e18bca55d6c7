/*
 * Keeps a reusable pool of 2D particles, steps each active particle through a per-frame simulation
 * driven by its flag bits, and draws them with optional clipping. update moves, spins, resizes and
 * recolors particles and at the same time rebuilds an axis-aligned box around those it simulated.
 * draw then uses that box from the most recent update to skip the whole system, or tests particles
 * one by one, depending on the clipping mode. addParticle hands out a dead pooled particle or
 * grows the pool, and callers configure the returned particle in place. Wind is static, so every
 * manager shares it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Gardatra
{
    class cParticleManager2D
    {
        /// <summary>
        /// Clipping modes; the manager stores them as a uint and compares against these values.
        /// </summary>
        public enum eClip
        {
            CLIP_NONE,
            CLIP_SYSTEM,
            CLIP_INDIVIDUALY
        }

        public cParticleManager2D( int _maxParticles )
        {
            pool = new List<cParticle2D>( );

            // Preallocates at most 100 particles whatever the requested maximum, e.g. 500 gives
            // 100 and 30 gives 30; addParticle grows the pool later.
            for( int i = 0; i < 100 && i < _maxParticles; i++ )
            {
                cParticle2D particle = new cParticle2D( );

                particle.life = 10.0f;//none
                pool.Add( particle );
            }

           clipping = (uint) eClip.CLIP_NONE;

        }

        /// <summary>
        /// Always preallocates 100; clipping keeps its default 0, which equals CLIP_NONE.
        /// </summary>
        private cParticleManager2D ()
        {
            pool = new List<cParticle2D>();

            for ( int i = 0; i < 100; i++ )
            {
                cParticle2D particle = new cParticle2D();

                particle.life = 10.0f;//none
                pool.Add ( particle );
            }

        }

        /// <summary>
        /// Drops the bounds and pool references when the manager is finalized.
        /// </summary>
        ~cParticleManager2D ()
        {
            visualBoundsAA = null;

            for ( int i = 0; i < pool.Count(); i++ )
            {
                pool[i] = null;
            }

            pool.Clear();

            pool = null;

        }

        public void reserve ( uint maxp )
        {
        }

        /// <summary>
        /// Removes the particle objects themselves, so the next addParticle allocates 11 new ones.
        /// </summary>
        public void clear ()
        {
            pool.Clear();
        }

        public void update()
        {
            float biggestP = 0.0f;

            // Restarted every frame so only particles simulated in this call shape the bounds.
            visualBoundsAA.invalidate();

            int nump = pool.Count;//must be before the loop
            for ( int i = 0; i < nump; i++ )
            {
                cParticle2D p = pool [ i ];

                // A particle is stepped while its life is below 1, or forever when endless; pooled
                // particles parked at life 10 are skipped.
                if ( p.life < 1.0f || p.bEndless )
                {
                    //if active
                    if ( p.preDelay > 0 )
                    {
                        p.preDelay--;
                    }

                    // The countdown and this check run in the same frame, so a preDelay of 1
                    // simulates now and a preDelay of 3 waits two frames.
                    if ( p.preDelay <= 0 )
                    {
                        if ( ( p.flags & (uint) Particle2DFlags.ROTATE ) != 0 )
                        {
                            p.rotation += p.rotationSpeed;
                        }

                        if ( ( p.flags & (uint) Particle2DFlags.MOVE ) != 0 )
                        {
                            if ( p.bWind )
                            {
                                // The wind vector is static and shared by all managers; only
                                // particles with both MOVE and bWind feel it.
                                p.position += wind;
                            }
                            p.position += p.velocity;

                            // Drag is multiplicative each frame: velocityDragInv 0.9 turns a speed
                            // of 10 into 9, then 8.1.
                            p.velocity *= p.velocityDragInv;

                            if ( p.sinMove > 0.0f )
                            {

                                p.sinProgress += p.sinSpeed;
                                // Wraps the phase back into 0..1 by subtracting 1 once.
                                if ( p.sinProgress > 1.0f )
                                {
                                    p.sinProgress -= 1.0f;
                                }

                                p.sinMove *= p.sinMoveDrag;
                            }
                        }

                        if ( ( p.flags & (uint) Particle2DFlags.GRAVITY ) != 0 )
                        {
                            // Gravity changes velocity after the position step above, so it shows
                            // in the next frame's movement.
                            p.velocity += p.gravity;

                            // Counts down every frame the GRAVITY flag is set, even while
                            // sinGravityMove is zero.
                            p.sinGravityDelay--;

                            if ( p.sinGravityMove > 0.0f && p.sinGravityDelay <= 0 )
                            {
                                p.sinGravityProgress += p.sinGravitySpeed;
                                if ( p.sinGravityProgress > 1.0f )
                                {
                                    p.sinGravityProgress -= 1.0f;
                                }

                                p.sinGravityMove *= p.sinGravityMoveDrag;
                            }
                        }

                        if ( ( p.flags & (uint) Particle2DFlags.SIZE ) != 0 )
                        {
                            // Linear in life: startSize 2, endSize 6 and life 0.25 give hsize 3.
                            p.hsize = p.startSize + ( p.endSize - p.startSize ) * p.life;
                        }
                        else if ( ( p.flags & (uint) Particle2DFlags.SIZE_VELOCITY ) != 0 )
                        {
                            // Reached only when SIZE is unset; size grows by sizeVel, which decays
                            // by its own factor.
                            p.hsize += p.sizeVel;
                            p.sizeVel *= p.sizeVelDragInv;
                        }

                        if ( ( p.flags & (uint) Particle2DFlags.SIZE_FIZZ ) != 0 )
                        {
                            // Life over lifeDelta is roughly the number of frames lived, e.g. life
                            // 0.3 with lifeDelta 0.1 is about 3. Its parity alternates growing and
                            // shrinking so the size fizzes around its value instead of drifting.
                            float progress = p.life * ( 1.0f / p.lifeDelta );

                            if ( (int) progress % 2 == 0 )
                            {
                                p.hsize *= 1.0f + GardatraMath.Randf( p.scaleFizz );
                            }
                            else//pecial case to prevent jitter and give more fizz.
                            {
                                p.hsize *= 1.0f - GardatraMath.Randf( p.scaleFizz );
                            }
                        }

                        if ( ( p.flags & (uint) Particle2DFlags.COLOR_BLEND ) != 0 )
                        {
                            if ( p.colorEndFrames >= 1.0f )
                            {
                                // Remaps life from the recorded start point to 1 onto 0..1:
                                // colorEndLifeStart 0.5 and life 0.75 give 0.5.
                                float lerpLife = ( p.life - p.colorEndLifeStart ) * ( 1.0f / ( 1.0f - p.colorEndLifeStart ) );
                                p.color = GardatraMath.Mix( p.startColor, p.endColor, lerpLife );
                            }

                        }
                        else if ( ( p.flags & (uint) Particle2DFlags.COLOR_BLEND_BACK ) != 0 )
                        {
                            // The first half blends endColor toward startColor and the second half
                            // blends startColor toward endColor, each with a factor running 0 to
                            // 1. With the swapped argument order both halves meet at the same
                            // color near life 0.5.
                            if ( p.life < 0.5f )
                            {
                                p.color = GardatraMath.Mix( p.endColor, p.startColor, p.life * 2.0f );
                            }
                            else
                            {
                                p.color = GardatraMath.Mix( p.startColor, p.endColor, ( p.life - 0.5f ) * 2.0f );
                            }
                        }
                        else if ( ( p.flags & (uint) Particle2DFlags.COLOR_FADE ) != 0 )
                        {
                            p.color = GardatraMath.Mix( p.startColor, p.endColor, p.life );

                            // Same frame-parity trick as SIZE_FIZZ, applied to alpha; the even
                            // branch clamps to 0..255 before the byte cast.
                            float progress = p.life * ( 1.0f / p.lifeDelta );

                            //this cycles the alpha a little bit, special case
                            if ( (int) progress % 2 == 0 )
                            {
                                p.color.A = (byte) GardatraMath.Clamp<float>( p.color.A * ( 1.0f + GardatraMath.Randf( p.alphaFizz ) ), 0.0f, 255.0f );
                            }
                            else//pecial case to prevent jitter and give more fizz.
                            {
                                p.color.A = (byte) ( p.color.A * ( 1.0f - GardatraMath.Randf( p.alphaFizz ) ) );
                            }

                            p.color.A = GardatraMath.Clamp<byte>( p.color.A, 0, 255 );
                        }
                        else
                        {
                            // Default when no color flag is set: plain blend by life.
                            p.color = GardatraMath.Mix( p.startColor, p.endColor, p.life );
                        }

                        // Runs after the color branches and replaces their result, because it
                        // mixes from startColor.
                        if ( p.sinScaleSpeed > 0.0f )
                        {
                            p.sinScaleProgress += p.sinScaleSpeed;

                            if ( p.sinScaleProgress > 1.0f )
                            {
                                p.sinScaleProgress -= 1.0f;
                            }
                            // Equals minus cos of 2π times progress, so the gray weight 1 -
                            // |grayness| is 0 at progress 0 and 0.5 and 1 at 0.25 and 0.75. That
                            // gives two pulses toward gray per cycle.
                            float grayness = 2.0f * (float) Math.Sin( p.sinScaleProgress * Math.PI ) * (float) Math.Sin( p.sinScaleProgress * Math.PI ) - 1.0f;

                            p.color = GardatraMath.Mix( p.startColor, new Color( 192, 192, 192, 255 ), 1.0f - (float) Math.Abs(grayness));
                        }

                        if ( ( p.flags & (uint) Particle2DFlags.ORIENT ) != 0 )
                        {
                            // Overwrites any rotation accumulated by ROTATE so the sprite faces
                            // along its velocity.
                            p.rotation = p.velocity.getAngle();
                        }

                        // The largest hsize among simulated particles later pads the bounds, which
                        // so far hold only centers.
                        if ( p.hsize > biggestP )
                        {
                            biggestP = p.hsize;
                        }

                        visualBoundsAA.add( p.position );

                        // Life is clamped to 0..1, so a non-endless particle that reaches 1 fails
                        // the active test on the next update.
                        p.life += p.lifeDelta;
                        p.life = GardatraMath.Clamp<float>( p.life, 0.0f, 1.0f );


                        p.colorEndFrames += p.colorEndFramesDelta;

                        // Records the life at which colorEndFrames first reaches 1; COLOR_BLEND
                        // measures its blend from there. A recorded value of 0 counts as unset.
                        if ( p.colorEndFrames >= 1.0f && p.colorEndLifeStart == 0.0f )
                        {
                            p.colorEndLifeStart = p.life;
                        }

                    }
                }
            }

            // Pads the box by the largest size so sprite edges stay inside it.
            visualBoundsAA.inflate( biggestP );
        }


        public void draw ( cGfx2D gfx )
        {
            // Draws live, undelayed particles around the view box of gfx.
            cOBox2f viewBounds = gfx.getViewBounds();

            // CLIP_SYSTEM skips everything when the view box misses the padded bounds.
            if ( clipping == (uint) eClip.CLIP_SYSTEM )
            {
                if ( viewBounds.overlaps ( visualBoundsAA ) == false )
                {
                    return;
                }
            }

            if ( clipping == (uint) eClip.CLIP_INDIVIDUALY )
            {
                int nump = pool.Count;//must be before the loop
                for ( int i = 0; i < nump; i++ )
                {
                    cParticle2D p = pool [ i ];

                    // Squared distance from the particle center to the view box. It is compared
                    // with 2·hsize², i.e. a distance under hsize·√2: hsize 3 allows up to about
                    // 4.24.
                    float range = PrimitiveTests2f.SqDistPointOBBox ( viewBounds, p.position );

                    if ( p.isAlive() && p.preDelay <= 0 && range < ( p.hsize * p.hsize * 2.0f ) )
                    {
                        // Push and pop keep each particle's transform and color from leaking into
                        // the next draw.
                        gfx.pushAll();

                        gfx.translate ( p.position );
                        gfx.scale ( p.hsize );
                        gfx.rotate ( p.rotation );
                        gfx.multColor ( p.color );

                        gfx.drawSprite ( p.pSprite );

                        gfx.popAll();
                    }
                }
            }
            else
            {
                // CLIP_NONE and any unrecognized clipping value draw every live particle.
                int nump = pool.Count;//must be before the loop
                for ( int i = 0; i < nump; i++ )
                {
                    cParticle2D p = pool [ i ];

                    if ( p.isAlive() && p.preDelay <= 0 )
                    {
                        gfx.pushAll();

                        gfx.translate ( p.position );
                        gfx.scale ( p.hsize );
                        gfx.rotate ( p.rotation );
                        gfx.multColor ( p.color );

                        gfx.drawSprite ( p.pSprite );

                        gfx.popAll();
                    }
                }
            }

        }

        /// <summary>
        /// Like the other draw, but clips against the given box, applies the whole-system test in
        /// both clipping modes and offsets each particle by its depth.
        /// </summary>
        public void draw ( cGfx2D gfx, cOBox2f bounds )
        {
            if ( clipping == (uint) eClip.CLIP_SYSTEM || clipping == (uint) eClip.CLIP_INDIVIDUALY )
            {
                if ( bounds.overlaps ( visualBoundsAA ) == false )
                {
                    return;
                }
            }

            if ( clipping == (uint) eClip.CLIP_INDIVIDUALY )
            {
                int nump = pool.Count;//must be before the loop
                for ( int i = 0; i < nump; i++ )
                {
                    cParticle2D p = pool [ i ];

                    float range = PrimitiveTests2f.SqDistPointOBBox ( bounds, p.position );

                    if ( p.isAlive() && p.preDelay <= 0 && range < ( p.hsize * p.hsize * 2.0f ) )
                    {
                        gfx.pushAll();
                        gfx.translateZ( p.depth );
                        gfx.translate( p.position );
                        gfx.scale( p.hsize );
                        gfx.rotate( p.rotation );
                        gfx.multColor( p.color );

                        gfx.drawSprite( p.pSprite );

                        gfx.popAll();
                    }
                }
            }
            else
            {
                int nump = pool.Count;//must be before the loop
                for ( int i = 0; i < nump; i++ )
                {
                    cParticle2D p = pool [ i ];

                    if ( p.isAlive() && p.preDelay <= 0 )
                    {
                        gfx.pushAll();
                        gfx.translateZ( p.depth );
                        gfx.translate( p.position );
                        gfx.scale( p.hsize );
                        gfx.rotate( p.rotation );
                        gfx.multColor( p.color );

                        gfx.drawSprite( p.pSprite );

                        gfx.popAll();
                    }
                }
            }

        }

        /// <summary>
        /// Both counts use the particle's own liveness test, not the active test used in update.
        /// </summary>
        public bool hasActiveParticles ()
        {
            return pool.Any( p => p.isAlive() );
        }

        public int getNumActiveParticles()
        {
            return pool.Count( p => p.isAlive() );
        }

        /// <summary>
        /// First-fit scan: the first dead particle is reset and returned.
        /// </summary>
        public cParticle2D addParticle ()
        {
            for ( int i = 0; i < pool.Count(); i++ )
            {
                if ( pool [ i ].isAlive() == false )
                {
                    pool [ i ].reset();
                    return pool [ i ];
                }
            }

            // When every pooled particle is alive, the returned particle is a new one, plus ten
            // spares.
            cParticle2D p = new cParticle2D (  );
            pool.Add( p );

            for ( int i = 0; i < 10; i++ )
            {
                cParticle2D p1 = new cParticle2D();

                // Spares are parked at life 10 like the constructor's, so update skips them until
                // handed out.
                p1.life = 10.0f;//none
                pool.Add ( p1 );
            }

            return p;
        }

        /// <summary>
        /// Changes the wind for every manager at once.
        /// </summary>
        public static void setWind ( cVec2f i_wind )
        {
            wind = i_wind;
        }

        public static cVec2f getWind ()
        {
            return wind;
        }

        public cAABox2f getVisualBoundsAA ()
        {
            return visualBoundsAA;
        }

        /// <summary>
        /// Accepts any uint; values other than eClip members behave like CLIP_NONE in draw.
        /// </summary>
        public void setClipping( uint c )
        {
            clipping = c;
        }

        private static cVec2f wind = new cVec2f ();//static

        /// <summary>
        /// Owns every particle handed out by addParticle; dead entries stay in place for reuse.
        /// </summary>
        List<cParticle2D> pool;

        uint clipping;

        /// <summary>
        /// Box around particle centers from the last update, padded by the largest size.
        /// </summary>
        cAABox2f visualBoundsAA = new cAABox2f();
    }
}
