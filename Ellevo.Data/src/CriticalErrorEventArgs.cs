using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Event arguments describing a critical error.
    /// </summary>
    public class CriticalErrorEventArgs : EventArgs
    {
        private readonly string _errorMessage;
        private readonly Type _type;

        /// <summary>
        /// Constructs the event arguments.
        /// </summary>
        /// <param name="msg">Error message.</param>
        /// <param name="type">Type of the error.</param>
        public CriticalErrorEventArgs(string msg, Type type)
        {
            _errorMessage = msg;
            _type = type;
        }

        /// <summary>
        /// Error message.
        /// </summary>
        public string ErrorMessage => _errorMessage;

        /// <summary>
        /// Type of the error.
        /// </summary>
        public Type ErrorType => _type;
    }
}
