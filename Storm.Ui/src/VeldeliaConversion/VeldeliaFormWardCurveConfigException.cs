/*
 * Three exception types for curve configuration errors; the two forward-curve types derive from a
 * shared base on ApplicationException, so catching the base handles both.
 */
using System;

namespace Storm.Ui.VeldeliaConversion
{
    public class GdmForwardCurveConfigException : VeldeliaCurveConfigException
    {
        public GdmForwardCurveConfigException() : base()
        {

        }
    }
    public class GcbForwardCurveConfigException : VeldeliaCurveConfigException
    {
        /// <summary>An exception in forward curve configuration</summary>
        public GcbForwardCurveConfigException() : base()
        {

        }
    }
    public class VeldeliaCurveConfigException : ApplicationException
    {
        /// <summary>
        /// No message or inner exception can be passed, because every type here has only a
        /// parameterless constructor.
        /// </summary>
        public VeldeliaCurveConfigException() : base()
        {

        }
    }
}
