/*
 * Thrown by GdmRangeUri when a custom From or To date fails parsing.
 */
using System;

namespace Storm.Ui.VeldeliaConversion
{
    public class GdmRangeUriException : ApplicationException
    {
        public GdmRangeUriException() : base()
        {
        }
    }
}
