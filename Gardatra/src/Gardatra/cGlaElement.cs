/*
 * Defines the scene elements: a base element with a name, template, owning scene and a list of
 * named properties, plus subclasses for positioned content. The base class finds properties by
 * name and returns a typed value, falling back to a default when no property matches or the match
 * has another type. Positioned elements read active, position and depth from per-frame tracks.
 * Most subclasses add more frame-indexed tracks, such as rotation, scale, pivot and colour, or a
 * resource such as a sprite, surface, model or referenced scene. Other subclasses hold point
 * lists, AI path nodes or lists of element-and-message pairs. Finalizers drop references and clear
 * the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
// Engine essentials.
//

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.GamerServices;

namespace Gardatra {
    /// <summary>
    /// Base element: a named item that belongs to a scene and a template and carries a flat list of
    /// typed properties. It is never active; positioned subclasses override isActive to read a
    /// track.
    /// </summary>
    class cGlaElement {
        public string name;
        public cGlaTemplate pTemplate;
        public cGlaScene pScene;
        /// <summary>
        /// Properties in insertion order; duplicates are allowed, and findProp returns the first
        /// one whose name matches.
        /// </summary>
        protected List<cGlaProp> vProps =new List<cGlaProp>();
        /// <summary>
        /// Appends without checking the name, so a second property with an existing name is never
        /// found by findProp.
        /// </summary>
        public void addProp(cGlaProp p)
        {
          vProps.Add(p);
        }
        public cGlaElement ()
        {
        }
        ~cGlaElement ()
        {
            name = null;
            for (int a = 0; a < vProps.Count(); a++) {
                vProps[a] = null;
            }
            vProps.Clear();
            vProps = null;
            pTemplate = null;
            pScene = null;
        }
        public cGlaScene getScene()
        {
            return pScene;
        }
        public string getName()
        {
            return name;
        }
        /// <summary>
        /// Plain elements report inactive for every frame; subclasses override this with a track
        /// lookup or a constant true.
        /// </summary>
        public virtual bool isActive(int frame)
        {
            return false;
        }
        /// <summary>
        /// Linear search comparing names with string equality. When nothing matches it returns a
        /// fresh cGlaProp instead of null. That object is not one of the typed subclasses tested
        /// below, so each typed getter then falls through to its default. Each miss allocates a new
        /// object.
        /// </summary>
        public cGlaProp findProp(string name)
        {
            foreach(cGlaProp p in vProps) {
                if (p.getName() == name)
                    return p;
            }
            return new cGlaProp();
        }
        /// <summary>
        /// Returns the stored value only when the named property is a cGlaPropFloat; a missing name
        /// or another type gives 0.
        /// </summary>
        public float getPropFloat(string name)
        {
            cGlaProp p = findProp(name);
            if (p != null && p is cGlaPropFloat)
                return((cGlaPropFloat )p).getValue();
            return 0;
        }
        /// <summary>
        /// Same lookup for integers; a missing or differently typed property gives 0.
        /// </summary>
        public int getPropInt(string name)
        {
            cGlaProp p = findProp(name);
            if (p != null && p is cGlaPropInt)
                return((cGlaPropInt )p).getValue();
            return 0;
        }
        /// <summary>
        /// Enum properties come back as their int value; 0 when missing or of another type.
        /// </summary>
        public int getPropEnum(string name)
        {
            cGlaProp p = findProp(name);
            if (p != null && p is cGlaPropEnum)
                return((cGlaPropEnum )p).getValue();
            return 0;
        }
        /// <summary>
        /// Gives false when the property is missing or is not a cGlaPropBool.
        /// </summary>
        public bool getPropBool(string name)
        {
            cGlaProp p = findProp(name);
            if (p is cGlaPropBool)
                return ((cGlaPropBool)p).getValue();
            return false;
        }
        /// <summary>
        /// Colour lookup whose default is Color.White rather than a zero colour. Callers therefore
        /// get opaque white when the property is absent.
        /// </summary>
        public Color getPropRGBA(string name)
        {
            cGlaProp p = findProp(name);
            if (p != null && p is cGlaPropRGBA)
                return((cGlaPropRGBA )p).getValue();
            return Color.White;
        }
        /// <summary>
        /// Gives null, not an empty string, when the property is missing or not a string property.
        /// </summary>
        public string getPropString(string name)
        {
            cGlaProp p = findProp(name);
            if (p != null && p is cGlaPropString) {
                return ((cGlaPropString)p).getValue();
            } 
            return null;
        }
        /// <summary>
        /// Returns the element the property points at. When there is no such property, it returns a
        /// new empty cGlaElement rather than null. That empty element's name field has never been
        /// assigned, so it is null.
        /// </summary>
        public cGlaElement getPropRefElement(string name)
        {
            cGlaProp p = findProp(name);
            if (p != null && p is cGlaPropRefElement)
                return((cGlaPropRefElement )p).getElementRef();
            return new cGlaElement();
        }
        /// <summary>
        /// Because getPropRefElement returns an empty element on a miss, this reads that element's
        /// unassigned name in that case. It returns null only when the reference itself is null.
        /// </summary>
        public string getPropRefElementName(string name)
        {
            cGlaElement e = getPropRefElement(name);
            if (e != null)
                return e.getName();
            return null;
        }
        /// <summary>
        /// On a miss the empty cGlaElement fails the cGlaElementPath type test, so this returns
        /// null. It also returns null when the referenced element is not a path.
        /// </summary>
        public cGlaElementPath getPropRefElementPath(string name)
        {
            cGlaElement e = getPropRefElement(name);
            if (e != null && e is cGlaElementPath)
                return ((cGlaElementPath)e);
            return null;
        }
        /// <summary>
        /// Returns a new empty cGlaScene, not null, when the name does not match a scene-reference
        /// property.
        /// </summary>
        public cGlaScene getPropRefScene(string name)
        {
            cGlaProp p = findProp(name);
            if (p != null && p is cGlaPropRefScene)
                return((cGlaPropRefScene )p).getSceneRef();
            return new cGlaScene();
        }
        /// <summary>
        /// Returns the name of whatever scene getPropRefScene gives, including the empty scene
        /// created on a miss.
        /// </summary>
        public string getPropRefSceneName(string name)
        {
            cGlaScene s;
            string n;
            s = getPropRefScene(name);
            if (s != null) {
                n = s.getName();
                return n;
            }
            return null;
        }
        /// <summary>
        /// Tests property types only, not names: true if at least one property is a scene
        /// reference.
        /// </summary>
        public bool hasSceneRefs()
        {
            foreach(cGlaProp p in vProps) {
                if (p is  cGlaPropRefScene)
                    return true;
            }
            return false;
        }
        public cGlaTemplate getTemplate()
        {
            return pTemplate;
        }
        /// <summary>
        /// Returns an empty string when there is no template, unlike the property getters, which
        /// return null.
        /// </summary>
        public string getTemplateName()
        {
            if (pTemplate != null)
                return pTemplate.getName();
            return "";
        }
    }
    /// <summary>
    /// Element with a position. Active, position and depth are track lookups keyed by frame number.
    /// </summary>
    class cGlaElementPos : cGlaElement {
        public cGlaTrackBool trkActive;
        public cGlaTrackVec2f trkPosition;
        public cGlaTrackFloat trkDepth;
        public float getDepth(int frame)
        {
            return trkDepth.getValue(frame);
        }
        public cVec2f getPos(int frame)
        {
            return trkPosition.getValue(frame);
        }
        /// <summary>
        /// Replaces the base class's constant false with the active track's value at the given
        /// frame.
        /// </summary>
        public override bool isActive(int frame)
        {
            return trkActive.getValue(frame);
        }
        /// <summary>
        /// Creates the three tracks, so getDepth, getPos and isActive can be called on any
        /// instance.
        /// </summary>
        public cGlaElementPos ()
        {
            trkActive = new cGlaTrackBool ();
            trkPosition = new cGlaTrackVec2f ();
            trkDepth = new cGlaTrackFloat ();
        }
        ~cGlaElementPos ()
        {
            trkActive = null;
            trkPosition = null;
            trkDepth = null;
        }
    };
    /// <summary>
    /// Sprite element. Its constructor creates every track it declares, so all of its getters can
    /// be called right after construction.
    /// </summary>
    class cGlaElementSprite : cGlaElementPos {
        /// <summary>
        /// The eBlendMode values are 0, 1 and 2.
        /// </summary>
        public const int eGlaType_STATIC_STRIPPED = 2;
        public const int eBlendMode_NONE = 0;
        public const int eBlendMode_ALPHA = 1;
        public const int eBlendMode_ADD = 2;

        public int spriteType;
        public int layer;
        public bool bClipping;
        public int blendMode;
        public cGlaTrackFloat trkRotation;
        public cGlaTrackVec2f trkScale;
        public cGlaTrackVec2f trkPivot;
        public cGlaTrackRGBA trkColor;
        public cGlaTrackSprite trkSprite;
        public cGlaTrackVec2f trkClipX;
        public cGlaTrackVec2f trkClipY;


        public cGlaElementSprite ()
        {
            // blendMode 1 is the same value as eBlendMode_ALPHA, so new sprites default to alpha
            // blending.
            spriteType = 1;
            layer = 0;
            bClipping = false;
            blendMode = 1;
            trkRotation = new cGlaTrackFloat ();
            trkScale = new cGlaTrackVec2f ();
            trkPivot = new cGlaTrackVec2f ();
            trkColor = new cGlaTrackRGBA ();
            trkSprite = new cGlaTrackSprite ();
            trkClipX = new cGlaTrackVec2f ();
            trkClipY = new cGlaTrackVec2f ();
        }
        ~cGlaElementSprite ()
        {
            trkRotation = null;
            trkScale = null;
            trkPivot = null;
            trkColor = null;
            trkSprite = null;
            trkClipX = null;
            trkClipY = null;
        }
        public cVec2f getScale(int frame)
        {
            return trkScale.getValue(frame);
        }
        public float getRotation(int frame)
        {
            return trkRotation.getValue(frame);
        }
        public int getLayer()
        {
            return layer;
        }
        /// <summary>
        /// Always reads frame 0 of the sprite track, so the sprite cannot change over time through
        /// this getter.
        /// </summary>
        public cSprite getSprite()
        {
           return trkSprite.getValue(0);
        }
    };
    /// <summary>
    /// Multi-sprite element. Apart from the inherited tracks, its constructor creates none of its
    /// tracks. trkRotation and trkScale must therefore be assigned before getRotation or getScale
    /// is called.
    /// </summary>
    class cGlaElementMultiSprite : cGlaElementPos {
        public int blendMode;
        public cGlaTrackFloat trkRotation;
        public cGlaTrackVec2f trkScale;
        public cGlaTrackVec2f trkPivot;
        public cGlaTrackRGBA trkColor;
        public cMultiSprite pMultiSprite;

        public cGlaElementMultiSprite ()
        {
            // Defaults to blend mode 0, the value that cGlaElementSprite names eBlendMode_NONE,
            // unlike the sprite element's default of 1.
            blendMode = 0;
        }
        ~cGlaElementMultiSprite ()
        {
            trkRotation = null;
            trkScale = null;
            trkPivot = null;
            trkColor = null;
            pMultiSprite = null;
        }
        public cVec2f getScale(int frame)
        {
            return trkScale.getValue(frame);
        }
        public float getRotation(int frame)
        {
            return trkRotation.getValue(frame);
        }
        /// <summary>
        /// Returns the assigned multi-sprite directly; it has no track, so it is the same for every
        /// frame.
        /// </summary>
        public cMultiSprite getMultiSprite()
        {
           return pMultiSprite;
        }
    };
    /// <summary>
    /// Surface element. As with the multi-sprite, its own tracks and pSurface are left unassigned
    /// by the constructor.
    /// </summary>
    class cGlaElementSurface : cGlaElementPos {
        public cGlaTrackFloat trkRotation;
        public cGlaTrackVec2f trkScale;
        public cGlaTrackVec2f trkPivot;
        public cGlaTrackRGBA trkColor;
        public cSurface pSurface;

        public cGlaElementSurface ()
        {
        }
        ~cGlaElementSurface ()
        {
            trkRotation = null;
            trkScale = null;
            trkPivot = null;
            trkColor = null;
            pSurface = null;
        }
        public cVec2f getScale(int frame)
        {
            return trkScale.getValue(frame);
        }
        public float getRotation(int frame)
        {
            return trkRotation.getValue(frame);
        }
        public cSurface getSurface()
        {
           return pSurface;
        }

    };
    /// <summary>
    /// Element that places another scene. The scene to show comes from trkSceneRef by frame, and
    /// startFrame defaults to 0.
    /// </summary>
    class cGlaElementScene : cGlaElementPos {
        public int layer;
        public bool bClipping;
        public int startFrame;
        public cGlaTrackFloat trkRotation;
        public cGlaTrackVec2f trkScale;
        public cGlaTrackVec2f trkPivot;
        public cGlaTrackRGBA trkColor;
        public cGlaTrackSceneRef trkSceneRef;

        public cGlaElementScene ()
        {
            layer = 0;
            bClipping = false;
            startFrame = 0;
        }
        ~cGlaElementScene ()
        {
            trkRotation = null;
            trkScale = null;
            trkPivot = null;
            trkColor = null;
            trkSceneRef = null;
        }
        public cVec2f getScale(int frame)
        {
            return trkScale.getValue(frame);
        }
        public float getRotation(int frame)
        {
            return trkRotation.getValue(frame);
        }
        /// <summary>
        /// Looks up the referenced scene for the given frame, so the embedded scene can change
        /// along the timeline.
        /// </summary>
        public cGlaScene getSceneRef(int frame)
        {  
           return trkSceneRef.getValue(frame);
        }
    };
    /// <summary>
    /// Rectangle element. It builds axis-aligned or oriented boxes from the inherited position
    /// track and its own scale and rotation tracks; those two tracks are not created by the
    /// constructor.
    /// </summary>
    class cGlaElementRectangle : cGlaElementPos {
        public cGlaTrackFloat trkRotation;
        public cGlaTrackVec2f trkScale;

        public cGlaElementRectangle ()
        {
        }
        ~cGlaElementRectangle ()
        {
            trkScale = null;
            trkRotation = null;
        }
        /// <summary>
        /// Uses the position unchanged and halves each scale component. For example, position (10,
        /// 20) with scale (4, 6) passes 2 and 3 as the two half sizes. Rotation is ignored here.
        /// </summary>
        public cAABox2f getAABox(int frame)
        {
            cVec2f p, s;
            cAABox2f box;
            p = trkPosition.getValue(frame);
            s = trkScale.getValue(frame);
            box = new cAABox2f(p, s.x * 0.5f, s.y * 0.5f);
            return box;
        }
        /// <summary>
        /// Like getAABox, but it halves the whole scale vector and also passes the rotation at the
        /// same frame. It has no access modifier, so it is private to this class.
        /// </summary>
        cOBox2f getOBox(int frame)
        {
            cVec2f p, s;
            float r;
            cOBox2f oBox;
            p = trkPosition.getValue(frame);
            s = trkScale.getValue(frame);
            r = trkRotation.getValue(frame);
            oBox = new cOBox2f(p, s * 0.5f, r);
            return oBox;
        }
        /// <summary>
        /// Private like getOBox, so it cannot be reached from outside the class or from
        /// cGlaElementTextBox.
        /// </summary>
        float getRotation(int frame)
        {
            return trkRotation.getValue(frame);
        }
    };
    /// <summary>
    /// Text box built on the rectangle element, adding text, font, anchor, outline and colour.
    /// </summary>
    class cGlaElementTextBox : cGlaElementRectangle {
        public string text;
        public bool bOutline;
        public int anchor;
        /// <summary>
        /// Separate from the inherited trkScale: getScale() and setScale read and write this plain
        /// field. getAABox still uses the track, so changing this field does not change the box.
        /// </summary>
        public cVec2f scale;
        public cFont font;
        public cGlaTrackRGBA trkColor;

        public cGlaElementTextBox ()
        {
            bOutline = false;
            anchor = 0;
        }
        ~cGlaElementTextBox ()
        {
            text = null;
            font = null;
            trkColor = null;
        }
        public void setFont(cFont ifont)
        {
            font = ifont;
        }
        public cFont getFont()
        {
            return font;
        }
        public string getText()
        {
            return text;
        }
        public void setText(string t)
        {
            text = t;
        }
        public void setScale(cVec2f s)
        {
            scale = s;
        }
        public cVec2f getScale()
        {
            return scale;
        }
        public int getAnchor()
        {
            return anchor;
        }
        public void setAnchor(int ianchor)
        {
            anchor = ianchor;
        }
        public bool getOutline()
        {
            return bOutline;
        }

    };
    /// <summary>
    /// Path element. Point lookups and length go through rns, not through vPoints.
    /// </summary>
    class cGlaElementPath : cGlaElementPos {
        public List<cVec2f> vPoints;
        public bool bLooping;
        public bool bSmooth;
        /// <summary>
        /// Returns the stored list itself, so callers that modify it change the path's points.
        /// </summary>
        public List<cVec2f> getPoints(){
            return vPoints;
        }
        public RNS rns = new RNS();

        public cGlaElementPath ()
        {
        }
        ~cGlaElementPath ()
        {
            vPoints.Clear();
            vPoints = null;
            rns = null;
        }
        public bool isLooping()
        {
            return bLooping;
        }
        public bool isSmooth()
        {
            return bSmooth;
        }
        /// <summary>
        /// Passes the time straight to rns.GetPosition2 without range checks.
        /// </summary>
        public cVec2f getPoint(float time)
        {
            return rns.GetPosition2(time);
        }
        /// <summary>
        /// Reads rns.maxDistance rather than computing anything from vPoints.
        /// </summary>
        public float getLength()
        {
            return rns.maxDistance;
        }

    };
    /// <summary>
    /// One AI path sample: a position, a side normal, a half width and a racing-line value.
    /// </summary>
    class cGlaAiPathNode {
        public cVec2f position;
        public cVec2f sideNormal;
        public float hwidth;
        public float racingLine;
        ~cGlaAiPathNode () { }
        public cGlaAiPathNode ()
        {
        }
    };
    /// <summary>
    /// Element that holds an ordered list of AI path nodes, plus a loop flag. The list is not
    /// created by the constructor.
    /// </summary>
    class cGlaElementAiPath : cGlaElementPos {
        public List<cGlaAiPathNode> vNodes;
        public bool bLooping;

        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<cGlaAiPathNode> getNodes()
        {
            return vNodes;
        }

        public cGlaElementAiPath ()
        {
        }
        ~cGlaElementAiPath ()
        {
            for (int a = 0; a < vNodes.Count(); a++) {
                vNodes[a] = null;
            }
            vNodes.Clear();
            vNodes = null;
        }
        public bool isLooping()
        {
            return bLooping;
        }
    };
    /// <summary>
    /// Polygon element.
    /// </summary>
    class cGlaElementPoly : cGlaElementPos {
        public List<cVec2f> vPoints;

        /// <summary>
        /// Returns a new list holding the same points, so adding or removing entries in the result
        /// leaves vPoints unchanged. This differs from cGlaElementPath.getPoints, which returns its
        /// own list.
        /// </summary>
        public List<cVec2f> getPoints(){
            List<cVec2f> v = new List<cVec2f>();
            foreach (cVec2f pt in vPoints) {
                v.Add(pt);
            }
            return v;
        }

        public cGlaElementPoly ()
        {
        }
        ~cGlaElementPoly ()
        {
            vPoints.Clear();
            vPoints = null;
        }
};
    /// <summary>
    /// Textured polygon with texture, texture scale, offset, rotation and colour tracks and a blend
    /// mode. Its getPoints returns the stored list itself.
    /// </summary>
    class cGlaElementPolyTextured : cGlaElementPos {
        public List<cVec2f> vPoints;
        public cGlaTrackTexture trkTexture;
        public cGlaTrackVec2f trkTextureScale;
        public cGlaTrackVec2f trkTextureOffset;
        public cGlaTrackFloat trkTextureRotation;
        public cGlaTrackRGBA trkColor;
        public int blendMode;

        public List<cVec2f> getPoints(){
            return vPoints;
        }

        public cGlaElementPolyTextured ()
        {
        }
        ~cGlaElementPolyTextured ()
        {
            vPoints.Clear();
            vPoints = null;
            trkTexture = null;
            trkTextureScale = null;
            trkTextureOffset = null;
            trkTextureRotation = null;
            trkColor = null;
        }
    };
    /// <summary>
    /// Game-object placeholder with rotation and scale tracks; the constructor leaves both
    /// unassigned.
    /// </summary>
    class cGlaElementGameObj : cGlaElementPos {
        public cGlaTrackFloat trkRotation;
        public cGlaTrackVec2f trkScale;

        ~cGlaElementGameObj ()
        {
            trkRotation = null;
            trkScale = null;
        }
        public cGlaElementGameObj ()
        {
        }
        public float getRotation(int frame)
        {
            return trkRotation.getValue(frame);
        }
        public cVec2f getScale(int frame)
        {
            return trkScale.getValue(frame);
        }
    };
    /// <summary>
    /// Marker with scale and rotation tracks; the getters require those tracks to be assigned
    /// first.
    /// </summary>
    class cGlaElementMarker : cGlaElementPos {
        public cGlaTrackVec2f trkScale;
        public cGlaTrackFloat trkRotation;

        public cGlaElementMarker ()
        {
        }
        ~cGlaElementMarker ()
        {
            trkScale = null;
            trkRotation = null;
        }
        public float getRotation(int frame)
        {
            return trkRotation.getValue(frame);
        }
        public cVec2f getScale(int frame)
        {
            return trkScale.getValue(frame);
        }
    };
    /// <summary>
    /// Pairs a target element with an int message; event and zone elements keep lists of these as
    /// outgoing events.
    /// </summary>
    class cElementAndMsg {
        public cGlaElement pElement;
        public int message;

        ~cElementAndMsg ()
        {
            pElement = null;
        }
        public cElementAndMsg ()
        {
        }
    };
    /// <summary>
    /// Event element. It carries an incoming-event count, a wait value and a list of outgoing
    /// element-and-message pairs. It is not positioned.
    /// </summary>
    class cGlaElementEvent : cGlaElement {
        /// <summary>
        /// The enum is private to the class and is not used by any member here; eventInCount and
        /// eventWait are plain ints.
        /// </summary>
        enum eventType { TYPE_AND = 0, TYPE_OR = 1, TYPE_COUNT = 2 };
        public int eventInCount;
        public int eventWait;
        public List<cElementAndMsg> outEvents;

        public cGlaElementEvent ()
        {
            eventInCount = 0;
            eventWait = 0;
        }
        ~cGlaElementEvent ()
        {
            for (int a = 0; a < outEvents.Count(); a++) {
                outEvents[a] = null;
            }
            outEvents.Clear();
            outEvents = null;
        }
        /// <summary>
        /// Always active, whatever the frame.
        /// </summary>
        public override bool isActive(int frame)
        {
            return true;
        }
        public int getEventInCount()
        {
            return eventInCount;
        }
        public int getEventWait()
        {
            return eventWait;
        }

        /// <summary>
        /// outEvents is not created by the constructor, so it must be assigned before this or
        /// getOutEvent is called.
        /// </summary>
        public int getOutEventCount()
        {
            return outEvents.Count;
        }
        /// <summary>
        /// No bounds check of its own: an index outside 0..Count-1 throws from the list indexer.
        /// </summary>
        public cElementAndMsg getOutEvent(int index)
        {
            return outEvents[index];
        }
    };
    /// <summary>
    /// Zone element. Its polygon comes from cGlaElementPoly, and it adds a trigger kind and
    /// outgoing events.
    /// </summary>
    class cGlaElementZone : cGlaElementPoly {
        public List<cElementAndMsg> outEvents;
        public eZoneTrigger triggerEvent;

        public cGlaElementZone ()
        {
        }
        ~cGlaElementZone ()
        {
            for (int a = 0; a < outEvents.Count(); a++) {
                outEvents[a] = null;
            }
            outEvents.Clear();
            outEvents = null;
        }
        /// <summary>
        /// Always active. This overrides the inherited track lookup, so the zone's trkActive track
        /// is never consulted through isActive.
        /// </summary>
        public override bool isActive(int frame)
        {
            return true;
        }
        public eZoneTrigger getTrigger()
        {
            return triggerEvent;
        }
        public int getOutEventCount()
        {
            return outEvents.Count;
        }
        /// <summary>
        /// Same indexing rule as the event element: indexes are 0-based and are not range-checked
        /// here.
        /// </summary>
        public cElementAndMsg getOutEvent(int index)
        {
            return outEvents[index];
        }
    };
    /// <summary>
    /// Group element: only position and depth tracks. isActive returns true, ignoring the active
    /// track.
    /// </summary>
    class cGlaElementGroup : cGlaElementPos {
        public cGlaElementGroup ()
        {
        }
        public override bool isActive(int frame)
        {
            return true;
        }
    };
    /// <summary>
    /// Model element whose mesh comes from trkModel, so the model can vary by frame.
    /// </summary>
    class cGlaElementModel : cGlaElementPos {
        public cGlaTrackFloat trkRotation;
        public cGlaTrackVec2f trkScale;
        public cGlaTrackModel trkModel;

        public cGlaElementModel ()
        {
        }
        ~cGlaElementModel ()
        {
            trkRotation = null;
            trkScale = null;
            trkModel = null;
        }
        public cVec2f getScale(int frame)
        {
            return trkScale.getValue(frame);
        }
        public float getRotation(int frame)
        {
            return trkRotation.getValue(frame);
        }
        public cMultiMesh getModel(int frame)
        {
           return trkModel.getValue(frame);
        }
    };
    /// <summary>
    /// Model element that holds a single mesh instead of a track.
    /// </summary>
    class cGlaElementModelV2 : cGlaElementPos {
        public cGlaTrackFloat trkRotation;
        public cGlaTrackVec2f trkScale;
        public cMultiMesh pMultiMesh;

        public cGlaElementModelV2 ()
        {
        }
        ~cGlaElementModelV2 ()
        {
            pMultiMesh = null;
            trkRotation = null;
            trkScale = null;
        }
        public cVec2f getScale(int frame)
        {
            return trkScale.getValue(frame);
        }
        public float getRotation(int frame)
        {
            return trkRotation.getValue(frame);
        }
        /// <summary>
        /// Ignores the frame and returns pMultiMesh. The signature matches
        /// cGlaElementModel.getModel, so callers can pass a frame either way.
        /// </summary>
        public cMultiMesh getModel(int frame)
        {
           return pMultiMesh;
        }
    };
    /// <summary>
    /// Element that places a cCobiScene chosen by frame from trkScene. Its rotation, scale, pivot
    /// and scene tracks are not created by the constructor.
    /// </summary>
    class cGlaElementCobiScene : cGlaElementPos {
        public cGlaTrackFloat trkRotation;
        public cGlaTrackVec2f trkScale;
        public cGlaTrackVec2f trkPivot;
        public cGlaTrackCobiScene trkScene;

        public cGlaElementCobiScene ()
        {
        }
        ~cGlaElementCobiScene ()
        {
            trkRotation = null;
            trkScale = null;
            trkPivot = null;
            trkScene = null;
        }
        public cVec2f getScale(int frame)
        {
            return trkScale.getValue(frame);
        }
        public float getRotation(int frame)
        {
            return trkRotation.getValue(frame);
        }
        public cCobiScene getCobiScene(int frame)
        {
           return trkScene.getValue(frame);
        }
    };
}
