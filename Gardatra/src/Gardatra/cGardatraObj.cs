/*
 * Base for game objects: holds a name, offers an empty overridable message hook, and provides a
 * typed cast helper.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Gardatra
{
    class cGardatraObj
    {
        string objName;

        public virtual void OnMessage(cGardatraMsg msg)
        {

        }

        public virtual string getName()
        {
            return objName;
        }

        public void setName(string n)
        {
            objName = n;
        }

        /// <summary>
        /// Returns input as oT, or null when input is null or of another type.
        /// </summary>
        public static oT cast<oT>(Object input) where oT : class
        {
            if (input is oT)
            {
                return input as oT;
            }

            return null;
        }
    }
}
