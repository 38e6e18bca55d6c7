using System;

namespace Ellevo.Connectivity.IpcClient
{
	/// <summary>
	/// Payload expected values
	/// <list type="">
	/// <listheader>
	///   <term></term>
	///   <description></description>
	/// </listheader>
	/// <item>
	///   <term>GV6 success</term>
	///   <description> with payload, error message is empty</description>
	/// </item>
	/// <item>
	///   <term>GV6 failure</term>
	///   <description>payload is null, error message is non empty</description>
	/// </item>
	/// <item>
	///   <term>Naked success</term>
	///   <description>payload is null, error message is empty</description>
	/// </item>
	/// <item>
	///   <term>Naked failure</term>
	///   <description>payload is null, error message is non empty</description>
	/// </item>
	/// <item>
	///   <term>Stream termination</term>
	///   <description> with payload, error message is empty. Payload can be empty though</description>
	/// </item>
	/// <item>
	///   <term>Session termination likely with failure</term>
	///   <description>latest message ever sent. Query object and async connection object
	///   both will be left in an inconsistent state. The only course of action is to dispose them.
	///   <strong>Payload is always null</strong>
	///   </description>
	/// </item>
	/// </list>
	/// </summary>
	public readonly struct ResponseMessage
	{
		internal ResponseMessage(int session, int streamId, ResponseCode responseCode, 
			string errorMessage, Payload payload)
		{
			Session = session;
			StreamId = streamId;
			ResponseCode = responseCode;
			ErrorMessage = errorMessage;
			Payload = payload;
		}

		public ResponseCode ResponseCode { get; }

		public string ErrorMessage { get; }

		public Payload Payload { get; }

		public int StreamId { get; }

		public int Session { get; }
	}

	public static class ResponseMessageExtensions
	{
		public static BinaryPayload AsBinary(this in ResponseMessage responseMessage)
		{
			if (responseMessage.Payload is BinaryPayload bp)
				return bp;
			throw new InvalidOperationException("Response message does not contain binary payload.");
		}

		public static JsonPayload AsJson(this in ResponseMessage responseMessage)
		{
			if (responseMessage.Payload is JsonPayload jp)
				return jp;
			throw new InvalidOperationException("Response message does not contain JSON payload.");
		}
	}
}
