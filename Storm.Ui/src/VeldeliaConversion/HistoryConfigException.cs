/*
 * Exception for history configuration errors, raised without a message or inner exception.
 */
using System;

namespace Storm.Ui.VeldeliaConversion
{
    public class HistoryConfigException : ApplicationException
    {
        public HistoryConfigException()
        {
        }
    }
}
