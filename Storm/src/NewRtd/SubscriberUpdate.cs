/*
 * Immutable pairing of a subscription's request id with the value it delivered, built only through
 * the From factories.
 */
namespace Storm.NewRtd
{
	/// <summary>
	/// Represents an update from a subscription.
	/// </summary>
	public readonly struct SubscriberUpdate
	{
		public readonly RequestID Id;
		public readonly UpdateValue Value;

		/// <summary>
		/// The int overload converts the raw id through RequestID.Make before storing it.
		/// </summary>
		public static SubscriberUpdate From(int id, UpdateValue val) =>
			new(RequestID.Make(id), val);

		public static SubscriberUpdate From(in RequestID requestId, UpdateValue val) =>
			new SubscriberUpdate(requestId, val);

		private SubscriberUpdate(RequestID id, UpdateValue value)
		{
			this.Id = id;
			this.Value = value;
		}

		public override string ToString() => $"{this.Id} -> {this.Value}";
	}
}
