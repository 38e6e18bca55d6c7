using System;

namespace Storm.Ui.VeldeliaConversion
{
    public class GdmForwardCurveConfigException : VeldeliaForwardCurveConfigException
    {
        public GdmForwardCurveConfigException() : base()
        {

        }
    }
    public class GcbForwardCurveConfigException : VeldeliaForwardCurveConfigException
    {
        /// <summary>An exception in forward curve configuration</summary>
        public GcbForwardCurveConfigException() : base()
        {

        }
    }
    public class VeldeliaForwardCurveConfigException : ApplicationException
    {
        public VeldeliaForwardCurveConfigException() : base()
        {

        }
    }
}
