/*
 * Wraps ISOType values as option objects whose TypeString and Summary come from the type's display
 * name. Two RangeIsoOption subclasses preset a From and To range and a fixed type label.
 */
using System;
using System.Linq;
using QuadeRex;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Reflection;

namespace Storm.Layout
{
    public class BasicIsoOption
    {
        private readonly ISOType _type;

        /// <summary>
        /// These shared instances are plain BasicIsoOption objects. The static _7X8 and _7X16
        /// fields are not instances of the classes of the same name below, so their TypeString
        /// comes from the display name.
        /// </summary>
        public static readonly BasicIsoOption All = new BasicIsoOption(ISOType.All);
        public static readonly BasicIsoOption Peak = new BasicIsoOption(ISOType.Peak);
        public static readonly BasicIsoOption OffPeak = new BasicIsoOption(ISOType.OffPeak);
        public static readonly BasicIsoOption _7X8 = new BasicIsoOption(ISOType.OffPeak78);
        public static readonly BasicIsoOption _7X16 = new BasicIsoOption(ISOType.OffPeak716);
        public static readonly BasicIsoOption _2X16 = new BasicIsoOption(ISOType.Peak216);
        public static readonly BasicIsoOption _5X8 = new BasicIsoOption(ISOType.Peak58);
        public static readonly BasicIsoOption _2X8 = new BasicIsoOption(ISOType.Peak28);
        public static readonly BasicIsoOption _5X24 = new BasicIsoOption(ISOType.Peak524);
        public static readonly BasicIsoOption _2X24 = new BasicIsoOption(ISOType.Peak224);

        protected BasicIsoOption(ISOType type)
        {
            _type = type;
        }

        public ISOType Type { get { return _type; } }

        public virtual String TypeString { get { return _type.ToDisplayName(); } }

        public virtual String Summary { get { return _type.ToDisplayName(); } }
    }

    public class _7X8 : RangeIsoOption
    {
        public _7X8()
        {
            // The range from 23 to 6 wraps past 23 back to 0. Counting both ends, it spans eight
            // values: 23 and 0 through 6.
            From = 23;
            To = 6;
        }

        public override string TypeString
        {
            get { return "7X8"; }
        }
    }

    public class _7X16 : RangeIsoOption
    {
        public _7X16()
        {
            // Counting both ends, 7 to 22 spans sixteen values without wrapping.
            From = 7;
            To = 22;
        }

        public override string TypeString
        {
            get { return "7X16"; }
        }
    }
}
