/*
 * Immutable record of one connection event, stamped with local time when it is constructed.
 */
using System;

namespace Ellevo.Windows.Controls.Data
{
    public class ConnectionLogEntry
    {
		public ConnectionLogEntry(string	message,
									Exception   error = null)
		{
			this.Timestamp = DateTime.Now;
			this.Error     = error;

			// A null or empty message is replaced by the exception's message when an error is
			// given; otherwise the message is kept as passed, even if null.
			if (string.IsNullOrEmpty(message) && (this.Error != null)) {
				this.Message = error.Message;
			}
			else {
				this.Message = message;
			}
		}

        public DateTime Timestamp { get; }
        public Exception  Error { get; }
        public string  Message { get; }
    }
}
