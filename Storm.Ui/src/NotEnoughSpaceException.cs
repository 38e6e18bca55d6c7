/*
 * An exception that carries only a caller-supplied message.
 */
using System;

namespace Storm.Ui
{
    public class NotEnoughSpaceException : Exception
    {
        public NotEnoughSpaceException(string message) : base(message)
        {
        }
    }
}
