/*
 * Keyframe animation tracks. cGlaKey pairs a frame number with a value, and cGlaTrack keeps keys
 * in a list that push_back appends to without sorting, while getValue scans it assuming ascending
 * frames. The generic track steps: a frame between two keys takes the earlier key's value. The
 * float, cVec2f and Color tracks override getValue to blend linearly between the keys around the
 * frame, and their getValueF blends the results for frame and frame + 1 by a fraction; every other
 * typed track inherits the stepping behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gardatra
{
    ///\param T data type of key
    class cGlaKey<T>
    {
    	/// <summary>
    	/// Public so setValueAll can overwrite it in place.
    	/// </summary>
    	public T value;
        public int frame;
        public cGlaKey(){}
        public cGlaKey(int fr, T v)
        {
            frame = fr;
            value = v;	
        }  
	    ~cGlaKey()
        {
             value = default(T);	
        }
	    public int getFrame()
        {
            return frame;
        }
        public T getValue()
        {
            return value;
        }
    }
    /// <summary>
    /// Keys must be pushed in ascending frame order, since nothing here sorts them and every lookup
    /// scans front to back.
    /// </summary>
    class cGlaTrack<T>
    {
        public List<cGlaKey<T>> vKeys = new List<cGlaKey<T>>();
	    public cGlaTrack()
        {
	        
        }
        ~cGlaTrack()
        {
            for (int i = 0; i < vKeys.Count(); ++i )
            {
                vKeys[i] = null;
            }
            vKeys.Clear();
            vKeys = null;	        
        }
    	public void push_back(int frame, T thing)
        {
            vKeys.Add(new cGlaKey<T>( frame, thing ));
        }
    	public virtual T getValue(int frame)
        {
            // An empty track yields default(T) (0, false or null), read from a freshly built key.
            if (vKeys.Count == 0)
            {
                return new cGlaKey<T>().getValue();
            }
            // Trace with keys at frames 0 (A), 10 (B), 20 (C): frame 5 fails the exact test at i =
            // 0 but 5 < 10, so A; frame 10 reaches i = 1 and matches B; frame -3 also gives A,
            // because any frame before the second key stops at i = 0.
            for (int i = 0; i < vKeys.Count; ++i)
		    {
		        if (frame == vKeys[i].getFrame())
		        {
			        return vKeys[i].getValue();
                }
                else if (i < vKeys.Count - 1 && frame < vKeys[i + 1].getFrame())
                {
                    return vKeys[i].getValue();
                }
            }
            // Frames past the last key, and any frame on a single-key track, hold the last value.
            return vKeys.Last().getValue();
        }
	    // without interpolation
    	public virtual T getValueF(int frame, float frac)
        {
            // frac is unused, so the result equals getValue(frame).
            return getValue(frame);
        }
        /// <summary>
        /// Replaces the value of every key while each key keeps its frame.
        /// </summary>
        public void setValueAll(T thing)
        {
            for (int i = 0; i < vKeys.Count; ++i )
            {
                vKeys[i].value = thing;
            }
        }
    }
    class cGlaTrackFloat : cGlaTrack<float>
    {
        public override float getValue(int frame)
        {
            if (vKeys.Count == 0)
            {
                return 0.0f;
            }
            for (int i = 0; i < vKeys.Count; ++i)
            {
                if (frame == vKeys[i].getFrame())
                {
                    return vKeys[i].getValue();
                }
                else if (i < vKeys.Count - 1 && frame < vKeys[i + 1].getFrame())
                {
                    // Keys (10, 1.0) and (20, 3.0): frame 15 gives frac 0.5 and 2.0. Before the
                    // first key frac turns negative and the line is extended backwards: frame 5
                    // gives frac -0.5 and 0.0, where the stepping base would return 1.0.
                    float frac = (float)(frame - vKeys[i].getFrame()) / 
                        (float)(vKeys[i + 1].getFrame() - vKeys[i].getFrame());
                    float p = vKeys[i].getValue();
                    float p2 = vKeys[i + 1].getValue();
                    return p + (p2 - p) * frac;
                }
            }
            return vKeys.Last().getValue();
        }
        public override float getValueF(int frame, float frac)
        {
            // Sub-frame sampling: values 2.0 at frame and 4.0 at frame + 1 with frac 0.25 give
            // 2.5.
            float p = getValue(frame);
            float p2 = getValue(frame + 1);
            return p + (p2 - p) * frac;
        }	    
    }
    class cGlaTrackVec2f : cGlaTrack<cVec2f>
    {
        public override cVec2f getValue(int frame)
        {
            if (vKeys.Count == 0)
            {
                // An empty track gives the zero vector.
                return new cVec2f(0.0f, 0.0f);
            }
            for (int i = 0; i < vKeys.Count; ++i)
            {
                if (frame == vKeys[i].getFrame())
                {
                    return vKeys[i].getValue();
                }
                else if (i < vKeys.Count - 1 && frame < vKeys[i + 1].getFrame())
                {
                    float frac = 
                        (float)(frame - vKeys[i].getFrame()) /
                        (float)(vKeys[i + 1].getFrame() - vKeys[i].getFrame());
                    cVec2f p = vKeys[i].getValue();
                    cVec2f p2 = vKeys[i + 1].getValue();
                    // Same linear blend as the float track, done per component: the difference
                    // between the two keys is scaled by frac and added to the earlier key's value.
                    cVec2f temp = p2 - p;
                    temp.x *= frac;
                    temp.y *= frac;
                    p.x += temp.x;
                    p.y += temp.y;
                    return p;
                }
            }
            return vKeys.Last().getValue();
        }
	    public override cVec2f getValueF(int frame, float frac)
        {
            cVec2f p = getValue(frame);
            cVec2f p2 = getValue(frame + 1);
            return p + (p2 - p) * frac;
        } 
    }
    class cGlaTrackRGBA : cGlaTrack<Color>
    {
        public override Color getValue(int frame)
        {
            if (vKeys.Count == 0)
            {
                // An empty colour track gives opaque white rather than default(Color).
                return new Color(255, 255, 255, 255);
            }
            for (int i = 0; i < vKeys.Count; ++i)
            {
                if (frame == vKeys[i].getFrame())
                {
                    return vKeys[i].getValue();
                }
                else if (i < vKeys.Count - 1 && frame < vKeys[i + 1].getFrame())
                {
                    float frac =  (float)(frame - vKeys[i].getFrame()) / 
                                (float)(vKeys[i + 1].getFrame() - vKeys[i].getFrame());
                
                    Color p = vKeys[i].getValue();
                    Color p2 = vKeys[i + 1].getValue();
                    // Color.Lerp blends each channel by frac, so halfway between black and white
                    // gives a mid grey.
                    return Color.Lerp(p, p2, frac);
                }
                
            }
            return vKeys.Last().getValue();
        }	    
	    public override Color getValueF(int frame, float frac)
        {
            Color p = getValue(frame);
            Color p2 = getValue(frame + 1);
            return Color.Lerp(p, p2, frac);
        }
    }
    /// <summary>
    /// Inherits the stepping getValue, with no blending between keys.
    /// </summary>
    class cGlaTrackBool : cGlaTrack<bool>
    {
        
    }
    class cGlaTrackModel : cGlaTrack<cMultiMesh>
    {
        
    }
    class cGlaTrackCobiScene : cGlaTrack<cCobiScene>
    {
        
    }
    class cGlaTrackSprite : cGlaTrack<cSprite> { }
    class cGlaTrackTexture : cGlaTrack<Texture2D> { }
    class cGlaTrackSceneRef : cGlaTrack<cGlaScene>
    {
        
    }
}
