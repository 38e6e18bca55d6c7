/*
 * Holds one scene's elements and properties and answers lookups on them. Elements enter through
 * addControlElement or addVisibleElement, each of which tags the element with this scene and
 * stores it both in the combined list and in one category list; props enter through addProp. Every
 * find method is a linear scan of one list, matching by name, by template name or by runtime type,
 * and the typed ones cast the match to that subclass. The getProp helpers build on findProp and
 * replace a missing or wrongly typed prop with a neutral default. The constructor sets only
 * numFrames and fps; name, size, background, pTemplate and pDatabase are public and are not
 * assigned in this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
namespace Gardatra
{
    class cGlaScene
    {
        public string name;
        public cGlaTemplate pTemplate;
        /// <summary>
        /// Elements added through addVisibleElement; findVisibleElement, the sprite lookups,
        /// findModels, findScenes, findCobiScenes and findElements&lt;T&gt; search only this list.
        /// </summary>
        private List<cGlaElement> vVisibleElements;
        /// <summary>
        /// Elements added through addControlElement; the marker, rectangle, poly, zone, path,
        /// surface, game-object, event, group and AI-path lookups search only this list.
        /// </summary>
        private List<cGlaElement> vControlElements;
        /// <summary>
        /// Every element from both add methods, in insertion order and regardless of category; it
        /// is returned by getElements but no find method searches it.
        /// </summary>
        private List<cGlaElement> vAllElements;
        public cGlaSet pDatabase;
        /// <summary>
        /// Starts at 0 in the constructor and is only read back here, by getNumFrames.
        /// </summary>
        public int numFrames;
        /// <summary>
        /// Searched front to back by findProp and hasSceneRefs, so insertion order decides which of
        /// two same-named props wins.
        /// </summary>
        private List<cGlaProp> vProps;
        public cVec2f size;
        /// <summary>
        /// Defaults to 30 in the constructor; getFPS returns it unchanged.
        /// </summary>
        public float fps;
        public Color background;

//------------------------------------------------------------------------------
        public void addControlElement(cGlaElement p)
        {
            // Setting the back-reference before storing means every element in these lists points
            // at the scene that holds it. No duplicate check is made, so adding the same element
            // twice lists it twice in both lists.
            p.pScene = this;
            vAllElements.Add(p);
            vControlElements.Add(p);
        }
//------------------------------------------------------------------------------
        public void addVisibleElement(cGlaElement p)
        {
            // Same steps as addControlElement but for the visible list; an element passed to both
            // methods ends up in both category lists and twice in vAllElements.
            p.pScene = this;
            vAllElements.Add(p);
            vVisibleElements.Add(p);
        }
//------------------------------------------------------------------------------
        public void addProp(cGlaProp p)
        {
            // Unlike elements, props get no back-reference to the scene, and a second prop with an
            // existing name is kept; findProp will still return the earlier one.
            vProps.Add(p);
        }
//------------------------------------------------------------------------------
        public cGlaScene()
        {
            // All four lists are created here, so the add and find methods can use them on a new
            // scene without null checks.
            numFrames = 0;
            fps = 30;
            vVisibleElements = new List<cGlaElement>();
            vControlElements = new List<cGlaElement>();
            vAllElements = new List<cGlaElement>();
            vProps = new List<cGlaProp>();
        }
//------------------------------------------------------------------------------
        ~cGlaScene()
        {
            // The finalizer runs when the garbage collector finalizes the scene; it drops the
            // scene's own references and empties each list in turn.
            pTemplate = null;
            name = null;
            pDatabase = null;

            // Each slot is set to null before Clear, so every list ends empty and is then itself
            // released by setting the field to null.
            for(int i=0;i<vAllElements.Count();i++)
            {
                vAllElements[i] = null;
            }
            vAllElements.Clear();
            vAllElements = null;

            for (int i = 0; i < vProps.Count(); i++)
            {
                vProps[i] = null;
            }
            vProps.Clear();
            vProps = null;

            for (int i = 0; i < vControlElements.Count(); i++)
            {
                vControlElements[i] = null;
            }
            vControlElements.Clear();
            vControlElements = null;

            for (int i = 0; i < vVisibleElements.Count(); i++)
            {
                vVisibleElements[i] = null;
            }
            vVisibleElements.Clear();
            vVisibleElements = null;
        }
//------------------------------------------------------------------------------
        public List<cGlaElement> getElements()
        {
            // Returns the live list, not a copy, so a caller that adds or removes through it
            // changes the scene directly and skips the pScene tagging done by the add methods.
            return vAllElements;
        }
//------------------------------------------------------------------------------
        public List<cGlaElement> getVisibleElements()
        {
            return vVisibleElements;
        }
//------------------------------------------------------------------------------
        public List<cGlaElement> getControlElements()
        {
            return vControlElements;
        }
//------------------------------------------------------------------------------
        public cGlaSet getDatabase() { return pDatabase; }
//------------------------------------------------------------------------------
        public cGlaTemplate getTemplate() { return pTemplate;}
//------------------------------------------------------------------------------
        public cGlaElement findElement(string name)
        {
            // Control elements take priority: if a control and a visible element share a name, the
            // control one is returned. The result is null only when neither list has the name.
            cGlaElement p = findControlElement(name);
            if (p == null)
                p = findVisibleElement(name);

            return p;
        }
//------------------------------------------------------------------------------
        public cGlaElement findControlElement(string name)
        {
            // Returns the first match in insertion order; later elements with the same name are
            // reachable only through getControlElements.
            foreach (cGlaElement p in vControlElements)
            {
                // String == compares by value, ordinally and case-sensitively, so "Door" does not
                // match "door".
                if (p.getName() == name)
                    return p;
            }
            return null;
        }
//------------------------------------------------------------------------------
        public cGlaElement findVisibleElement(string name)
        {
            foreach (cGlaElement p in vVisibleElements)
            {
                if (p.getName() == name)
                    return p;
            }
            return null;
        }
//------------------------------------------------------------------------------
        public cGlaElementSprite findSpriteElement(string name)
        {
            // Takes the first visible element with this name and only then checks its type, so if
            // that first match is not a sprite the result is null even when a later sprite shares
            // the name; findSpriteElements would list that later sprite.
            cGlaElement p = findVisibleElement(name);
            if (p == null)
                return null;
            if (p is cGlaElementSprite)
                return (cGlaElementSprite)p;
            return null;
        }
//------------------------------------------------------------------------------
        public cGlaElementMarker findMarkerElement(string name)
        {
            foreach (cGlaElement p in vControlElements)
            {
                // Here the type test comes before the name test, so non-marker control elements
                // with the same name are skipped and the first marker of that name is returned.
                if (p is cGlaElementMarker && p.getName() == name)
                    return (cGlaElementMarker)p;
            }
            return null;
        }
//------------------------------------------------------------------------------
        public cGlaElementRectangle findControlRect(string name)
        {
            foreach (cGlaElement p in vControlElements)
            {
                // Rectangles are looked up among control elements only, with the same
                // type-then-name test as findMarkerElement.
                if (p is cGlaElementRectangle && p.getName() == name)
                    return (cGlaElementRectangle)p;
            }
            return null;
        }
//------------------------------------------------------------------------------
        public cGlaElementPoly findPolyElement(string name)
        {
            foreach (cGlaElement p in vControlElements)
            {
                if (p is cGlaElementPoly && p.getName() == name)
                    return (cGlaElementPoly)p;
            }
            return null;
        }
//------------------------------------------------------------------------------
        public cGlaElementZone findZoneElement(string name)
        {
            foreach (cGlaElement p in vControlElements)
            {
                if (p is cGlaElementZone && p.getName() == name)
                    return (cGlaElementZone)p;
            }
            return null;
        }
//------------------------------------------------------------------------------
        public cGlaElementPath findPathElement(string name)
        {
            foreach (cGlaElement p in vControlElements)
            {
                if (p is cGlaElementPath && p.getName() == name)
                    return (cGlaElementPath)p;
            }
            return null;
        }
//------------------------------------------------------------------------------
        public cSprite findSpriteElementSprite(string name)
        {
            // Same lookup and first-match rule as findSpriteElement, but it returns the sprite
            // held by the element instead of the element itself.
            cGlaElement p = findVisibleElement(name);
            if (p == null)
                return null;
            if (p is cGlaElementSprite)
                return ((cGlaElementSprite)p).getSprite();
            return null;
        }
//------------------------------------------------------------------------------
        public cGlaElementSurface findSurfaceElement(string name)
        {
            // The name lookup stops at the first control element with that name; if that element
            // is not a surface, the result is null rather than a later surface with the same name.
            cGlaElement p = findControlElement(name);
            if (p == null)
                return null;
            if (p is cGlaElementSurface)
                return (cGlaElementSurface)p;

            return null;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementSprite> findSpriteElements(string name)
        {
            // Always returns a new list, empty when nothing matches and never null, in insertion
            // order; changing it does not change the scene.
            List<cGlaElementSprite> aResult = new List<cGlaElementSprite>();
            foreach (cGlaElement p in vVisibleElements)
            {
                if (p is cGlaElementSprite && p.getName()==name)
                {
                    aResult.Add((cGlaElementSprite)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementMarker> findMarkerElements(string name)
        {
            List<cGlaElementMarker> aResult = new List<cGlaElementMarker>();
            foreach (cGlaElement p in vControlElements)
            {
                if (p is cGlaElementMarker && p.getName() == name)
                {
                    aResult.Add((cGlaElementMarker)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public cGlaElementGameObj findGameObjOfType(string type)
        {
            foreach (cGlaElement p in vControlElements)
            {
                // Matches on getTemplateName, not the element name, and returns only the first
                // match in insertion order; findGameObjsOfType returns all of them.
                if (p is cGlaElementGameObj && ((cGlaElementGameObj)p).getTemplateName()==type)
                    return (cGlaElementGameObj)p;
            }
            return null;
        }
//------------------------------------------------------------------------------
        public cGlaElementZone findZoneOfType(string type)
        {
            foreach (cGlaElement p in vControlElements)
            {
                // Same template-name rule as findGameObjOfType, applied to zones among the control
                // elements.
                if (p is cGlaElementZone && ((cGlaElementZone)p).getTemplateName()==type)
                    return (cGlaElementZone)p;
            }
            return null;
        }
//------------------------------------------------------------------------------
        public cGlaElementMarker findMarkerOfType(string type)
        {
            foreach (cGlaElement p in vControlElements)
            {
                if (p is cGlaElementMarker && ((cGlaElementMarker)p).getTemplateName()==type)
                    return (cGlaElementMarker)p;
            }
            return null;
        }
//------------------------------------------------------------------------------
        public List<T> findElements<T>() where T: cGlaElement
        {
            // Scans only the visible list, so an element added only through addControlElement is
            // never returned, whatever T is.
            List<T> aResult = new List<T>();
            foreach (cGlaElement p in vVisibleElements)
            {
                // The is test also accepts subclasses of T, so asking for cGlaElement returns
                // every visible element.
                if ((p is T))
                {
                    aResult.Add((T)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementSprite> findSprites()
        {
            // Same result as findElements<cGlaElementSprite>(), written out without the generic.
            List<cGlaElementSprite> aResult = new List<cGlaElementSprite>();
            foreach (cGlaElement p in vVisibleElements)
            {
                if (p is cGlaElementSprite)
                {
                    aResult.Add((cGlaElementSprite)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementMarker> findMarkers()
        {
            // Collects every marker among the control elements, whatever its name or template.
            List<cGlaElementMarker> aResult = new List<cGlaElementMarker>();
            foreach (cGlaElement p in vControlElements)
            {
                if(p is cGlaElementMarker)
                {
                    aResult.Add((cGlaElementMarker)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementGameObj> findGameObjs()
        {
            List<cGlaElementGameObj> aResult = new List<cGlaElementGameObj>();
            foreach (cGlaElement p in vControlElements)
            {
                if (p is cGlaElementGameObj)
                {
                    aResult.Add((cGlaElementGameObj)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementGameObj> findGameObjsOfType(string type)
        {
            List<cGlaElementGameObj> aResult = new List<cGlaElementGameObj>();
            foreach (cGlaElement p in vControlElements)
            {
                // Returns every control game object whose template name equals type, in insertion
                // order; an empty list when none match.
                if (p is cGlaElementGameObj && ((cGlaElementGameObj)p).getTemplateName()==type)
                {
                    aResult.Add((cGlaElementGameObj)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementGameObj> findActiveGameObjs(int frame)
        {
            List<cGlaElementGameObj> aResult = new List<cGlaElementGameObj>();
            foreach (cGlaElement p in vControlElements)
            {
                // Whether an element counts as active is decided by its own isActive; the frame
                // number is passed on unchanged.
                if (p is cGlaElementGameObj && p.isActive(frame))
                {
                    aResult.Add((cGlaElementGameObj)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementEvent> findEventObjs()
        {
            List<cGlaElementEvent> aResult = new List<cGlaElementEvent>();
            foreach (cGlaElement p in vControlElements)
            {
                if (p is cGlaElementEvent)
                {
                    aResult.Add((cGlaElementEvent)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementZone> findZones()
        {
            List<cGlaElementZone> aResult = new List<cGlaElementZone>();
            foreach (cGlaElement p in vControlElements)
            {
                if (p is cGlaElementZone)
                {
                    aResult.Add((cGlaElementZone)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementPath> findPaths()
        {
            List<cGlaElementPath> aResult = new List<cGlaElementPath>();
            foreach (cGlaElement p in vControlElements)
            {
                if (p is cGlaElementPath)
                {
                    aResult.Add((cGlaElementPath)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementAiPath> findAiPaths()
        {
            List<cGlaElementAiPath> aResult = new List<cGlaElementAiPath>();
            foreach (cGlaElement p in vControlElements)
            {
                if (p is cGlaElementAiPath)
                {
                    aResult.Add((cGlaElementAiPath)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementGroup> findGroups()
        {
            // Groups are searched among the control elements only; a group added as a visible
            // element is not returned.
            List<cGlaElementGroup> aResult = new List<cGlaElementGroup>();
            foreach (cGlaElement p in vControlElements)
            {
                if (p is cGlaElementGroup)
                {
                    aResult.Add((cGlaElementGroup)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementPoly> findPolygons()
        {
            List<cGlaElementPoly> aResult = new List<cGlaElementPoly>();
            foreach (cGlaElement p in vControlElements)
            {
                if (p is cGlaElementPoly)
                {
                    aResult.Add((cGlaElementPoly)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementModelV2> findModels()
        {
            List<cGlaElementModelV2> aResult = new List<cGlaElementModelV2>();
            // Models, scenes and cobi scenes are searched among the visible elements, unlike the
            // control-side lookups above.
            foreach (cGlaElement p in vVisibleElements)
            {
                if (p is cGlaElementModelV2)
                {
                    aResult.Add((cGlaElementModelV2)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementScene> findScenes()
        {
            List<cGlaElementScene> aResult = new List<cGlaElementScene>();
            foreach (cGlaElement p in vVisibleElements)
            {
                if (p is cGlaElementScene)
                {
                    aResult.Add((cGlaElementScene)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public List<cGlaElementCobiScene> findCobiScenes()
        {
            List<cGlaElementCobiScene> aResult = new List<cGlaElementCobiScene>();
            foreach (cGlaElement p in vVisibleElements)
            {
                if (p is cGlaElementCobiScene)
                {
                    aResult.Add((cGlaElementCobiScene)p);
                }
            }
            return aResult;
        }
//------------------------------------------------------------------------------
        public bool hasSceneRefs()
        {
            // Returns true at the first cGlaPropRefScene found, and false for an empty prop list.
            foreach (cGlaProp p in vProps)
            {
                if (p is cGlaPropRefScene)
                    return true;
            }
            return false;
        }
//------------------------------------------------------------------------------
        public int getNumFrames() { return numFrames;}
//------------------------------------------------------------------------------
        public cGlaProp findProp(string name)
        {
            foreach (cGlaProp p in vProps)
            {
                // Returns the first prop with this name in insertion order, or null; the getProp
                // helpers rely on that null to fall back to their defaults.
                if (p.getName()== name)
                    return p;
            }
            return null;
        }
//------------------------------------------------------------------------------
        public float getPropFloat(string name)
        {
            cGlaProp p = findProp(name);
            // A missing name and a prop of another type, such as an int prop read here, both yield
            // 0, which callers cannot tell apart from a stored 0.
            if (p != null && p is cGlaPropFloat)
            {
                return ((cGlaPropFloat)p).getValue();
            }
            return 0;
        }
//------------------------------------------------------------------------------
        public int getPropInt(string name)
        {
            cGlaProp p = findProp(name);
            // No conversion between prop types: a cGlaPropFloat holding 2.5 read through
            // getPropInt gives 0, not 2.
            if (p != null && p is cGlaPropInt)
            {
                return ((cGlaPropInt)p).getValue();
            }
            return 0;
        }
//------------------------------------------------------------------------------
        public int getPropEnum(string name)
        {
            cGlaProp p = findProp(name);
            // Only a cGlaPropEnum qualifies; a cGlaPropInt with the same name gives 0 here.
            if (p != null && p is cGlaPropEnum)
            {
                return ((cGlaPropEnum)p).getValue();
            }
            return 0;
        }
//------------------------------------------------------------------------------
        public bool getPropBool(string name)
        {
            cGlaProp p = findProp(name);
            // A missing or non-bool prop reads as false.
            if (p != null && p is cGlaPropBool)
            {
                return ((cGlaPropBool)p).getValue();
            }
            return false;
        }
//------------------------------------------------------------------------------
        public string getPropString(string name)
        {
            cGlaProp p = findProp(name);
            if (p != null && p is cGlaPropString)
            {
                return ((cGlaPropString)p).getValue();
            }
            // Falls back to an empty string rather than null, so a missing prop and a prop holding
            // "" look the same to the caller.
            return "";
        }
//------------------------------------------------------------------------------
        public cVec2f getSize() {  return size; }
//------------------------------------------------------------------------------
        public Color getBackground() { return background;}
//------------------------------------------------------------------------------
        public float getFPS(){ return fps; }
//------------------------------------------------------------------------------
        public string getName() { return name; }
//------------------------------------------------------------------------------
    }
}
