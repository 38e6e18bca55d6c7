/*
 * Decodes a 64-bit server response code whose bits carry the message format, the termination and
 * error flags, and an embedded error code. Equality compares the raw value.
 */
using System;

namespace Ellevo.Connectivity.IpcClient
{
	public readonly struct ResponseCode: IEquatable<ResponseCode>
	{
		public const int StreamTerminationBit = 1 << 30;

		public const int SessionTerminationBit = 1 << 29;

		public const int ErrorBit = 1 << 28;

		/// <summary>
		/// Bit 32 plus bit 28, so IsInternalParsingError also requires ErrorBit.
		/// </summary>
		public const long InternalParsingErrorBit = 0b1_0001_0000_0000_0000_0000_0000_0000_0000;

		private const int __errorCodeOffset = 8;

		/// <summary>
		/// Twenty bits, so ErrorCode reads bits 8 to 27.
		/// </summary>
		private const int __errorCodeMask = 0xFFFFF;

		internal ResponseCode(long value)
		{
			Value = value;
		}

		public long Value { get;  }

		public MessageFormat Format
		{
			get
			{
				// Reads bits 5 and 6; the pattern 3 has no format and throws.
				long bits = ((Value >> 5) & 3);
				switch (bits)
				{
					case 0:
						return MessageFormat.GV5;
					case 1:
						return MessageFormat.Json;
					case 2:
						return MessageFormat.GV6;
					default:
						throw new Exception("Unknown message format");
				}
			}
		}

		public bool IsStreamTermination => (Value & StreamTerminationBit) != 0;

		public bool IsSessionTermination => (Value & SessionTerminationBit) != 0;

		/// <summary>
		/// True if either termination flag is set.
		/// </summary>
		public bool IsTermination => (Value & (StreamTerminationBit | SessionTerminationBit)) != 0;

		public bool IsError => (Value & ErrorBit) !=0;

		public bool IsInternalParsingError => (Value & InternalParsingErrorBit) == InternalParsingErrorBit;

		/// <summary>
		/// Example: Value 0x10002A00 shifts to 0x10002A, and the mask drops the ErrorBit to leave
		/// 42.
		/// </summary>
		public int ErrorCode => (int)(Value >> __errorCodeOffset) & __errorCodeMask;

		public override bool Equals(object obj) => obj is ResponseCode responseCode && Value == responseCode.Value;

		public bool Equals(ResponseCode other) => Value == other.Value;

		public override int GetHashCode() => Value.GetHashCode();

		public static bool operator ==(ResponseCode left, ResponseCode right) => left.Equals(right);

		public static bool operator !=(ResponseCode left, ResponseCode right) => !left.Equals(right);
	}
}
