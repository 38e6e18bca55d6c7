/*
 * Wraps a non-null JSON token and reports itself through the json branch of Payload.Match.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Ellevo.Connectivity.IpcClient
{
	public sealed class JsonPayload : Payload
	{
		public JToken Data { get; }

		internal JsonPayload(JToken data)
		{
			Data = data ?? throw new ArgumentNullException(nameof(data));
		}

		void Payload.Match(Action<BinaryPayload> binary, Action<JsonPayload> json)
		{
			json(this);
		}
	}
}
