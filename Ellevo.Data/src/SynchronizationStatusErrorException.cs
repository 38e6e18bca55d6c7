/*
 * Exception for a synchronization failure that can carry a nullable numeric error code alongside
 * its message. ErrorCode is set only by the constructor that takes both values and stays null with
 * every other constructor.
 */
using System;
using QuadeRex;

namespace Ellevo.Data
{
	public class SynchronizationStatusErrorException : Exception, WithErrorCode
	{
		#region Properties

		public int? ErrorCode { get; }

		#endregion

		#region Ctors

		public SynchronizationStatusErrorException()
		{
		}

		public SynchronizationStatusErrorException(string message) : base(message)
		{
		}

		public SynchronizationStatusErrorException(int? errorCode, string message) : base(message)
		{
			this.ErrorCode = errorCode;
		}

		protected SynchronizationStatusErrorException(string message, Exception innerException) : base(message, innerException)
		{
		}

		#endregion
	}
}
