/*
 * Typed, named property values and the pieces that describe them. cGlaProp keeps only the name,
 * and each value subclass adds one stored value of its type, set in the constructor and read back
 * through getValue. The reference kinds hold a target name plus the owning cGlaScene and look the
 * target up again on every call, so they follow whatever the scene or its database holds at that
 * moment. cGlaTemplate maps property names to cPropInfo type descriptors, and cGlaEnumSet holds a
 * list of names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gardatra
{
    /// <summary>
    /// Describes a property by its ePropType alone; the parameterless constructor leaves the type
    /// at the enum's default value.
    /// </summary>
    class cPropInfo
    {
        private ePropType type;
        public cPropInfo()
        {
        }
	    public cPropInfo( ePropType t ) 
	    {
            type = t;
	    }
        /// <summary>
        /// Equal when both sides are the same reference (including both null) or both are non-null
        /// with the same type; exactly one null side gives false. Only these operators compare by
        /// type: Equals and GetHashCode are inherited, so Equals calls and hashed collections still
        /// use reference identity.
        /// </summary>
        public static bool operator ==(cPropInfo in1, cPropInfo in2)
        {
            if (object.ReferenceEquals(in1, in2)) return true;
            if (object.ReferenceEquals(in1, null) || object.ReferenceEquals(in2, null)) return false;
            return in1.type == in2.type;
        }
        public static bool operator !=(cPropInfo in1, cPropInfo in2)
        {
            return !(in1 == in2);
        }
	    private ePropType getType() 
	    { 
	        return type;
	    }
    }
    class cGlaTemplate
    {
	    public string name;
        ~cGlaTemplate()
        {
            name = null;
            // Looks up each key by position with ElementAt and sets its value to null before the
            // map is cleared and dropped.
            for (int i = 0; i < vTypes.Count(); ++i )
            {
                vTypes[vTypes.ElementAt(i).Key] = null;
            }
            vTypes.Clear();
            vTypes = null;
        }
	    public string getName()
        { 
	        return name;
        }
	    /// <summary>
	    /// Property name to its type descriptor; starts empty with each template.
	    /// </summary>
	    public Dictionary<string,cPropInfo> vTypes = new Dictionary<string,cPropInfo>();
    }
    class cGlaProp
    {
	    protected string name;
        ~cGlaProp()
        {
            name = null;
	    }
        public string getName()
        {
            return name;
        }
    }
    // RefElement
    class cGlaPropRefElement : cGlaProp
    {
        protected string refName;
        protected cGlaScene pScene;
        public cGlaPropRefElement(cGlaScene ipScene, string iname, string irefName)
        {
            pScene = ipScene;
            name = iname;
            refName = irefName;
        }
        ~cGlaPropRefElement()
        {
            refName = null;
            pScene = null;
        }
        /// <summary>
        /// Resolves refName through the scene at call time, so the result reflects the scene's
        /// current contents; pScene must be non-null.
        /// </summary>
        public cGlaElement getElementRef()
        {
            return pScene.findElement(refName);
        }
    }
    // Int
    class cGlaPropInt : cGlaProp
    {
        protected int value;
        public cGlaPropInt(string iname, int ivalue)
        {
            name = iname;
            value = ivalue;
        }
        public int getValue()
        {
            return value;
        }
    }
    // Float
    class cGlaPropFloat : cGlaProp
    {
        protected float value;
        public cGlaPropFloat(string iname, float ivalue)
        {
            name = iname;
            value = ivalue;
        }
        public float getValue()
        {
            return value;
        }
    }
    // String 
    class cGlaPropString : cGlaProp
    {
        protected string value;
        public cGlaPropString(string iname, string ivalue)
        {
            name = iname;
            value = ivalue;
        }
        ~cGlaPropString()
        {
            value = null;
        }
        public string getValue()
        {
            return value;
        }
    }
    // RefScene
    class cGlaPropRefScene : cGlaProp
    {
        protected string refName;
        private cGlaScene pScene;
        public cGlaPropRefScene(cGlaScene ipScene, string iname, string irefName)
        {
            name = iname;
            refName = irefName;
            pScene = ipScene;
        }
        ~cGlaPropRefScene()
        {
            refName = null;
            pScene = null;
        }
        /// <summary>
        /// Two-step lookup: from the owning scene to its database, then by refName among that
        /// database's scenes.
        /// </summary>
        public cGlaScene getSceneRef()
        {
            return pScene.getDatabase().findScene(refName);
        }
    }
    // RefTemplate
    class cGlaPropRefTemplate : cGlaProp
    {
        protected string refName;
        private cGlaScene pScene;
        public cGlaPropRefTemplate(cGlaScene ipScene, string iname, string irefName)
        {
            name = iname;
            refName = irefName;
            pScene = ipScene;
        }
        ~cGlaPropRefTemplate()
        {
            refName = null;
            pScene = null;
        }
    }
    // Bool
    class cGlaPropBool : cGlaProp
    {
        protected bool value;
        public cGlaPropBool(string iname, bool ivalue)
        {
            name = iname;
            value = ivalue;
        }
        public bool getValue()
        {
            return value;
        }
    }
    class cGlaPropRGBA : cGlaProp
    {
        /// <summary>
        /// XNA Color value with four byte channels.
        /// </summary>
        protected Color value;
        public cGlaPropRGBA(string iname, Color ivalue)
        {
            name = iname;
            value = ivalue;
        }
        public Color getValue()
        {
            return value;
        }
    }
    // Enum
    class cGlaPropEnum : cGlaProp
    {
        /// <summary>
        /// The chosen enum entry, kept as a plain int.
        /// </summary>
        protected int value;
        public cGlaPropEnum(string iname, int ivalue)
        {
            name = iname;
            value = ivalue;
        }
        public int getValue()
        {
            return value;
        }
    }
    class cGlaEnumSet
    {
        /// <summary>
        /// Names in insertion order.
        /// </summary>
        public List<string> names = new List<string>();
        ~cGlaEnumSet()
        {
            for (int i = 0; i < names.Count(); ++i )
            {
                names[i] = null;
            }
            names.Clear();
            names = null;
        }
    }    
}
